using System.Text.Json;

namespace Dordator.Client.UI;

/// <summary>An invitation code of the commission page, with the panel's record for it.</summary>
public sealed record CommissionCodeItem(string Code, JsonElement Record);
