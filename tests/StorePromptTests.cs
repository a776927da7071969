using EventLogTimesheet;
using Xunit;

public class StorePromptTests
{
    private static readonly DateTime Today = new DateTime(2025, 4, 10);

    [Fact]
    public void ShouldRemindTrial_OnlyWithinSevenDaysAboveZeroOncePerDay()
    {
        var state = new StorePromptPolicy.State();
        // Only 1 to 7 remaining days remind: 3 does, while 8 and zero do not.
        Assert.True(StorePromptPolicy.ShouldRemindTrial(TimeSpan.FromDays(3), state, Today));
        Assert.False(StorePromptPolicy.ShouldRemindTrial(TimeSpan.FromDays(8), state, Today));
        Assert.False(StorePromptPolicy.ShouldRemindTrial(TimeSpan.Zero, state, Today));

        // The reminder date is stored as "yyyy-MM-dd" text; the same day is blocked and the next
        // day is allowed.
        state.LastTrialReminderDate = "2025-04-10";
        Assert.False(StorePromptPolicy.ShouldRemindTrial(TimeSpan.FromDays(3), state, Today));
        Assert.True(StorePromptPolicy.ShouldRemindTrial(TimeSpan.FromDays(3), state, Today.AddDays(1)));
    }

    /// <summary>
    /// Ten launches is the least that passes (nine fails below), and thirty days since the first
    /// run is old enough.
    /// </summary>
    private static StorePromptPolicy.State Ready() => new()
    {
        FirstRunUtc = Today.AddDays(-30),
        LaunchCount = 10,
    };

    [Fact]
    public void ShouldAskRating_NeedsLaunchesAgeAndIntervalAndStopsAfterRatedOrTwoAsks()
    {
        Assert.True(StorePromptPolicy.ShouldAskRating(Ready(), Today));

        var s = Ready(); s.RateDone = true;
        Assert.False(StorePromptPolicy.ShouldAskRating(s, Today));
        s = Ready(); s.RateAskCount = 2;
        Assert.False(StorePromptPolicy.ShouldAskRating(s, Today));
        s = Ready(); s.LaunchCount = 9;
        Assert.False(StorePromptPolicy.ShouldAskRating(s, Today));
        // Six days since the first run is too recent.
        s = Ready(); s.FirstRunUtc = Today.AddDays(-6);
        Assert.False(StorePromptPolicy.ShouldAskRating(s, Today));
        // A second ask needs at least 60 days since the last one: 59 fails and 60 passes.
        s = Ready(); s.RateAskCount = 1; s.LastRateAskUtc = Today.AddDays(-59);
        Assert.False(StorePromptPolicy.ShouldAskRating(s, Today));
        s.LastRateAskUtc = Today.AddDays(-60);
        Assert.True(StorePromptPolicy.ShouldAskRating(s, Today));
    }

    [Theory]
    [InlineData("pt_BR", "pt")]
    [InlineData("zh-Hant-HK", "zh-TW")]
    [InlineData("zh", "zh-CN")]
    [InlineData("nn", "nb")]
    public void Normalize_MapsCodesToTableKeys(string code, string expected)
    {
        Assert.Equal(expected, StorePromptStrings.Normalize(code));
    }

    [Fact]
    public void Format_FallsBackToEnglishAndPutsTheDayCountIn()
    {
        // "ru" has no entry of its own, so the English text is used with the count put in.
        var text = StorePromptStrings.Format("ru", 3);
        Assert.StartsWith("Your free trial has 3 day(s) left.", text);
        Assert.EndsWith("Would you like to purchase it now?", text);
    }
}
