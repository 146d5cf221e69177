/*
 * Holds display data for subscription traffic: formatted texts plus used and limit amounts, from
 * which a progress fraction between 0 and 1 is derived.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dordator.Client.UI;

public sealed record SubscriptionSummary(
    string Usage,
    string Uploaded,
    string Downloaded,
    string Expires,
    double Used,
    double Limit)
{
    public bool HasLimit => Limit > 0;
    public double Progress => HasLimit ? Math.Clamp(Used / Limit, 0, 1) : 0;
    public DateOnly? EstimatedResetStart { get; init; }
    public int? TrafficResetDays { get; init; }
}
