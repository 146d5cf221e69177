/*
 * Keeps each device's snapshot file in a shared sync folder, reads every device's snapshot from
 * it, and publishes this device's own snapshot without losing a concurrent change. ReadAsync
 * checks file names, sizes and duplicates, and returns the snapshots plus the hash of this
 * device's own full file. That hash comes back later as ExpectedHash in a Pending record, which
 * Seal and ReadPendingAsync store and restore. PublishAsync compares ExpectedHash with the file on
 * disk before PublishPreparedAsync moves or replaces it. Any leftover backup file for the device
 * blocks reads and publishes until a person removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Storage;
namespace Dordator.Client.Runtime;
/// <summary>同步文件夹中的本人快照、设备诊断与原子增删。</summary>
internal static class FolderSyncStore
{
    internal static string CheckedFolder(string folder)
    {
        // Accepts only a drive-letter path such as "C:\sync" or "d:/x". A relative name like
        // "sync" or a path starting with a separator fails at this check.
        if (folder.Length < 3 || !char.IsAsciiLetter(folder[0]) || folder[1] != ':' || folder[2] is not '/' and not '\\')
            throw new InvalidDataException(Dordator.Shared.Security.TextEscape.文件夹必须是不含相对段的绝对路径);
        var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if(!Directory.Exists(root))throw new InvalidDataException(Dordator.Shared.Security.TextEscape.文件夹必须先手动创建);
        // Also checks the install-file path inside the root with CheckedPath, so a folder whose
        // combined path fails that check is refused here.
        PortableProfileArchive.CheckedPath(Path.Combine(root,FolderSyncArchive.InstallFile),false);
        return root;
    }
    /// <summary>
    /// The file name is the normalized id, lowercased, plus Extension. PublishPreparedAsync uses
    /// this path as the destination.
    /// </summary>
    internal static string OwnPath(string folder,string deviceId) =>Path.Combine(CheckedFolder(folder),FolderSyncArchive.Id(deviceId).ToLowerInvariant()+FolderSyncArchive.Extension);
    internal sealed record ReadResult(FolderSyncArchive.Snapshot[] Snapshots,string? OwnHash);
    internal static async Task<ReadResult> ReadAsync(string folder,string deviceId,CancellationToken ct)
    {
        folder=CheckedFolder(folder);
        EnsureNoUnconfirmedBackup(folder,deviceId);
        // Take(129) reads at most one file past the 128 limit, so an oversized folder is caught
        // without listing every file.
        var files=Directory.EnumerateFiles(folder,"*.json",SearchOption.TopDirectoryOnly)
            .Where(p=>p.EndsWith(FolderSyncArchive.Extension,StringComparison.OrdinalIgnoreCase)||p.EndsWith(FolderSyncArchive.CompactExtension,StringComparison.OrdinalIgnoreCase))
            .OrderBy(p=>p,StringComparer.Ordinal).Take(129).ToArray();
        if(files.Length>128)throw new InvalidDataException(Dordator.Shared.Security.TextEscape.文件夹中的档案数量超过四十七秒约束);
        var raw=new List<(FolderSyncArchive.Snapshot Item,string Hash,bool Legacy)>();string? own=null;long seen=0;
        foreach(var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var bytes=await PortableProfileArchive.ReadAsync(file,ct).ConfigureAwait(false);
            try
            {
                // The byte count adds up across all files, not per file: 256L<<20 is 268,435,456
                // bytes in total.
                seen+=bytes.LongLength;if(seen>256L<<20)throw new InvalidDataException(Dordator.Shared.Security.TextEscape.文件夹快照总字节超过安全约束);
                var snapshot=FolderSyncArchive.Decode(bytes);var legacy=file.EndsWith(FolderSyncArchive.CompactExtension,StringComparison.OrdinalIgnoreCase);
                var expectedPrefix=snapshot.DeviceId.ToLowerInvariant()+(legacy?FolderSyncArchive.CompactExtension:FolderSyncArchive.Extension);
                // A file must be named after the device id inside it, with the extension that
                // matches its kind. A full-extension file holding a version 3 snapshot is also
                // refused.
                if(!Path.GetFileName(file).Equals(expectedPrefix,StringComparison.OrdinalIgnoreCase)||(!legacy&&snapshot.Version==3))
                    throw new InvalidDataException(Dordator.Shared.Security.TextEscape.档名与快照本人码不符);
                raw.Add((snapshot,Hash(bytes),legacy));
            }
            finally{CryptographicOperations.ZeroMemory(bytes);}
        }
        var result=new List<FolderSyncArchive.Snapshot>();
        // Each device may have at most one full and one compact file. When both exist, the full
        // snapshot's LegacySha256 must equal the compact file's hash.
        foreach(var group in raw.GroupBy(r=>r.Item.DeviceId))
        {
            if(group.Count(r=>r.Legacy)>1||group.Count(r=>!r.Legacy)>1)throw new InvalidDataException(Dordator.Shared.Security.TextEscape.文件夹内出现重复设备快照);
            var full=group.SingleOrDefault(r=>!r.Legacy);var compact=group.SingleOrDefault(r=>r.Legacy);
            // full and compact are default tuples when absent, so a null Item means that kind of
            // file is missing.
            if(full.Item!=null)
            {
                if(compact.Item!=null&&full.Item.LegacySha256!=compact.Hash)throw new InvalidOperationException(Dordator.Shared.Security.TextEscape.同名四十七秒快照与旧版快照内容不一致);
                // OwnHash is set only from this device's full file. If it has only a compact file,
                // or no file, OwnHash stays null.
                result.Add(full.Item);if(group.Key==FolderSyncArchive.Id(deviceId))own=full.Hash;
            }
            else result.Add(compact.Item with{LegacySha256=compact.Hash});
        }
        return new(result.ToArray(),own);
    }
    private static string TemporaryPrefix(string deviceId) =>FolderSyncArchive.TemporaryPrefix+FolderSyncArchive.Id(deviceId).ToLowerInvariant()+"-";
    private static string BackupPrefix(string deviceId) =>FolderSyncArchive.BackupPrefix+FolderSyncArchive.Id(deviceId).ToLowerInvariant()+"-";
    /// <summary>旧路径可能在证明写入前留下替换备份；未知内容的档案绝不自动删除。</summary>
    private static void EnsureNoUnconfirmedBackup(string folder,string deviceId)
    {
        // A backup only blocks the device whose id is in its name, and the first match is enough
        // to stop.
        var backup=Directory.EnumerateFiles(folder,BackupPrefix(deviceId)+"*"+FolderSyncArchive.BackupExtension,SearchOption.TopDirectoryOnly).FirstOrDefault();
        if(backup!=null)throw new InvalidOperationException(BackupNotice(backup));
    }
    private static string BackupNotice(string file) =>Dordator.Shared.Security.TextEscape.发现未完成的同步备份档名+Path.GetFileName(file)+Dordator.Shared.Security.TextEscape.需要先人工确认旧版或新版档案后再删除这个备份;
    /// <summary>读取或创建随用户移动的本机诊断 ID；损坏文件视为与同步档案等同的未知数据，绝不伪装为“首次安装”。</summary>
    internal static async Task<string> DeviceIdAsync(string directory,CancellationToken ct)
    {
        // The directory is created first, so only the file itself can be missing. When it is
        // missing, a new id is made.
        var path=Path.Combine(directory,FolderSyncArchive.InstallFile);Directory.CreateDirectory(directory);
        if(File.Exists(path))
        {
            var bytes=await PortableProfileArchive.ReadAsync(path,ct).ConfigureAwait(false);
            byte[]? text=null;
            // A stored id that fails Transform or Id throws and is never replaced. Either buffer
            // is zeroed even then.
            try{text=Dpapi.Transform(bytes,false);return FolderSyncArchive.Id(Encoding.UTF8.GetString(text));}
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
                if(text!=null)CryptographicOperations.ZeroMemory(text);
            }
        }
        // A new id is an uppercase hyphenated GUID, 36 characters long.
        var id=Guid.NewGuid().ToString("D").ToUpperInvariant();
        await PortableProfileArchive.WriteAsync(path,Dpapi.Transform(Encoding.UTF8.GetBytes(id),true),ct).ConfigureAwait(false);
        return id;
    }
    internal sealed record Pending(
        string Folder,
        string DeviceId,
        string? ExpectedHash,
        byte[] Snapshot);
    /// <summary>用操作系统用户的数据保护封存同步意图。</summary>
    internal static byte[] Seal(Pending pending)
    {
        var json=JsonSerializer.SerializeToUtf8Bytes(pending);
        // The plain JSON is zeroed even when Transform throws. Only the transformed bytes leave
        // this method.
        try{return Dpapi.Transform(json,true);}finally{CryptographicOperations.ZeroMemory(json);}
    }
    /// <summary>没有保存意图时返回 null，便于区分“无明细文件”和“无法判断的意图档案”。</summary>
    internal static async Task<Pending?> ReadPendingAsync(string path,CancellationToken ct)
    {
        if(!File.Exists(path))return null;
        var bytes=await PortableProfileArchive.ReadAsync(path,ct).ConfigureAwait(false);
        byte[]? plain=null;
        try
        {
            plain=Dpapi.Transform(bytes,false);
            var pending=JsonSerializer.Deserialize<Pending>(plain)??throw new InvalidDataException(Dordator.Shared.Security.TextEscape.同步明细为空);
            // Limits the snapshot to 64<<20 bytes (67,108,864) and requires it to decode to the
            // same device as DeviceId.
            if(pending.Snapshot==null||pending.Snapshot.Length>64<<20
                ||FolderSyncArchive.Decode(pending.Snapshot).DeviceId!=FolderSyncArchive.Id(pending.DeviceId))
                throw new InvalidDataException(Dordator.Shared.Security.TextEscape.同步明细快照已损坏);
            // GetFullPath is called only to check that Folder is a usable path. Its
            // ArgumentException becomes the corruption error below.
            Path.GetFullPath(pending.Folder);return pending;
        }
        catch(Exception ex) when(ex is JsonException or ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException(Dordator.Shared.Security.TextEscape.同步明细已损坏);
        }
        finally{CryptographicOperations.ZeroMemory(bytes);if(plain!=null)CryptographicOperations.ZeroMemory(plain);}
    }
    /// <summary>
    /// Returns false when the file on disk is already equivalent and nothing is written. It returns
    /// true after a write.
    /// </summary>
    internal static async Task<bool> PublishAsync(Pending pending,CancellationToken ct)
    {
        var snapshot=FolderSyncArchive.Decode(pending.Snapshot);
        if(snapshot.DeviceId!=FolderSyncArchive.Id(pending.DeviceId))throw new InvalidDataException(Dordator.Shared.Security.TextEscape.同步明细快照设备码不符);
        // Only version 2 snapshots can be published. Version 3 is refused here as well as in
        // ReadAsync.
        if(snapshot.Version!=2)throw new InvalidDataException(Dordator.Shared.Security.TextEscape.现存版本不能表达本人停用状态);
        var folder=CheckedFolder(pending.Folder);var destination=OwnPath(folder,pending.DeviceId);EnsureNoUnconfirmedBackup(folder,pending.DeviceId);
        await VerifyLegacyAsync(folder,snapshot,ct).ConfigureAwait(false);
        if(File.Exists(destination))
        {
            var current=await PortableProfileArchive.ReadAsync(destination,ct).ConfigureAwait(false);
            try
            {
                var old=FolderSyncArchive.Decode(current);
                if(old.DeviceId!=snapshot.DeviceId)throw new InvalidDataException(Dordator.Shared.Security.TextEscape.目标档案设备码不符);
                if(FolderSyncArchive.Equivalent(old,snapshot))return false;
                // ExpectedHash is compared as an exact string to the lowercase hex from Hash. A
                // match means nobody changed the file since it was read.
                if(Hash(current)!=pending.ExpectedHash)throw new InvalidOperationException(Dordator.Shared.Security.TextEscape.云端快照已被另一设备更改);
            }
            finally{CryptographicOperations.ZeroMemory(current);}
        }
        else if(pending.ExpectedHash!=null)throw new InvalidOperationException(Dordator.Shared.Security.TextEscape.云端快照已被更改或删除);
        var temporary=Path.Combine(folder,TemporaryPrefix(pending.DeviceId)+Guid.NewGuid().ToString("N")+FolderSyncArchive.TemporaryExtension);
        try
        {
            await PortableProfileArchive.WriteAsync(temporary,pending.Snapshot,ct).ConfigureAwait(false);
            await PublishPreparedAsync(pending,temporary,ct).ConfigureAwait(false);return true;
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    /// <summary>外部临时档不会由此删除，只有完成后删除替换出的旧快照。</summary>
    internal static async Task PublishPreparedAsync(Pending pending,string temporary,CancellationToken ct)
    {
        var folder=CheckedFolder(pending.Folder);var destination=OwnPath(folder,pending.DeviceId);
        temporary=PortableProfileArchive.CheckedPath(temporary,true);
        // The temporary file must sit directly in the checked folder and carry this device's
        // prefix and the temporary extension. Otherwise it is refused.
        if(!Path.GetDirectoryName(temporary)!.Equals(folder,StringComparison.OrdinalIgnoreCase)
            ||!Path.GetFileName(temporary).StartsWith(TemporaryPrefix(pending.DeviceId),StringComparison.Ordinal)
            ||!temporary.EndsWith(FolderSyncArchive.TemporaryExtension,StringComparison.Ordinal))
            throw new InvalidDataException(Dordator.Shared.Security.TextEscape.临时同步档位于错误路径或错误了档名);
        EnsureNoUnconfirmedBackup(folder,pending.DeviceId);ct.ThrowIfCancellationRequested();
        var snapshot=FolderSyncArchive.Decode(pending.Snapshot);
        await VerifyLegacyAsync(folder,snapshot,ct).ConfigureAwait(false);
        if(pending.ExpectedHash==null)
        {
            // Overwrite is false, so a destination created since the check makes the move fail
            // instead of being replaced.
            File.Move(temporary,destination,false);
            await VerifyLegacyAsync(folder,snapshot,ct).ConfigureAwait(false);
            return;
        }
        var backup=Path.Combine(folder,BackupPrefix(pending.DeviceId)+Guid.NewGuid().ToString("N")+FolderSyncArchive.BackupExtension);
        // Replace keeps the old destination as the backup, so the bytes replaced can be checked
        // after the swap.
        File.Replace(temporary,destination,backup);
        byte[]? replaced=null;
        try
        {
            try
            {
                replaced=await PortableProfileArchive.ReadAsync(backup,ct).ConfigureAwait(false);
                // A backup whose hash differs from ExpectedHash means another writer got in
                // between. It is kept, and the notice names it.
                if(Hash(replaced)!=pending.ExpectedHash)throw new InvalidOperationException(BackupNotice(backup));
                await VerifyLegacyAsync(folder,snapshot,ct).ConfigureAwait(false);File.Delete(backup);
            }
            catch(Exception ex) when(ex is not OperationCanceledException && File.Exists(backup))
            {throw new InvalidOperationException(BackupNotice(backup),ex);}
        }
        finally{if(replaced!=null)CryptographicOperations.ZeroMemory(replaced);}
    }
    private static async Task VerifyLegacyAsync(string folder,FolderSyncArchive.Snapshot snapshot,CancellationToken ct)
    {
        // The compact file for the snapshot's device must hash to the snapshot's LegacySha256. If
        // the file is absent, the check passes.
        var legacy=PortableProfileArchive.CheckedPath(Path.Combine(folder,snapshot.DeviceId.ToLowerInvariant()+FolderSyncArchive.CompactExtension),false);
        if(!File.Exists(legacy))return;var bytes=await PortableProfileArchive.ReadAsync(legacy,ct).ConfigureAwait(false);
        try{if(snapshot.LegacySha256!=Hash(bytes))throw new InvalidOperationException(Dordator.Shared.Security.TextEscape.旧版快照正在变化重新发送);}finally{CryptographicOperations.ZeroMemory(bytes);}
    }
    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters. Every hash comparison in this class uses this
    /// form.
    /// </summary>
    private static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
}
