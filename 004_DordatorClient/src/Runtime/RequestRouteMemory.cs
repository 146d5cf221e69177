using System;
using System.Collections.Generic;
using System.Linq;

namespace Dordator.Client.Runtime;

/// <summary>
/// 以请求 URL 源加本机端口为键记住最近成功的连通方式。有效期内下一次请求优先尝试该路由；
/// 该路由失败时仍按既有回退顺序继续。
/// </summary>
internal sealed class RequestRouteMemory
{
    /// <summary>缓存有效窗口：5 分钟。</summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    private readonly System.TimeProvider clock;
    private readonly RequestRouteJournal journal;
    private readonly Dictionary<Origin, (SubscriptionRoute Route, long At)> choices;

    public RequestRouteMemory(System.TimeProvider clock, RequestRouteJournal? journal = null)
    {
        this.clock = clock;
        this.journal = journal ?? new RequestRouteJournal();
        choices = [];
    }

    internal RequestRouteJournal Journal => journal;

    /// <summary>
    /// IdnHost keeps Unicode and punycode spellings of one host on the same key, and the local port
    /// is part of the key so a port change starts fresh.
    /// </summary>
    private static Origin Key(Uri url, int? localPort)
        => new(url.Scheme, url.IdnHost, url.Port, localPort);

    internal SubscriptionRoute[] Prefer(Uri url, int? localPort, SubscriptionRoute[] routes)
    {
        // Only a two-route plan can be reordered; any other count passes through unchanged.
        if (routes.Length != 2)
        {
            return routes;
        }

        lock (choices)
        {
            // An entry counts only while fresh and only when it names the second planned route; a
            // remembered first route needs no reordering.
            if (choices.TryGetValue(Key(url, localPort), out var entry) && entry.Route == routes[1] && clock.GetElapsedTime(entry.At) < Lifetime)
            {
                return [routes[1], routes[0]];
            }
        }
        return routes;
    }

    internal void Remember(Uri url, int? localPort, SubscriptionRoute route)
    {
        var key = Key(url, localPort);
        lock (choices)
        {
            // The map is capped at 128 origins; a new key evicts the oldest entry by timestamp,
            // while updating an existing key never evicts.
            if (choices.Count == 128 && !choices.ContainsKey(key))
            {
                choices.Remove(choices.MinBy(pair => pair.Value.At).Key);
            }
            choices[key] = (route, clock.GetTimestamp());
        }
    }

    /// <summary>
    /// The memory once a profile is stored under a new Id (ClientController.CommitProfileEditAsync).
    /// Routes are remembered by origin and local port, not by profile, so they carry over as they
    /// are: the same memory.
    /// </summary>
    internal RequestRouteMemory Replaced(string profileId) => this;

    /// <summary>
    /// The memory once a profile is removed: nothing here is keyed by profile, so the routes the
    /// remaining profiles share stay as they are.
    /// </summary>
    internal RequestRouteMemory Removed(string profileId) => this;

    private readonly record struct Origin(string Scheme, string Host, int Port, int? LocalPort);
}
