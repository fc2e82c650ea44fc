using Xunit;
namespace WanFlow.Tests
{
    public class Smoke
    {
        [Fact]
        public void Translates()
        {
            CyleNor.UI.WFText.Instance.Language = "zh-CN";
            Assert.Equal("常规", CyleNor.UI.WFText.T("常规"));
        }
    }
}
