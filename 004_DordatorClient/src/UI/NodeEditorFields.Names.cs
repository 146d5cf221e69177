namespace Dordator.Client.UI;

/// <summary>
/// The names the advanced node dialog (NodeAdvancedWindow) gives the fields and values that Read,
/// Visible and Apply work with.
/// </summary>
internal static partial class NodeEditorFields
{
    // Fields.
    internal const string Security = "Security";
    internal const string Transport = "Transport";
    internal const string Flow = "Flow";
    internal const string ServerName = "Sni";
    internal const string AllowInsecure = "AllowInsecure";
    internal const string Alpn = "Alpn";
    internal const string ClientFingerprint = "Fingerprint";
    internal const string PublicKey = "PublicKey";
    internal const string ShortId = "ShortId";
    internal const string Path = "WsPath";
    internal const string Host = "WsHost";
    internal const string Method = "HttpMethod";
    // Fields that Read and Apply keep as top-level values of the node.
    internal const string Encryption = "Encryption";
    internal const string LineLayer = "LineLayer";
    internal const string PrependFlags = "PrependFlags";
    internal const string Ech = "Ech";
    internal const string EchSni = "EchSni";
    internal const string VerifyPeerCertByName = "VerifyPeerCertByName";

    // Values. Protocols without a security choice read as tls (Auto); reality is the security
    // that only vless and vmess offer.
    internal const string None = "none";
    internal const string Auto = "tls";
    internal const string SslTls = "reality";
    internal const string Direct = "direct";
    internal const string Random = "random";
    internal const string Raw = "tcp";
    internal const string Websocket = "ws";
    internal const string Httpupgrade = "httpupgrade";
    internal const string GrpcTransport = "grpc";
    internal const string XHttp = "xhttp";
    internal const string Kcp = "kcp";
    internal const string MlkemNative = "mlkem768x25519plus.native";
}
