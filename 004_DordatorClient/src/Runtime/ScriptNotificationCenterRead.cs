/*
 * Replace swaps a record in by id, ignoring unknown ids, and keeps loadingMediaIds equal to the
 * records whose status is Loading. DeliveryEpochMatches compares epochs by reference.
 */
using System;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    private void Replace(ScriptNotificationRecord record)
    {
        var index = records.FindIndex(r => r.Id == record.Id);
        if (index < 0) return;
        records[index] = record;
        if (record.AttachmentStatus == ScriptNotificationCenter.AttachmentText(ScriptNotificationAttachmentStatus.Loading))
            loadingMediaIds.Add(record.Id);
        else
            loadingMediaIds.Remove(record.Id);
    }

    private bool DeliveryEpochMatches(Guid id, object epoch) =>
        deliveryEpochs.TryGetValue(id, out var current) && ReferenceEquals(current, epoch);
}
