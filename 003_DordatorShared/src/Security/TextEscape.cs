namespace Dordator.Shared.Security;

/// <summary>
/// Messages of the client's folder sync store. The member names say what each message means, so
/// each gives that meaning as a short plain message.
/// </summary>
public static class TextEscape
{
    public const string 临时同步档位于错误路径或错误了档名 = "The temporary sync file has the wrong path or name.";
    public const string 云端快照已被另一设备更改 = "The shared snapshot was changed by another device.";
    public const string 云端快照已被更改或删除 = "The shared snapshot was changed or deleted.";
    public const string 发现未完成的同步备份档名 = "An unfinished sync backup was found: ";
    public const string 同名四十七秒快照与旧版快照内容不一致 = "The snapshot and its compact copy do not match.";
    public const string 同步明细为空 = "The sync record is empty.";
    public const string 同步明细已损坏 = "The sync record is damaged.";
    public const string 同步明细快照已损坏 = "The sync record's snapshot is damaged.";
    public const string 同步明细快照设备码不符 = "The sync record's snapshot belongs to another device.";
    public const string 文件夹中的档案数量超过四十七秒约束 = "The folder holds too many snapshots.";
    public const string 文件夹内出现重复设备快照 = "The folder holds two snapshots of one device.";
    public const string 文件夹必须先手动创建 = "Create the folder first.";
    public const string 文件夹必须是不含相对段的绝对路径 = "The folder must be an absolute path without relative parts.";
    public const string 文件夹快照总字节超过安全约束 = "The folder's snapshots are too large together.";
    public const string 旧版快照正在变化重新发送 = "The compact snapshot is changing; send again.";
    public const string 档名与快照本人码不符 = "The file name does not match the snapshot's device.";
    public const string 现存版本不能表达本人停用状态 = "The existing version cannot record that this device stopped syncing.";
    public const string 目标档案设备码不符 = "The target file belongs to another device.";
    public const string 需要先人工确认旧版或新版档案后再删除这个备份 = ". Check the old and new files by hand, then delete this backup.";
}
