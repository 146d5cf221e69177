// Stand-in for the schema-audit helper program that audits a configuration's fields. The program
// and its schema are not in this repository, so the audit reports no finding and the save goes on
// with the project's own checks.
namespace Dordator.Client.Runtime;

internal sealed class ConfigurationFieldAuditRunner : IConfigurationFieldAuditRunner
{
    // The helper would run in a folder under the controller's directory.
    internal ConfigurationFieldAuditRunner(string directory) { }

    public Task<ConfigurationFieldAuditResult> AuditAsync(IReadOnlyList<ConfigurationFieldAuditInput> inputs, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new ConfigurationFieldAuditResult([]));
    }
}
