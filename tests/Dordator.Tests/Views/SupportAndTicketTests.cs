/*
 * Exercises the support and ticket views through their static entry points. Each test builds
 * JsonElement input from literal JSON and passes it to SupportDestination, ChatwootSession or
 * TicketPresentation, then asserts on what comes back. SupportNavigationPolicy is checked on its
 * own with raw strings. In the chat-widget test the Address of a SupportDestination feeds
 * ChatwootSession.TryCreate, so a change in how destinations build addresses also shows up there.
 * No state is shared between tests.
 */
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Views;

public class SupportAndTicketTests
{
    /// <summary>
    /// Returns the root element of a freshly parsed document, so every call gives an independent
    /// input.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void SupportViewLeavesHttpsOnlyInTheMainFrame()
    {
        // The main frame is kept only on HTTPS addresses without user info. Subframes also accept
        // about:blank and the widget's own scheme. Plain HTTP and null are refused in every frame.
        Assert.True(SupportNavigationPolicy.Allows("https://help.example/chat", mainFrame: true));
        Assert.True(SupportNavigationPolicy.Allows("https://other.example/", mainFrame: false));
        Assert.True(SupportNavigationPolicy.Allows("about:blank", mainFrame: false));
        Assert.True(SupportNavigationPolicy.Allows(Contract.ChatwootScheme + ":https://help.example/1", mainFrame: false));
        Assert.False(SupportNavigationPolicy.Allows("about:blank", mainFrame: true));
        Assert.False(SupportNavigationPolicy.Allows("http://help.example/", mainFrame: false));
        Assert.False(SupportNavigationPolicy.Allows("https://user@help.example/", mainFrame: true));
        Assert.False(SupportNavigationPolicy.Allows(null, mainFrame: false));
    }

    [Fact]
    public void SupportDestinationCarriesIdentityAndSeparatesAccounts()
    {
        var page = Json("""{"support":{"address":"https://help.example/chat?version=old&x=1"}}""");
        // The identity is padded and mixed-case here. The assertions that follow expect the same
        // StorageScope as its trimmed lower-case form, and a different one for another account.
        var destination = SupportDestination.TryCreate(page, "2.0", "svc", " A@Example ")!;
        // The existing version parameter is dropped and the remaining query is kept. Version and
        // source are then appended, so the address ends with version=2.0 and the client name.
        Assert.Equal("https://help.example/chat?x=1&version=2.0&source=" + Contract.Client, destination.Address.AbsoluteUri);
        Assert.False(destination.IsChatwoot);
        Assert.Equal(destination.StorageScope, SupportDestination.TryCreate(page, "2.0", "svc", "a@example")!.StorageScope);
        Assert.NotEqual(destination.StorageScope, SupportDestination.TryCreate(page, "2.0", "svc", "b@example")!.StorageScope);
        // With identity turned off, the top-level destination is used unchanged, with no query
        // added.
        Assert.Equal("https://help.example/", SupportDestination.TryCreate(
            Json("""{"destination":"https://help.example/","support":{"identity":false}}"""), "2.0")!.Address.AbsoluteUri);
        // Splitting the same characters differently must give different scopes, so HashScope has
        // to keep part boundaries rather than simply join the parts.
        Assert.NotEqual(SupportDestination.HashScope(["ab", "c"]), SupportDestination.HashScope(["a", "bc"]));
    }

