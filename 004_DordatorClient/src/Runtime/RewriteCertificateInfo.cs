using System;

namespace Dordator.Client.Runtime;

/// <summary>证书信息：指纹、有效期截止时间与是否已安装。</summary>
public sealed record RewriteCertificateInfo(string Thumbprint, DateTime NotAfter, bool Installed);
