using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Client;

public class HandOnAndAutomationTests
{
    [Fact]
    public void ImportDialogSendsAShareLinkAsText()
    {
        Assert.Equal(ClientAction.ImportProfileText,
            ImportWindow.ImportAction(ImportActivationParser.ParseText("ss://YWVzLTI1Ni1nY206cGFzcw@example.com:8388#n").Kind));
        Assert.Equal(ClientAction.ImportProfileUrl,
            ImportWindow.ImportAction(ImportActivationParser.ParseText("dordator-wpf-dev://import?title=https://a.example/s").Kind));
    }

    // A second start hands its import to the running client as the pipe carries it (a frame of
    // JSON); the client re-checks it before it opens it.
    [Fact]
    public async Task ImportHandedOverThePipeIsReCheckedAndATamperedOneRefused()
    {
        var activation = ImportActivationParser.ParseArguments(["--url", "dordator-wpf-dev://import?title=proxies%3A%0A%20%20-%20x&name=Home"])!;
        using var frame = new MemoryStream();
        await LocalAutomationProtocol.WriteAsync(frame, LocalAutomationRequest.Import(activation).Validate(), default);
        frame.Position = 0;
        var received = await LocalAutomationProtocol.ReadAsync<LocalAutomationRequest>(frame, default);
        Assert.Equal(activation, received.Activation());
        // The text claimed as a subscription, or a file that is not a profile, is refused.
        Assert.Throws<InvalidDataException>(() => (received with { Args = ["Url", .. received.Args[1..]] }).Activation());
        Assert.Throws<InvalidDataException>(() => LocalAutomationRequest.Import(new(ImportActivationKind.File, @"C:\dir\tool.exe")).Activation());
    }

    // A start that hands on while the running client starts polls until it is ready, then delivers.
    [Fact]
    public async Task AHandOnWaitsWhileTheRunningClientStarts()
    {
        var answers = new Queue<LocalAutomationResponse>([LocalAutomationResponse.Starting, LocalAutomationResponse.Starting with { Ready = true }]);
        var import = LocalAutomationRequest.Import(new(ImportActivationKind.Url, "https://a.example/s"));
        LocalAutomationRequest? delivered = null;
        await LocalAutomationStartup.RunAsync(import, _ => Task.FromResult(answers.Dequeue()),
            (request, _) => { delivered = request; return Task.FromResult(LocalAutomationResponse.Starting); }, _ => Task.CompletedTask, default);
        Assert.Equal(import.Args, delivered?.Args);
    }

    [Fact]
    public void CommandsThatActWaitOnAutomationBeingEnabled()
    {
        Assert.False(new LocalAutomationRequest("connect", []).Permitted(false));
        Assert.False(new LocalAutomationRequest("mode", ["global"]).Permitted(false));
        Assert.True(new LocalAutomationRequest("mode", ["global"]).Permitted(true));
        Assert.True(new LocalAutomationRequest("ping", []).Permitted(false));
    }
}
