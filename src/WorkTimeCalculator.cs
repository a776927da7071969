using System.Globalization;

namespace EventLogTimesheet;

/// <summary>
/// 勤務時間の計算。時刻は "H:mm" 形式の文字列。
/// 境界時刻(kyokaijikan)より前の時は、論理日の翌日未明として +24 時間で扱う。
/// </summary>
public static class WorkTimeCalculator
{
    private const int MinutesPerDay = 24 * 60;

    /// <summary>
    /// Splits "H:mm". A leading '-' makes the whole value negative, so both parts carry the sign:
    /// "-0:30" gives 0 and -30.
    /// </summary>
    private static bool TryParse(string? time, out int hour, out int minute)
    {
        hour = minute = -1;
        if (string.IsNullOrWhiteSpace(time)) return false;
        string text = time.Trim();
        int sign = text.StartsWith('-') ? -1 : 1;
        if (sign < 0) text = text.Substring(1);
        var parts = text.Split(':');
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int h) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int m))
            return false;
        hour = sign * h;
        minute = sign * m;
        return true;
    }

    /// <summary>時を取得。解析できなければ -1。</summary>
    public static int GetHour(string time) => TryParse(time, out int h, out _) ? h : -1;

    /// <summary>分を取得。解析できなければ -1。</summary>
    public static int GetMinute(string time) => TryParse(time, out _, out int m) ? m : -1;

    /// <summary>分を2桁の文字列で取得。例: "26:05" → "05"。</summary>
    public static string GetMinuteStr(string time) =>
        TryParse(time, out _, out int m) ? Math.Abs(m).ToString("00") : "";

    /// <summary>月の日数</summary>
    public static int GetNumOfDays(int year, int month) => DateTime.DaysInMonth(year, month);

    /// <summary>
    /// Minutes from midnight of the logical day; an hour before the border lies after midnight.
    /// -1 for text that cannot be parsed or is negative.
    /// </summary>
    private static int ToLogicalMinutes(int hour, int minute, int kyokaijikan)
    {
        if (hour < 0 || minute < 0) return -1;
        return hour * 60 + minute + (hour < kyokaijikan ? MinutesPerDay : 0);
    }

    /// <summary>The first numOfKyukei breaks in logical minutes; unset breaks (-1) are skipped.</summary>
    private static IEnumerable<(int Start, int End)> Breaks(int numOfKyukei, KyukeiStruct[] kyukei, int kyokaijikan)
    {
        for (int i = 0; i < numOfKyukei && i < kyukei.Length; i++)
        {
            int bs = ToLogicalMinutes(kyukei[i].startHour, kyukei[i].startMinute, kyokaijikan);
            int be = ToLogicalMinutes(kyukei[i].endHour, kyukei[i].endMinute, kyokaijikan);
            if (bs >= 0 && be >= 0) yield return (bs, be);
        }
    }

    /// <summary>
    /// Rounds a start up and an end down to the interval, then moves a start inside a break to
    /// its end and an end inside a break to its start. A start on a break's end or an end on a
    /// break's start, where such a move puts it, stays, so rounding a rounded time keeps it.
    /// </summary>
    private static int RoundTime(int minutes, bool isStart, int numOfKyukei, KyukeiStruct[] kyukei, int interval, int kyokaijikan)
    {
        if (Breaks(numOfKyukei, kyukei, kyokaijikan).Any(b => minutes == (isStart ? b.End : b.Start))) return minutes;
        if (interval > 1)
            minutes = (isStart ? minutes + interval - 1 : minutes) / interval * interval;

        foreach (var (bs, be) in Breaks(numOfKyukei, kyukei, kyokaijikan))
        {
            if (isStart && bs <= minutes && minutes < be) minutes = be;
            else if (!isStart && bs < minutes && minutes <= be) minutes = bs;
        }
        return minutes;
    }

    /// <summary>表示単位と休憩時間に合わせた出勤(isStart)・退勤時刻。入力と同じ形（24時未満なら24時未満）で返す。</summary>
    public static string ChangeTimeInterval(string time, bool isStart, int numOfKyukei, KyukeiStruct[] kyukei, int interval, int kyokaijikan)
    {
        if (!TryParse(time, out int hour, out int minute)) return time;
        int logical = ToLogicalMinutes(hour, minute, kyokaijikan);
        if (logical < 0) return time;

        int rounded = RoundTime(logical, isStart, numOfKyukei, kyukei, interval, kyokaijikan);
        int resultHour = rounded / 60;
        if (hour < 24) resultHour %= 24;
        return $"{resultHour}:{rounded % 60:00}";
    }

    /// <summary>実働時間（出勤から退勤まで、休憩を除く）</summary>
    public static string GetJitsudoTime(string start, string end, int numOfKyukei, KyukeiStruct[] kyukei, int interval, int kyokaijikan)
    {
        if (!TryParse(start, out int sh, out int sm) || !TryParse(end, out int eh, out int em)) return "";
        int s = ToLogicalMinutes(sh, sm, kyokaijikan);
        int e = ToLogicalMinutes(eh, em, kyokaijikan);
        if (s < 0 || e < 0) return "";
        // An end 12 hours or more before the start lies on the next day. A smaller crossing is
        // left by rounding or a break and works 0:00.
        if (s - e >= MinutesPerDay / 2) e += MinutesPerDay;

        s = RoundTime(s, true, numOfKyukei, kyukei, interval, kyokaijikan);
        e = RoundTime(e, false, numOfKyukei, kyukei, interval, kyokaijikan);

        int worked = e - s;
        foreach (var (bs, be) in Breaks(numOfKyukei, kyukei, kyokaijikan))
            worked -= Math.Max(0, Math.Min(e, be) - Math.Max(s, bs));
        worked = Math.Max(0, worked);
        return $"{worked / 60}:{worked % 60:00}";
    }

    /// <summary>残業時間（実働 − 所定）。マイナスは "-H:mm"。</summary>
    public static string GetZangyoTime(string jitsudo, SyoteiStruct syotei)
    {
        if (!TryParse(jitsudo, out int h, out int m)) return "";
        int zangyo = h * 60 + m - (syotei.hour * 60 + syotei.minute);
        int abs = Math.Abs(zangyo);
        return (zangyo < 0 ? "-" : "") + $"{abs / 60}:{abs % 60:00}";
    }

    /// <summary>
    /// The time as the grid shows it: an hour of 24 or more that falls before the border on the
    /// next day is brought back by 24 ("25:30" with border 7 gives "1:30").
    /// </summary>
    public static string GetKyokaijikanByTime(string time, int kyokaijikan)
    {
        if (TryParse(time, out int h, out int m) && h >= 24 && h - 24 < kyokaijikan)
            return $"{h - 24}:{m:00}";
        return time;
    }
}
