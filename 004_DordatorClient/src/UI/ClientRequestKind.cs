namespace Dordator.Client.UI;

/// <summary>
/// The configuration-edit kinds ClientController's ExecuteConfigurationEditAsync routes on. The
/// window does not send kinds: it sends ClientAction values, and ClientRequestKinds.Of reads the
/// kind from the action (the node and chain editors only). The profile-folder, document,
/// field-audit and chain-by-chain kinds are named by that routing but no action of the window
/// maps to them yet; None is an action that is not a configuration edit.
/// </summary>
public enum ClientRequestKind
{
    None,
    LoadProfileEditor,
    RenameProfileFolder,
    DeleteProfileFolder,
    RequestProfileSwitch,
    ConfirmProfileSwitch,
    ExportProfileFolder,
    UndoProfileEdits,
    RedoProfileEdits,
    SwitchProfileEditorDocument,
    CloseProfileEditorDocument,
    PreviewManagedNodeChanges,
    ClearProfileImportResult,
    ReloadProfileEditor,
    InspectConfigurationField,
    ConfigurationFieldAudit,
    ConfigurationSemanticValidate,
    ConfigurationSemanticDryRun,
    ValidateConfigurationSemantics,
    AddEditableNode,
    UpdateEditableNode,
    DeleteEditableNode,
    SaveEditableNodes,
    AddProfileChain,
    UpdateProfileChain,
    DeleteProfileChain,
    SaveProfileChains,
    PreviewProfileChain,
    EditConfigurationDocument,
    SaveConfigurationDocument,
    SaveNodeMetadataMigrationDraft,
    ClearNodeMetadataMigrationDraft,
}

public static class ClientRequestKinds
{
    /// <summary>
    /// The edit kind of a request, read from the action the window set: opening the node list, one
    /// node or the chains loads the editor; saving a node adds it when the request names no node
    /// to replace (Text) and updates that node otherwise.
    /// </summary>
    public static ClientRequestKind Of(ClientRequest request) => request.Action switch
    {
        ClientAction.LoadEditableNodes or ClientAction.EditNode or ClientAction.LoadProfileChains
            => ClientRequestKind.LoadProfileEditor,
        ClientAction.SaveNode => string.IsNullOrEmpty(request.Text)
            ? ClientRequestKind.AddEditableNode
            : ClientRequestKind.UpdateEditableNode,
        ClientAction.DeleteNode => ClientRequestKind.DeleteEditableNode,
        ClientAction.SaveProfileChains => ClientRequestKind.SaveProfileChains,
        _ => ClientRequestKind.None,
    };
}
