using System.Security.Cryptography;
using Dordator.Service;
using Dordator.Shared;

namespace Dordator.Tests.Service;

public sealed class ServiceGeoInputTests : IDisposable
{
    // One GeoIP DAT category "cn" holding 10.0.0.0/24.
    static readonly byte[] GeoIp = [0x0A, 0x10, 0x0A, 0x02, (byte)'c', (byte)'n', 0x12, 0x08, 0x0A, 0x04, 10, 0, 0, 0, 0x10, 0x18, 0x18, 0x00];
    static readonly GeoResourceDescriptor Descriptor = new(GeoResourceKind.GeoIp, GeoResourceFormatKind.Dat, GeoIp.Length, Convert.ToHexString(SHA256.HashData(GeoIp)));
    readonly string directory = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(directory, true);

    static ServiceGeoInput Local(GeoResourceDescriptor descriptor) => ServiceGeoInput.FromLocal([new(descriptor, new MemoryStream(GeoIp))]);

    [Fact]
    public async Task AValidResourceIsReceivedIntoTheSessionAndPassesTheInstalledCheck()
    {
        var geo = Local(Descriptor);
        await geo.ReceiveIntoAsync(directory, CancellationToken.None);
        Assert.True(geo.PayloadComplete);
        Assert.Equal(GeoIp, File.ReadAllBytes(Path.Combine(directory, "geoip.dat")));
        await geo.AssertInstalledAsync(directory, CancellationToken.None);
    }

    [Fact]
    public async Task AResourceWhoseDigestDiffersIsRefused()
    {
        var geo = Local(Descriptor with { Sha256 = new string('0', 64) });
        await Assert.ThrowsAsync<InvalidDataException>(() => geo.ReceiveIntoAsync(directory, CancellationToken.None));
    }

    [Fact]
    public void AKindInAFormatItCannotHaveIsRefused() =>
        Assert.Throws<InvalidDataException>(() => Local(Descriptor with { Kind = GeoResourceKind.GeoSite, Format = GeoResourceFormatKind.Mmdb }));

    [Fact]
    public async Task AGeoInputIsReceivedOnlyOnce()
    {
        var geo = Local(Descriptor);
        await geo.ReceiveIntoAsync(directory, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => geo.ReceiveIntoAsync(Directory.CreateTempSubdirectory().FullName, CancellationToken.None));
    }

    [Fact]
    public async Task APayloadThatEndsEarlyAbortsThePipeAfterReady()
    {
        var aborted = false;
        var geo = new ServiceGeoInput([Descriptor], new MemoryStream(GeoIp[..5]), _ => Task.CompletedTask, () => { }, () => aborted = true);
        await Assert.ThrowsAsync<EndOfStreamException>(() => geo.ReceiveIntoAsync(directory, CancellationToken.None));
        Assert.True(geo.ReadySent);
        Assert.True(aborted);
    }

    [Fact]
    public async Task AnInstalledFileChangedAfterReceiptIsRefused()
    {
        var geo = Local(Descriptor);
        await geo.ReceiveIntoAsync(directory, CancellationToken.None);
        File.WriteAllBytes(Path.Combine(directory, "geoip.dat"), [.. GeoIp[..^1], 0x01]);
        await Assert.ThrowsAsync<InvalidDataException>(() => geo.AssertInstalledAsync(directory, CancellationToken.None));
    }
}
