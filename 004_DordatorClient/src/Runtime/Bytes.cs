namespace Dordator.Client.Runtime;

/// <summary>A count of bytes, as the purchase page's traffic estimate gives it.</summary>
internal readonly record struct Bytes(long Value);
