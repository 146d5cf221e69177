/*
 * Keeps a record of managed-subscription access that can be checked without contacting the server.
 * AccessClock pairs wall time with a tick count and a boot identifier. ManagedAccessSnapshot moves
 * the server's date forward by elapsed time to judge expiry, quota and freshness.
 * ManagedAccessProof binds a snapshot to a session and stored profile through SHA-256 stamps.
 * ManagedAccessStore writes the proof as transformed JSON, swapping it in through a temporary
 * file, and reads it back with size and shape checks.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.Storage;

namespace Dordator.Client.Runtime;

internal sealed record AccessClock(DateTimeOffset Utc, ulong Milliseconds, Guid Boot)
{
  private const int ClockBoot = 90;
  /// <summary>
  /// Fixed for the process lifetime, so two failed reads in one process still compare equal, while
  /// another process gets a different value.
  /// </summary>
  private static readonly Guid FallbackBoot = Guid.NewGuid();

  internal static AccessClock Read()
  {
    Guid boot = FallbackBoot;
    try
    {
      // Elsewhere the boot stays FallbackBoot and Milliseconds is 0.
      if (OperatingSystem.IsWindows())
        boot = BootIdentity(NtQuerySystemInformation(ClockBoot, out BootInformation value, Marshal.SizeOf<BootInformation>(), out int returned), returned, value.Id);
    }
    catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
    { }
    return new AccessClock(DateTimeOffset.UtcNow, OperatingSystem.IsWindows() ? GetTickCount64() : 0, boot);
  }

  /// <summary>
  /// The queried id is accepted only when the status is 0, the returned size equals the struct size
  /// and the id isn't empty.
  /// </summary>
  internal static Guid BootIdentity(int status, int returned, Guid id) =>
    status == 0 && returned == Marshal.SizeOf<BootInformation>() && id != Guid.Empty ? id : FallbackBoot;

  [DllImport("kernel32.dll")]
  private static extern ulong GetTickCount64();

  [DllImport("ntdll.dll")]
  private static extern int NtQuerySystemInformation(int kind, out BootInformation value, int size, out int returned);

  private struct BootInformation { public Guid Id; public int Firmware; public ulong Flags; }
  /// <summary>
  /// Within one boot the tick count must not go back; across boots UTC must not go back.
  /// </summary>
  internal bool ProgressKnown(AccessClock now) => Boot == now.Boot ? now.Milliseconds >= Milliseconds : now.Utc >= Utc;
  /// <summary>
  /// Ticks 1000 then 61000 in one boot give 60 seconds; otherwise the UTC difference is used,
  /// clamped to zero when the clock moved backwards.
  /// </summary>
  internal TimeSpan Elapsed(AccessClock now) => Boot == now.Boot && now.Milliseconds >= Milliseconds
    ? TimeSpan.FromMilliseconds(now.Milliseconds - Milliseconds)
    : TimeSpan.FromTicks(Math.Max(0, (now.Utc - Utc).Ticks));
}

internal sealed record ManagedAccessSnapshot(
  PanelAccount Account,
  PanelSubscription Subscription,
  AccessClock Checked,
  DateTimeOffset ServerDate)
{
  internal DateTimeOffset Now(AccessClock clock, DateTimeOffset? confirmed = null)
  {
    // A later confirmed time wins, so the estimate never falls behind it.
    DateTimeOffset clockUtc = ServerDate + Checked.Elapsed(clock);
    return confirmed is { } sealedUtc && sealedUtc > clockUtc ? sealedUtc : clockUtc;
  }
  internal string? Blocked(AccessClock clock, DateTimeOffset? confirmed = null)
  {
    if (Account.Banned) return "账户已被封禁.";
    // Negative counters count as zero, and summing as double cannot overflow. With uploaded 3,
    // downloaded 4 and limit 10 the quota is ready; a limit of 0 is never ready.
    double used = (double)Math.Max(0, Subscription.Uploaded) + Math.Max(0, Subscription.Downloaded);
    bool quotaReady = Subscription.TransferLimit > 0 && used < Subscription.TransferLimit;
    // Either branch returns a message, so Blocked is non-null whenever the snapshot is expired.
    if (Expired(clock, confirmed))
      return quotaReady ? "托管订阅已到期, 仍在使用此前下载的完整缓存." : "托管订阅已到期, 但没有可复用的完整缓存.";
    return quotaReady ? null : "托管流量已用完, 但没有可复用的完整缓存.";
  }
  internal bool Expired(AccessClock clock, DateTimeOffset? confirmed = null)
  {
    // The subscription's expiry takes precedence; with neither set, nothing expires.
    DateTimeOffset? expiry = Subscription.ExpiresAt ?? Account.ExpiresAt;
    return expiry is { } value && value < Now(clock, confirmed);
  }
  internal bool Fresh(AccessClock now, DateTimeOffset? confirmed = null) =>
    Checked.ProgressKnown(now) && Blocked(now, confirmed) is null && Checked.Elapsed(now) <= TimeSpan.FromDays(1);

  public override string ToString() => nameof(ManagedAccessSnapshot);
}

internal sealed record ManagedAccessProof(
  int Schema,
  string ServiceScope,
  string AccountBinding,
  string SessionStamp,
  ManagedAccessSnapshot Access,
  string ProfileId,
  string ContentStamp,
  JsonElement Configuration)
{
  internal static string Stamp(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
  /// <summary>
  /// The newline keeps the two tokens' boundary in the hash input.
  /// </summary>
  internal static string SessionStampFor(PanelSession session) => Stamp(session.AccessToken + '\n' + session.RefreshToken);

  /// <summary>
  /// Any changed token, subscription, profile id or profile content breaks the match.
  /// </summary>
  internal bool Matches(string scope, PanelSession session, StoredProfile profile) =>
    Schema == 1 && ServiceScope == scope && AccountBinding == session.AccountBinding &&
    SessionStamp == SessionStampFor(session) && Access.Subscription.Id == ManagedClient.SubscriptionId(Access.Account.Email) &&
    profile.IsManaged && profile.SourceUrl is null && profile.AccountScope == AccountBinding + "|sub:" + Access.Subscription.Id &&
    profile.Id == ProfileId && ContentStamp == Stamp(profile.Content);

  public override string ToString() => nameof(ManagedAccessProof);
}

internal sealed class ManagedAccessStore(string directory)
{
  private const int Limit = 1048576;

  private string PathName => Path.Combine(directory, "managed-access.bin");

  internal async Task<ManagedAccessProof?> LoadAsync(CancellationToken ct)
  {
    byte[] bytes;
    try
    {
      await using FileStream stream = new(PathName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, true);
      long length = stream.Length;
      // Empty or oversized files are rejected before the buffer is allocated.
      if (length <= 0 || length > Limit) throw new InvalidDataException("托管缓存头损坏.");
      bytes = new byte[(int)stream.Length];
      await stream.ReadExactlyAsync(bytes, ct);
    }
    catch (FileNotFoundException) { return null; }
    catch (DirectoryNotFoundException) { return null; }

    // Dpapi.Transform with false reverses the transform SaveAsync applies; plain is zeroed after
    // parsing whatever the outcome.
    byte[] plain = Dpapi.Transform(bytes, false);
    try
    {
      ManagedAccessProof? proof = JsonSerializer.Deserialize<ManagedAccessProof>(plain);
      if (proof is not { Schema: 1, Access: { Account: not null, Subscription: not null, Checked: not null } } ||
          string.IsNullOrWhiteSpace(proof.Access.Account.Email) || proof.Configuration.ValueKind != JsonValueKind.Object)
        throw new InvalidDataException("托管缓存头损坏.");
      return proof;
    }
    finally { CryptographicOperations.ZeroMemory(plain); }
  }

  internal async Task SaveAsync(ManagedAccessProof proof, Action check, CancellationToken ct)
  {
    byte[] plain = JsonSerializer.SerializeToUtf8Bytes(proof);
    // A unique temporary name keeps concurrent saves from sharing a file.
    string temp = PathName + ".Save-" + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      // Both sizes are held to Limit so LoadAsync will accept what is written.
      if (plain.Length > Limit) throw new InvalidDataException("托管缓存超过安全上限.");
      byte[] bytes = Dpapi.Transform(plain, true);
      if (bytes.Length > Limit) throw new InvalidDataException("托管缓存超过安全上限.");
      Directory.CreateDirectory(directory);
      await File.WriteAllBytesAsync(temp, bytes, ct);
      ct.ThrowIfCancellationRequested();
      // check runs after the write and before the swap; if it throws, the old file stays and
      // finally removes the temporary one.
      check();
      File.Move(temp, PathName, true);
    }
    finally
    {
      CryptographicOperations.ZeroMemory(plain);
      if (File.Exists(temp)) File.Delete(temp);
    }
  }

  internal void Delete()
  {
    // A missing directory is ignored like a missing file.
    try { File.Delete(PathName); }
    catch (DirectoryNotFoundException) { }
  }
}
