/*
 * Private nested types of ClientController that carry state between its other parts: immutable
 * records capture a scope or candidate as a set of values, and one small class holds mutable flags
 * for a single offline latency session. NodeSelectionScope only gains a hand-written Deconstruct
 * here.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private sealed partial record NodeSelectionScope
    {
        /// <summary>
        /// Lets callers unpack the scope into eight locals by position, so reordering these out
        /// parameters silently changes what existing deconstructing code binds to each name.
        /// </summary>
        public void Deconstruct(out string ProfileId, out string ProfileRevision, out string Identity,
            out long AuthenticationIntent, out string InventoryRevision, out ConnectionPhase Phase, out string Mode,
            out long ConnectionGeneration)
        {
            ProfileId = this.ProfileId;
            ProfileRevision = this.ProfileRevision;
            Identity = this.Identity;
            AuthenticationIntent = this.AuthenticationIntent;
            InventoryRevision = this.InventoryRevision;
            Phase = this.Phase;
            Mode = this.Mode;
            ConnectionGeneration = this.ConnectionGeneration;
        }
    }
    /// <summary>
    /// ScopeCurrent is a delegate, so whether the scope still holds is decided each time it is
    /// invoked, not when the record is created.
    /// </summary>
    private sealed record QueuedNotification(ScriptNotificationEvent Event, Func<bool> ScopeCurrent);
    private sealed record LatencyScope(StoredProfile Profile, ClientSettings Settings, string Identity, long Intent,
        string Revision, string Inventory, long Generation, ConnectionPhase Phase, long Lifecycle, string GeoRevision);
    /// <summary>
    /// The start and stop flags and GeoPlan can change after construction, while InventoryOnly,
    /// RefreshSources and SourceCount are init-only and fixed once the object exists.
    /// </summary>
    private sealed class OfflineLatencySession(string id, LatencyScope scope)
    {
        public string Id { get; } = id;
        public LatencyScope Scope { get; } = scope;
        public bool StartAttempted { get; set; }
        public bool StartConfirmed { get; set; }
        public bool StopFailed { get; set; }
        public bool InventoryOnly { get; init; }
        public bool RefreshSources { get; init; }
        public int SourceCount { get; init; }
        public GeoRuntimePlan? GeoPlan { get; set; }
    }
    /// <summary>
    /// Record equality compares BeforeProfiles by array reference, not element by element.
    /// </summary>
    private sealed record PortableCandidate(string Ticket, PortableProfileArchive.Plan Plan,
        StoredProfile[] BeforeProfiles, ClientSettings BeforeSettings, RewriteSettings BeforeRewrite,
        string? SelectedId, string AccountScope, string AccountIdentity, long Generation,
        NodeDetectionOptions BeforeDetection);
}
