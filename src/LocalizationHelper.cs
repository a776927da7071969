using System.Globalization;

namespace EventLogTimesheet;

/// <summary>
/// 表示言語の切替と、選択中の言語による曜日名など。
/// 対応言語は Properties/Resources の .resx があるものだけ。
/// </summary>
public static class LocalizationHelper
{
    /// <summary>Languages that have a resource file; "en" is the neutral one.</summary>
    public static readonly string[] SupportedLanguages = { "en", "ja" };

    public static readonly Dictionary<string, string> NativeLanguageNames = new()
    {
        ["en"] = "English",
        ["ja"] = "日本語",
    };

    public static readonly Dictionary<string, string> EnglishLanguageNames = new()
    {
        ["en"] = "English",
        ["ja"] = "Japanese",
    };

    /// <summary>国旗アイコン用の国コード</summary>
    public static readonly Dictionary<string, string> LanguageToCountryCode = new()
    {
        ["en"] = "US",
        ["ja"] = "JP",
    };

    /// <summary>
    /// The Windows UI language, taken before Initialize changes the thread's culture, so that
    /// choosing the automatic entry again later still follows Windows.
    /// </summary>
    private static readonly CultureInfo SystemUICulture = CultureInfo.CurrentUICulture;

    private static CultureInfo culture = CultureInfo.CurrentUICulture;

    /// <summary>適用中の言語コード</summary>
    public static string CurrentLanguage { get; private set; } = "";

    public static bool IsJapanese => culture.TwoLetterISOLanguageName == "ja";

    public static bool IsChinese => culture.TwoLetterISOLanguageName == "zh";

    /// <summary>
    /// "" follows the Windows UI language. A language without a resource file falls back to
    /// English, so the texts and the weekday names always come from the same language.
    /// </summary>
    public static void Initialize(string code)
    {
        string language = string.IsNullOrEmpty(code) ? SystemUICulture.TwoLetterISOLanguageName : code;
        if (!SupportedLanguages.Contains(language)) language = "en";

        culture = CultureInfo.GetCultureInfo(language);
        CurrentLanguage = language;
        Thread.CurrentThread.CurrentUICulture = culture;
        // The exports run in Task.Run and read the same texts.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Properties.Resources.Culture = culture;
    }

    /// <summary>日曜始まりの曜日の短縮名（7件）</summary>
    public static string[] GetDayOfWeekNames() => culture.DateTimeFormat.AbbreviatedDayNames;

    public static string SaturdayName => GetDayOfWeekNames()[6];

    public static string SundayName => GetDayOfWeekNames()[0];
}
