using System.Collections.Generic;

namespace Dordator.Client.UI;

/// <summary>
/// 站点的注册与登录认证要求:站点地址、是否需先在网页注册、是否需要邮箱验证码、
/// 是否需要邀请码,以及邮箱后缀列表。
/// </summary>
public sealed record AuthenticationOptions(
    string WebsiteUrl,
    bool RequiresWebRegistration,
    bool EmailCodeRequired,
    bool InviteRequired,
    IReadOnlyList<string> EmailSuffixes)
{
    /// <summary>The panel's form asks for an image captcha.</summary>
    public bool ImageCaptchaRequired { get; init; }
}
