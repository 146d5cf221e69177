/*
 * Keeps node-detection data in a private ".node-detection" folder: downloaded scripts are cached
 * there as protected files named by their key, beside a protected JSON map of strings.
 * LoadScriptAsync serves a script from the cache or downloads it, and returns the new cache bytes
 * in PendingCache without writing them. StageStoreAsync copies the decrypted map into a helper
 * directory as required-js.json, and CommitAsync later reads that file back, re-protects it and
 * writes any pending script cache. The loading, staging and commit paths call Acquire first, so
 * one lock file guards the store, and decrypted buffers are zeroed in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SysPath = System.IO.Path;

namespace Dordator.Client.Runtime;

internal sealed class NodeDetectionStore : IDisposable
{
    /// <summary>
    /// Plaintext cap for the map, 262,144 bytes; ReadProtectedAsync allows 16 KiB more on disk for
    /// the protection overhead.
    /// </summary>
    internal const int MaximumStoreBytes=256*1024;
    /// <summary>
    /// Plaintext cap for one cached script envelope; the protected file may reach 6,116,384 bytes.
    /// </summary>
    internal const int MaximumCacheBytes=6100000;
    private const string UserAgent="Dordator-NodeDetection/1";
    private readonly String directory;
    private readonly Func<Uri,CancellationToken,Task<NodeDetectionDownload>> fetch;
    /// <summary>
    /// The boolean picks the direction: true protects before writing, false unprotects after
    /// reading.
    /// </summary>
    private readonly Func<Byte[],Boolean,Byte[]> protect;
    /// <summary>
    /// Lock-file handle held from Acquire until Dispose; non-null means the lock is already held.
    /// </summary>
    private FileStream?ownership;
    internal NodeDetectionStore(String directory,Func<Uri,CancellationToken,Task<NodeDetectionDownload>>?fetch=null,Func<Byte[],Boolean,Byte[]>?protect=null)
    {
        // The store always sits in a ".node-detection" subfolder of the given path, resolved to a
        // full path once here.
        this.directory=SysPath.Combine(SysPath.GetFullPath(directory),".node-detection");
        this.fetch=fetch??FetchAsync;
        this.protect=protect??Dordator.Client.Storage.Dpapi.Transform;
    }
    /// <summary>
    /// Can be called many times: after the first success it returns at once.
    /// </summary>
    internal void Acquire()
    {
        if(ownership!=null)return;
        CreatePrivateDirectory(directory);
        String lockPath=SysPath.Combine(directory,".lock");
        RejectReparse(lockPath);
        // FileShare.None keeps the handle exclusive, so another opener of the same lock file gets
        // an IOException until Dispose releases it.
        ownership=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    }
    internal async Task<NodeDetectionLoadedScript?>LoadScriptAsync(String input,CancellationToken ct)
    {
        var(url,key)=NodeDetectionProtocol.ScriptAddress(input);
        // Script text given in place of an address runs as it is and is not cached.
        if(url==null)
        {
            NodeDetectionProtocol.ValidateScript(input);
            return new NodeDetectionLoadedScript(input,string.Empty,false,null,key);
        }
        // The lock is taken only for an address, because inline script text never touches the
        // store.
        Acquire();
        var cacheDirectory=SysPath.Combine(directory,"scripts");
        Byte[]?stored=null;
        // A missing file or folder just means a cache miss; every other read or decrypt failure
        // propagates.
        try
        {
            // CommitAsync writes the cache entry protected, under the script's key.
            stored=await ReadProtectedAsync(SysPath.Combine(cacheDirectory,key+".protected"),MaximumCacheBytes,ct);
        }
        catch(Exception exception)when(exception is FileNotFoundException or DirectoryNotFoundException)
        {
        }
        try
        {
            // Cache hit: the script is rebuilt from the stored envelope, marked as cached, and
            // nothing new is pending.
            if(stored!=null)
            {
                var cached=NodeDetectionProtocol.ScriptFromEnvelope(stored);
                return new NodeDetectionLoadedScript(cached,url.AbsoluteUri,true,null,key);
            }
            var download=await fetch(url,ct);
            // Any status outside 200-299 swaps in the fallback script, which is validated and
            // cached like a real download.
            var script=download.Status is>=200 and<=299
                ?NodeDetectionProtocol.Utf8.GetString(download.Body??[])
                :NodeDetectionProtocol.FallbackScript;
            NodeDetectionProtocol.ValidateScript(script);
            // The canonical envelope becomes PendingCache; it reaches disk only when CommitAsync
            // is later given this result.
            var value=NodeDetectionProtocol.Canonical(NodeDetectionProtocol.ScriptEnvelope(download,script,DateTimeOffset.UtcNow));
            return new NodeDetectionLoadedScript(script,url.AbsoluteUri,false,value,key);
        }
        finally
        {
            // Runs on hit and miss alike; stored is still null on a miss.
            CryptographicOperations.ZeroMemory(stored);
        }
    }
    /// <summary>
    /// Makes a private ".node-detection" folder inside the helper directory and, if a protected map
    /// exists, writes its plain bytes there as required-js.json.
    /// </summary>
    internal async Task StageStoreAsync(String helperDirectory,CancellationToken ct)
    {
        Acquire();
        String writable=SysPath.Combine(helperDirectory,".node-detection");
        CreatePrivateDirectory(writable);
        Byte[]?bundled=null;
        try
        {
            try
            {
                bundled = await ReadProtectedAsync(SysPath.Combine(directory,"required-js.protected"),MaximumStoreBytes,ct);
            }
            catch(Exception exception)when(exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // No protected map yet: nothing is staged and the helper folder stays empty.
                return;
            }
            ValidateMap(bundled);
            // CreateNew fails if required-js.json already exists, so a staged map is never
            // overwritten.
            await using(var output=new FileStream(SysPath.Combine(writable,"required-js.json"),FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                await output.WriteAsync(bundled,ct);
                await output.FlushAsync(ct);
                // Flush(true) pushes the bytes through to the disk, not just the OS cache.
                output.Flush(true);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bundled);
        }
    }
    /// <summary>
    /// Persists a map the helper may have changed and the script envelope pending in loaded, in
    /// that order; either step is skipped when its input is absent.
    /// </summary>
    internal async Task CommitAsync(String helperDirectory,NodeDetectionLoadedScript loaded)
    {
        Acquire();
        Byte[]?map=null;
        try
        {
            try
            {
                // CancellationToken.None means no caller token can stop the commit halfway.
                map=await ReadBoundedAsync(SysPath.Combine(helperDirectory,".node-detection","required-js.json"),MaximumStoreBytes,CancellationToken.None);
            }
            catch(Exception exception)when(exception is FileNotFoundException or DirectoryNotFoundException)
            {
            }
            if(map!=null)
            {
                ValidateMap(map);
                await WriteProtectedAsync(SysPath.Combine(directory,"required-js.protected"),map);
            }
            var staged=loaded?.PendingCache;
            var hash=loaded?.CacheKey;
            if(staged is not null&&hash is not null)
            {
                // The key becomes a file name, so it must be exactly 64 hex digits; anything else,
                // such as a path separator, is rejected.
                if(hash.Length!=64||hash.Any(c=>!Uri.IsHexDigit(c)))
                    throw NodeDetectionProtocol.Invalid(Strings.NodeDetectionMapRoot);
                var cacheDirectory=SysPath.Combine(directory,"scripts");
                CreatePrivateDirectory(cacheDirectory);
                await WriteProtectedAsync(SysPath.Combine(cacheDirectory,hash+".protected"),staged);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(map);
        }
    }
    /// <summary>
    /// Accepts only a JSON object of at most MaximumStoreBytes whose values are all strings and
    /// whose property names are unique by ordinal comparison.
    /// </summary>
    internal static void ValidateMap(Byte[]value)
    {
        if(value.Length>MaximumStoreBytes)throw NodeDetectionProtocol.Invalid(Strings.NodeDetectionMapTooLarge);
        using(var document=NodeDetectionProtocol.Parse(NodeDetectionProtocol.Utf8.GetString(value)))
        {
            var root=document.RootElement;
            if(root.ValueKind!=JsonValueKind.Object)throw NodeDetectionProtocol.Invalid(Strings.NodeDetectionMapRoot);
            var properties=root.EnumerateObject().ToArray();
            // Counting distinct names catches duplicate keys, e.g. {"a":"x","a":"y"} gives 1
            // distinct name for 2 properties.
            if(properties.Any(p=>p.Value.ValueKind!=JsonValueKind.String)||properties.Select(p=>p.Name).Distinct(StringComparer.Ordinal).Count()!=properties.Length)
                throw NodeDetectionProtocol.Invalid(Strings.NodeDetectionMapRoot);
        }
    }
    /// <summary>
    /// Returns the unprotected bytes; the caller owns them and must zero them.
    /// </summary>
    private async Task<Byte[]> ReadProtectedAsync(String path,Int32 maximum,CancellationToken ct)
    {
        Byte[]?protectedValue=null;
        Byte[]?value=null;
        try
        {
            protectedValue=await ReadBoundedAsync(path,maximum+16*1024,ct);
            value=protect(protectedValue,false);
            if(value.Length>maximum)throw NodeDetectionProtocol.Invalid(Strings.NodeDetectionDecryptedTooLarge);
            var result=value;
            // Clearing the local hands the buffer to the caller so the finally block does not zero
            // the returned array.
            value=null;
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedValue);
            if(value!=null)CryptographicOperations.ZeroMemory(value);
        }
    }
    /// <summary>
    /// Writes the protected form to a random temporary file in the target folder, flushes it to
    /// disk, then moves it over the target so readers see the old or the new file whole.
    /// </summary>
    private async Task WriteProtectedAsync(String path,Byte[]value)
    {
        Byte[]? protectedValue=null;
        RejectReparse(path);
        String target=SysPath.GetDirectoryName(path)!;
        String temporary=SysPath.Combine(target,".tmp."+Guid.NewGuid().ToString("N"));
        try
        {
            protectedValue=protect(value,true);
            await using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                await output.WriteAsync(protectedValue);
                await output.FlushAsync();
                output.Flush(true);
            }
            // Checked again right before the move, as the path may have changed while the data was
            // written.
            RejectReparse(path);
            File.Move(temporary,path,true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedValue);
            // Removes the temporary file only when the move did not happen, e.g. after a failed
            // protect or write.
            if(File.Exists(temporary))File.Delete(temporary);
        }
    }
    /// <summary>
    /// Checks the length before allocating, so the Int32 cast cannot overflow and an oversized file
    /// costs no memory.
    /// </summary>
    internal static async Task<Byte[]> ReadBoundedAsync(String path,Int32 maximum,CancellationToken ct)
    {
        RejectReparse(path);
        await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,8192,FileOptions.Asynchronous);
        if(input.Length>maximum)throw NodeDetectionProtocol.Invalid(Strings.NodeDetectionMapTooLarge);
        var value=new Byte[(Int32)input.Length];
        try
        {
            await input.ReadExactlyAsync(value,ct);
            return value;
        }
        catch
        {
            // A failed or cancelled read zeroes the partly filled buffer before rethrowing.
            CryptographicOperations.ZeroMemory(value);
            throw;
        }
    }
    /// <summary>
    /// Downloads with no proxy or cookies and at most 10 redirects; with an infinite timeout, only
    /// ct can stop a stalled transfer.
    /// </summary>
    private static async Task<NodeDetectionDownload> FetchAsync(Uri address,CancellationToken ct)
    {
        using var handler=new SocketsHttpHandler
        {
            UseProxy=false,
            UseCookies=false,
            AllowAutoRedirect=true,
            MaxAutomaticRedirections=10
        };
        using var client=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};
        using var request=new HttpRequestMessage(HttpMethod.Get,address);
        request.Headers.UserAgent.ParseAdd(UserAgent);
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
        var status=(Int32)response.StatusCode;
        // Failure statuses return an empty body rather than throwing, so LoadScriptAsync can fall
        // back.
        if(status is<200 or>299)return new NodeDetectionDownload(status,[]);
        // Content-Length may be missing or wrong, so the loop below also enforces the
        // 1,000,000-byte cap.
        if(response.Content.Headers.ContentLength is>1000000)
            throw NodeDetectionProtocol.Invalid(Strings.NodeDetectionDownloadSize);
        await using var stream=await response.Content.ReadAsStreamAsync(ct);
        await using var buffer=new MemoryStream();
        var chunk=new Byte[8192];
        try
        {
            while(true)
            {
                var count=await stream.ReadAsync(chunk,ct);
                if(count==0)
                    break;
                // E.g. after 122 full chunks (999,424 bytes) one more 8,192-byte chunk would reach
                // 1,007,616 and throws before it is copied.
                if(buffer.Length+count>1000000)
                    throw NodeDetectionProtocol.Invalid(Strings.NodeDetectionDownloadSize);
                buffer.Write(chunk,0,count);
            }
            return new NodeDetectionDownload(status,buffer.ToArray());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(chunk);
            // ToArray returned a copy, so the stream's own buffer can be zeroed here.
            if(buffer.TryGetBuffer(out var exposed))
                CryptographicOperations.ZeroMemory(exposed.AsSpan());
        }
    }
    /// <summary>
    /// Walks from the full path up to the root and throws if any existing part is a reparse point;
    /// parts that do not exist yet are skipped.
    /// </summary>
    internal static void RejectReparse(String path)
    {
        String? current = SysPath.GetFullPath(path);
        while(current!=null)
        {
            if(SysPath.Exists(current)&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new IOException(Strings.NodeDetectionReparse);
            current=SysPath.GetDirectoryName(current);
        }
    }
    internal static void CreatePrivateDirectory(String path)
    {
        RejectReparse(path);
        using var identity=WindowsIdentity.GetCurrent();
        var principal=new WindowsPrincipal(identity);
        // Refuses to run as SYSTEM or as an administrator.
        if(identity.IsSystem||principal.IsInRole(WindowsBuiltInRole.Administrator))
            throw new InvalidOperationException(Strings.NodeDetectionPrivilegedUser);
        var user=identity.User??throw new InvalidOperationException(Strings.NodeDetectionOwnerUnknown);
        var security=new DirectorySecurity();
        security.SetOwner(user);
        // Blocks inherited rules, so the folder grants only the three Full Control entries below,
        // inherited by subfolders and files.
        security.SetAccessRuleProtection(true,false);
        foreach(var trustee in new[]{user,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)})
            security.AddAccessRule(new FileSystemAccessRule(trustee,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        var directory=new DirectoryInfo(path);
        // An existing folder gets the same security through ApplyToExisting; a new one is created
        // with it.
        if(directory.Exists)PrivateDirectorySecurity.ApplyToExisting(directory,security);
        else directory.Create(security);
        // Checked again after creation in case the path was replaced in the meantime.
        RejectReparse(path);
    }
    public void Dispose()
    {
        // Releasing the lock handle lets the next Acquire, here or in another instance, open the
        // lock file.
        ownership?.Dispose();
        ownership=null;
    }
}
