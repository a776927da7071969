/*
 * Edits a SettingsManager in a WPF dialog. The constructor localizes the XAML tabs, builds a
 * language tab in code, and then copies the settings into text boxes, check boxes and two editable
 * grids. Spin buttons and focus loss keep the numeric fields inside fixed ranges. Nothing is
 * written back to the settings until OK. OK parses each field, asks before any change that calls
 * DeleteSyuttaikin, packs the grid rows into the settings arrays and closes with DialogResult
 * true. Cancel closes with false and leaves the settings as they were.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace EventLogTimesheet;

public partial class SettingWindow : Window
{
    /// <summary>
    /// This is the caller's object, changed in place. LoadSettings and AddLanguageTab only read it,
    /// and only BtnOK_Click writes to it.
    /// </summary>
    private SettingsManager settings;
    /// <summary>
    /// Serves as the ItemsSource of dgBreakTime, so rows the user adds, edits or deletes show up
    /// here. BtnOK_Click reads them back by index.
    /// </summary>
    private ObservableCollection<BreakTimeItem> breakTimeItems = new ObservableCollection<BreakTimeItem>();
    /// <summary>
    /// Serves as the ItemsSource of dgExcelItems, and BtnOK_Click reads it back in row order.
    /// </summary>
    private ObservableCollection<ExcelOutputItem> excelItems = new ObservableCollection<ExcelOutputItem>();
    /// <summary>
    /// Created in AddLanguageTab rather than in XAML. BtnOK_Click reads its selection, and the null
    /// check there covers the case where it was never built.
    /// </summary>
    private ComboBox comboBoxLanguage;

    public SettingWindow(SettingsManager settings)
    {
        InitializeComponent();
        this.settings = settings;
        // Settings must already be assigned here, because the language tab built inside
        // ApplyLocalization reads settings.Language to preselect an entry.
        ApplyLocalization();
        LoadSettings();
    }

    /// <summary>UI テキストをローカライズ</summary>
    private void ApplyLocalization()
    {
        Title = Properties.Resources.SettingTitle;

        // タブヘッダー
        var tab0 = (TabItem)tabControl.Items[0];
        var tab1 = (TabItem)tabControl.Items[1];
        var tab2 = (TabItem)tabControl.Items[2];
        tab0.Header = Properties.Resources.SettingTabTime;
        tab1.Header = Properties.Resources.SettingTabList;
        tab2.Header = Properties.Resources.SettingTabExport;

        // 時間タブ
        txtBreakTimeLabel.Text = Properties.Resources.SettingBreakTime;
        dgBreakTime.Columns[0].Header = Properties.Resources.SettingStartTime;
        dgBreakTime.Columns[1].Header = Properties.Resources.SettingEndTime;
        txtSyoteiLabel.Text = Properties.Resources.SettingScheduledHours;
        txtSyoteiHourLabel.Text = Properties.Resources.SettingHours;
        txtSyoteiMinuteLabel.Text = Properties.Resources.SettingMinutes;
        txtIntervalLabel.Text = Properties.Resources.SettingDisplayTimeUnit;
        txtIntervalMinuteLabel.Text = Properties.Resources.SettingMinutesUnit;
        txtBorderLabel.Text = Properties.Resources.SettingBorderTime;
        txtBorderHourLabel.Text = Properties.Resources.SettingBorderTimeHour;
        txtKaisibiLabel.Text = Properties.Resources.SettingMonthStartDay;
        txtKaisibiDayLabel.Text = Properties.Resources.SettingDay;

        // 一覧タブ
        chkEventId.Content = Properties.Resources.SettingFilterEventId;
        btnResetEventIds.Content = Properties.Resources.SettingResetEventIds;
        chkOldSave.Content = Properties.Resources.SettingSaveOldTimes;

        // 出力タブ
        txtExcelOutputLabel.Text = Properties.Resources.SettingExcelOutputItems;
        dgExcelItems.Columns[0].Header = Properties.Resources.SettingItemName;
        dgExcelItems.Columns[1].Header = Properties.Resources.SettingItemValue;
        txtCsvOutputLabel.Text = Properties.Resources.SettingCsvOutputItems;
        chkCsvHoliday.Content = Properties.Resources.SettingCsvHoliday;
        chkCsvDate.Content = Properties.Resources.SettingCsvDate;
        chkCsvStart.Content = Properties.Resources.SettingCsvClockIn;
        chkCsvEnd.Content = Properties.Resources.SettingCsvClockOut;
        chkCsvActual.Content = Properties.Resources.SettingCsvActualHours;
        chkCsvOvertime.Content = Properties.Resources.SettingCsvOvertime;
        chkCsvRemarks.Content = Properties.Resources.SettingCsvRemarks;

        // OK/キャンセル
        btnOK.Content = Properties.Resources.ButtonOK;
        btnCancel.Content = Properties.Resources.ButtonCancel;

        // 言語タブ
        AddLanguageTab();
    }

    /// <summary>言語タブを設定</summary>
    private void AddLanguageTab()
    {
        var langTab = new TabItem();
        // The header is a fixed literal and is not localized. SelectLanguageTab finds the tab by
        // this exact text, so both places must change together.
        langTab.Header = "Language";

        var langPanel = new StackPanel { Margin = new Thickness(12) };
        // 見出し
        var label = new TextBlock
        {
            Text = Properties.Resources.SettingLanguageLabel,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        };
        langPanel.Children.Add(label);

        // ComboBox
        comboBoxLanguage = new ComboBox
        {
            Width = 320,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // 国旗画像＋言語名のテンプレート
        var factoryPanel = new FrameworkElementFactory(typeof(StackPanel));
        factoryPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        factoryPanel.SetValue(StackPanel.VerticalAlignmentProperty, VerticalAlignment.Center);
        var factoryImage = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        factoryImage.SetValue(System.Windows.Controls.Image.WidthProperty, 22.0);
        factoryImage.SetValue(System.Windows.Controls.Image.HeightProperty, 15.0);
        factoryImage.SetValue(System.Windows.Controls.Image.MarginProperty, new Thickness(0, 0, 6, 0));
        factoryImage.SetValue(System.Windows.Controls.Image.VerticalAlignmentProperty, VerticalAlignment.Center);
        factoryImage.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
        factoryImage.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("FlagImage"));

        // 国旗画像がない場合は非表示
        var hiddenStyle = new Style(typeof(System.Windows.Controls.Image));
        var dataTrigger = new DataTrigger
        {
            Binding = new Binding("FlagImage"),
            Value = null
        };
        dataTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Hidden));
        hiddenStyle.Triggers.Add(dataTrigger);
        factoryImage.SetValue(System.Windows.FrameworkElement.StyleProperty, hiddenStyle);
        factoryPanel.AppendChild(factoryImage);

        var factoryText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        factoryText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("DisplayName"));
        factoryText.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        factoryPanel.AppendChild(factoryText);

        comboBoxLanguage.ItemTemplate = new DataTemplate { VisualTree = factoryPanel };

        // 自動
        comboBoxLanguage.Items.Add(new LanguageItem("", "", Properties.Resources.SettingLanguageAuto));
        // 対応言語を表示名（英語名）順で
        var items = new System.Collections.Generic.List<LanguageItem>();
        foreach (string code in LocalizationHelper.SupportedLanguages)
        {
            // A missing native or English name falls back to the language code itself. A missing
            // country code becomes an empty string for the flag.
            string native = LocalizationHelper.NativeLanguageNames.ContainsKey(code) ? LocalizationHelper.NativeLanguageNames[code] : code;
            string english = LocalizationHelper.EnglishLanguageNames.ContainsKey(code) ? LocalizationHelper.EnglishLanguageNames[code] : code;
            string flag = LocalizationHelper.LanguageToCountryCode.ContainsKey(code) ? LocalizationHelper.LanguageToCountryCode[code] : "";
            // If the English name is "Japanese" and the native name is "日本語", the entry shows
            // "Japanese (日本語)". If both names are equal, only one is shown.
            string display = (english == native) ? english : (english + " (" + native + ")");
            items.Add(new LanguageItem(code, flag, display));
        }
        // Sorts by the full display text, ordinal and case-insensitive, so the English name
        // decides the order.
        items.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
        foreach (var item in items)
        {
            comboBoxLanguage.Items.Add(item);
        }

        // 現在値を選択
        var currentCode = settings.Language ?? "";
        for (int i = 0; i < comboBoxLanguage.Items.Count; i++)
        {
            if (comboBoxLanguage.Items[i] is LanguageItem li && li.Code == currentCode)
            {
                comboBoxLanguage.SelectedIndex = i;
                break;
            }
        }
        // A stored code that no entry matches falls back to the automatic entry.
        if (comboBoxLanguage.SelectedIndex < 0) comboBoxLanguage.SelectedIndex = 0;

        langPanel.Children.Add(comboBoxLanguage);

        var note = new TextBlock
        {
            Text = Properties.Resources.SettingLanguageRestart,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        langPanel.Children.Add(note);

        langTab.Content = langPanel;
        tabControl.Items.Add(langTab);
    }

    /// <summary>言語タブへ切り替え</summary>
    public void SelectLanguageTab()
    {
        // Matches by header text because the language tab has no name of its own to look it up by.
        foreach (var item in tabControl.Items)
        {
            if (item is TabItem tab && (tab.Header as string) == "Language")
            {
                tabControl.SelectedItem = tab;
                break;
            }
        }
    }

    /// <summary>設定値を UI に反映</summary>
    private void LoadSettings()
    {
        // 休憩時間
        for (int i = 0; i < settings.NumOfKyukei; i++)
        {
            breakTimeItems.Add(new BreakTimeItem
            {
                Start = $"{settings.KyukeiTime[i].startHour}:{settings.KyukeiTime[i].startMinute:00}",
                End = $"{settings.KyukeiTime[i].endHour}:{settings.KyukeiTime[i].endMinute:00}"
            });
        }
        dgBreakTime.ItemsSource = breakTimeItems;

        txtSyoteiHour.Text = settings.SyoteiTime.hour.ToString();
        // Minutes are padded to two digits, so 7 shows as "07". The hour is not padded.
        txtSyoteiMinute.Text = settings.SyoteiTime.minute.ToString("00");
        txtIntervalTime.Text = settings.IntervalTime.ToString();
        txtBorderHour.Text = settings.Kyokaijikan.ToString();
        txtKaisibi.Text = settings.Kaisibi.ToString();
        chkEventId.IsChecked = settings.EventIdFlg;
        // The ID box and the reset button start enabled only while the filter flag is on.
        // ChkEventId_Changed keeps them in step after that.
        txtEventIds.IsEnabled = settings.EventIdFlg;
        btnResetEventIds.IsEnabled = settings.EventIdFlg;
        // A null ID list shows as empty, and stored whitespace at the ends is removed.
        txtEventIds.Text = settings.EventIds?.Trim() ?? "";
        chkOldSave.IsChecked = settings.SaveOldEventlogFlg;

        // Excel 手動項目
        for (int i = 0; i < settings.NumOfExcelItems; i++)
        {
            excelItems.Add(new ExcelOutputItem
            {
                Name = ToDisplayExcelItemName(settings.ExcelItem[i].itemName),
                Value = settings.ExcelItem[i].value
            });
        }
        dgExcelItems.ItemsSource = excelItems;

        // CSV 出力項目
        var csv = settings.CsvColumn ?? "日付,出勤時間,退勤時間";
        chkCsvHoliday.IsChecked = csv.Contains("休日フラグ");
        chkCsvDate.IsChecked = csv.Contains("日付");
        chkCsvStart.IsChecked = csv.Contains("出勤時間");
        chkCsvEnd.IsChecked = csv.Contains("退勤時間");
        chkCsvActual.IsChecked = csv.Contains("実働時間");
        chkCsvOvertime.IsChecked = csv.Contains("残業時間");
        chkCsvRemarks.IsChecked = csv.Contains("備考");

        // ストア版制限
        if (!settings.CheckLicense(App.IsStoreApp))
        {
            chkEventId.IsEnabled = false;
            chkEventId.IsChecked = true;
            txtEventIds.IsEnabled = false;
            txtEventIds.Text = SettingsManager.DefaultEvIds;
            chkOldSave.IsEnabled = false;
            chkOldSave.IsChecked = false;
        }
    }

    /// <summary>Excel 手動項目の内部名を UI 表示名に変換</summary>
    private static string ToDisplayExcelItemName(string itemName) => itemName switch
    {
        SettingsManager.ExcelItemDepartment => Properties.Resources.ExcelLabelDepartment,
        SettingsManager.ExcelItemPersonName => Properties.Resources.ExcelLabelName,
        _ => itemName
    };

    /// <summary>UI 表示名を内部ストレージ名に変換</summary>
    private static string ToInternalExcelItemName(string displayName)
    {
        // ローカライズされたラベル → 内部キー
        var trimmed = displayName?.Trim() ?? "";
        if (trimmed == Properties.Resources.ExcelLabelDepartment) return SettingsManager.ExcelItemDepartment;
        if (trimmed == Properties.Resources.ExcelLabelName) return SettingsManager.ExcelItemPersonName;
        return displayName;
    }

    private void ChkEventId_Changed(object sender, RoutedEventArgs e)
    {
        var enabled = chkEventId.IsChecked == true;
        // The null checks matter because check-box events can fire while XAML is still loading,
        // before these named fields are assigned.
        if (txtEventIds != null) txtEventIds.IsEnabled = enabled;
        if (btnResetEventIds != null) btnResetEventIds.IsEnabled = enabled;
    }

    private void BtnResetEventIds_Click(object sender, RoutedEventArgs e)
    {
        txtEventIds.Text = SettingsManager.DefaultEvIds;
    }

    /// <summary>数値入力欄の増減（範囲クランプ）</summary>
    private static void AdjustNumericTextBox(TextBox tb, int delta, int min, int max)
    {
        // Text that fails to parse counts as the minimum before the step is applied. For example,
        // "abc" with +1 and a range of 0–24 gives "1", and "24" with +1 stays "24".
        if (!int.TryParse(tb.Text, out int val)) val = min;
        val = Math.Clamp(val + delta, min, max);
        tb.Text = val.ToString();
    }

    /// <summary>数値入力欄のキーボード操作反映（LostFocus・範囲クランプ）</summary>
    private void NumericTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        // The Tag holds "min,max", for example "1,28". With that range, text "40" becomes "28" and
        // text "x" becomes "1". A missing or malformed Tag leaves the text unchanged.
        if (tb.Tag is not string tagStr) return;
        var parts = tagStr.Split(',');
        if (parts.Length != 2) return;
        if (!int.TryParse(parts[0], out int min)) return;
        if (!int.TryParse(parts[1], out int max)) return;
        if (!int.TryParse(tb.Text, out int val)) val = min;
        val = Math.Clamp(val, min, max);
        tb.Text = val.ToString();
    }

    /// <summary>
    /// The step ranges are 0–24 for scheduled hours, 0–59 for minutes, 1–60 for the display unit,
    /// 0–23 for the border hour and 1–28 for the month start day.
    /// </summary>
    private void BtnSyoteiHourUp_Click(object sender, RoutedEventArgs e) => AdjustNumericTextBox(txtSyoteiHour, +1, 0, 24);
    private void BtnSyoteiHourDown_Click(object sender, RoutedEventArgs e) => AdjustNumericTextBox(txtSyoteiHour, -1, 0, 24);
    private void BtnSyoteiMinuteUp_Click(object sender, RoutedEventArgs e) => AdjustNumericTextBox(txtSyoteiMinute, +1, 0, 59);
    private void BtnSyoteiMinuteDown_Click(object sender, RoutedEventArgs e) => AdjustNumericTextBox(txtSyoteiMinute, -1, 0, 59);
    private void BtnIntervalUp_Click(object sender, RoutedEventArgs e) => AdjustNumericTextBox(txtIntervalTime, +1, 1, 60);
    private void BtnIntervalDown_Click(object sender, RoutedEventArgs e) => AdjustNumericTextBox(txtIntervalTime, -1, 1, 60);
    private void BtnBorderHourUp_Click(object sender, RoutedEventArgs e) => AdjustNumericTextBox(txtBorderHour, +1, 0, 23);
    private void BtnBorderHourDown_Click(object sender, RoutedEventArgs e) => AdjustNumericTextBox(txtBorderHour, -1, 0, 23);
    private void BtnKaisibiUp_Click(object sender, RoutedEventArgs e) => AdjustNumericTextBox(txtKaisibi, +1, 1, 28);
    private void BtnKaisibiDown_Click(object sender, RoutedEventArgs e) => AdjustNumericTextBox(txtKaisibi, -1, 1, 28);

    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
        // 休憩時間の保存
        // At most 10 break slots are written, and the count stored matches them.
        settings.NumOfKyukei = Math.Min(breakTimeItems.Count, SettingsManager.MaxKyukeiTime);
        for (int i = 0; i < settings.NumOfKyukei; i++)
        {
            // A row is parsed only if both texts are non-empty and contain a colon. GetHour and
            // GetMinute return -1 on failure, and a rejected row keeps whatever values that slot
            // held before.
            if (!string.IsNullOrEmpty(breakTimeItems[i].Start) && !string.IsNullOrEmpty(breakTimeItems[i].End)
                && breakTimeItems[i].Start!.Contains(":") && breakTimeItems[i].End!.Contains(":"))
            {
                int sh = WorkTimeCalculator.GetHour(breakTimeItems[i].Start!);
                int sm = WorkTimeCalculator.GetMinute(breakTimeItems[i].Start!);
                int eh = WorkTimeCalculator.GetHour(breakTimeItems[i].End!);
                int em = WorkTimeCalculator.GetMinute(breakTimeItems[i].End!);
                if (sh != -1 && sm != -1 && eh != -1 && em != -1)
                {
                    settings.KyukeiTime[i].startHour = sh;
                    settings.KyukeiTime[i].startMinute = sm;
                    settings.KyukeiTime[i].endHour = eh;
                    settings.KyukeiTime[i].endMinute = em;
                }
            }
        }

        // 所定時間
        if (int.TryParse(txtSyoteiHour.Text, out int syoteiHour))
            settings.SyoteiTime = new SyoteiStruct { hour = syoteiHour, minute = settings.SyoteiTime.minute };
        if (int.TryParse(txtSyoteiMinute.Text, out int syoteiMinute))
            settings.SyoteiTime = new SyoteiStruct { hour = settings.SyoteiTime.hour, minute = syoteiMinute };

        // 表示時間単位
        if (int.TryParse(txtIntervalTime.Text, out int intervalTime) && intervalTime > 0)
            settings.IntervalTime = intervalTime;

        // 日またぎ時刻
        int prevBorder = settings.Kyokaijikan;
        if (int.TryParse(txtBorderHour.Text, out int borderHour))
            settings.Kyokaijikan = borderHour;
        // The prompt appears only when old-log saving is on both in the stored settings and in the
        // check box. The stored flag still holds its value from before the dialog, because it is
        // updated further down. Answering Yes calls DeleteSyuttaikin, and answering No restores
        // the old hour.
        if (prevBorder != settings.Kyokaijikan && settings.SaveOldEventlogFlg && chkOldSave.IsChecked == true)
        {
            if (MessageBox.Show(Properties.Resources.MsgBorderTimeChange,
                Properties.Resources.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                settings.DeleteSyuttaikin();
            }
            else
            {
                settings.Kyokaijikan = prevBorder;
            }
        }

        // 月の開始日
        if (int.TryParse(txtKaisibi.Text, out int kaisibi) && kaisibi >= 1 && kaisibi <= 28)
            settings.Kaisibi = kaisibi;

        // EventID フィルタ
        bool prevEventIdFlg = settings.EventIdFlg;
        // The ID list text is saved whatever the answer below. Only the on/off flag is reverted
        // when the user answers No.
        settings.EventIdFlg = chkEventId.IsChecked == true;
        settings.EventIds = txtEventIds.Text;
        if (prevEventIdFlg != settings.EventIdFlg && settings.SaveOldEventlogFlg && chkOldSave.IsChecked == true)
        {
            if (MessageBox.Show(Properties.Resources.MsgEventIdChange,
                Properties.Resources.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                settings.DeleteSyuttaikin();
            }
            else
            {
                settings.EventIdFlg = prevEventIdFlg;
            }
        }

        // 昔のログ保存有効
        if (settings.SaveOldEventlogFlg && chkOldSave.IsChecked == false && settings.CheckLicense(App.IsStoreApp))
        {
            if (MessageBox.Show(
                Properties.Resources.MsgDisableOldSave,
                Properties.Resources.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                settings.SaveOldEventlogFlg = false;
                settings.DeleteSyuttaikin();
            }
        }
        else
        {
            settings.SaveOldEventlogFlg = chkOldSave.IsChecked == true;
        }

        // Excel 手動項目
        settings.NumOfExcelItems = 0;
        for (int i = 0; i < excelItems.Count && i < SettingsManager.MaxExcelItem; i++)
        {
            if (!string.IsNullOrEmpty(excelItems[i].Name))
            {
                settings.ExcelItem[settings.NumOfExcelItems].itemName = ToInternalExcelItemName(excelItems[i].Name!);
                settings.ExcelItem[settings.NumOfExcelItems].value = excelItems[i].Value ?? "";
                settings.NumOfExcelItems++;
            }
        }

        // CSV 出力項目
        var csvParts = new System.Text.StringBuilder();
        if (chkCsvHoliday.IsChecked == true) csvParts.Append("休日フラグ,");
        if (chkCsvDate.IsChecked == true) csvParts.Append("日付,");
        if (chkCsvStart.IsChecked == true) csvParts.Append("出勤時間,");
        if (chkCsvEnd.IsChecked == true) csvParts.Append("退勤時間,");
        if (chkCsvActual.IsChecked == true) csvParts.Append("実働時間,");
        if (chkCsvOvertime.IsChecked == true) csvParts.Append("残業時間,");
        if (chkCsvRemarks.IsChecked == true) csvParts.Append("備考,");
        var csvStr = csvParts.ToString();
        if (csvStr.EndsWith(",")) csvStr = csvStr.Substring(0, csvStr.Length - 1);
        settings.CsvColumn = string.IsNullOrEmpty(csvStr) ? null : csvStr;

        // 言語（選択中の項目の Code を保存。空＝自動。自動に戻った場合も反映する）
        var selectedLang = comboBoxLanguage?.SelectedItem as LanguageItem;
        if (selectedLang != null)
            settings.Language = selectedLang.Code;

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is written back here, because settings are changed only in BtnOK_Click.
        DialogResult = false;
        Close();
    }
}
