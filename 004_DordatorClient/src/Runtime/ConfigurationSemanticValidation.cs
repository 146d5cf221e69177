/*
 * Builds a validation-only projection of a stored configuration and reports which geo data it
 * requires. Project clones the input, applies profile migration, removes several top-level
 * sections, and rewrites every outbound of type Lm into type Ah so that
 * CoreConfigurationPolicy.Validate can process it. After validation it restores the saved
 * originals, copying back validated values for keys they already had, then forces a fixed set of
 * settings in the result. RequiredGeoData works on a clone with a route flag enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Localization;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

internal interface IConfigurationSemanticValidationRunner : IAsyncDisposable
{
    bool NeedsCleanup { get; }
    Task<IReadOnlyList<string>> ValidateAsync(JsonObject configuration, GeoResourceStore geoStore, CancellationToken ct, GeoResourceChange? proposed = null);
    Task StopAsync(CancellationToken ct);
    /// <summary>
    /// The default implementation ignores coreVersion and forwards to ValidateAsync with no
    /// proposed change.
    /// </summary>
    Task<IReadOnlyList<string>> ValidateWithCoreAsync(JsonObject configuration, GeoResourceStore geoStore, CancellationToken ct, string coreVersion)
        => ValidateAsync(configuration, geoStore, ct);
}

internal static class ConfigurationSemanticValidation
{
    internal const string DisabledGeoUrl = "://relaydesk-validation-disabled";

    internal static JsonObject Project(JsonObject configuration)
    {
        // Cloning keeps the caller's object untouched by the migration and removals below.
        var expanded = (JsonObject)configuration.DeepClone();
        UpstreamProfileMigration.Apply(expanded);
        foreach (var key in new[] { JsonFields.O, JsonFields.Z, JsonFields.Balancer })
        {
            expanded.Remove(key);
        }

        // Holds deep copies of each rewritten outbound, keyed by section and entry name, so they
        // can be put back after validation.
        var userValidationSkipped = new List<(string Kind, string Name, JsonObject Outbound)>();
        foreach (var arrayName in new[] { JsonGeneratorFields.O, JsonFields.Ac })
        {
            if (expanded[arrayName] is null)
            {
                continue;
            }

            // A missing or JSON-null section is skipped, but a present non-object section is
            // rejected.
            if (expanded[arrayName] is not JsonObject entries)
            {
                throw new InvalidDataException(L.T("Stored configuration is invalid."));
            }

            foreach (var item in entries.ToArray())
            {
                if (item.Value is not JsonObject outbound)
                {
                    throw new InvalidDataException(L.T("Stored configuration is invalid."));
                }

                // Entries already of type Ah pass through unchanged. Any type other than Ah or Lm
                // throws.
                if (outbound[JsonFields.Type]?.GetValue<string>() == JsonGeneratorFields.Ah)
                {
                    continue;
                }

                if (outbound[JsonFields.Type]?.GetValue<string>() != JsonGeneratorFields.Lm)
                {
                    throw new InvalidDataException(L.T("Unsupported core outbound type on this platform."));
                }

                ProfilePreparation.ValidateHttpProviderDeclaration(arrayName, outbound, false);
                // The copy is taken before the rewrite, so the restored entry keeps its original
                // type and fields.
                userValidationSkipped.Add((
                    arrayName,
                    item.Key,
                    (JsonObject)outbound.DeepClone()));
                outbound[JsonFields.Type] = JsonGeneratorFields.Ah;
                if (outbound[JsonFields.I] is null)
                {
                    outbound[JsonFields.I] = new JsonArray();
                }
                foreach (var key in new[] { JsonFields.D, JsonFields.Ai, JsonFields.N, JsonFields.L, JsonGeneratorFields.Uh, JsonGeneratorFields.Zh, JsonGeneratorFields.U })
                {
                    outbound.Remove(key);
                }
            }
        }

        var result = CoreConfigurationPolicy.Validate(expanded.ToJsonString());

        var validationIndex = 0;
        foreach (var skipped in userValidationSkipped)
        {
            // The result must still contain each saved entry under the same section and name. The
            // null-forgiving accesses throw if it does not.
            var validated = result[skipped.Kind]![skipped.Name]!.AsObject();
            var restored = skipped.Outbound;
            // Only keys the saved copy already had are overwritten with validated values. Keys
            // that only validation added are dropped, and the type stays Lm.
            foreach (var preservedKey in validated
                .Select(p => p.Key)
                .Where(k => k != JsonFields.Type)
                .ToArray())
            {
                if (restored.ContainsKey(preservedKey))
                {
                    restored[preservedKey] = validated[preservedKey]?.DeepClone();
                }
            }
            // The pre-increment numbers restored entries from 1 in list order. The first becomes
            // Aj + "1" + Ck, the second Aj + "2" + Ck.
            restored[JsonFields.Ai] =
                JsonGeneratorFields.Aj + ++validationIndex + JsonGeneratorFields.Ck;
            result[skipped.Kind]![skipped.Name] = restored;
        }
        // These overrides replace whatever validation produced, regardless of the input's values.
        result[JsonFields.Sg] = 0;
        CoreConfigurationPolicy.RemoveAdditionalInbounds(result);
        result[JsonFields.Ta] = false;
        result[JsonFields.Ma] = new JsonObject { [JsonGeneratorFields.Wf] = false };
        if (result[JsonFields.Ad] is JsonObject route)
        {
            route.Remove(JsonFields.U);
        }
        result[JsonFields.Vj] = new JsonObject
        {
            [JsonFields.Yk] = false,
            [JsonGeneratorFields.Yc] = false
        };
        result[JsonFields.Z] = false;
        result[JsonFields.O] = new JsonObject
        {
            [JsonFields.Rh] = JsonGeneratorFields.Vc,
            [JsonFields.Sh] = JsonGeneratorFields.Vc,
            [JsonFields.Af] = JsonGeneratorFields.Vc,
            [JsonFields.Xc] = JsonGeneratorFields.Vc
        };
        return result;
    }

    internal static IReadOnlyCollection<string> RequiredGeoData(JsonObject configuration)
    {
        var clone = (JsonObject)configuration.DeepClone();
        if (clone[JsonFields.Ad] is JsonObject route)
        {
            // The flag is set only when a route object exists. Otherwise the clone is passed on
            // unchanged.
            route[JsonGeneratorFields.Wf] = true;
        }
        return CoreConfigurationPolicy.RequiredGeoData(clone);
    }
}