    [Fact]
    public void SupportDestinationRefusesDisabledOrUnsafeSources()
    {
        // Each case returns null: support switched off, a non-HTTPS address, a root that is not an
        // object, a slug containing a slash, and endpoint mode without a website token.
        Assert.Null(SupportDestination.TryCreate(Json("""{"support":{"enabled":false,"address":"https://help.example/"}}"""), "1"));
        Assert.Null(SupportDestination.TryCreate(Json("""{"support":{"address":"http://help.example/"}}"""), "1"));
        Assert.Null(SupportDestination.TryCreate(Json("[]"), "1"));
        Assert.Null(SupportDestination.TryCreate(Json($$$"""{"support":{"mode":"{{{Contract.ChatwootSlugMode}}}","slug":"a/b"}}"""), "1"));
        Assert.Null(SupportDestination.TryCreate(Json($$$"""{"support":{"mode":"{{{Contract.ChatwootEndpointMode}}}","endpoint_base":"https://chat.example"}}"""), "1"));
        Assert.StartsWith(Contract.ChatwootPublicBase + "team-1?",
            SupportDestination.TryCreate(Json($$$"""{"support":{"mode":"{{{Contract.ChatwootSlugMode}}}","slug":"team-1"}}"""), "1")!.Address.AbsoluteUri);
    }

    [Fact]
    public void ChatWidgetNeedsOneTokenAndRestoresOnlyValidSessions()
    {
        // Endpoint mode with identity off. The session built from the resulting address must match
        // that same address.
        var page = Json($$$"""{"support":{"mode":"{{{Contract.ChatwootEndpointMode}}}","endpoint_base":"https://chat.example/base/","website_token":"tok","identity":false}}""");
        var destination = SupportDestination.TryCreate(page, "1")!;
        Assert.True(destination.IsChatwoot);
        var session = ChatwootSession.TryCreate(destination.Address)!;
        Assert.Equal("tok", session.WebsiteToken);
        Assert.True(session.Matches(destination.Address));
        Assert.Contains(Contract.WidgetToken + "=abc", session.RestoredUrl("abc").Query);
        // A token containing a space is left out of the restored URL entirely rather than being
        // escaped.
        Assert.DoesNotContain(Contract.WidgetToken, session.RestoredUrl("a b").Query);
        // A second website token in the query, or a path other than the widget's, makes TryCreate
        // return null.
        Assert.Null(ChatwootSession.TryCreate(new Uri(destination.Address.AbsoluteUri + "&" + Contract.WebsiteToken + "=two")));
        Assert.Null(ChatwootSession.TryCreate(new Uri("https://chat.example/other?" + Contract.WebsiteToken + "=tok")));
        // A token of 8193 characters and one containing a semicolon are both rejected.
        Assert.False(ChatwootSession.ValidToken(new string('a', 8193)));
        Assert.False(ChatwootSession.ValidToken("a;b"));
    }

    [Fact]
    public void TicketStatusDecidesWhetherItTakesReplies()
    {
        // Status 0 accepts replies and status 1 does not. The id may arrive as a string or a
        // number and is read as text.
        var open = TicketPresentation.Parse(Json("""{"id":"42","status":0,"subject":"Help","updated_at":1700000000}"""), detail: false);
        Assert.Equal(("42", "Help", true), (open.Id, open.Subject, open.CanReply));
        var closed = TicketPresentation.Parse(Json("""{"id":7,"status":1,"subject":"Done","updated_at":0}"""), detail: false);
        Assert.False(closed.CanReply);
        Assert.NotEqual(open.Status, closed.Status);
        // An unrecognised status such as 5 must still map to something other than the closed
        // status.
        Assert.NotEqual(closed.Status, TicketPresentation.Parse(Json("""{"id":8,"status":5,"subject":"S"}"""), detail: false).Status);
        Assert.Empty(closed.MessageItems);
    }

    [Fact]
    public void TicketWithMissingOrImpossibleFieldsIsAResponseError()
    {
        // Each payload lacks id, subject or status, carries an oversized updated_at, or has an
        // empty subject. Every one must raise BackendException instead of producing a partial
        // ticket.
        foreach (var text in new[] { """{"status":0,"subject":"S"}""", """{"id":1,"status":0}""", """{"id":1,"subject":"S"}""",
                     """{"id":1,"status":0,"subject":"S","updated_at":999999999999999}""", """{"id":1,"status":0,"subject":""}""" })
            Assert.Throws<BackendException>(() => TicketPresentation.Parse(Json(text), detail: false));
    }
}
