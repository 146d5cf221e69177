/*
 * Declares IOException subtypes: one carries a caller-supplied integer read through Removed, the
 * other a fixed message from Strings.
 */
using System.IO;

namespace Dordator.Client.Runtime;

internal sealed class RewriteCacheClearException(int removed) : IOException
{
    /// <summary>
    /// The constructor value is captured once here and cannot change afterwards.
    /// </summary>
    private readonly int removedCount = removed;
    internal int Removed => this.removedCount;
}

internal sealed class RewriteCachePathException() : IOException(Strings.RewriteCachePathInvalid);
