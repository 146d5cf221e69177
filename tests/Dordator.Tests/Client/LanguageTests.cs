/*
 * Checks that every offered language tag normalizes to itself, that other tags (underscore, odd
 * case, an unoffered language, null) land on an offered one, and that untranslated text comes back
 * as given.
 */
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

    [Fact]
    public void OtherTagsMapToTheNearestOfferedLanguage() =>
        Assert.Equal(["zh-Hant-TW", "zh-Hant-HK", "en-US", "zh-CN", "zh-CN"],
            new[] { "zh_TW", "zh-Hant-MO", "EN-gb", "fr-FR", null }.Select(L.NormalizeLanguage));

    [Fact]
    public void TextWithoutTranslationFallsBackToTheSource() =>
        Assert.Equal("未翻译的文字", L.InLanguage("未翻译的文字", "ja-JP"));
}
