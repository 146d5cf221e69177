namespace Dordator.Client.UI;

/// <summary>The parts of the support destination and its chat widget addresses.</summary>
internal static class Contract
{
    internal const string SupportProperty = "support";
    internal const string FixedMode = "fixed";
    internal const string ChatwootSlugMode = "chatwoot";
    internal const string ChatwootEndpointMode = "chatwoot-widget";
    internal const string ChatwootPublicBase = "https://app.chatwoot.com/hc/";
    internal const string ChatwootScheme = "blob";
    internal const string BlankDocument = "about:blank";
    internal const string WidgetPath = "/widget";
    internal const string WidgetSegment = "widget";
    internal const string WebsiteToken = "website_token";
    internal const string TokenName = WebsiteToken + "=";
    internal const string WidgetToken = "cw_conversation";
    internal const string Version = "version";
    internal const string Source = "source";
    internal const string Client = "desktop";
    internal const string CookiePrefix = "support_";
    internal const string NoAccount = "anonymous";
    internal const string AccountPrefix = "account:";
    internal const string Empty = "";
    internal const string Ampersand = "&";
    internal new const string Equals = "=";
    internal const string Colon = ":";
    internal const string Unit = "\u001f";
}
