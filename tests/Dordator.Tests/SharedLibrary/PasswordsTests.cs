using System.Reflection;
using Dordator.Shared;

namespace Dordator.Tests.SharedLibrary;

public class PasswordsTests
{
    [Fact]
    public void PasswordsOfFifteenToTwoHundredFiftySixCharactersPass()
    {
        PasswordPolicy.Validate(new string('p', 15), "admin");
        PasswordPolicy.Validate(new string('p', 256), "admin");
    }

    [Theory]
    [InlineData(null)]
    [InlineData(14)]
    [InlineData(257)]
    public void AMissingShortOrLongPasswordIsRefused(int? length) =>
        Assert.StartsWith("admin ", Assert.Throws<InvalidOperationException>(
            () => PasswordPolicy.Validate(length is { } n ? new string('p', n) : null, "admin")).Message);

    [Fact]
    public void AConnectionCodeRoundTripsItsTrimmedFields()
    {
        var token = new string('t', 200) + ",:|";
        var code = ConnectionCode.Create(42, " api.example.com ", token, " ::1\n");
        Assert.Matches("^dordator:v1:[0-9a-f]+[A-HJ-NP-Z2-9]{6}$", code);
        Assert.Equal((42L, "api.example.com", token, "::1"), ConnectionCode.Parse(code));
    }

    // Signs a payload with the code's own checksum, so the field checks behind it can be reached.
    static string Signed(string payloadHex) => "dordator:v1:" + payloadHex + (string)typeof(ConnectionCode)
        .GetMethod("Checksum", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [Convert.FromHexString(payloadHex)])!;

    [Theory]
    [InlineData("null", "请粘贴完整连接码。")]
    [InlineData("dordator:v1:abcAAAAAA", "连接码编码无效。")]
    [InlineData("dordator:v1:zzAAAAAA", "连接码编码无效。")]
    [InlineData("altered", "连接码校验失败。")]
    [InlineData("01310161016201630164", "连接码格式无效。")]
    [InlineData("013101610162", "连接码格式无效。")]
    [InlineData("0130016101620163", "连接码服务编号无效。")]
    [InlineData("012d016101620163", "连接码服务编号无效。")]
    public void AConnectionCodeMustBeWholeSignedAndWellFormed(string code, string message)
    {
        var valid = ConnectionCode.Create(7, "a", "b", "c");
        code = code switch
        {
            "null" => null!,
            "altered" => valid[..^1] + (valid[^1] == 'A' ? 'B' : 'A'),
            _ when code.StartsWith("dordator") => code,
            _ => Signed(code)
        };
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => ConnectionCode.Parse(code)).Message);
    }
}
