/*
 * Decides from persisted counters and the current time whether the trial reminder or the rating
 * request should appear, without touching files or UI. StorePromptService loads State, passes it
 * here, and saves its own changes after acting on a true result.
 */
namespace EventLogTimesheet;

/// <summary>
/// ストア誘導（体験版終了リマインド / 評価のお願い）の発火条件と永続状態。
/// 純粋ロジックなので単体テスト可能。
/// </summary>
internal static class StorePromptPolicy
{
    public const int TrialReminderDays = 7;
    public const int RateMinLaunches = 10;
    public const int RateMinDays = 7;
    public const int RateIntervalDays = 60;
    public const int RateMaxAsks = 2;

    /// <summary>
    /// 体験版リマインド。残り7日以内・0より大きい・当日未通知のときだけ true。
    /// </summary>
    public static bool ShouldRemindTrial(
        TimeSpan remaining,
        State state,
        DateTime todayLocal)
    {
        if (remaining <= TimeSpan.Zero) return false;
        if (remaining > TimeSpan.FromDays(TrialReminderDays)) return false;
        // Dates are compared as local "yyyy-MM-dd" strings, giving at most one reminder per
        // calendar day: a reminder stored today blocks every later launch until the date changes.
        return state.LastTrialReminderDate != todayLocal.ToString("yyyy-MM-dd");
    }

    /// <summary>メッセージの「残り日数」表示用。残り1日未満でも 1 として扱う。</summary>
    public static int RemainingDays(TimeSpan remaining) =>
        Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));

    /// <summary>
    /// 評価のお願い。評価済みなら出さない／ライフタイム回数2回まで／起動10回以上・
    /// 初回起動から7日経過・前回から60日空いているときだけ true。
    /// </summary>
    public static bool ShouldAskRating(State state, DateTime utcNow)
    {
        if (state.RateDone) return false;
        if (state.RateAskCount >= RateMaxAsks) return false;
        if (state.LaunchCount < RateMinLaunches) return false;
        // Without a first-run time no request is made; StorePromptService sets this value before
        // it calls here.
        if (state.FirstRunUtc is not { } first) return false;
        if ((utcNow - first).TotalDays < RateMinDays) return false;
        // Example: with the last ask 30 days ago, 30 < 60 gives false. A null LastRateAskUtc skips
        // the interval check entirely.
        if (state.LastRateAskUtc is { } last && (utcNow - last).TotalDays < RateIntervalDays)
            return false;
        return true;
    }

    /// <summary>
    /// Serialized to and from the JSON state file by StorePromptService; a new instance starts with
    /// zero launches and no asks.
    /// </summary>
    public sealed class State
    {
        public DateTime? FirstRunUtc { get; set; }
        public int LaunchCount { get; set; }
        public int RateAskCount { get; set; }
        public DateTime? LastRateAskUtc { get; set; }
        public bool RateDone { get; set; }
        public string LastTrialReminderDate { get; set; } = "";
    }
}
