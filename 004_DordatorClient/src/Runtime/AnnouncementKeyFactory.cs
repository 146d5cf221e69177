using System.Security.Cryptography;
using System.Text;

namespace Dordator.Client.Runtime;

/// <summary>Where a message shown once comes from.</summary>
internal enum AnnouncementSourceKind
{
    AccountPrompt
}

/// <summary>The key under which a message is remembered as shown: its source, kind, title and text.</summary>
internal static class AnnouncementKeyFactory
{
    internal static string Build(string source, AnnouncementSourceKind kind, string title, string body) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', source, kind.ToString(), title, body))));
}
