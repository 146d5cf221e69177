namespace Dordator.Client.Runtime;

/// <summary>What kind of failure a panel request ended in; callers clear a session only on
/// Authentication and may retry Network failures.</summary>
public enum PanelFailureKind
{
    Network,
    Transport,
    Service,
    Validation,
    Authentication,
    Forbidden,
}
