/*
 * Records the account identity, profile, that profile's revision, the node inventory revision and
 * the mode from a snapshot. Matches captures the snapshot again and compares the two by record
 * value equality.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Bb = baa.dli;

namespace Dordator.Client.UI;

internal sealed record QuickPanelScope(string Account, string Profile,
  string ProfileRevision, string InventoryRevision, string Mode)
{
  internal static QuickPanelScope Capture(ClientSnapshot state) => new(
    state.AutomationAccountIdentity,
    state.ProfileId,
    state.Profiles.FirstOrDefault(p => p.Id == state.ProfileId)?.Revision ?? Bb.x(),
    state.NodeInventoryRevision,
    state.Settings.Mode);

  internal bool Matches(ClientSnapshot state) => Equals(Capture(state));
}
