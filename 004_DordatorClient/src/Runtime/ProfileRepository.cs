/*
 * Stores the profile list as a single JSON index passed through Dpapi.Transform, inside a store
 * folder chosen by UserDataRepair, and turns a profile into a runtime core configuration. Loading
 * reads the latest saved index, turns it back into JSON, and binds each record through
 * ProfileOptionsCodec.ReadLocal and BindResources. Saving first validates every profile and then
 * writes a temporary file that is moved over the index. A write block found by CheckStartupAccess
 * is handed to the next save and cleared once that save succeeds. Rendering strips
 * profile-supplied keys and overlays client settings before the final policy validation.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using Dordator.Client.Localization;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ProfileRepository(string directory)
{
    private const string StoreName = "profiles";
    private const string IndexName = "profiles.json";
    private string Directory { get; } = directory;
    /// <summary>
    /// The active store folder is resolved on every access, not cached.
    /// </summary>
    private string IndexPath => Path.Combine(Dordator.Client.Storage.UserDataRepair.Active(Directory, StoreName), IndexName);
    private bool repairStartupWriteLock;
    /// <summary>
    /// The recorded value is passed to the next SaveAsync and reset only after that save completes.
    /// </summary>
    internal void CheckStartupAccess() =>
        repairStartupWriteLock = Dordator.Client.Storage.UserDataRepair.IsWriteBlocked(IndexPath);
    /// <summary>
    /// BindResources assigns this folder to every profile that has file resources.
    /// </summary>
    internal string ResourceDirectory => Path.Combine(Directory, "ProfileResources");

    public async Task<List<StoredProfile>> LoadAsync(CancellationToken ct)
    {
        // A missing index file yields null for that copy, and when nothing usable is found the
        // result is an empty list.
        return await Dordator.Client.Storage.UserDataRepair.ReadLatestSavedAsync(Directory, StoreName, async path =>
        {
            try
            {
                return Decode(await File.ReadAllBytesAsync(Path.Combine(path, IndexName), ct));
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Other read failures are wrapped with a localized message, keeping the original
                // as the inner exception.
                throw new IOException(L.T("profiles.loadRead"), ex);
            }
        }) ?? [];
    }

    private List<StoredProfile> Decode(byte[] stored)
    {
        // The Transform output is parsed as JSON below, so it holds the plaintext despite its
        // name; the finally block zeroes it even when parsing fails.
        var encrypted = Dpapi.Transform(stored, false);
        try
        {
            // The index must be a JSON array whose every entry is an object. Each entry is read
            // with ReadLocal and then bound to the resource folder.
            return ((JsonNode.Parse(encrypted) as JsonArray) ?? throw new InvalidDataException(L.T("profiles.managedData")))
                .Select(entry => BindResources(ProfileOptionsCodec.ReadLocal(entry as JsonObject ?? throw new InvalidDataException(L.T("common.error")))))
                .ToList();
        }
        catch (JsonException ex)
        {
            // Only JsonException is wrapped here; InvalidDataException from ReadLocal or
            // BindResources propagates unchanged.
            throw new InvalidDataException(L.T("profiles.loadDecrypt"), ex);
        }
        finally { CryptographicOperations.ZeroMemory(encrypted); }
    }

    public async Task SaveAsync(List<StoredProfile> profiles, CancellationToken ct,
        Action? beforeCommit = null)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // Every profile is validated before anything is written, so one bad profile leaves the
        // stored index untouched. Managed profiles skip the option checks.
        foreach (var profile in profiles) ProfileFileResources.Validate(profile);
        foreach (var profile in profiles.Where(p => !p.IsManaged))
        {
            ProfileOptionsCodec.Validate(profile.ProfileTransform);
            profile.SubscriptionDownload?.Validate();
        }
        var saved = profiles.Select(p => p.SavedSource());
        var json = JsonSerializer.SerializeToUtf8Bytes(saved);
        byte[] encrypted;
        // The plaintext JSON is zeroed even if the transform throws.
        try { encrypted = Dpapi.Transform(json, true); }
        finally { CryptographicOperations.ZeroMemory(json); }
        await Dordator.Client.Storage.UserDataRepair.WriteAsync(Directory, StoreName, async path =>
        {
            var target = Path.Combine(path, IndexName);
            // A fresh GUID in the temporary name keeps separate writes from using the same file.
            var temporary = target + ".writing-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temporary, encrypted, ct);
                // Cancellation is checked after the write and before the commit step, so a late
                // cancel leaves the existing index in place.
                ct.ThrowIfCancellationRequested();
                // The callback runs just before the index is replaced; if it throws, the move is
                // skipped and the temporary file is deleted.
                beforeCommit?.Invoke();
                File.Move(temporary, target, true);
            }
            finally
            {
                // After a successful move the temporary file is gone and File.Delete does not
                // throw for a missing file. Other delete failures are ignored.
                try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }, ct, repairStartupWriteLock, repairStartupWriteLock);
        repairStartupWriteLock = false;
    }

    internal StoredProfile BindResources(StoredProfile profile)
    {
        ProfileFileResources.Validate(profile);
        // Profiles without resources get a null directory, which clears any value read from
        // storage.
        return profile with { FileResourceDirectory = profile.FileResources is { Count: > 0 } ? ResourceDirectory : null };
    }

    public static string Render(StoredProfile profile, ClientSettings settings)
    {
        // Processing runs in a fixed order: geo sources are resolved, three keys are stripped,
        // client settings are applied, and then the policy validates the result and checks the
        // controller port.
        var root = Parse(profile.Content);
        GeoResourceSources.Resolve(root, settings.GeoUrls);
        GeoResourceSources.Policy(root, settings);
        foreach (var key in new[] { CoreConfigurationAttributes.BundledGeoDatabaseType, CoreConfigurationAttributes.Ntp, CoreConfigurationAttributes.CustomProfile })
        {
            root.Remove(key);
        }
        ApplyRuntimeSettings(root, settings, profile.IsManaged);
        var validated = CoreConfigurationPolicy.Validate(root.ToJsonString());
        CoreConfigurationPolicy.ValidateControllerPort(validated, settings.ControllerPort, null);
        return validated.ToJsonString();
    }

    internal static void ApplyRuntimeSettings(JsonObject root, ClientSettings settings, bool managed)
    {
        // The listed keys are removed so the profile cannot supply them; log level is set again
        // below from settings.
        root[CoreConfigurationAttributes.UnifiedDelay] = true;
        foreach (var key in new[] { CoreConfigurationAttributes.ExternalUi, CoreConfigurationAttributes.ExternalUiName,
            CoreConfigurationAttributes.ExternalUiUrl, CoreConfigurationAttributes.NameServer,
            CoreConfigurationAttributes.ExternalControllerUnix, CoreConfigurationAttributes.ExternalControllerPipe,
            CoreConfigurationAttributes.AllowPrivateNetwork, CoreConfigurationAttributes.DefaultNameServer,
            CoreConfigurationAttributes.LogLevel })
        {
            root.Remove(key);
        }
        // Only when proxy providers exist: each proxy without a detour gets a direct one if it has
        // a non-empty use list, or Proxy set to true, or Dialer set to true. For example, a proxy
        // with an empty use list and neither flag is skipped.
        if (root[CoreConfigurationAttributes.ProxyProviders] is JsonObject providers && providers.Count > 0)
        {
            if (root["proxies"] is JsonArray proxies)
            {
                foreach (var proxy in proxies.OfType<JsonObject>())
                {
                    if (!proxy.ContainsKey(CoreConfigurationAttributes.Detour))
                    {
                        var use = proxy[CoreConfigurationAttributes.Use] as JsonArray;
                        if ((use is null || use.Count == 0)
                            && ((proxy[CoreConfigurationAttributes.Proxy] is not JsonNode explicitProxy)
                                || explicitProxy.GetValueKind() != JsonValueKind.True)
                            && ((proxy[CoreConfigurationAttributes.Dialer] is not JsonNode explicitDialer)
                                || explicitDialer.GetValueKind() != JsonValueKind.True))
                            continue;
                        proxy[CoreConfigurationAttributes.Detour] = CoreConfigurationAttributes.Direct;
                    }
                }
            }
        }
        // Client-owned runtime settings override the values in the profile.
        InboundConfiguration.Apply(root, settings);
        // An invalid level throws before anything further is written.
        if (!CoreLogPrivacy.IsValidLevel(settings.LogLevel)) throw new InvalidDataException(L.T("profiles.logInvalid"));
        root[CoreConfigurationAttributes.LogLevel] = settings.LogLevel;
        root[CoreConfigurationAttributes.MixedPort] = settings.MixedPort;
        root[CoreConfigurationAttributes.AllowLan] = settings.AllowLan;
        root[CoreConfigurationAttributes.Mode] = settings.Mode;
        root[CoreConfigurationAttributes.Ipv6] = settings.Ipv6;
        // Apply only switch-owned TUN values.
        var transientTun = new JsonObject
        {
            [CoreConfigurationAttributes.Enable] = settings.TunEnabled,
            [CoreConfigurationAttributes.TunStack] = CoreConfigurationAttributes.System,
            [CoreConfigurationAttributes.AutoRoute] = true,
            [CoreConfigurationAttributes.AutoDetectInterface] = true,
            [CoreConfigurationAttributes.TunDnsHijack] = new JsonArray(CoreConfigurationAttributes.ValueAny),
        };
        // With TUN enabled, the listed keys from a profile tun object overwrite the defaults, and
        // a non-object tun throws. With TUN disabled, the profile tun is replaced by the defaults
        // with enable false.
        if (settings.TunEnabled && root[CoreConfigurationAttributes.Tun] is JsonNode existingTun)
        {
            if (existingTun is not JsonObject tunObject)
                throw new InvalidDataException(L.T("profiles.tunInvalid"));
            foreach (var key in new[] { CoreConfigurationAttributes.TunStack, CoreConfigurationAttributes.TunDevice, CoreConfigurationAttributes.TunMtu, CoreConfigurationAttributes.RouteExcludeAddress, CoreConfigurationAttributes.TunDnsHijack, CoreConfigurationAttributes.AutoRoute, CoreConfigurationAttributes.AutoDetectInterface })
            {
                if (tunObject[key] is JsonNode value) transientTun[key] = value.DeepClone();
            }
        }
        // TunOptions are applied after the profile values, so they take precedence.
        if (settings.TunEnabled) settings.TunOptions?.Apply(transientTun);
        root[CoreConfigurationAttributes.Tun] = transientTun;
        ConfigurationEditing.ApplyDns(root, settings, managed);
        if (settings.TunEnabled)
        {
            // A DNS section is created if missing; if it exists but is not an object, ApplyTunDns
            // is skipped.
            root[CoreConfigurationAttributes.Dns] ??= new JsonObject();
            if (root[CoreConfigurationAttributes.Dns] is JsonObject dns) ApplyTunDns(dns, settings.Ipv6);
        }
        // The migration runs last, on the fully overlaid configuration.
        UpstreamProfileMigration.Apply(root);
    }

    internal static void ApplyTunDns(JsonObject dns, bool ipv6)
    {
        dns[CoreConfigurationAttributes.Enable] = true;
        // TryAdd keeps an ipv6 value already in the DNS section.
        dns.TryAdd(CoreConfigurationAttributes.Ipv6, ipv6);
        // The default IPv6 fake-IP range is added only when ipv6 is on in both the argument and
        // the section, the enhanced mode is fake-ip in any letter case, and no range is set.
        if (ipv6 && dns[CoreConfigurationAttributes.Ipv6] is JsonValue enabled
            && enabled.TryGetValue<bool>(out var ipv6Enabled) && ipv6Enabled
            && string.Equals(dns[CoreConfigurationAttributes.EnhancedMode]?.ToString(),
                CoreConfigurationAttributes.FakeIp, StringComparison.OrdinalIgnoreCase)
            && !dns.ContainsKey(CoreConfigurationAttributes.FakeIpRange6))
            dns[CoreConfigurationAttributes.FakeIpRange6] = CoreConfigurationAttributes.DefaultFakeIpRange6;
        // Defaults fill a missing or empty array; a value of another kind is left as it is.
        if (dns[CoreConfigurationAttributes.DefaultNameServer] is null or JsonArray { Count: 0 })
            dns[CoreConfigurationAttributes.DefaultNameServer] = new JsonArray("119.29.29.29", "223.5.5.5");
        if (dns[CoreConfigurationAttributes.ProxyServerNameServer] is null or JsonArray { Count: 0 })
            dns[CoreConfigurationAttributes.ProxyServerNameServer] =
                new JsonArray("https://dns.alidns.com/dns-query", "https://doh.pub/dns-query");
    }

    /// <summary>
    /// The download goes entirely through OrdinarySubscriptionDownload.FetchAsync, with no extra
    /// handling here.
    /// </summary>
    public static Task<string> DownloadAsync(Uri address, CancellationToken ct) =>
        OrdinarySubscriptionDownload.FetchAsync(address, ct: ct);
}
