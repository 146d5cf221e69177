/*
 * Small captured-state objects that carry values into the controller's asynchronous ticket and
 * managed-workspace work. UnlockedPreparation lets runtime preparation run without holding the
 * controller's operation semaphore, then takes it back and reruns a recheck callback. The ticket
 * classes fetch pages and pick out tickets or replies by id and text. The workspace classes apply
 * a block reason and download managed configuration. Both workspace classes use the cancellation
 * token held by ManagedWorkspaceBlock.
 */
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
        private sealed partial class UnlockedPreparation
        {
            public UnlockedPreparationState state;
            public CancellationTokenSource download;

            /// <summary>
            /// The caller must hold operation on entry, because it is released first so other
            /// operations can run during preparation. The finally block waits for it again and then
            /// calls recheck, so the caller holds the lock on return even after an exception or
            /// cancellation. Recheck runs because the captured profile and settings may have
            /// changed while the lock was free.
            /// </summary>
            private async Task<string> PrepareUnlockedAsync(StoredProfile candidate)
            {
                state.owner.operation.Release();
                try
                {
                    return await state.owner.PrepareRuntimeAsync(candidate, state.scope.Settings, download.Token, null);
                }
                finally
                {
                    // CancellationToken.None keeps this wait from being cancelled, so the finally
                    // block never exits without taking the lock back.
                    await state.owner.operation.WaitAsync(CancellationToken.None);
                    state.recheck();
                }
            }
        }

        /// <summary>The captured state that an unlocked preparation runs under; recheck checks it again once the lock is held again.</summary>
        private sealed class UnlockedPreparationState
        {
            public ClientController owner;
            public (StoredProfile Profile, ClientSettings Settings) scope;
            public Action recheck;
        }

        private sealed class TicketPageFetch
        {
            public ClientController owner;

            public int pageSize;

            public PanelSession session;

            public CancellationToken ct;

            public TicketPageFetch()
            {
            }

            /// <summary>
            /// Page size, session and token are fixed when this object is built, so only the page
            /// number changes from call to call.
            /// </summary>
            internal Task<RecordPage> FetchPageAsync(int page)
            {
                return owner.backend.TicketsPageAsync(page, pageSize, session, ct);
            }
        }

        private sealed class TicketUpdateMatch
        {
            public TicketItem item;

            public TicketMutationResult result;

            public TicketUpdateMatch()
            {
            }

            internal bool IsUpdated(TicketItem t)
            {
                return t.Id == item.Id;
            }

            internal TicketItem ReplaceUpdated(TicketItem t)
            {
                // This runs once per list element. The element whose Id matches is swapped for the
                // updated item, and every other element comes back unchanged.
                return t.Id == item.Id ? item : t;
            }
        }

        private sealed class ReplyAfterUpdateMatch
        {
            public string reply;

            public TicketUpdateMatch update;

            public ReplyAfterUpdateMatch()
            {
            }

            /// <summary>
            /// A message counts as new only if it is the user's own, its text equals the reply, and
            /// its Id was not among the previous matching replies. If that list is null, the left
            /// side is null, which is not equal to false, so no message matches.
            /// </summary>
            internal bool IsNewReply(TicketMessageItem m)
            {
                return m.IsMe == true && m.Text == reply
                       && update.result.PreviousMatchingReplies?.Contains(m.Id) == false;
            }
        }

        private sealed class TicketReplyMatch
        {
            public string ticketId;

            public string text;

            public TicketReplyMatch()
            {
            }

            internal bool IsTicket(TicketItem t)
            {
                return t.Id == ticketId;
            }

            internal bool IsOwnReply(TicketMessageItem m)
            {
                return m.IsMe == true && m.Text == text;
            }
        }

        private sealed class RequestClosure
        {
            public ClientController owner;

            public ClientRequest request;

            public RequestClosure()
            {
            }
        }

        private sealed class ManagedWorkspaceBlock
        {
            public ClientController owner;

            public CancellationToken ct;

            public ManagedWorkspaceBlock()
            {
            }

            /// <summary>
            /// When there is no block reason, this returns false and changes nothing. Otherwise it
            /// stops connection recovery and clears the selection if the selected profile is
            /// managed. It then refreshes the profile list and publishes the reason as a notice
            /// with the account marked ready.
            /// </summary>
            internal bool ApplyBlock()
            {
                string reason = owner.ManagedWorkspaceBlockReason();
                if (reason is null) return false;
                owner.CancelConnectionRecovery(true, true);
                if (owner.profiles.Any(IsSelectedManaged))
                    owner.Set(owner.Snapshot with { ProfileId = string.Empty }, false);
                owner.UpdateProfiles();
                owner.Set(owner.Snapshot with
                {
                    IsAccountReady = true,
                    AccountNodeSyncFailed = false,
                    AccountNodeSyncIssue = null,
                    Notice = reason
                }, false);
                return true;
            }

            internal bool IsSelectedManaged(StoredProfile x)
            {
                return x.Id == owner.Snapshot.ProfileId && x.IsManaged;
            }
        }

        private sealed class ManagedConfigurationFetch
        {
            public ManagedClient client;

            public PanelSubscription subscription;

            public PanelSession session;

            public string expectedScope;

            public ManagedWorkspaceBlock block;

            public ManagedConfigurationFetch()
            {
            }

            internal Task<string> DownloadAsync()
            {
                return client.DownloadConfigurationAsync(subscription.Id, session, block.ct);
            }

            /// <summary>
            /// Only managed profiles can match. An unmanaged profile with the same AccountScope is
            /// excluded.
            /// </summary>
            internal bool InExpectedScope(StoredProfile x)
            {
                return x.IsManaged && x.AccountScope == expectedScope;
            }
        }
    }
}
