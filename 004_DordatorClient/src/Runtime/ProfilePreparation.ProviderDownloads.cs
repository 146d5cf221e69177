/*
 * Decides whether chain rules and their proxy providers differ between profile versions, which
 * provider entries are fetches or owned deletions, and merges aliased query keys. It also
 * downloads provider bodies over HTTP with a 16 MiB cap. Text fetches are turned into strict UTF-8
 * bytes. Downloaded buffers are zeroed once they are decoded, copied or abandoned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    static bool ExitProviderChanged(JsonObject running,JsonObject candidate,ProfileChainItem rule)=>
        !JsonNode.DeepEquals(running[ResourceProtocol.ProxyProviders]?[rule.ExitProvider],
            candidate[ResourceProtocol.ProxyProviders]?[rule.ExitProvider]);

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so a fetch counts whatever its key is, while a delete
    /// counts only when its key is in the owned set under the proxy-providers section.
    /// </summary>
    static bool IsOwnedProviderUpdate(HashSet<ProviderSourceId> owned,KeyValuePair<string,JsonNode?> pair)
    {
        return pair.Value is JsonObject node &&
                (Text(node,ResourceProtocol.ProviderOperation,ResourceProtocol.Name)==ResourceProtocol.Fetch ||
                    Text(node,ResourceProtocol.ProviderOperation,ResourceProtocol.Name)=="delete" &&
                    owned.Contains(new ProviderSourceId(ResourceProtocol.ProxyProviders,pair.Key)));
    }

    /// <summary>
    /// A null fetch falls back to DownloadProviderAsync, which decodes and zeroes the bytes; this
    /// wrapper then re-encodes the string with the strict encoder.
    /// </summary>
    static Func<Uri,IReadOnlyDictionary<string,string[]>,CancellationToken,Task<byte[]>> StrictBytesFetch(
        Func<Uri,IReadOnlyDictionary<string,string[]>,CancellationToken,Task<string>>? fetch)=>
            async (uri,headers,token)=>
                StrictUtf8.GetBytes(await (fetch??DownloadProviderAsync)(uri,headers,token));

    static bool UsesTargetProvider(IReadOnlySet<ProviderSourceId> targets,ProfileChainItem rule)
    {
        bool targeted(string? name)=>
            name!=null&&targets.Contains(new ProviderSourceId(ResourceProtocol.ProxyProviders,name));
        // Disabled rules never match, even if they name a targeted provider.
        return rule.IsEnabled&&(targeted(rule.EntryProvider)||targeted(rule.ExitProvider));
    }

    static bool ChainRuleChanged(JsonObject before,JsonObject after,ProfileChainItem rule)=>
        !JsonNode.DeepEquals(ChainRuleNode(before,rule),ChainRuleNode(after,rule));

    static bool IsEntryNode(JsonObject node,ProfileChainItem rule)=>
        Text(node,ResourceProtocol.NameKey,ResourceProtocol.Name)==rule.EntryName;

    /// <summary>
    /// Returns false only for an entry in the proxy-providers or proxies section that is a fetch or
    /// an owned delete. Every other case returns true, including a missing section or entry.
    /// </summary>
    static bool NeedsNoMaterialization(JsonObject source,HashSet<ProviderSourceId> owned,ProviderSourceId id)
    {
        if((id.Section==ResourceProtocol.ProxyProviders||id.Section==ResourceProtocol.Proxies) &&
                source[id.Section] is JsonObject providers &&
                providers[id.Name] is JsonObject node)
            return Text(node,ResourceProtocol.ProviderOperation,ResourceProtocol.Name)!=ResourceProtocol.Fetch &&
                    (Text(node,ResourceProtocol.ProviderOperation,ResourceProtocol.Name)!="delete"||
                        !owned.Contains(id));
        return true;
    }

    static bool NotAllowed(HashSet<string> allowed,KeyValuePair<string,JsonNode?> pair)=>
        !allowed.Contains(pair.Key);

    /// <summary>
    /// The first supplied alias, in the order of names, is kept and the others are removed once
    /// they agree. For example, with names a,b and query a="x", b="x", b is removed; b="y" throws.
    /// With the boolean flag, values are compared after Boolean parsing rather than as text.
    /// </summary>
    static void MergeAliases(Dictionary<string,string> query,bool boolean,params string[] names)
    {
        var supplied=names.Where(query.ContainsKey).ToArray();
        // Zero or one supplied alias has nothing to merge.
        if(supplied.Length<2)
            return;
        var first=query[supplied[0]];
        if(supplied.Skip(1).Any(x=>boolean?
                Boolean(query[x],x)!=Boolean(first,supplied[0]):
                query[x]!=first))
            throw new InvalidDataException(L.T(ResourceProtocol.AliasConflict));
        foreach(var alias in supplied.Skip(1))
            query.Remove(alias);
    }

    static string ImportFailureLine(string prefix,ProfileImportFailure failure)=>
        L.F(ResourceProtocol.ImportFailureLine,prefix,failure.LineNumber,failure.Reason);

    static async Task<byte[]> AwaitOwnedDownloadAsync(Task<byte[]> download,CancellationToken ct)
    {
        try
        {
            return await download.WaitAsync(ct);
        }
        catch
        {
            // The download keeps running after a failed or cancelled wait. If it later succeeds,
            // its bytes are zeroed. Otherwise reading Exception marks the fault as observed.
            _=download.ContinueWith(done=>
            {
                if(done.Status==TaskStatus.RanToCompletion)
                {
                    CryptographicOperations.ZeroMemory(done.Result);
                    return;
                }
                _=done.Exception;
            },CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
            throw;
        }
    }

    static async Task<string> DownloadProviderAsync(Uri url,
        IReadOnlyDictionary<string,string[]> headers,CancellationToken ct)
    {
        // The finally block zeroes the raw bytes even when strict decoding throws.
        var bytes=await DownloadProviderBytesAsync(url,headers,ct);
        try
        {
            return StrictUtf8.GetString(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal static async Task<byte[]> DownloadProviderBytesAsync(Uri url,
        IReadOnlyDictionary<string,string[]> headers,CancellationToken ct)
    {
        using var http=new HttpClient(OrdinarySubscriptionDownload.CreateHandler(
                new SubscriptionRoute(SubscriptionRouteKind.Direct)))
        {
            // The infinite timeout leaves cancellation to ct alone. ResponseHeadersRead lets the
            // body be streamed, so the size cap is applied while reading.
            Timeout=Timeout.InfiniteTimeSpan,
        };
        Task<HttpResponseMessage> send(HttpRequestMessage request,CancellationToken token)=>
            http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
        return await DownloadProviderBytesAsync(url,send,ct,headers);
    }

    internal static async Task<byte[]> DownloadProviderBytesAsync(Uri url,
        Func<HttpRequestMessage,CancellationToken,Task<HttpResponseMessage>> send,
        CancellationToken ct,IReadOnlyDictionary<string,string[]>? headers=null)
    {
        using var response=await HttpRedirectDownload.SendAsync(url,send,ct,headers,L.T("resource.redirect_bad"));
        if(!response.IsSuccessStatusCode)
            throw new HttpRequestException(L.T("resource.provider_bad_status"),null,
                    response.StatusCode);
        // 16 × 1024 × 1024 = 16,777,216 bytes.
        const long maxBinaryBodyBytes=16*1024*1024;
        // A declared length rejects early, but the read loop still enforces the cap when the
        // header is absent or understated.
        if(response.Content.Headers.ContentLength is{}content && content>maxBinaryBodyBytes)
            throw new InvalidDataException(L.T("resource.provider_too_large"));
        await using var network=await HttpRedirectDownload.AwaitOwnedAsync(
                response.Content.ReadAsStreamAsync(ct),ct);
        using var output=new MemoryStream();
        var buffer=new byte[8192];
        try
        {
            while(true)
            {
                // WaitAsync(ct) lets cancellation end the wait even if the stream ignores the
                // token.
                var count=await network.ReadAsync(buffer.AsMemory(),ct).AsTask().WaitAsync(ct);
                if(count==0)
                    break;
                // For example, 16,777,000 bytes already held plus a read of 8192 exceeds
                // 16,777,216, so the call throws before writing.
                if(output.Length+count>maxBinaryBodyBytes)
                    throw new InvalidDataException(L.T("resource.provider_too_large"));
                await output.WriteAsync(buffer.AsMemory(0,count),ct);
            }
            ct.ThrowIfCancellationRequested();
            ResourceReadHandler.Confirm(response);
            return output.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            // GetBuffer exposes the whole backing array, including unused capacity, so every copy
            // made while reading is cleared. The array from ToArray belongs to the caller.
            CryptographicOperations.ZeroMemory(output.GetBuffer());
        }
    }
}
