using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Backend;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime
{
    public sealed partial class ClientController : IClientController, IAsyncDisposable
    {
        private sealed partial class chp
        {
            public chpState kwq;
            public CancellationTokenSource download;

            /// <summary>
            /// Runs runtime preparation with the shared operation lock released, so other
            /// operations are not blocked while it waits on the download token.
            /// </summary>
            private async Task<string> chq(StoredProfile candidate)
            {
                kwq.kwo.operation.Release();
                try
                {
                    return await kwq.kwo.PrepareRuntimeAsync(candidate, kwq.scope.Settings, download.Token, null);
                }
                finally
                {
                    // Reacquires the lock even if preparation throws or is cancelled, and ignores
                    // cancellation here, so the caller always resumes holding it.
                    await kwq.kwo.operation.WaitAsync(CancellationToken.None);
                    // Called only after the lock is held again.
                    kwq.kwp();
                }
            }
        }

        /// <summary>The captured state that chp's preparation runs under; kwp re-checks it once the lock is held again.</summary>
        private sealed class chpState
        {
            public ClientController kwo;
            public (StoredProfile Profile, ClientSettings Settings) scope;
            public Action kwp;
        }

        private sealed class chr
        {
            public ClientController kxa;

            public int pageSize;

            public PanelSession session;

            public CancellationToken ct;

            public chr()
            {
            }

            internal Task<RecordPage> kxb(int page)
            {
                return kxa.backend.TicketsPageAsync(page, pageSize, session, ct);
            }
        }

        private sealed class chs
        {
            public TicketItem item;

            public TicketMutationResult result;

            public chs()
            {
            }

            internal bool kxc(TicketItem t)
            {
                return t.Id == item.Id;
            }

            internal TicketItem kxd(TicketItem t)
            {
                // Swaps in the updated ticket by Id and leaves every other ticket unchanged.
                return t.Id == item.Id ? item : t;
            }
        }

        private sealed class cht
        {
            public string reply;

            public chs kxe;

            public cht()
            {
            }

            internal bool kxf(TicketMessageItem m)
            {
                // Matches only the user's own replies with the same text that were not already
                // present before the mutation. If PreviousMatchingReplies is null the comparison
                // is not false, so nothing matches.
                return m.IsMe == true && m.Text == reply
                       && kxe.result.PreviousMatchingReplies?.Contains(m.Id) == false;
            }
        }

        private sealed class chu
        {
            public string ticketId;

            public string text;

            public chu()
            {
            }

            internal bool kxg(TicketItem t)
            {
                return t.Id == ticketId;
            }

            internal bool kxh(TicketMessageItem m)
            {
                return m.IsMe == true && m.Text == text;
            }
        }

        private sealed class chv
        {
            public ClientController kxi;

            public ClientRequest request;

            public chv()
            {
            }
        }

        private sealed class chy
        {
            public ClientController kxv;

            public CancellationToken ct;

            public chy()
            {
            }

            /// <summary>
            /// Returns false and changes nothing when there is no block reason; otherwise clears
            /// the blocked workspace and returns true.
            /// </summary>
            internal bool kxw()
            {
                string reason = kxv.ManagedWorkspaceBlockReason();
                if (reason is null) return false;
                kxv.CancelConnectionRecovery(true, true);
                // Clears the selection only when the selected profile is managed, so an unmanaged
                // selection survives.
                if (kxv.profiles.Any(kxx))
                    kxv.Set(kxv.Snapshot with { ProfileId = string.Empty }, false);
                kxv.UpdateProfiles();
                // Marks the account ready and clears any node sync failure, so the block reason is
                // the notice that is shown.
                kxv.Set(kxv.Snapshot with
                {
                    IsAccountReady = true,
                    AccountNodeSyncFailed = false,
                    AccountNodeSyncIssue = null,
                    Notice = reason
                }, false);
                return true;
            }

            internal bool kxx(StoredProfile x)
            {
                return x.Id == kxv.Snapshot.ProfileId && x.IsManaged;
            }
        }

        private sealed class chz
        {
            public ManagedClient client;

            public PanelSubscription subscription;

            public PanelSession session;

            public string expectedScope;

            public chy kxy;

            public chz()
            {
            }

            internal Task<string> kxz()
            {
                return client.DownloadConfigurationAsync(subscription.Id, session, kxy.ct);
            }

            internal bool kya(StoredProfile x)
            {
                // Selects managed profiles that belong to the expected account scope only.
                return x.IsManaged && x.AccountScope == expectedScope;
            }
        }
    }
}
