using System.Text.Json.Serialization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// The state that UpdateProfile reads: the token of the write that captured the profile.
    /// </summary>
    private struct ProfileWriteContext
    {
        public CancellationToken ct;
    }

    /// <summary>
    /// Source-generated JSON for the settings and preferences files. It sits inside the controller
    /// because Preferences is one of its private records.
    /// </summary>
    [JsonSerializable(typeof(ClientSettings))]
    [JsonSerializable(typeof(Preferences))]
    private sealed partial class ClientJsonContext : JsonSerializerContext;
}
