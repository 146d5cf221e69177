/*
 * Handles profile and archive export, a two-step preview-then-apply import of portable and backup
 * archives, rewrite settings and certificate requests, and queuing of rewrite script cache clears.
 * Each handler returns true when it took the action and false otherwise, so a caller can offer one
 * request to several handlers in turn. Preview decodes and merges an archive into a plan and
 * stores it in portableCandidate with a fresh ticket and a capture of the current state. Apply
 * runs only when that ticket comes back and nothing in the capture has changed. Rewrite steps and
 * cache clears re-check cancellation and account intent after waiting.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Returns false for any action outside the portable and import set, leaving it to another
    /// handler.
    /// </summary>
    private async Task<bool> HandlePortableRequestAsync(ClientRequest request, CancellationToken ct)
    {
        switch (request.Action)
        {
            case ClientAction.ExportProfile:
            {
                var profile = profiles.FirstOrDefault(candidate => candidate.Id == request.Id)
                    ?? throw new InvalidOperationException(ProtectedText.ProfileNotFound());
                // A null expected revision skips the check; otherwise a revision that differs from
                // the stored profile's current revision aborts the export before any file is
                // written.
                if (request.ExpectedProfileRevision != null &&
                    request.ExpectedProfileRevision != ConfigurationEditing.Revision(profile))
                {
                    throw new InvalidOperationException(ProtectedText.ProfileChanged());
                }
                // The serialized profile is held as bytes so that the finally block can zero it
                // whether the write succeeds, throws or is cancelled.
                var content = Encoding.UTF8.GetBytes(ProfileFileResources.Content(profile));
                try
                {
                    await PortableProfileArchive.WriteAsync(request.Text ?? ProtectedText.Empty(), content, ct, null);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(content);
                }
                Set(Snapshot with { Notice = L.T(ProtectedText.ProfileExported()) }, false);
                return true;
            }
            case ClientAction.ExportBackup:
            case ClientAction.ExportPortable:
            {
                // Exporting before profiles are loaded would write an archive built from an empty
                // or partial list, so it is refused.
                if (!loaded)
                {
                    throw new InvalidOperationException(ProtectedText.ProfilesNotLoaded());
                }
                // The backup flag is true only for ExportBackup; ExportPortable encodes the same
                // inputs with the flag false.
                var archive = PortableProfileArchive.Encode(profiles, Snapshot.Settings, Snapshot.Rewrite,
                    request.Action == ClientAction.ExportBackup, Snapshot.NodeDetectionOptions);
                try
                {
                    await PortableProfileArchive.WriteAsync(request.Text ?? ProtectedText.Empty(), archive, ct, null);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(archive);
                }
                Set(Snapshot with { Notice = L.T(ProtectedText.ArchiveExported()) }, false);
                return true;
            }
            case ClientAction.PreviewBackup:
            case ClientAction.PreviewPortable:
            {
                // Any earlier candidate and preview are dropped before reading, so a failed read
                // or decode leaves no stale preview that could still be applied.
                RequirePortableDisconnected();
                CancelProfileRefresh(null);
                CancelNodeSourceRefresh();
                portableCandidate = null;
                Set(Snapshot with { PortablePreview = null }, false);
                // The raw archive bytes are zeroed once decoding finishes, even when Decode
                // throws.
                var data = await PortableProfileArchive.ReadAsync(request.Text ?? ProtectedText.Empty(), ct);
                PortableProfileArchive.Archive archive;
                try
                {
                    archive = PortableProfileArchive.Decode(data);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(data);
                }
                var backup = request.Action == ClientAction.PreviewBackup;
                var plan = PortableProfileArchive.Merge(archive, profiles, Snapshot.ProfileId, Snapshot.Settings,
                    Snapshot.Rewrite, backup, Snapshot.NodeDetectionOptions);
                // The ticket ties this preview to a later ApplyPortableImport, which must send it
                // back as request.Id.
                var ticket = Guid.NewGuid().ToString(ProtectedText.TicketFormat());
                // ToArray copies the current profile list, so later changes to profiles show up as
                // a mismatch at apply time instead of altering the capture.
                portableCandidate = new PortableCandidate(ticket, plan, profiles.ToArray(), Snapshot.Settings,
                    Snapshot.Rewrite, Snapshot.ProfileId, CurrentAccountScope, Snapshot.AutomationAccountIdentity,
                    Interlocked.Read(ref connectionGeneration), Snapshot.NodeDetectionOptions);
                Set(Snapshot with
                {
                    PortablePreview = new PortableImportPreview(ticket, Path.GetFileName(request.Text), backup,
                        plan.Added, plan.Conflicts, plan.ExcludedManaged, plan.Names, plan.Warnings),
                    Notice = null
                }, false);
                return true;
            }
            case ClientAction.CancelPortableImport:
                portableCandidate = null;
                Set(Snapshot with { PortablePreview = null }, false);
                return true;
            case ClientAction.ApplyPortableImport:
            {
                RequirePortableDisconnected();
                // The field is read once into a local so every check and the import below use the
                // same candidate.
                var candidate = portableCandidate;
                // Any change since preview (ticket, profiles, settings, rewrite, detection
                // options, selected profile, account or connection generation) discards the
                // preview and throws, because the plan was merged against the old state.
                if (candidate is null ||
                    candidate.Ticket != request.Id ||
                    !profiles.SequenceEqual(candidate.BeforeProfiles) ||
                    Snapshot.Settings != candidate.BeforeSettings ||
                    Snapshot.Rewrite != candidate.BeforeRewrite ||
                    Snapshot.NodeDetectionOptions != candidate.BeforeDetection ||
                    Snapshot.ProfileId != candidate.SelectedId ||
                    CurrentAccountScope != candidate.AccountScope ||
                    Snapshot.AutomationAccountIdentity != candidate.AccountIdentity ||
                    Interlocked.Read(ref connectionGeneration) != candidate.Generation)
                {
                    portableCandidate = null;
                    Set(Snapshot with { PortablePreview = null }, false);
                    throw new InvalidOperationException(ProtectedText.PortableImportStale());
                }
                // Background refreshes and connection recovery are cancelled before the import
                // writes, so they do not act on profiles while they are being replaced.
                CancelProfileRefresh(null);
                CancelNodeSourceRefresh();
                CancelConnectionRecovery(true, true);
                var warnings = await PortableImportAndSaveAsync(candidate.Plan, null, ct);
                // The candidate is cleared only after the import succeeds; if
                // PortableImportAndSaveAsync throws, portableCandidate stays set.
                portableCandidate = null;
                Set(Snapshot with
                {
                    PortablePreview = null,
                    Notice = WithFieldWarnings(L.T(ProtectedText.PortableImported()), warnings)
                }, false);
                return true;
            }
            case ClientAction.RetryPortableRecovery:
                await RecoverPortableImportIfNeededAsync(ct);
                return true;
            default:
                return false;
        }
    }

    private async Task<bool> HandleRewriteRequestAsync(ClientRequest request, CancellationToken ct)
    {
        // Only these actions are tied to an account; LoadRewriteSettings is not, so for it
        // EnsureCurrent checks cancellation alone.
        var scoped = request.Action is ClientAction.ValidateRewriteSettings
            or ClientAction.ApplyRewriteSettings
            or ClientAction.InstallRewriteCertificate
            or ClientAction.RemoveRewriteCertificate
            or ClientAction.ExportRewriteCertificate;
        // The intent is captured once, so every later check compares against the value in force
        // when the request began.
        var accountIntent = Volatile.Read(ref authenticationIntent);

        // EnsureCurrent runs before work, after each await, and is also passed as a callback into
        // the save, install, export and remove calls.
        void EnsureCurrent()
        {
            ct.ThrowIfCancellationRequested();
            if (scoped)
            {
                CheckRewriteCacheRequest(request, accountIntent);
            }
        }

        EnsureCurrent();
        switch (request.Action)
        {
            case ClientAction.LoadRewriteSettings:
            {
                var settings = await rewrite.LoadSettingsAsync(ct);
                EnsureCurrent();
                Set(Snapshot with { Rewrite = settings }, false);
                return true;
            }
            case ClientAction.ValidateRewriteSettings:
            {
                var settings = request.Rewrite ?? throw new InvalidDataException(ProtectedText.RewriteSettingsMissing());
                // The returned plan is discarded, so this call acts only as a check of the
                // settings against the mixed and controller ports; a missing controller port is
                // passed as 0.
                settings.GetRoutingPlan(new[]
                {
                    Snapshot.Settings.MixedPort,
                    Snapshot.Settings.ControllerPort.GetValueOrDefault()
                });
                await rewrite.ValidateAsync(settings, ct);
                EnsureCurrent();
                Set(Snapshot with { Notice = L.T(ProtectedText.RewriteSettingsValid()) }, false);
                return true;
            }
            case ClientAction.ApplyRewriteSettings:
            {
                RequireRewriteDisconnected();
                var settings = request.Rewrite ?? throw new InvalidDataException(ProtectedText.RewriteSettingsMissing());
                // The port and mode checks apply only when enabling; saving disabled settings
                // skips them.
                if (settings.Enabled)
                {
                    settings.GetRoutingPlan(new[]
                    {
                        Snapshot.Settings.MixedPort,
                        Snapshot.Settings.ControllerPort.GetValueOrDefault()
                    });
                    // Enabled rewrite requires the client mode to equal the rewrite mode value,
                    // otherwise nothing is saved.
                    if (Snapshot.Settings.Mode != ProtectedText.RewriteMode())
                    {
                        throw new InvalidDataException(ProtectedText.RewriteModeRequired());
                    }
                }
                await rewrite.SaveSettingsAsync(settings, ct, EnsureCurrent);
                EnsureCurrent();
                // Recovery is cancelled only after the save has succeeded and the request is still
                // current.
                CancelConnectionRecovery(true, true);
                Set(Snapshot with
                {
                    Rewrite = settings,
                    Notice = settings.Enabled
                        ? L.T(ProtectedText.RewriteEnabled())
                        : L.T(ProtectedText.RewriteDisabled())
                }, false);
                return true;
            }
            case ClientAction.InstallRewriteCertificate:
            {
                RequireRewriteDisconnected();
                var certificate = await rewrite.InstallCertificateAsync(ct, EnsureCurrent);
                EnsureCurrent();
                Set(Snapshot with
                {
                    Notice = L.F(ProtectedText.CertificateInstalled(), new object[] { certificate.NotAfter })
                }, false);
                return true;
            }
            // Unlike install and remove, exporting the certificate does not require a disconnected
            // state.
            case ClientAction.ExportRewriteCertificate:
                await rewrite.ExportCertificateAsync(request.Text ?? ProtectedText.Empty(), ct, EnsureCurrent);
                EnsureCurrent();
                Set(Snapshot with { Notice = L.T(ProtectedText.CertificateExported()) }, false);
                return true;
            case ClientAction.RemoveRewriteCertificate:
                RequireRewriteDisconnected();
                await rewrite.RemoveCertificateAsync(ct, EnsureCurrent);
                EnsureCurrent();
                CancelConnectionRecovery(true, true);
                Set(Snapshot with { Notice = L.T(ProtectedText.CertificateRemoved()) }, false);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Records a request to clear the rewrite script cache, or cancels a pending one, and performs
    /// the clear now only when no runtime session or connection transition is active.
    /// </summary>
    private async Task ClearRewriteScriptCacheAsync(ClientRequest request, CancellationToken ct)
    {
        var accountIntent = Volatile.Read(ref authenticationIntent);
        long intent;
        // Intent, pending, clearing and message fields are read and changed together under this
        // lock so a concurrent cancel cannot interleave with a new request.
        lock (rewriteCacheStateLock)
        {
            ct.ThrowIfCancellationRequested();
            CheckRewriteCacheRequest(request, accountIntent);
            // A cancel has an effect only while no clear is running; bumping rewriteCacheIntent
            // makes any queued clear holding the old number stale.
            if (request.Action == ClientAction.CancelRewriteScriptCacheClear)
            {
                if (!rewriteCacheClearing)
                {
                    rewriteCacheIntent++;
                    rewriteCachePending = false;
                    rewriteCacheMessage = ProtectedText.RewriteCacheClearCancelled();
                    Set(Snapshot, false);
                }
                return;
            }
            // A second request while a clear is already running is ignored.
            if (rewriteCacheClearing)
            {
                return;
            }
            // Each new request takes the next intent number, for example 4 becomes 5, and later
            // steps act only while that number is still current.
            intent = ++rewriteCacheIntent;
            rewriteCachePending = true;
            rewriteCacheAccount = request.ExpectedAccountIdentity;
            rewriteCacheMessage = ProtectedText.RewriteCacheClearPending();
            Set(Snapshot, false);
            // With a runtime session, a connect or disconnect in progress, or a pending stop
            // retry, the request is left pending and no clear happens here.
            if (rewrite.HasRuntimeSession ||
                Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Disconnecting ||
                Snapshot.NeedsStopRetry)
            {
                return;
            }
        }

        try
        {
            // After waiting for the shared operation semaphore, cancellation and account are
            // checked again, since either may have changed during the wait.
            await operation.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                CheckRewriteCacheRequest(request, accountIntent);
                await ClearRewriteScriptCacheAsync(true, intent);
            }
            finally
            {
                // The semaphore is released even when the check or the clear throws.
                operation.Release();
            }
        }
        catch (Exception) when (ct.IsCancellationRequested ||
                                request.ExpectedAccountIdentity != Snapshot.AutomationAccountIdentity ||
                                accountIntent != Volatile.Read(ref authenticationIntent))
        {
            // Reached only when the failure came with cancellation or an account change; other
            // exceptions propagate without touching the pending state.
            lock (rewriteCacheStateLock)
            {
                // The failure message is published only if this request is still the latest, no
                // clear is running and the controller is not being disposed.
                if (!disposing && intent == rewriteCacheIntent && !rewriteCacheClearing)
                {
                    rewriteCachePending = false;
                    rewriteCacheMessage = ProtectedText.RewriteCacheClearFailed();
                    Set(Snapshot, false);
                }
            }
            // The original exception is rethrown after the state update, so the caller still sees
            // the failure.
            throw;
        }
    }
}
