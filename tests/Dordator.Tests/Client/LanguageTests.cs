using Dordator.Client.Localization;

namespace Dordator.Tests.Client;

public class LanguageTests
{
    [Fact]
    public void EachOfferedLanguageNormalizesToItself()
    {
        foreach (var tag in L.Languages)
            Assert.Equal(tag.Tag, L.NormalizeLanguage(tag.Tag));
    }
}
