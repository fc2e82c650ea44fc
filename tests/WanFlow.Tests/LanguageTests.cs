/*
 * Checks WFText: setting Language normalizes the code and raises Version, T looks up keys or
 * Chinese source strings in per-language tables, and F fills printf-style placeholders.
 */
using CyleNor.UI;
using Xunit;

namespace WanFlow.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void SwitchingTheLanguageTranslatesThroughTheEmbeddedTables()
        {
            int version = WFText.Instance.Version;
            // "ja" is expanded to "ja-JP" and the version counter rises.
            WFText.Instance.Language = "ja";
            Assert.Equal("ja-JP", WFText.Instance.Language);
            Assert.True(WFText.Instance.Version > version);
            Assert.Equal("ワークスペース", WFText.T("tab.saas.title"));
            Assert.Equal("一般", WFText.T("常规"));

            // Mixed case such as "DE-de" still selects the German table.
            WFText.Instance.Language = "DE-de";
            Assert.Equal("Arbeitsbereich", WFText.T("tab.saas.title"));
            // An unknown code falls back to zh-CN, where Chinese source strings come back
            // unchanged.
            WFText.Instance.Language = "xx-YY";
            Assert.Equal("zh-CN", WFText.Instance.Language);
            Assert.Equal("工作区", WFText.T("tab.saas.title"));
            Assert.Equal("常规", WFText.T("常规"));
        }

        [Fact]
        public void MissingTextFallsBackToEnglishThenToTheKey()
        {
            WFText.Instance.Language = "fr-FR";
            // An unknown key comes back as is, and null becomes an empty string.
            Assert.Equal("no.such.key", WFText.T("no.such.key"));
            Assert.Equal("", WFText.T(null));
            WFText.Instance.Language = "zh-CN";
            Assert.Equal("no.such.key", WFText.T("no.such.key"));
        }

        [Fact]
        public void FormatsKeepPlaceholdersThatHaveNoArgument()
        {
            WFText.Instance.Language = "en-US";
            Assert.Equal("Loading origin rules 2/5", WFText.F("正在加载回源规则 %d/%d", 2, 5));
            // With one argument the second %d stays as written instead of causing an error.
            Assert.Equal("Loading origin rules 2/%d", WFText.F("正在加载回源规则 %d/%d", 2));
            Assert.Equal("Version 1.2 is available (you have 1.0). Update now?", WFText.F("settings.system.new_version_message", "1.2", "1.0"));
            // %2$s takes the second argument, %1$s the first, and %% prints a single percent sign.
            Assert.Equal("b a 100%", WFText.F("%2$s %1$s 100%%", "a", "b"));
            Assert.Equal("1.50", WFText.F("%.2f", 1.5));
            // WFText.Instance is shared, so the language is set back to zh-CN for the tests that
            // follow.
            WFText.Instance.Language = "zh-CN";
        }
    }
}
