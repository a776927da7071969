/*
 * Lets the user view, keep, replace or clear the license key held in SettingsManager. The
 * constructor localizes the labels, shows the given message, and fills the box with one asterisk
 * per character of any stored key. On register, unchanged asterisks close the window untouched.
 * Other non-empty input is stored only if decryption succeeds; otherwise the key is cleared. Focus
 * and click handlers select the whole mask so typing replaces it. The help button opens the
 * license section of a local or online help page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;


namespace EventLogTimesheet
{
    /// <summary>ライセンスキー登録ウィンドウ</summary>
    public partial class LicenseWindow : Window
    {
        #region "fields"

        /// <summary>設定管理</summary>
        private SettingsManager settings;

        /// <summary>マスク表示用文字列（変更検出用）</summary>
        private string? _maskedDisplay;

        #endregion
        #region "events"

        /// <summary>コンストラクタ</summary>
        public LicenseWindow(string msg, SettingsManager settings)
        {
            InitializeComponent();

            this.settings = settings;

            Title = Properties.Resources.LicenseTitle;
            txtLicenseKeyLabel.Text = Properties.Resources.LicenseKeyLabel;
            btnHelp.Content = Properties.Resources.ButtonHelp;
            btnRegister.Content = Properties.Resources.ButtonRegister;

            textBoxMsg.Text = msg;
            if (!string.IsNullOrEmpty(settings.LicenseKey))
            {
                // For example, a 12-character key shows as 12 asterisks. When no key exists,
                // _maskedDisplay stays null, so no later mask comparison can match.
                _maskedDisplay = new string('*', settings.LicenseKey.Length);
                textBoxLicenseKey.Text = _maskedDisplay;
            }
        }


        /// <summary>登録ボタン</summary>
        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            // Trimming keeps surrounding spaces out of the stored key and out of the mask
            // comparison.
            string input = textBoxLicenseKey.Text.Trim();

            // マスク表示のまま変更なし＝既存キーそのまま使用
            if (_maskedDisplay != null && input == _maskedDisplay)
            {
                Close();
                return;
            }

            // Empty input skips this block, so the stored key stays as it was and the window just
            // closes.
            if (input.Length > 0)
            {
                try
                {
                    // The result is discarded; the call serves only as a check, and any exception
                    // it throws marks the key invalid.
                    ClassEncrypt.DecryptString(input, "");
                    settings.LicenseKey = input;
                    MessageBox.Show(Properties.Resources.LicenseRegisterSuccess, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception)
                {
                    // A rejected key also erases any key stored before, not just the new input.
                    settings.LicenseKey = null;
                    MessageBox.Show(Properties.Resources.LicenseKeyInvalid, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            Close();
        }


        private void TextBoxLicenseKey_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Preview events run before the TextBox moves the caret. Marking the event handled
            // keeps the first click from collapsing the selection, so the whole mask stays
            // selected.
            if (!textBoxLicenseKey.IsKeyboardFocusWithin && _maskedDisplay != null && textBoxLicenseKey.Text == _maskedDisplay)
            {
                textBoxLicenseKey.Focus();
                textBoxLicenseKey.SelectAll();
                e.Handled = true;
            }
        }


        private void TextBoxLicenseKey_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Keyboard focus, such as a Tab, also selects the mask. Once the user edits the text
            // it no longer equals the mask, so nothing is reselected.
            if (_maskedDisplay != null && textBoxLicenseKey.Text == _maskedDisplay)
            {
                textBoxLicenseKey.SelectAll();
            }
        }


        /// <summary>ヘルプボタン</summary>
        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A Japanese UI language picks help.html; every other language picks help-en.html.
                string helpFileName = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "ja"
                    ? "help.html" : "help-en.html";
                string helpPath = Path.Combine(AppContext.BaseDirectory, helpFileName);
                if (!File.Exists(helpPath))
                {
                    // フォールバック: 別言語ファイルを試す
                    string fallback = Path.Combine(AppContext.BaseDirectory,
                        helpFileName == "help.html" ? "help-en.html" : "help.html");
                    // If neither file exists, helpPath still points at the missing file and the
                    // online page is opened below.
                    if (File.Exists(fallback))
                    {
                        helpPath = fallback;
                    }
                }
                if (File.Exists(helpPath))
                {
                    // file:///path/help.html#license 形式のURIで開く
                    string uri = new Uri(helpPath).AbsoluteUri + "#license";
                    // AbsoluteUri直接Processは不安定なため一時HTMLでリダイレクト
                    string tempFile = Path.Combine(Path.GetTempPath(), "evhelp_" + Guid.NewGuid().ToString("N") + ".html");
                    File.WriteAllText(tempFile, "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"0;url=" + uri + "\"></head><body></body></html>");
                    ShellHelper.OpenFile(tempFile, this);
                }
                else
                {
                    // Without any local help file, the shell opens the online help in the default
                    // browser.
                    Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = "https://www.vendor.example/help/getevlog/#license" });
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as writing the temp file or starting a process, is reported as
                // a warning, and the window stays open.
                MessageBox.Show(ex.Message, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion
    }
}
