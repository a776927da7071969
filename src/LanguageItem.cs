/*
 * Holds one selectable language: a culture code, a country code from which FlagHelper supplies the
 * flag image on every read of FlagImage, and a display name.
 */
using System.Windows.Media;


namespace EventLogTimesheet
{
    /// <summary>言語選択肢</summary>
    public class LanguageItem
    {
        /// <summary>言語コード（CultureInfo用）</summary>
        public string Code { get; }

        /// <summary>国旗アイコン</summary>
        public DrawingImage? FlagImage => FlagHelper.GetFlag(CountryCode);

        /// <summary>国コード（国旗アイコン取得用）</summary>
        public string CountryCode { get; }

        /// <summary>表示名</summary>
        public string DisplayName { get; }


        public LanguageItem(string code, string countryCode, string displayName)
        {
            this.Code = code;
            this.CountryCode = countryCode;
            this.DisplayName = displayName;
        }


        /// <summary>
        /// Returning the display name lets controls without a template show this name for each
        /// item.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
