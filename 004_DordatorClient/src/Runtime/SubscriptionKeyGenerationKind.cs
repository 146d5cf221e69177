namespace Dordator.Client.Runtime;

/// <summary>How a subscription's key was generated (ServerKey: by the server). This storage model
/// records none: StoredProfile.Subscription is null.</summary>
internal enum SubscriptionKeyGenerationKind { ServerKey }

/// <summary>A stored profile's subscription record as .48 reads it.</summary>
internal sealed record StoredSubscription(SubscriptionKeyGenerationKind KeyGenerationKind);
