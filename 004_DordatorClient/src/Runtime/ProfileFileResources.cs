/*
 * Moves inline proxy and rule provider payloads out of a stored profile into separate files, and
 * reads them back in. Validate checks a profile's resource list. Active keeps only the entries
 * whose provider node still refers to its file. Content and Apply read each active file within
 * size limits and swap the node for the materialized provider. Stage writes new files for the
 * chosen providers and rewrites the profile; it deletes them on dispose unless Commit was called.
 * The same file also decides which override replaces a profile's nodes, and reads, checks and
 * writes the transform and download option JSON.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// Record struct equality compares Section and Name, so Distinct treats two ids with the same pair
/// as one provider.
/// </summary>
internal readonly record struct ProviderSourceId(string Section, string Name);

/// <summary>
/// Moves inline provider payloads into local files referenced by the profile.
/// Staging is transactional: files that were not committed are deleted on dispose.
/// </summary>
internal static class ProfileFileResources
{
  /// <summary>Rejects file resources on managed or account-scoped profiles,
  /// unknown sections, malformed ids and duplicates.</summary>
  internal static void Validate(StoredProfile profile)
  {
    // An empty or null list always passes, even on a managed profile.
    var resources = profile.FileResources;
    if (resources is not { Count: > 0 }) return;
    // Also fails on duplicates. Two entries with the same section and name fail, and so do two ids
    // that differ only in letter case.
    if (profile.IsManaged || profile.AccountScope is not null ||
        resources.Any(r => r is null ||
            r.Section is not (Mihomo.ProviderAssets.Proxy or
                Mihomo.ProviderAssets.Rule) ||
            string.IsNullOrEmpty(r.Name) ||
            !Guid.TryParseExact(r.Id, LifecycleBoundary.L06,
                                out _)) ||
        resources.Select(r =>
            new ProviderSourceId(r.Section, r.Name)).Distinct().Count() !=
            resources.Count ||
        resources.Select(r => r.Id).Distinct(
            StringComparer.OrdinalIgnoreCase).Count() != resources.Count)
      throw new InvalidDataException(LifecycleBoundary.L07);
  }

  internal static IReadOnlyList<ProfileFileResource> Active(
      StoredProfile profile, JsonObject source)
  {
    // Validate runs first, so every entry checked below has a known section, a non-empty name and
    // a parseable id.
    Validate(profile);
    // The resource is kept only while its provider node exists as an object whose L08 field equals
    // L09 and whose L10 field equals the id plus L11. Other resources are skipped rather than
    // reported, and a null list yields an empty array.
    return profile.FileResources?.Where(r =>
        source[r.Section]?[r.Name] is JsonObject node &&
        node[LifecycleBoundary.L08]?.ToString() == LifecycleBoundary.L09 &&
        node[LifecycleBoundary.L10]?.ToString() ==
            r.Id + LifecycleBoundary.L11).ToArray()
        ?? [];
  }

  /// <summary>Returns the profile content with its active file resources
  /// inlined, within a 16 MiB aggregate limit.</summary>
  internal static string Content(StoredProfile profile)
  {
    var resources = profile.FileResources;
    // With no resources the stored text is returned as is, without being parsed.
    if (resources is not { Count: > 0 }) return profile.Content;
    var root = ProfilePreparation.ParseImport(profile.Content);
    // Apply mutates root in place; the inlined result is serialized afterwards.
    Apply(profile, root);
    return root.ToJsonString();
  }

  internal static void Apply(StoredProfile profile, JsonObject root)
  {
    // Every listed failure becomes one InvalidDataException with a fixed message, and the inner
    // exception is dropped. Other exception types pass through unchanged.
    try { ApplyCore(profile, root); }
    catch (Exception ex) when (ex is InvalidDataException or IOException or
        UnauthorizedAccessException or JsonException or
        YamlDotNet.Core.YamlException or InvalidOperationException or
        FormatException or OverflowException)
    { throw new InvalidDataException(LifecycleBoundary.L12); }
  }

  static void ApplyCore(StoredProfile profile, JsonObject root)
  {
    var resources = Active(profile, root);
    // FileResourceDirectory is only needed when at least one resource is active.
    if (resources.Count == 0) return;
    var directory = profile.FileResourceDirectory ??
        throw new InvalidDataException(LifecycleBoundary.L13);
    using var directoryHandle = ProviderMaterialCache
        .DirectoryScope.Open(directory, false);
    long aggregate = 0;
    foreach (var resource in resources)
    {
      // The null-forgiving operators rely on Active having confirmed this node is a JsonObject.
      var node = root[resource.Section]![resource.Name]!.AsObject();
      // The node is rejected if it has any key from L14, or if L15 is present with a value other
      // than L16.
      if (LifecycleBoundary.L14.Any(node.ContainsKey) ||
          node[LifecycleBoundary.L15]?.ToString() is not
              (null or LifecycleBoundary.L16))
        throw new InvalidDataException(LifecycleBoundary.L17);
      using var fileHandle = ProviderMaterialCache.OpenFile(
          Path.Combine(directory, resource.Id + LifecycleBoundary.L18),
          false, false);
      using var stream = new FileStream(
          fileHandle, FileAccess.Read, 8 * 1024, true);
      // The per-file limit starts at 16 MiB and a valid L19 on the node can only lower it. For
      // example, 1048576 gives 1 MiB, 0 keeps 16 MiB, and 100 MiB is clamped to 16 MiB, which also
      // keeps the int cast in range. A negative or non-numeric value throws.
      var limit = 16 * 1024 * 1024;
      if (node[LifecycleBoundary.L19] is { } max)
      {
        if (!long.TryParse(max.ToString(), out var parsed) || parsed < 0)
          throw new InvalidDataException(LifecycleBoundary.L20);
        if (parsed > 0) limit = (int)Math.Min(limit, parsed);
      }
      // The aggregate only grows once the per-file check passes, because || stops early. With
      // three 6 MiB files, the third pushes the total to 18 MiB and throws.
      if (stream.Length > limit ||
          (aggregate += stream.Length) > 16L * 1024 * 1024)
        throw new InvalidDataException(LifecycleBoundary.L21);
      // The checks above keep Length at or under 16 MiB, so the checked cast cannot overflow here.
      var raw = new byte[checked((int)stream.Length)];
      try
      {
        // If the file holds fewer bytes than Length, ReadExactly throws EndOfStreamException, an
        // IOException, which Apply then maps.
        stream.ReadExactly(raw);
        var file = BoundedFileReader.Decode(raw);
        // A proxy provider file must not declare providers itself.
        if (resource.Section == Mihomo.ProviderAssets.Proxy)
        {
          var nested = ProfilePreparation.ParseImport(file);
          if (nested.ContainsKey(Mihomo.ProviderAssets.Proxy) ||
              nested.ContainsKey(Mihomo.ProviderAssets.Rule))
            throw new InvalidDataException(LifecycleBoundary.L22);
        }
        // The replacement is built from the original node and the decoded file text, so any
        // remaining node fields are given to MaterializeProvider.
        root[resource.Section]![resource.Name] =
            ProfilePreparation.MaterializeProvider(
                resource.Section, node, file);
      }
      finally { CryptographicOperations.ZeroMemory(raw); }
    }
    // Inlining can push the whole config past 16 MiB even when the files alone stay within the
    // aggregate, so the serialized UTF-8 size is checked as well.
    if (System.Text.Encoding.UTF8.GetByteCount(root.ToJsonString()) >
        16 * 1024 * 1024)
      throw new InvalidDataException(LifecycleBoundary.L23);
  }

  /// <summary>
  /// Holds the paths this stage created and a committed flag. Profile starts as the given profile
  /// and is replaced only when every source has been staged.
  /// </summary>
  internal sealed class Stage : IDisposable
  {
    readonly string directory;
    readonly List<string> created = [];
    bool committed;

    internal Stage(StoredProfile profile, string directory,
        IReadOnlyList<ProviderSourceId> sources)
    {
      this.directory = directory;
      Profile = profile;
      // With no sources, Profile stays the original, no file is created and Dispose does nothing.
      if (sources.Count == 0) return;
      using var directoryHandle = ProviderMaterialCache
          .DirectoryScope.Open(directory, true);
      // Any failure below, including the final Validate, disposes the stage and so deletes the
      // files created so far, then rethrows.
      try
      {
        var root = ProfilePreparation.ParseImport(profile.Content);
        var resources = new List<ProfileFileResource>();
        // Duplicate section and name pairs collapse here, so each provider gets exactly one file.
        foreach (var source in sources.Distinct())
        {
          // The provider must exist as an object, have L25 equal to L26, and carry an L27 array.
          // Otherwise staging stops.
          var node = root[source.Section]?[source.Name] as JsonObject ??
              throw new InvalidDataException(LifecycleBoundary.L24);
          if (node[LifecycleBoundary.L25]?.ToString() !=
                  LifecycleBoundary.L26 ||
              node[LifecycleBoundary.L27] is not JsonArray origins)
            throw new InvalidDataException(LifecycleBoundary.L28);
          // A fresh GUID per provider names the file; the same id is written into the node and the
          // resource record.
          var id = Guid.NewGuid().ToString(LifecycleBoundary.L29);
          var path = Path.Combine(directory, id + LifecycleBoundary.L30);
          // The top-level key of the written payload depends on whether the provider is a proxy or
          // a rule provider.
          var generated = (source.Section ==
                Mihomo.ProviderAssets.Proxy
                ? LifecycleBoundary.L31
                : LifecycleBoundary.L32);
          // DeepClone is required because a JsonNode can have only one parent, and origins still
          // belongs to node.
          var payload = new JsonObject { [generated] = origins.DeepClone() };
          var bytes = System.Text.Encoding.UTF8
              .GetBytes(payload.ToJsonString());
          try
          {
            // The size check sits inside the try so the encoded bytes are still zeroed when it
            // throws.
            if (bytes.Length > 16 * 1024 * 1024)
              throw new InvalidDataException(LifecycleBoundary.L33);
            using var handle = ProviderMaterialCache
                .CreateCandidate(path);
            // The path is recorded right after creation and before writing, so a failed write
            // still leaves the partial file for Dispose to delete.
            created.Add(path);
            using var stream = new FileStream(handle, FileAccess.Write,
                8 * 1024, true);
            stream.Write(bytes);
            // Flush(true) also flushes the operating system buffers to disk before the profile is
            // rewritten to point at the file.
            stream.Flush(true);
          }
          finally { CryptographicOperations.ZeroMemory(bytes); }
          // The node is turned from inline data into a file reference: L34 is dropped, and L35 and
          // L37 are set to the new id plus L38. Rule providers additionally get L39.
          node.Remove(LifecycleBoundary.L34);
          node[LifecycleBoundary.L35] = LifecycleBoundary.L36;
          node[LifecycleBoundary.L37] = id + LifecycleBoundary.L38;
          if (source.Section == Mihomo.ProviderAssets.Rule)
            node[LifecycleBoundary.L39] =
                LifecycleBoundary.L40;
          resources.Add(new ProfileFileResource(source.Section, source.Name, id));
        }
        // Profile changes only after all sources succeed, so a throwing constructor never exposes
        // a half-rewritten profile.
        Profile = profile with
        {
          Content = root.ToJsonString(),
          FileResources = resources,
          FileResourceDirectory = directory
        };
        Validate(Profile);
      }
      catch { Dispose(); throw; }
    }

    internal StoredProfile Profile { get; private set; }
    /// <summary>
    /// Without this call, Dispose deletes every file the stage created.
    /// </summary>
    internal void Commit() => committed = true;

    public void Dispose()
    {
      // Once committed, or with nothing created, Dispose returns at once. A second Dispose after a
      // full cleanup also returns, because created is empty.
      if (committed || created.Count == 0) return;
      using var directoryHandle = ProviderMaterialCache
          .DirectoryScope.Open(directory, false);
      // The loop walks a copy because paths are removed inside it. A path is removed only after
      // its delete succeeds, so if one throws, the rest remain for a later Dispose.
      foreach (var path in created.ToArray())
      {
        using var handle = ProviderMaterialCache.OpenFile(
            path, false, true);
        ProviderMaterialCache.DeleteCandidate(handle);
        created.Remove(path);
      }
    }
  }
}

/// <summary>Reports which override replaces the subscription's nodes.</summary>
internal static class ProfileNodeSource
{
  internal const string Global = "编辑全局覆写";
  internal const string Subscription = "编辑订阅覆写";

  /// <summary>The global override wins over the subscription override;
  /// <c>null</c> when neither replaces the nodes.</summary>
  internal static string Replacement(StoredProfile profile,
      Dordator.Client.UI.ClientSettings settings)
  {
    // Managed profiles never report a replacement.
    if (profile.IsManaged) return null;
    // The global override is checked first; when it replaces nodes, the subscription override is
    // not examined at all.
    if (ReplacesNodes(settings.ConfigOverride))
      return LifecycleBoundary.L72;
    // A subscription override that lacks the node key cannot replace nodes, so preparation is
    // skipped.
    if (!ReplacesNodes(profile.ProfileTransform?.SubscriptionOverride))
      return null;
    try
    {
      var probe = profile;
      // The global override is set to L73 for this probe only, so the result reflects the
      // subscription override alone.
      var withoutGlobal = settings with { ConfigOverride = LifecycleBoundary.L73 };
      // Preparation failures of the listed kinds report no replacement instead of failing.
      return ProfilePreparation.PrepareSource(probe, withoutGlobal)
          .SubscriptionOverrideApplied ? LifecycleBoundary.L74 : null;
    }
    catch (Exception ex) when (ex is InvalidDataException or
        JsonException or InvalidOperationException or
        YamlDotNet.Core.YamlException) { return null; }
  }

  /// <summary>
  /// Blank text and text that fails to parse count as not replacing nodes. Otherwise the result is
  /// whether the parsed top level has the L75 key.
  /// </summary>
  static bool ReplacesNodes(string text)
  {
    if (string.IsNullOrWhiteSpace(text)) return false;
    try
    {
      return ProfileRepository.Parse(text).ContainsKey(LifecycleBoundary.L75);
    }
    catch (Exception ex) when (ex is InvalidDataException or
        JsonException or YamlDotNet.Core.YamlException)
    { return false; }
  }

}

/// <summary>Strict JSON codec for the profile transform and subscription
/// download options. A field of the wrong shape or range becomes an
/// InvalidDataException.</summary>
internal static class ProfileOptionsCodec
{
  /// <summary>
  /// local picks the key names of a local record instead of the wire keys. A null node gives null.
  /// Missing fields default: Content and SubscriptionOverride to "", IncludeDirect to true, and
  /// TemplateUrl to null.
  /// </summary>
  internal static ProfileTransform ReadTransform(JsonNode node,
      bool local = false)
  {
    if (node is null) return null;
    try
    {
      var o = node as JsonObject ?? throw new InvalidDataException(
          L.T(LifecycleBoundary.L76));
      var transform = new ProfileTransform
      {
        Content = o[local ? LifecycleBoundary.L77 : LifecycleBoundary.L78]?.GetValue<string>() ?? "",
        TemplateUrl = o[local ? LifecycleBoundary.L79 : LifecycleBoundary.L80]?.GetValue<string>(),
        IncludeDirect = o[local ? LifecycleBoundary.L81 : LifecycleBoundary.L82]?.GetValue<bool>() ?? true,
        SubscriptionOverride = o[local ? LifecycleBoundary.L83 : LifecycleBoundary.L84]?.GetValue<string>() ?? ""
      };
      // A value of the wrong JSON kind makes GetValue throw InvalidOperationException or
      // FormatException, which becomes InvalidDataException below; size and URL limits are checked
      // here.
      Validate(transform);
      return transform;
    }
    catch (Exception ex) when (ex is InvalidOperationException
                                   or FormatException)
    { throw new InvalidDataException(L.T(LifecycleBoundary.L85)); }
  }

  internal static SubscriptionDownloadOptions ReadDownload(
      JsonNode node, bool local = false)
  {
    if (node is null) return null;
    try
    {
      var o = node as JsonObject ?? throw new InvalidDataException(
          L.T(LifecycleBoundary.L86));
      // Both keys are looked up with the same local or wire naming as the rest of the object.
      var timeout = o[local ? LifecycleBoundary.L87 : LifecycleBoundary.L88];
      var fallback = o[local ? LifecycleBoundary.L89 : LifecycleBoundary.L90];
      // Both keys are required rather than treated as .NET defaults.
      if (timeout is null || fallback is null)
        throw new InvalidDataException(
            L.T(LifecycleBoundary.L91));
      var options = new SubscriptionDownloadOptions
      {
        TimeoutSeconds = timeout.GetValue<double>(),
        UseFallback = fallback.GetValue<bool>(),
        Path = o[local ? LifecycleBoundary.L92 : LifecycleBoundary.L93]?.GetValue<string>()
      };
      options.Validate();
      return options;
    }
    catch (Exception ex) when (ex is InvalidOperationException
                                   or FormatException or OverflowException)
    { throw new InvalidDataException(L.T(LifecycleBoundary.L94)); }
  }

  internal static JsonObject TransformNode(ProfileTransform value)
  {
    // Validate runs before writing, so an out-of-range transform throws instead of being
    // serialized.
    if (value is null) return null;
    Validate(value);
    var o = new JsonObject
    {
      [LifecycleBoundary.L95] = value.Content,
      [LifecycleBoundary.L96] = value.IncludeDirect,
      [LifecycleBoundary.L97] = value.SubscriptionOverride
    };
    // TemplateUrl is written only when set; Content, IncludeDirect and SubscriptionOverride are
    // always written.
    if (value.TemplateUrl is not null)
      o[LifecycleBoundary.L98] = value.TemplateUrl;
    return o;
  }

  internal static JsonObject DownloadNode(SubscriptionDownloadOptions value)
  {
    if (value is null) return null;
    value.Validate();
    var o = new JsonObject
    {
      [LifecycleBoundary.L99] = value.TimeoutSeconds,
      [LifecycleBoundary.L100] = value.UseFallback
    };
    // Path is written only when set, so a null Path reads back as null.
    if (value.Path is not null) o[LifecycleBoundary.L101] = value.Path;
    return o;
  }

  /// <summary>
  /// A null transform or download option removes its key, so a reused wire object keeps no stale
  /// value.
  /// </summary>
  internal static void WriteWire(JsonObject wire, StoredProfile profile)
  {
    if (TransformNode(profile.ProfileTransform) is { } t)
      wire[LifecycleBoundary.L102] = t;
    else wire.Remove(LifecycleBoundary.L103);
    if (DownloadNode(profile.SubscriptionDownload) is { } d)
      wire[LifecycleBoundary.L104] = d;
    else wire.Remove(LifecycleBoundary.L105);
  }

  internal static void Validate(ProfileTransform transform)
  {
    if (transform is null) return;
    // Content and SubscriptionOverride must both be non-null and at most 2088960 UTF-8 bytes; for
    // example, a 2 MiB value of 2097152 bytes is rejected.
    foreach (var value in new[] { transform.Content,
        transform.SubscriptionOverride })
      if (value is null ||
          System.Text.Encoding.UTF8.GetByteCount(value) > 2088960)
        throw new InvalidDataException(L.T(LifecycleBoundary.L106));
    var text = transform.TemplateUrl;
    // A null or blank template URL is accepted without further checks.
    if (text is not null && !string.IsNullOrWhiteSpace(text))
    {
      // An absolute, bounded URL without control characters, user info or
      // fragment.
      if (text.Length > 2048 || text.Any(char.IsControl) ||
          !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) ||
          uri.Scheme is not (LifecycleBoundary.L107 or LifecycleBoundary.L108) ||
          string.IsNullOrEmpty(uri.Host) || uri.UserInfo.Length > 0 ||
          uri.Fragment.Length > 0)
        throw new InvalidDataException(L.T(LifecycleBoundary.L109));
    }
  }

  /// <summary>Reads a local profile record, taking the download options from
  /// the record or, failing that, from its sync metadata.</summary>
  internal static StoredProfile ReadLocal(JsonObject node)
  {
    // Two keys are removed from a copy before deserializing, so the serializer does not bind them.
    // The input node keeps them for the explicit reads below.
    var clone = (JsonObject)node.DeepClone();
    clone.Remove(LifecycleBoundary.L110);
    clone.Remove(LifecycleBoundary.L111);
    var profile = JsonSerializer.Deserialize<StoredProfile>(clone) ??
        throw new InvalidDataException(L.T(LifecycleBoundary.L112));
    JsonObject sync = null;
    // Sync metadata is consulted only for unmanaged, non-account-scoped profiles whose record
    // lacks L113 and that carry metadata.
    if (!profile.IsManaged && profile.AccountScope is null &&
        !node.ContainsKey(LifecycleBoundary.L113) &&
        profile.PublicSyncMetadataJson is { } metadata)
    {
      // The 4 MiB cap is checked before parsing.
      if (System.Text.Encoding.UTF8.GetByteCount(metadata) >
          4 * 1024 * 1024)
        throw new InvalidDataException(L.T(LifecycleBoundary.L114));
      sync = System.Text.Json.Nodes.JsonNode.Parse(metadata) as JsonObject ??
          throw new InvalidDataException(L.T(LifecycleBoundary.L115));
      // The sync metadata must belong to this profile and must not carry
      // the excluded keys.
      if (sync.ContainsKey(LifecycleBoundary.L116) ||
          sync.ContainsKey(LifecycleBoundary.L117) ||
          sync.ContainsKey(LifecycleBoundary.L118) ||
          !Guid.TryParse(sync[LifecycleBoundary.L119]?.GetValue<string>(),
              out var syncId) || !Guid.TryParse(profile.Id, out var ownId) ||
          syncId != ownId)
        throw new InvalidDataException(L.T(LifecycleBoundary.L120));
    }
    // Download options come from the record's own key when present, read with local naming.
    // Otherwise they come from the sync metadata with wire naming, and with neither, the result is
    // null.
    return profile with
    {
      ProfileTransform = ReadTransform(node[LifecycleBoundary.L121], true),
      SubscriptionDownload = node.ContainsKey(LifecycleBoundary.L122)
          ? ReadDownload(node[LifecycleBoundary.L123], true)
          : ReadDownload(sync?[LifecycleBoundary.L124], false)
    };
  }
}
