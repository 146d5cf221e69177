using Dordator.Client.Runtime;

namespace Dordator.Tests.Client;

public class ActivationTests
{
    [Fact]
    public void WrappedSubscriptionUnwrapsToUrlWithItsNameAndNoFragment()
    {
        var activation = ImportActivationParser.ParseText("dordator-wpf-dev://import?title=https%3A%2F%2Fpanel.example%2Fsub%3Ftoken%3D1%23frag&name=Home");
        Assert.Equal(new ImportActivation(ImportActivationKind.Url, "https://panel.example/sub?token=1", "Home"), activation);
    }

    [Fact]
    public void ForeignWrapperMustCarrySubscription()
    {
        Assert.Equal(ImportActivationKind.Url, ImportActivationParser.ParseText("clash://install-config?url=https://a.example/s").Kind);
        Assert.Throws<InvalidDataException>(() => ImportActivationParser.ParseText("clash://install-config?url=plain-text"));
    }

    [Theory]
    [InlineData("dordator-wpf-dev://import?title=https://a.example/s&title=https://b.example/s")] // conflicting duplicate
    [InlineData("dordator-wpf-dev://other?title=https://a.example/s")] // own scheme needs host import
    [InlineData("dordator-wpf-dev://import:8080?title=https://a.example/s")] // explicit port
    [InlineData("dordator-wpf-dev://import?url=https://a.example/s")] // own scheme takes title and name only
    [InlineData("vless://uuid@host:443")] // single node
    [InlineData("<xml/>")]
    public void MalformedImportIsRefused(string input) =>
        Assert.Throws<InvalidDataException>(() => ImportActivationParser.ParseText(input));

    [Fact]
    public void ArgumentsAcceptOwnSchemeUrlAndYamlFileOnly()
    {
        Assert.Null(ImportActivationParser.ParseArguments([]));
        Assert.Equal(ImportActivationKind.Url,
            ImportActivationParser.ParseArguments(["--url", "dordator-wpf-dev://import?title=https://a.example/s"])!.Kind);
        Assert.Throws<InvalidDataException>(() => ImportActivationParser.ParseArguments(["--url", "clash://install-config?url=https://a.example/s"]));
        Assert.Throws<InvalidDataException>(() => ImportActivationParser.ParseArguments(["--file", @"dir\profile.yaml"]));
        Assert.Throws<InvalidDataException>(() => ImportActivationParser.ParseArguments(["--file", @"C:\dir\tool.exe"]));
        Assert.Throws<InvalidDataException>(() => ImportActivationParser.ParseArguments(["--url"]));
    }

    [Fact]
    public void ValidateRejectsKindThatContradictsPayload()
    {
        Assert.Throws<InvalidDataException>(() => ImportActivationParser.Validate(new(ImportActivationKind.Url, "plain configuration text")));
        Assert.Equal("Mine", ImportActivationParser.Validate(new(ImportActivationKind.Url, "https://a.example/s", "Mine")).SuggestedName);
    }

    [Fact]
    public void ClientActivationTurnsAutomationLinksIntoCanonicalCommands()
    {
        Assert.Equal(new ImportActivation(ImportActivationKind.Automation, "vpnhood://mode?mode=global"),
            ClientActivationParser.ParseArguments([ImportActivationCodec.Argument, "vpnhood://Mode?mode=global"]));
        Assert.Equal(ImportActivationKind.Automation,
            ClientActivationParser.ParseArguments([LocalAutomationRequest.ProtocolArgument, "vpnhood://connect"]).Kind);
        // The IPC host is not a command, so the link goes to the import parser, which refuses it.
        Assert.Throws<InvalidDataException>(() => ClientActivationParser.ParseArguments([ImportActivationCodec.Argument, "vpnhood://ipc"]));
    }

    [Fact]
    public void AutomationCommandsParseAndRoundTrip()
    {
        var select = AutomationCommandParser.Parse("vpnhood://select/?group=Proxy&node=Tokyo%20%231");
        Assert.Equal(new AutomationCommand(AutomationCommandKind.Select, Group: "Proxy", Node: "Tokyo #1"), select);
        Assert.Equal(select, AutomationCommandParser.Parse(select.ToUri()));
        var id = Guid.NewGuid();
        Assert.Equal(id.ToString("N"), AutomationCommandParser.Parse("vpnhood://profile?id=" + id.ToString("D")).ProfileId);
    }

    [Theory]
    [InlineData("vpnhood://connect?x=1")] // extra key
    [InlineData("vpnhood://mode?mode=global&mode=rule")] // duplicate key
    [InlineData("vpnhood://mode?mode=tun")] // unknown mode
    [InlineData("vpnhood://connect#x")]
    [InlineData("vpnhood://profile?id=42")]
    [InlineData("https://connect")]
    public void MalformedAutomationCommandIsRefused(string input) =>
        Assert.Throws<InvalidDataException>(() => AutomationCommandParser.Parse(input));

    [Fact]
    public void AutomationRequestMapsArgumentsToCommands()
    {
        Assert.Equal(AutomationCommandKind.Select, LocalAutomationRequest.FromArguments(["select", "G", "N"]).Automation().Kind);
        Assert.Throws<InvalidDataException>(() => LocalAutomationRequest.FromArguments(["mode"]));
        Assert.Throws<InvalidDataException>(() => LocalAutomationRequest.FromArguments(["ping", "x"]));
    }
}
