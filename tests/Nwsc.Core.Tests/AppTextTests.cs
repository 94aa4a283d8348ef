/*
 * Tests the Japanese text helpers, the remaining-time text and the wizard step order.
 */
using Nwsc.Core.App;

namespace Nwsc.Core.Tests;

public class AppTextTests
{
    /// <summary>
    /// A break goes only after a sentence end outside 「」 quotes. An existing newline is not
    /// doubled, and empty input stays empty.
    /// </summary>
    [Theory]
    [InlineData("一つ目。二つ目。", "一つ目。\n二つ目。")]
    [InlineData("「はい。」と言う。", "「はい。」と言う。")]
    [InlineData("改行済み。\n次", "改行済み。\n次")]
    [InlineData("", "")]
    public void BreakSentencesBreaksOnlyBetweenSentences(string input, string expected) =>
        Assert.Equal(expected, JaText.BreakSentences(input));

    [Fact]
    public void EtaStaysEmptyEarlyThenGivesMinutes()
    {
        Assert.Equal("", EtaText.Format(TimeSpan.FromSeconds(2), 0.5));
        Assert.Equal("", EtaText.Format(TimeSpan.FromSeconds(30), 0.01));
        // One minute at a quarter done means about four in total, so three remain. Two minutes at
        // 90 percent leaves under one minute.
        Assert.Equal("残り約3分", EtaText.Format(TimeSpan.FromMinutes(1), 0.25));
        Assert.Equal("残り1分未満", EtaText.Format(TimeSpan.FromMinutes(2), 0.9));
    }

    [Fact]
    public void WizardFlowMovesAndStopsAtBothEnds()
    {
        var f = new WizardFlow();
        Assert.False(f.CanBack);
        f.Back();
        Assert.Equal(WizardStep.Welcome, f.Current);
        for (var i = 0; i < 10; i++) f.Next();
        Assert.Equal(WizardStep.Save, f.Current);
        f.Back();
        Assert.Equal(WizardStep.Guide, f.Current);
    }
}
