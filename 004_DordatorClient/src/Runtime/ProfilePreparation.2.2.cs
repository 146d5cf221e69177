using Dordator.Client.UI;

using Dordator.Client.Localization;

using System.Text;

using System.Linq;

using System.Text.Json;

using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    /// <summary>
    /// Converts MRS text through a fresh converter with the provider's behavior; any other format
    /// is materialized directly.
    /// </summary>
    private static async Task<JsonObject> InlineProviderAsync(string section, JsonObject provider,
        string text, CancellationToken ct)
    {
        ValidateProviderFormat(section, provider);
        ct.ThrowIfCancellationRequested();
        // A missing format is treated as non-MRS.
        if (Text(provider, P.Format, string.Empty) != P.Mrs)
            return MaterializeProvider(section, provider, text);
        var result = await new MrsRuleConverter(Text(provider, P.Behavior, string.Empty))
            .ConvertAsync(InvariantEncoding.GetBytes(text), ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return MaterializeProvider(section, provider, string.Join(Environment.NewLine, result.Rules));
    }
}
