/*
 * Immutable snapshot of five boolean tray status flags, compared by value.
 */
namespace Dordator.Client.UI;

readonly record struct TrayApplicationState(
    bool Ready,
    bool HasBlockingModal,
    bool Quitting,
    bool SystemEnding,
    bool ExitFailed);
