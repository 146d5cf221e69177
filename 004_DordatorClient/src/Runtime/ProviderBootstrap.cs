/*
 * Works out, from a route name, which nodes, groups and providers in a JSON configuration that
 * route needs, and builds a smaller configuration holding only those. Resolve walks the graph
 * breadth-first from the route and collects three name sets. Dependencies returns the provider set
 * from that walk. Project also checks each provider's state, copies the selected entries, sets two
 * extra fields and passes the result to UpstreamProfileMigration.Apply.
 */
namespace Dordator.Client.Runtime;

using System.Text.Json.Nodes;

internal static class ProviderBootstrap
{
    /// <summary>
    /// Returns the provider names from Resolve without the state check that Project applies.
    /// </summary>
    internal static IEnumerable<string> Dependencies(
        JsonObject source,
        string route
    ) => Resolve(source, route).Providers;

    internal static JsonObject Project(
        JsonObject source,
        string route
    )
    {
        var inputs = Resolve(source, route);

        var providers = new JsonObject();

        // Each required provider must be an object whose field under baa.dli.OR() equals
        // baa.dli.aaK(). If any one fails, the whole projection throws, and no partial result is
        // returned.
        foreach (var name in inputs.Providers)
        {
            if (source[baa.dli.aaj()]?[name] is not JsonObject
                    provider ||
                provider[baa.dli.OR()]?.ToString() !=
                baa.dli.aaK())
                throw new ProviderRouteUnavailable(baa.dli.alX());

            // DeepClone is needed because a JsonNode can have only one parent. Attaching the
            // original, which still belongs to source, would throw.
            providers[name] =
                provider.DeepClone();
        }

        var result = new JsonObject
        {
            [baa.dli.aaJ()] = Select(
                source[baa.dli.aaJ()],
                inputs.Nodes),

            [baa.dli.aba()] = Select(
                source[baa.dli.aba()],
                inputs.Groups),

            [baa.dli.aaj()] = providers
        };

        result[baa.dli.XC()] = new JsonArray(baa.dli.alx());

        result[baa.dli.aaG()] =
            source[baa.dli.aaG()]?.DeepClone();

        UpstreamProfileMigration.Apply(result);

        return result;
    }

    /// <summary>
    /// A missing or non-array input gives an empty array. An entry with no name is matched using
    /// the fallback baa.dli.x(), so it is kept only if that value is in names.
    /// </summary>
    private static JsonArray Select(
        JsonNode? entries,
        HashSet<string> names
    ) =>
        new(
            (entries as JsonArray ?? [])
                .OfType<JsonObject>()
                .Where(p => names.Contains(
                    p[baa.dli.Og()]?.ToString() ?? baa.dli.x()))
                .Select(p => p.DeepClone())
                .ToArray()
        );

    private static Inputs Resolve(
        JsonObject source,
        string route
    )
    {
        var nodes =
            source[baa.dli.aaJ()] as JsonArray ?? [];

        var rawNodes = nodes.OfType<JsonObject>()
            .ToLookup(
                n => n[baa.dli.Og()]?.ToString());

        var groups =
            source[baa.dli.aba()] as JsonArray ?? [];

        var rawGroups = groups.OfType<JsonObject>()
            .ToLookup(
                n => n[baa.dli.Og()]?.ToString());

        var providers =
            source[baa.dli.aaj()] as JsonObject ?? [];

        // The queue drives a breadth-first walk. For example, route G is a group listing nodes a
        // and b and provider p. G is dequeued, a and b are enqueued, and p is recorded, which
        // enqueues p's server names. Then a and b are each recorded as nodes.
        var result = new Inputs([], [], []);
        var pending = new Queue<string>();

        pending.Enqueue(route);

        while (pending.TryDequeue(out var name))
        {
            // Names already recorded are skipped, which stops cycles between groups. Five reserved
            // names are never looked up.
            if (result.Nodes.Contains(name) ||
                result.Groups.Contains(name) ||
                name == baa.dli.Km() ||
                    name == baa.dli.Rc() ||
                    name == baa.dli.RD() ||
                    name == baa.dli.RE() ||
                    name == baa.dli.Rd())
                continue;

            // A name must match exactly one node or group. A name that is absent, duplicated, or
            // both a node and a group throws.
            if (rawNodes[name].Count() +
                rawGroups[name].Count() != 1)
                throw new ProviderRouteUnavailable(
                    baa.dli.alY());

            if (rawNodes[name].FirstOrDefault()
                is { } node)
            {
                result.Nodes.Add(name);

                AddProvider(node);

                continue;
            }

            var group = rawGroups[name].Single();

            result.Groups.Add(name);

            if (group[baa.dli.aaJ()] is
                    JsonArray nextNodes)
                foreach (var n in nextNodes)
                {
                    if (n is not null)
                        pending.Enqueue(n.GetValue<string>());
                }

            if (group[baa.dli.abc()] is
                    JsonArray nextProviders)
                foreach (var p in nextProviders)
                {
                    if (p is not null)
                        AddProviderName(p.GetValue<string>());
                }

            var all =
                group[baa.dli.abD()]?.GetValue<bool>() ?? false;

            // Either flag enqueues every named node. Only the first flag, or the third, also pulls
            // in every provider.
            if (all ||
                (group[baa.dli.abd()]?.GetValue<bool>() ?? false))
                foreach (var entry in rawNodes)
                    if (entry.Key is not null)
                        pending.Enqueue(entry.Key);

            if (!all &&
                !(group[baa.dli.abE()]?.GetValue<bool>() ?? false))
                continue;

            foreach (var provider in providers)
                AddProviderName(provider.Key);
        }

        return result;

        // The value under PH is enqueued as a name. It then goes through the same lookup, so it
        // must name a node, a group or a reserved name.
        void AddProvider(
            JsonNode? value
        )
        {
            if (value?[baa.dli.PH()]?.ToString() is { Length: > 0 }
                    server
            )
                pending.Enqueue(server);
        }

        void AddProviderName(
            string name
        )
        {
            // HashSet.Add returns false on a repeat, so each provider is expanded once even when
            // providers reference each other.
            if (!result.Providers.Add(name))
                return;

            if (providers[name] is not JsonObject
                    provider)
                throw new ProviderRouteUnavailable(
                    baa.dli.aly());

            AddProvider(provider);
            // Server names are taken from the provider itself, from its nested object, and from
            // each object in its chain array.
            AddProvider(provider[baa.dli.jj()]);

            if (provider[baa.dli.aaO()] is JsonArray
                    chain)
                foreach (var hop in chain.OfType<JsonObject>())
                    AddProvider(hop);
        }
    }

    private sealed record Inputs(
        HashSet<string> Nodes,
        HashSet<string> Groups,
        HashSet<string> Providers
    );
}
