/*
 * Copies the access rules and then the owner from a given directory security descriptor onto an
 * existing directory, and defines the record that ties a profile provider, by section and name, to
 * a file id.
 */
using System.IO;
using System.Security.AccessControl;

namespace Dordator.Client.Runtime;

static class PrivateDirectorySecurity
{
  internal static void ApplyToExisting(DirectoryInfo directory,
      DirectorySecurity security)
  {
    var descriptor = security.GetSecurityDescriptorBinaryForm();
    // Each section gets its own descriptor built from the same binary form and is applied in a
    // separate SetAccessControl call: access rules first, then the owner.
    var access = new DirectorySecurity();
    access.SetSecurityDescriptorBinaryForm(descriptor,
        AccessControlSections.Access);
    directory.SetAccessControl(access);
    var owner = new DirectorySecurity();
    owner.SetSecurityDescriptorBinaryForm(descriptor,
        AccessControlSections.Owner);
    directory.SetAccessControl(owner);
  }
}
public sealed record ProfileFileResource(
    string Section,
    string Name,
    string Id);
