/*
 * Checks the command-line switches that Program handles before a normal start. Each Try method
 * takes the argument array and a delegate that does the work. It returns null when the switch is
 * absent, so start-up goes on; 2 when the switch comes with extra arguments; otherwise the
 * delegate's code, or 1 when the delegate throws. Injected delegates let the tests count calls and
 * record arguments without touching the system.
 */
using Dordator.Client;
using StringTables;

namespace Dordator.Tests.ProgramStart;

public class ProgramSwitchTests
{
    [Fact]
    public void RestoreProxyRunsOnlyAloneAndReportsItsFailure()
    {
        // Counts runs of the recovery delegate; the first three calls leave it at 0 because none
        // of them reaches the delegate.
        var restored = 0;
        Assert.Null(Program.TryRecoverProxy([], () => restored++));
        // The switch only counts as the first and only argument; after --url it is ignored and
        // start-up continues (null).
        Assert.Null(Program.TryRecoverProxy(["--url", "--restore-proxy"], () => restored++));
        // An extra argument after the switch gives exit code 2 without running the recovery.
        Assert.Equal(2, Program.TryRecoverProxy(["--restore-proxy", "x"], () => restored++));
        Assert.Equal(0, restored);
        // A failing recovery is turned into exit code 1 instead of escaping.
        Assert.Equal(1, Program.TryRecoverProxy(["--restore-proxy"], () => throw new IOException()));
        Assert.Equal(0, Program.TryRecoverProxy(["--restore-proxy"], () => restored++));
        Assert.Equal(1, restored);
    }

    [Fact]
    public void UninstallCleanupTakesEachOfItsArgumentsAloneAndReturnsItsCode()
    {
        // The cleanup compares against its runtime-resolved arguments (hidden-string stand-ins here).
        foreach (var argument in new[] { baa.dli.aDc(), baa.dli.aDD(), baa.dli.aDd() })
            Assert.Equal(argument.Length, Program.TryUninstallCleanup([argument], given =>
            {
                // The delegate gets exactly the matched argument; returning its length gives each
                // case a different expected code.
                Assert.Equal(argument, given);
                return given.Length;
            }));
    }

    [Fact]
    public void UninstallCleanupWithExtraArgumentsIsANormalStart() =>
        Assert.Null(Program.TryUninstallCleanup([baa.dli.aDc(), "x"], _ => throw new InvalidOperationException()));

    [Fact]
    public void StartMenuSwitchHandsOnItsArgumentAndRefusesExtraArguments()
    {
        var given = new List<string>();
        // Another program's switch is not recognised here: null, and the delegate is not called.
        Assert.Null(Program.TryPrivateStartMenu(["--restore-proxy"], argument => { given.Add(argument); return 0; }));
        Assert.Equal(2, Program.TryPrivateStartMenu(["--remove-private-start-menu", "x"], argument => { given.Add(argument); return 0; }));
        // The delegate's return value, 5 here, becomes the exit code unchanged.
        Assert.Equal(5, Program.TryPrivateStartMenu([StringTable.GetString330()], argument => { given.Add(argument); return 5; }));
        Assert.Equal(5, Program.TryPrivateStartMenu(["--remove-private-start-menu"], argument => { given.Add(argument); return 5; }));
        // Only the two accepted calls reached the delegate, in call order; the refused call with
        // "x" did not.
        Assert.Equal([StringTable.GetString330(), "--remove-private-start-menu"], given);
    }

    [Fact]
    public void MachineUninstallSwitchChoosesTheLegacyFormAndRefusesExtraArguments()
    {
        var given = new List<bool>();
        Assert.Null(Program.TryMachineProfileUninstall([], legacy => { given.Add(legacy); return 0; }));
        Assert.Equal(2, Program.TryMachineProfileUninstall(["--uninstall-machine-profiles-legacy", "x"], legacy => { given.Add(legacy); return 0; }));
        // The plain switch passes false to the delegate, and the -legacy form passes true.
        Assert.Equal(11, Program.TryMachineProfileUninstall(["--uninstall-machine-profiles"], legacy => { given.Add(legacy); return 11; }));
        Assert.Equal(11, Program.TryMachineProfileUninstall(["--uninstall-machine-profiles-legacy"], legacy => { given.Add(legacy); return 11; }));
        Assert.Equal([false, true], given);
    }

    [Fact]
    public void BridgeOpensTheDesktopLaunchUriAlone()
    {
        var opened = new List<string>();
        // The bridge follows the same codes: 2 for an extra argument and 1 when opening throws.
        Assert.Equal(2, Dordator.Control.ProfileIntegrationCleanup.TryOpenInstalledClient(["--open-installed-client", "x"], opened.Add));
        Assert.Equal(1, Dordator.Control.ProfileIntegrationCleanup.TryOpenInstalledClient(["--open-installed-client"], _ => throw new IOException()));
        Assert.Equal(0, Dordator.Control.ProfileIntegrationCleanup.TryOpenInstalledClient(["--open-installed-client"], opened.Add));
        // The opener got one fixed launch URI, once, from the successful call only; the throwing
        // call added nothing.
        Assert.Equal(["dordator-desktop-launch://open"], opened);
    }
}
