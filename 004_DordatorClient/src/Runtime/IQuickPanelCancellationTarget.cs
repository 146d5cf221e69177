namespace Dordator.Client.Runtime;

/// <summary>
/// A runner whose run can be cancelled by its id, so a later request can end the run it
/// replaces (ClientController.AccountSection.cs); a run with another id, or none, is left alone.
/// </summary>
internal interface IQuickPanelCancellationTarget
{
    void CancelRun(Guid runId);
}
