/*
 * Builds the localized trial reminder text. The host's language code is normalized to a table key
 * and the matching pair is looked up, with English as the fallback. The day count is then
 * formatted into the first sentence, and the purchase question is appended after a blank line. The
 * keys are chosen to match the forms Normalize returns: base language codes, the two Chinese
 * variants, and "nb".
 */
using System.Globalization;

namespace EventLogTimesheet;

/// <summary>
/// ストア誘導文言。言語ごとに体験版の残り日数の本文と購入確認の一文を持つ。
/// 未知の言語は英語にフォールバックする。
/// </summary>
internal static class StorePromptStrings
{
    /// <summary>
    /// Each entry pairs a body with exactly one {0} placeholder for the day count and a separate
    /// question. A key not in the form Normalize produces can never be found.
    /// </summary>
    private static readonly Dictionary<string, (string Trial, string Action)> Table = new()
    {
        ["ja"] = (
            "無料試用期間は残り{0}日です。このアプリを引き続きご利用いただくには、購入が必要です。",
            "今すぐ購入しますか？"),
        ["en"] = (
            "Your free trial has {0} day(s) left. To keep using this app, please purchase it.",
            "Would you like to purchase it now?"),
        ["de"] = (
            "Ihre kostenlose Testphase endet in {0} Tag(en). Um diese App weiter zu nutzen, erwerben Sie sie bitte.",
            "Möchten Sie jetzt kaufen?"),
        ["fr"] = (
            "Il reste {0} jour(s) à votre essai gratuit. Pour continuer à utiliser cette application, veuillez l'acheter.",
            "Voulez-vous l'acheter maintenant ?"),
        ["es"] = (
            "A su prueba gratuita le quedan {0} día(s). Para seguir usando esta aplicación, cómprela.",
            "¿Desea comprarla ahora?"),
        ["pt"] = (
            "Restam {0} dia(s) do seu teste gratuito. Para continuar a usar este app, adquira-o.",
            "Deseja comprá-lo agora?"),
        ["it"] = (
            "Mancano {0} giorno/i al termine della prova gratuita. Per continuare a usare questa app, acquistala.",
            "Vuoi acquistarla ora?"),
        ["ko"] = (
            "무료 체험 기간이 {0}일 남았습니다. 이 앱을 계속 사용하려면 구매해 주세요.",
            "지금 구매하시겠습니까?"),
        ["nl"] = (
            "Uw gratis proefperiode loopt over {0} dag(en) af. Koop deze app om hem te blijven gebruiken.",
            "Wilt u hem nu kopen?"),
        ["pl"] = (
            "Do końca bezpłatnego okresu próbnego pozostało dni: {0}. Aby nadal korzystać z tej aplikacji, kup ją.",
            "Czy chcesz ją teraz kupić?"),
        ["sv"] = (
            "Din kostnadsfria provperiod har {0} dag(ar) kvar. Köp den här appen för att fortsätta använda den.",
            "Vill du köpa den nu?"),
        ["nb"] = (
            "Den gratis prøveperioden har {0} dag(er) igjen. Kjøp denne appen for å fortsette å bruke den.",
            "Vil du kjøpe den nå?"),
        ["da"] = (
            "Din gratis prøveperiode har {0} dag(e) tilbage. Køb denne app for at fortsætte med at bruge den.",
            "Vil du købe den nu?"),
        ["fi"] = (
            "Ilmaisessa kokeilussa on jäljellä {0} päivä(ä). Jos haluat jatkaa tämän sovelluksen käyttöä, osta se.",
            "Haluatko ostaa sen nyt?"),
        ["cs"] = (
            "Do konce bezplatné zkušební doby zbývá dnů: {0}. Chcete-li tuto aplikaci dále používat, zakupte ji.",
            "Chcete ji koupit nyní?"),
        ["tr"] = (
            "Ücretsiz deneme sürenizin bitmesine {0} gün kaldı. Bu uygulamayı kullanmaya devam etmek için lütfen satın alın.",
            "Şimdi satın almak ister misiniz?"),
        ["zh-CN"] = (
            "免费试用还剩 {0} 天。若要继续使用此应用，请购买。",
            "现在购买吗？"),
        ["zh-TW"] = (
            "免費試用還剩 {0} 天。若要繼續使用此應用程式，請購買。",
            "要現在購買嗎？"),
    };

    /// <summary>
    /// Any code without an entry, including an empty result, falls back to the English pair.
    /// </summary>
    public static (string Trial, string Action) Get(string languageCode) =>
        Table.TryGetValue(Normalize(languageCode), out var texts) ? texts : Table["en"];

    public static string Format(string languageCode, int days)
    {
        var (trial, action) = Get(languageCode);
        // The invariant culture keeps the current culture from affecting how the number is
        // written. Example: "ja" with 3 days gives the Japanese body with 3 inserted, two
        // newlines, then the question.
        return string.Format(CultureInfo.InvariantCulture, trial, days) + "\n\n" + action;
    }

    /// <summary>UI 設定値を辞書キーに正規化: "pt-br"→"pt"、簡繁は固有キー、"no"→"nb"。</summary>
    internal static string Normalize(string? languageCode)
    {
        // A blank code falls back to the current UI culture name, so an empty language setting
        // follows that culture.
        var value = string.IsNullOrWhiteSpace(languageCode)
            ? CultureInfo.CurrentUICulture.Name
            : languageCode.Trim();
        // Underscores become dashes and the case is lowered, so "pt_BR" and "PT-br" both become
        // "pt-br" before matching.
        value = value.Replace('_', '-').ToLowerInvariant();

        // Chinese codes are split by script or region: any of tw, hk, mo or hant gives zh-TW,
        // everything else gives zh-CN. For example, "zh_Hant_HK" becomes "zh-hant-hk" and then
        // zh-TW.
        if (value.StartsWith("zh"))
            return value.Contains("tw") || value.Contains("hk")
                || value.Contains("mo") || value.Contains("hant") ? "zh-TW" : "zh-CN";
        // Norwegian "no" and codes starting with "nb" or "nn" all share the nb entry.
        if (value == "no" || value.StartsWith("nb") || value.StartsWith("nn"))
            return "nb";

        // Other codes keep only the part before the first dash, so "pt-br" becomes "pt". A code
        // with no dash, or one starting with a dash, is returned whole.
        var dash = value.IndexOf('-');
        return dash > 0 ? value[..dash] : value;
    }
}
