/*
 * Shows a timesheet for one month-long period that begins on a configured start day, built from
 * clock-in and clock-out times read from the Windows event log, plus an hour-by-hour grid of event
 * counts for the same days. LoadEventLogAsync fills kinmu. PopulateDataGrid then builds one
 * WorkDayItem per day of the period, and GetWorkingTime fills actual hours, overtime and the
 * totals bar, which UpdateTotalPositions keeps aligned under the columns. User edits from
 * CellEditEnding, the holiday checkbox and the context menu go through SettingsManager, while
 * dataChangeFlg marks row changes made by code so handlers do not save them as edits. The counts
 * tab is built from hourlyCountsCache only when it is shown, and the export, settings and license
 * menus read the same rows, period fields and settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClosedXML.Excel;
using Microsoft.Win32;
using EventLogTimesheet.Properties;

namespace EventLogTimesheet
{
    /// <summary>
    /// イベントログ勤務時間取得ツール：メインウィンドウ ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        // ============================================================
        // フィールド
        // ============================================================
        public static string settingFile;
        /// <summary>
        /// Created in the constructor and read in Window_Loaded. Nearly every method dereferences
        /// it with ! because they all run after the constructor.
        /// </summary>
        private SettingsManager? settings;
        /// <summary>
        /// Per-day results of the last completed event-log read; each entry carries a "yyyy/MM/dd"
        /// date string and raw clock-in and clock-out strings. A cancelled load puts the previous
        /// array back, so the rows keep their old times.
        /// </summary>
        private KinmuStruct[]? kinmu;
        /// <summary>
        /// Rebuilt by PopulateDataGrid from kinmu, so each day's row finds its log entry by date in
        /// one lookup instead of scanning the array once per day.
        /// </summary>
        private Dictionary<DateTime, KinmuStruct> kinmuLookup;
        /// <summary>
        /// Bound as the DataGrid's ItemsSource, so clearing and refilling it redraws the grid. Rows
        /// are in date order from the period's first day, and GetWorkingTimeSub and the counts grid
        /// address them by position.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<WorkDayItem>? workDayItems
            = new System.Collections.ObjectModel.ObservableCollection<WorkDayItem>();

        /// <summary>
        /// The month the user is viewing. With a start day of 15 or later it names the month in
        /// which the period ends; below 15 it names the month in which the period starts.
        /// </summary>
        private int viewYear;
        private int viewMonth;
        /// <summary>
        /// First and last month of the displayed period. Only PopulateDataGrid sets them, and
        /// GetWorkingTime and the exports read them. With a start day of 1 both pairs name the same
        /// month.
        /// </summary>
        private int yearS, yearE, monthS, monthE;
        /// <summary>
        /// Sums in minutes over the period's rows; e.g. rows of 8:00 and 7:30 give totalJitsudo
        /// 930, shown as "15:30". totalZangyo can be negative, and GetWorkingTime formats it with a
        /// single leading minus sign.
        /// </summary>
        private int totalJitsudo, totalZangyo;
        /// <summary>
        /// True until Window_Loaded finishes, whether it succeeds or not. While it is set, cell
        /// edits are not saved and closing the window does not write the window size or column
        /// widths.
        /// </summary>
        private bool loadFlg = true;
        /// <summary>
        /// Set while code itself changes rows, so CellEditEnding and the Holiday property handler
        /// do not treat the change as a user edit and save it. Each place that sets it keeps the
        /// old value and restores it, so nested uses keep the outer state.
        /// </summary>
        private bool dataChangeFlg;
        /// <summary>
        /// Replaced at the start of every LoadEventLogAsync. Escape and closing the window cancel
        /// whichever load created the current source.
        /// </summary>
        private CancellationTokenSource? cts;
        /// <summary>
        /// Event counts keyed by date, each with 24 entries indexed by hour, read for the whole
        /// displayed period. The counts grid and its PDF export both read from it.
        /// </summary>
        private Dictionary<DateTime, int[]>? hourlyCountsCache;
        /// <summary>
        /// Set after the counts grid is built. It is cleared when a new log load starts or when
        /// settings may change the period, so showing the tab reloads only when the data is stale.
        /// </summary>
        private bool logCountLoaded;
        /// <summary>
        /// A single translucent band spanning all rows, moved to the hour column under the mouse.
        /// It is created again with every grid rebuild.
        /// </summary>
        private Border? _logColHighlight;
        /// <summary>
        /// Index i holds the two hover overlays of row i, one over the fixed columns and one over
        /// the hour columns, so both halves of a row light up together.
        /// </summary>
        private List<(Border fixedHover, Border countHover)>? _logRowHovers;
        /// <summary>
        /// Row currently highlighted by hover, or -1 when no row is highlighted.
        /// </summary>
        private int _logHoverRow = -1;
        /// <summary>
        /// Set while the event detail dialog is open. Mouse enter and leave events are ignored
        /// then, so the row the dialog was opened from stays highlighted.
        /// </summary>
        private bool _isDetailWindowOpen;
        /// <summary>
        /// Guards the two-way link between the content scroller and the separate horizontal scroll
        /// bar. Setting either one raises the other's event, and without the flag the two handlers
        /// would keep calling each other.
        /// </summary>
        private bool _isHScrollBarUpdating;

        // 未登録時のライセンスメッセージ
        private string licenseMsg => Properties.Resources.LicenseUnregistered;

        // 曜日
        private static string[] dayOfWeekArr => LocalizationHelper.GetDayOfWeekNames();

        /// <summary>
        /// Per-user folder that holds the settings file; the constructor creates it when it is
        /// missing.
        /// </summary>
        public static string localAppFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LormeRia", "EventLogTimesheet");

        // ============================================================
        // 初期化
        // ============================================================

        public MainWindow()
        {
            // Must run first, since every statement below uses named controls from the XAML.
            InitializeComponent();

            if (!Directory.Exists(localAppFolder))
                Directory.CreateDirectory(localAppFolder);
            // The settings file takes the executable's name, e.g. a process started as "App.exe"
            // reads and writes "App.xml" in localAppFolder. When ProcessPath is null, the assembly
            // location supplies the name instead.
            string appNameNoExt = Path.GetFileNameWithoutExtension(
                Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location);
            settingFile = Path.Combine(localAppFolder, appNameNoExt + ".xml");
            // Only constructed here; the file is read later, in Window_Loaded.
            settings = new SettingsManager(settingFile);

            // Store builds hide the license menu, and LicenseCheckAndShowDialog also returns at
            // once for them.
            if (App.IsStoreApp)
                menuLicense.Visibility = Visibility.Collapsed;

            // 画面の表示データ(ObservableCollection)の設定
            dataGrid.ItemsSource = workDayItems;

            // DataGridレイアウト更新イベントの設定
            dataGrid.LayoutUpdated += DataGrid_LayoutUpdated;

            // Sets all visible texts from the current resource culture. OpenSettingWindowAsync
            // calls it again when the language setting changes.
            ApplyLocalization();
        }
        /// <summary>
        /// Assigns every menu, label, tab and column header from Properties.Resources, and can be
        /// called at any time after construction.
        /// </summary>
        private void ApplyLocalization()
        {
            Title = Properties.Resources.MainWindowTitle;
            txtMenuExport.Text = Properties.Resources.MenuExport;
            menuExport.ToolTip = Properties.Resources.MenuExportTooltip;
            menuExportKinmu.Header = Properties.Resources.MenuExportKinmu;
            menuExportLogCount.Header = Properties.Resources.MenuExportLogCount;
            txtMenuSetting.Text = Properties.Resources.MenuSetting;
            menuSetting.ToolTip = Properties.Resources.MenuSettingTooltip;
            menuSettingOpen.Header = Properties.Resources.MenuSettingOpen;
            menuSettingReset.Header = Properties.Resources.MenuSettingReset;
            menuClearAllTimesItem.Header = Properties.Resources.MenuClearAllTimes;
            menuSettingImport.Header = Properties.Resources.MenuSettingImport;
            menuSettingExport.Header = Properties.Resources.MenuSettingExport;
            menuPersonalSettingImport.Header = Properties.Resources.MenuPersonalSettingImport;
            menuPersonalSettingExport.Header = Properties.Resources.MenuPersonalSettingExport;
            txtMenuInfo.Text = Properties.Resources.MenuInfo;
            menuInfoItem.ToolTip = Properties.Resources.MenuInfoTooltip;
            menuEventViewerTop.Header = Properties.Resources.MenuEventViewer;
            txtMenuHelp.Text = Properties.Resources.MenuHelp;
            menuHelpItem.ToolTip = Properties.Resources.MenuHelpTooltip;
            menuHelpOpen.Header = Properties.Resources.MenuHelpOpen;
            menuVersionItem.Header = Properties.Resources.MenuVersion;
            menuLicense.Header = Properties.Resources.MenuLicense;
            txtYearLabel.Text = Properties.Resources.LabelYear;
            txtMonthLabel.Text = Properties.Resources.LabelMonth;
            tabKinmu.Content = Properties.Resources.TabKinmu;
            tabKinmu.ToolTip = Properties.Resources.TabKinmuTooltip;
            tabLogCount.Content = Properties.Resources.TabLogCount;
            tabLogCount.ToolTip = Properties.Resources.TabLogCountTooltip;
            totalLabel.Text = Properties.Resources.LabelTotal;

            // Column headers are addressed by WorkDayItem.Columns values, so that enum's order
            // must match the order of dataGrid.Columns.
            var cols = dataGrid.Columns;
            cols[(int)WorkDayItem.Columns.Holiday].Header = Properties.Resources.ColumnHoliday;
            cols[(int)WorkDayItem.Columns.Date].Header = Properties.Resources.ColumnDate;
            cols[(int)WorkDayItem.Columns.DayOfWeek].Header = Properties.Resources.ColumnDayOfWeek;
            cols[(int)WorkDayItem.Columns.StartTime].Header = Properties.Resources.ColumnClockIn;
            cols[(int)WorkDayItem.Columns.EndTime].Header = Properties.Resources.ColumnClockOut;
            cols[(int)WorkDayItem.Columns.ActualHours].Header = Properties.Resources.ColumnActualHours;
            cols[(int)WorkDayItem.Columns.Overtime].Header = Properties.Resources.ColumnOvertime;
            cols[(int)WorkDayItem.Columns.Remarks].Header = Properties.Resources.ColumnRemarks;
            // Header text changes length with the language, so columns are widened afterwards to
            // fit the new text; they are never narrowed.
            EnsureHeaderTextFits();

            menuCopy.Header = Properties.Resources.ContextCopy;
            menuPaste.Header = Properties.Resources.ContextPaste;
            menuClearEditData.Header = Properties.Resources.ContextClearEditData;
            menuEventViewerCtx.Header = Properties.Resources.ContextEventViewer;
            menuRefresh.Header = Properties.Resources.ContextRefresh;
        }

        /// <summary>DataGridレイアウト更新時の処理</summary>
        private void DataGrid_LayoutUpdated(object? sender, EventArgs e)
        {
            // Runs on every layout pass, including window resizes and column drags, so the totals
            // bar stays under the columns it sums.
            UpdateTotalPositions();
        }

        /// <summary>合計表示をDataGridの列に合わせて配置する</summary>
        private void UpdateTotalPositions()
        {
            // Needs at least the columns up to Overtime. While the grid is collapsed on the counts
            // tab its widths mean nothing, and the totals bar is hidden as well.
            if (dataGrid.Columns.Count < 8) return;
            if (dataGrid.Visibility != Visibility.Visible) return;

            // Sum of the columns from Holiday through EndTime, that is, everything to the left of
            // ActualHours.
            double totalLeft = 0;
            for (int i = 0; i <= (int)WorkDayItem.Columns.EndTime; i++)
            { totalLeft += dataGrid.Columns[i].ActualWidth; }
            double totalJitsudoWidth = dataGrid.Columns[(int)WorkDayItem.Columns.ActualHours].ActualWidth;
            double totalZangyoWidth = dataGrid.Columns[(int)WorkDayItem.Columns.Overtime].ActualWidth;
            double offset = 1;                                   // 罫線

            // Example: if those columns total 300, the actual-hours total starts at 301 with the
            // ActualHours column's width, its label starts 30 units further left at 271, and the
            // overtime total follows right after the actual-hours total.
            double labelLeft = offset + totalLeft;
            Canvas.SetLeft(totalLabel, labelLeft - 30.0);

            // 「実働」列と「残業」列に合わせる
            Canvas.SetLeft(statusJitsudo, offset + totalLeft);
            statusJitsudo.Width = totalJitsudoWidth;

            Canvas.SetLeft(statusZangyo, offset + totalLeft + totalJitsudoWidth);
            statusZangyo.Width = totalZangyoWidth;

            // The selection sum takes the rest of the canvas less a 4-unit margin, floored at zero
            // when the window is narrower than the columns.
            double startTimeLeft = offset + totalLeft + totalJitsudoWidth + totalZangyoWidth;

            Canvas.SetLeft(statusSelectTime, startTimeLeft);

            double width = Math.Max(0, totalCanvas.ActualWidth - startTimeLeft - 4);
            statusSelectTime.Width = width;
        }

        // ============================================================
        // ロード ・ アンロード
        // ============================================================

        /// <summary>ロード時の処理</summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Any failure while reading settings or loading is shown with its stack trace, and
            // startup then continues from whatever state was reached.
            try
            {
                viewYear = DateTime.Now.Year;
                viewMonth = DateTime.Now.Month;

                // Reads the settings file into the manager; the window size, column widths and
                // start day below all come from it.
                settings!.ReadSettings();

                if (settings.WindowWidth > 0) Width = settings.WindowWidth;
                if (settings.WindowHeight > 0) Height = settings.WindowHeight;
                // Saved widths are applied before the header check, so a saved width narrower than
                // its header text is widened again.
                ApplyColumnWidths();
                EnsureHeaderTextFits();

                // Picks the month whose period contains today. With start day 10 and today the
                // 5th, the current period began on the 10th of last month, so the view moves back
                // one month. With start day 21 and today March 25, the period runs from March 21
                // to April 20 and is named April, so the view moves forward.
                int nKaisibi = settings.Kaisibi;
                if (nKaisibi < 15 && nKaisibi > DateTime.Now.Day)
                    viewMonth--;
                else if (nKaisibi >= 15 && nKaisibi <= DateTime.Now.Day)
                    viewMonth++;

                // Brings the month back into the range 1 to 12, e.g. month 0 of 2025 becomes
                // December 2024.
                if (viewMonth > 12) { viewYear++; viewMonth -= 12; }
                else if (viewMonth < 1) { viewYear--; viewMonth += 12; }

                UpdateYearMonthDisplay();
                // The first load. loadFlg is still true during it, so edits and closing the window
                // do not save yet.
                await LoadEventLogAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Properties.Resources.ErrorFormLoad + "\n\n" + ex.Message + "\n" + ex.StackTrace,
                    Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Cleared after success and failure alike, which enables saving of cell edits and the
            // size save at close.
            loadFlg = false;

            // Microsoft Storeアプリ向けストア誘導ダイアログ
            if (App.IsStoreApp)
            {
                // Started without awaiting, so the window stays usable while the prompt service
                // runs.
                StorePromptService.RunAsync(new StorePromptHost(
                    this,
                    "YOUR_STORE_PRODUCT_ID",
                    localAppFolder,
                    Properties.Resources.AppName,
                    () => LocalizationHelper.CurrentLanguage));
            }
        }


        // ============================================================
        // 年月表示
        // ============================================================

        private void UpdateYearMonthDisplay()
        {
            txtYear.Text = viewYear.ToString();
            txtMonth.Text = viewMonth.ToString();
        }

        // ============================================================
        // イベントログ読み込み
        // ============================================================

        private async Task LoadEventLogAsync()
        {
            // A new read replaces the day rows, so counts built for the old rows are marked stale.
            logCountLoaded = false;

            statusMessage.Text = Properties.Resources.StatusLoadingEventLog;
            progressBar.Visibility = Visibility.Visible;
            progressBar.Value = 0;
            // Export is disabled during the read because it reads workDayItems, which
            // PopulateDataGrid is about to rebuild.
            menuExport.IsEnabled = false;

            cts = new CancellationTokenSource();
            // Kept so that a cancelled load leaves the rows' log times as they were.
            var kinmuBk = kinmu;
            // Progress<T> posts reports to the context it was created on, here the UI thread, so
            // each value can go straight into the bar.
            var progress = new Progress<int>(v => progressBar.Value = v);

            try
            {
                // Reads with the event-ID filter when EventIdFlg is set, and with Kyokaijikan. A
                // change to any of these in settings makes OpenSettingWindowAsync start a new
                // read.
                kinmu = await EventLogService.ReadEventLogAsync(
                    settings!.EventIdFlg,
                    settings.EventIds,
                    settings.Kyokaijikan,
                    progress,
                    cts.Token);

                // A null result without a cancel means the read failed. kinmu then becomes a
                // one-element array whose default entry has a null date, which PopulateDataGrid
                // skips, so the grid shows empty days instead of the previous data.
                if (kinmu == null)
                {
                    if (!cts.Token.IsCancellationRequested)
                    {
                        MessageBox.Show(Properties.Resources.ErrorEventLogLoad, Properties.Resources.AppName,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        kinmu = new KinmuStruct[1];
                    }
                }
                // After a successful read each day's times are kept, so a day that the log later
                // drops still shows them. Saving them is a licensed option of the settings dialog.
                else if (!cts.Token.IsCancellationRequested && settings.SaveOldEventlogFlg &&
                         settings.CheckLicense(App.IsStoreApp))
                {
                    settings.SaveSyuttaikin(kinmu);
                }

                // Checked after both branches, so a cancel that arrives after a successful read
                // also restores the old array and skips the rebuild.
                if (cts.Token.IsCancellationRequested)
                {
                    kinmu = kinmuBk;
                    statusMessage.Text = Properties.Resources.StatusCancelled;
                    progressBar.Visibility = Visibility.Hidden;
                    return;
                }

                // The order is required: GetWorkingTime reads yearS and monthS, which
                // PopulateDataGrid has just set.
                PopulateDataGrid();
                GetWorkingTime();
            }
            catch (OperationCanceledException)
            {
                statusMessage.Text = Properties.Resources.StatusCancelled;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Properties.Resources.ErrorEventLogLoad + "\n\n" + ex.Message,
                    Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Also runs on the cancel return above, so the bar is always hidden and export is
                // always enabled again.
                progressBar.Visibility = Visibility.Hidden;
                // Restores the status line that the loading message replaced, unless it tells of
                // a cancel.
                if (!cts.Token.IsCancellationRequested)
                    UpdateLogCountStatusMessage();
                menuExport.IsEnabled = true;
            }
        }

        // ============================================================
        // DataGrid表示データ作成
        // ============================================================

        /// <summary>DataGrid表示データ作成</summary>
        private void PopulateDataGrid()
        {
            // Rows are replaced under the flag, so Holiday assignments made while building, in
            // ModifyLoad and during rounding are not saved as user edits.
            bool backupFlg = dataChangeFlg;
            dataChangeFlg = true;
            workDayItems!.Clear();

            // Entries with a missing or unparsable date are skipped, and when two entries share a
            // date the later one wins.
            kinmuLookup = new Dictionary<DateTime, KinmuStruct>();
            if (kinmu != null)
            {
                for (int i = 0; i < kinmu.Length; i++)
                {
                    if (kinmu[i].date != null &&
                        DateTime.TryParseExact(
                            kinmu[i].date,
                            "yyyy/MM/dd",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None,
                            out DateTime parsedDate))
                    {
                        kinmuLookup[parsedDate] = kinmu[i];
                    }
                }
            }

            // Chooses the months of the period. Below 15 the period starts in the viewed month and
            // ends in the next one; from 15 up it starts in the previous month and ends in the
            // viewed one. Start day 1 keeps both ends in the viewed month.
            int nKaisibi = settings!.Kaisibi;

            if (nKaisibi < 15)
            {
                yearS = viewYear; yearE = viewYear;
                monthS = viewMonth; monthE = viewMonth;
                if (nKaisibi >= 2)
                {
                    monthE++;
                    if (monthE > 12) { monthE = 1; yearE++; }
                }
            }
            else
            {
                yearS = viewYear; yearE = viewYear;
                monthS = viewMonth; monthE = viewMonth;
                if (nKaisibi >= 2)
                {
                    monthS--;
                    if (monthS < 1) { monthS = 12; yearS--; }
                }
            }

            // Example: with start day 21 and April 2024 in view, the first call adds March 21 to
            // 31 and the second adds April 1 to 20, giving 31 rows. With start day 1 only the
            // first call runs, covering day 1 through the last day of the month.
            int durMonth1 = WorkTimeCalculator.GetNumOfDays(yearS, monthS);
            PopulateDataGridSub(yearS, monthS, nKaisibi, durMonth1);
            if (nKaisibi > 1)
                PopulateDataGridSub(yearE, monthE, 1, nKaisibi - 1);

            // Runs after all rows exist and before colouring and time processing, so both apply to
            // whatever ModifyLoad leaves in the rows.
            settings.ModifyLoad(workDayItems, kinmu);
            SetCellBackColor();

            // Each non-empty clock-in and clock-out is replaced by ChangeTimeInterval's result,
            // computed from the break count, break times, interval and Kyokaijikan settings. The
            // second argument is true for the start time and false for the end time.
            for (int i = 0; i < workDayItems.Count; i++)
            {
                var wi = workDayItems[i];
                if (!string.IsNullOrEmpty(wi.StartTime))
                {
                    wi.StartTime = WorkTimeCalculator.ChangeTimeInterval(
                        wi.StartTime, true,
                        settings.NumOfKyukei, settings.KyukeiTime,
                        settings.IntervalTime, settings.Kyokaijikan);
                }
                if (!string.IsNullOrEmpty(wi.EndTime))
                {
                    wi.EndTime = WorkTimeCalculator.ChangeTimeInterval(
                        wi.EndTime, false,
                        settings.NumOfKyukei, settings.KyukeiTime,
                        settings.IntervalTime, settings.Kyokaijikan);
                }
            }

            dataChangeFlg = backupFlg;
        }

        /// <summary>DataGrid表示データ作成(サブ)</summary>
        private void PopulateDataGridSub(int year, int month, int startDay, int endDay)
        {
            // One row per day from startDay through endDay, both inclusive; the caller keeps both
            // inside the month.
            for (int i = startDay; i <= endDay; i++)
            {
                var day = new DateTime(year, month, i);

                // DateStr is the zero-padded month and day, e.g. "03/21". Saturday and Sunday
                // start with Holiday set.
                var item = new WorkDayItem
                {
                    Date = day,
                    DateStr = $"{day.Month:00}/{day.Day:00}",
                    DayOfWeek = dayOfWeekArr[(int)day.DayOfWeek],
                    Holiday = (day.DayOfWeek == DayOfWeek.Sunday || day.DayOfWeek == DayOfWeek.Saturday),
                    StartTime = "",
                    EndTime = "",
                    ActualHours = "",
                    Overtime = "",
                    Remarks = ""
                };

                // Days that have no log entry keep empty times.
                if (kinmuLookup != null && kinmuLookup.TryGetValue(day, out KinmuStruct kinmuData))
                {
                    item.StartTime = kinmuData.syukkin ?? "";
                    // A taikin hour of 24 or more is folded back by one day, e.g. "25:15" becomes
                    // "1:15". The counts grid then sees an end before the start and draws it as an
                    // overnight span.
                    if (kinmuData.taikin != null)
                    {
                        int hour = WorkTimeCalculator.GetHour(kinmuData.taikin);
                        if (hour >= 24)
                            item.EndTime = (hour - 24) + ":" + WorkTimeCalculator.GetMinuteStr(kinmuData.taikin);
                        else
                            item.EndTime = kinmuData.taikin;
                    }
                }

                // Holiday変更時の背景色更新
                item.PropertyChanged += WorkDayItem_PropertyChanged;

                // Subscribed before the row is added, so later Holiday changes, whether from the
                // checkbox binding or from code, reach WorkDayItem_PropertyChanged.
                workDayItems!.Add(item);
            }
        }

        /// <summary>WorkDayItemのプロパティ変更ハンドラ</summary>
        private void WorkDayItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Reacts only to Holiday, and only outside code-driven updates, so rebuilding the grid
            // does not save every weekend as an edit.
            if (e.PropertyName == nameof(WorkDayItem.Holiday) && !dataChangeFlg)
            {
                var item = sender as WorkDayItem;
                if (item == null) return;
                SetCellBackColor();
                // Totals are recalculated under the flag because GetWorkingTimeSub writes
                // ActualHours and Overtime back into the rows.
                bool backupFlg = dataChangeFlg;
                dataChangeFlg = true;
                GetWorkingTime();
                dataChangeFlg = backupFlg;
                // The holiday state is saved as the text "True" or "False", the same form
                // CellEditEnding gets from a checkbox editor.
                settings!.ModifySave(item, (int)WorkDayItem.Columns.Holiday,
                    item.Holiday ? "True" : "False");
            }
        }

        // ============================================================
        // 実働時間 取得
        // ============================================================

        /// <summary>実働時間取得</summary>
        private void GetWorkingTime()
        {
            // Totals start again from zero on each call and every row is visited again, so nothing
            // accumulates across calls.
            totalJitsudo = 0;
            totalZangyo = 0;

            int nKaisibi = settings!.Kaisibi;

            // DataGrid上の表示月のみ対象
            int durMonth1 = WorkTimeCalculator.GetNumOfDays(yearS, monthS);
            // Both calls address rows by position, not by date. The first covers indexes
            // nKaisibi-1 through durMonth1-1 and the second covers 0 through nKaisibi-2, so
            // together they cover 0 through durMonth1-1, which is exactly the row count. Example
            // with start day 21 and March as the first month: indexes 20 to 30, then 0 to 19.
            GetWorkingTimeSub(nKaisibi, durMonth1);

            if (nKaisibi > 1)
                GetWorkingTimeSub(1, nKaisibi - 1);

            // Unlicensed users see totals only for the current and the previous period; the
            // per-row values above are still computed.
            if (!settings.CheckLicense(App.IsStoreApp) && !IsCurrentOrPreviousViewMonth())
            {
                statusJitsudo.Text = "";
                statusZangyo.Text = "";
                return;
            }

            // Minutes to h:mm, e.g. 9930 minutes shows as "165:30".
            statusJitsudo.Text = (totalJitsudo / 60).ToString("0") + ":" + (totalJitsudo % 60).ToString("00");

            // C# division and remainder keep the sign, so -90 minutes gives -1 and -30. Both minus
            // signs are removed and a single one is put in front, giving "-1:30". For -30 the hour
            // part is 0, so the sign has to come from totalZangyo itself, giving "-0:30".
            string zangyoStr = "";
            if (totalZangyo < 0) zangyoStr = "-";

            zangyoStr += (totalZangyo / 60).ToString("0").Replace("-", "") + ":" +
                         (totalZangyo % 60).ToString("00").Replace("-", "");
            statusZangyo.Text = zangyoStr;
        }

        /// <summary>実働時間取得 次月月末へ跨る場合</summary>
        private void GetWorkingTimeSub(int startDay, int endDay)
        {
            // Also stops at the row count, so a short grid is never indexed past its end.
            for (int j = startDay - 1; j < endDay && j < workDayItems!.Count; j++)
            {
                var wi = workDayItems[j];
                string startTime = wi.StartTime ?? "";
                string endTime = wi.EndTime ?? "";

                // Both times must contain digits, a colon and a digit. Rows without two usable
                // times get empty actual-hours and overtime cells, whatever those cells held
                // before.
                if (Regex.IsMatch(startTime, "[0-9]+:[0-9]") &&
                    Regex.IsMatch(endTime, "[0-9]+:[0-9]"))
                {
                    if (!string.IsNullOrEmpty(startTime) && !string.IsNullOrEmpty(endTime))
                    {
                        // A value the user edited is kept and counted instead of being recomputed
                        // from the times.
                        string jitsudo = wi.IsActualHoursEdited
                            ? wi.ActualHours ?? ""
                            : WorkTimeCalculator.GetJitsudoTime(
                                startTime, endTime,
                                settings!.NumOfKyukei, settings.KyukeiTime,
                                settings.IntervalTime, settings.Kyokaijikan);
                        wi.ActualHours = jitsudo;
                        totalJitsudo += WorkTimeCalculator.GetHour(jitsudo) * 60
                                      + WorkTimeCalculator.GetMinute(jitsudo);

                        // The choice goes in order: a user-edited overtime value first; else on a
                        // holiday all actual time counts as overtime; else GetZangyoTime against
                        // SyoteiTime.
                        string zangyo = wi.IsOvertimeEdited
                            ? wi.Overtime ?? ""
                            : wi.Holiday
                                ? jitsudo
                                : WorkTimeCalculator.GetZangyoTime(jitsudo, settings!.SyoteiTime);
                        wi.Overtime = zangyo;
                        totalZangyo += WorkTimeCalculator.GetHour(zangyo) * 60
                                     + WorkTimeCalculator.GetMinute(zangyo);
                    }
                }
                else
                {
                    wi.ActualHours = "";
                    wi.Overtime = "";
                }
            }
        }

        /// <summary>DataGrid行の背景色をセット</summary>
        private void SetCellBackColor()
        {
            // Weekday text colour is set even when row shading is turned off.
            foreach (var wi in workDayItems!)
            {
                // 曜日テキスト色
                if (wi.DayOfWeek == LocalizationHelper.SaturdayName)
                    wi.DayOfWeekForeground = new SolidColorBrush(Color.FromRgb(51, 102, 204));
                else if (wi.DayOfWeek == LocalizationHelper.SundayName)
                    wi.DayOfWeekForeground = new SolidColorBrush(Color.FromRgb(204, 51, 51));
                else
                    wi.DayOfWeekForeground = Brushes.Black;
            }

            // With GridBkColorFlg off, all shading is cleared and nothing else is coloured.
            if (!settings!.GridBkColorFlg)
            {
                foreach (var wi in workDayItems!)
                {
                    wi.RowBackground = Brushes.Transparent;
                    wi.DayColumnBackground = Brushes.Transparent;
                }
                return;
            }

            foreach (var wi in workDayItems!)
            {
                // 背色を行側で一括指定するため、ここで再度明示的に透過を入れておく
                wi.DayColumnBackground = Brushes.Transparent;

                // Saturday is tested before Holiday, so a Saturday marked as a holiday stays blue
                // rather than red.
                if (wi.DayOfWeek == LocalizationHelper.SaturdayName)
                {
                    wi.RowBackground = new SolidColorBrush(Color.FromRgb(240, 240, 255));   // 青
                }
                else if (wi.Holiday || wi.DayOfWeek == LocalizationHelper.SundayName)
                {
                    wi.RowBackground = new SolidColorBrush(Color.FromRgb(255, 240, 240));   // 赤
                }
                else if (wi.DayOfWeek == dayOfWeekArr[1] ||
                         wi.DayOfWeek == dayOfWeekArr[3] ||
                         wi.DayOfWeek == dayOfWeekArr[5])
                {
                    // dayOfWeekArr is indexed by DayOfWeek, so indexes 1, 3 and 5 are Monday,
                    // Wednesday and Friday. Those rows stay clear while Tuesday and Thursday get
                    // light grey, which stripes the weekdays.
                    wi.RowBackground = Brushes.Transparent;                                   // 偶数
                }
                else
                {
                    wi.RowBackground = new SolidColorBrush(Color.FromRgb(250, 250, 250));   // 奇数
                }
            }
        }

        // ============================================================
        // ボタンイベント
        // ============================================================

        /// <summary>表示年減ボタン</summary>
        private async void BtnPrevYear_Click(object sender, RoutedEventArgs e)
        {
            // The year buttons keep the month and move by a year, so no wrap is needed. Every
            // button reloads the log, and reloads the counts too when their tab is showing.
            viewYear--;
            UpdateYearMonthDisplay();
            await LoadEventLogAsync();
            await ReloadLogCountIfVisibleAsync();
        }

        /// <summary>表示年増ボタン</summary>
        private async void BtnNextYear_Click(object sender, RoutedEventArgs e)
        {
            viewYear++;
            UpdateYearMonthDisplay();
            await LoadEventLogAsync();
            await ReloadLogCountIfVisibleAsync();
        }

        /// <summary>表示月減ボタン</summary>
        private async void BtnPrevMonth_Click(object sender, RoutedEventArgs e)
        {
            // Wraps across the year boundary, e.g. from January 2025 back to December 2024.
            viewMonth--;
            if (viewMonth < 1) { viewMonth = 12; viewYear--; }
            UpdateYearMonthDisplay();
            await LoadEventLogAsync();
            await ReloadLogCountIfVisibleAsync();
        }

        /// <summary>表示月増ボタン</summary>
        private async void BtnNextMonth_Click(object sender, RoutedEventArgs e)
        {
            viewMonth++;
            if (viewMonth > 12) { viewMonth = 1; viewYear++; }
            UpdateYearMonthDisplay();
            await LoadEventLogAsync();
            await ReloadLogCountIfVisibleAsync();
        }

        // ============================================================
        // CellEditEnding
        // ============================================================

        /// <summary>セル変更時の処理</summary>
        private void DataGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // Nothing is saved during the first load or while code itself is changing rows.
            if (loadFlg) return;
            if (dataChangeFlg) return;

            var item = e.Row.Item as WorkDayItem;
            if (item == null) return;

            // Columns are identified by comparing DisplayIndex with WorkDayItem.Columns, so the
            // displayed column order must match that enum.
            int colIndex = e.Column.DisplayIndex;
            string curValue = "";

            // The value is read from the editor because the binding has not yet written it to the
            // item when this event fires.
            if (e.EditingElement is TextBox tb)
                curValue = tb.Text;
            else if (e.EditingElement is CheckBox cb)
                curValue = cb.IsChecked.GetValueOrDefault().ToString();

            if (colIndex == (int)WorkDayItem.Columns.StartTime ||
                colIndex == (int)WorkDayItem.Columns.EndTime)
            {
                // A time is marked as edited only when the text contains digits, a colon and a
                // digit. Clearing a time saves the empty value but leaves the cell's edited mark
                // and colour as they were.
                if (!string.IsNullOrEmpty(curValue) &&
                    Regex.IsMatch(curValue, "[0-9]+:[0-9]"))
                {
                    if (colIndex == (int)WorkDayItem.Columns.StartTime)
                    {
                        item.IsStartTimeEdited = true;
                        item.StartTimeForeground = Brushes.Red;
                        item.StartTimeBackground = new SolidColorBrush(Color.FromRgb(255, 192, 192));
                    }
                    else
                    {
                        item.IsEndTimeEdited = true;
                        item.EndTimeForeground = Brushes.Red;
                        item.EndTimeBackground = new SolidColorBrush(Color.FromRgb(255, 192, 192));
                    }
                }
            }

            // Any edit of actual hours or overtime, even clearing the cell, marks it as edited, so
            // GetWorkingTimeSub keeps the typed value instead of recomputing it.
            if (colIndex == (int)WorkDayItem.Columns.ActualHours)
            {
                item.IsActualHoursEdited = true;
                item.ActualHoursForeground = Brushes.Red;
                item.ActualHoursBackground = new SolidColorBrush(Color.FromRgb(255, 192, 192));
            }

            if (colIndex == (int)WorkDayItem.Columns.Overtime)
            {
                item.IsOvertimeEdited = true;
                item.OvertimeForeground = Brushes.Red;
                item.OvertimeBackground = new SolidColorBrush(Color.FromRgb(255, 192, 192));
            }

            // Every other column, holiday and remarks included, is saved with the editor's text.
            if (colIndex != (int)WorkDayItem.Columns.Date &&
                colIndex != (int)WorkDayItem.Columns.DayOfWeek)
            {
                settings!.ModifySave(item, colIndex, curValue);
            }

            // 編集確定後に遅延更新
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at Background priority so it runs after the edit is committed to the
                // item; computing at once would use the old value.
                bool backupFlg = dataChangeFlg;
                dataChangeFlg = true;
                GetWorkingTime();
                if (colIndex == (int)WorkDayItem.Columns.Holiday)
                    SetCellBackColor();
                dataChangeFlg = backupFlg;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ============================================================
        // 選択領域の集計
        // ============================================================

        /// <summary>選択領域を集計</summary>
        private void DataGrid_SelectedCellsChanged(object? sender, SelectedCellsChangedEventArgs e)
        {
            // Cleared first, so any selection that does not qualify shows nothing.
            statusSelectTime.Text = "";

            var cells = dataGrid.SelectedCells;
            // A single cell is not summed.
            if (cells.Count < 2) return;

            int totalNum = 0;
            bool isExecute = true;
            // Every selected cell must be in the same column as the first one, and that column
            // must be ActualHours or Overtime; otherwise nothing is shown.
            int firstCol = cells[0].Column.DisplayIndex;

            foreach (var cell in cells)
            {
                int col = cell.Column.DisplayIndex;
                if (col == (int)WorkDayItem.Columns.ActualHours ||
                    col == (int)WorkDayItem.Columns.Overtime)
                {
                    if (firstCol != col) { isExecute = false; break; }

                    var wi = cell.Item as WorkDayItem;
                    string? timeStr = col == (int)WorkDayItem.Columns.ActualHours
                        ? wi?.ActualHours
                        : wi?.Overtime;
                    // Empty cells add nothing to the sum.
                    if (!string.IsNullOrEmpty(timeStr))
                        totalNum += WorkTimeCalculator.GetHour(timeStr) * 60
                                  + WorkTimeCalculator.GetMinute(timeStr);
                }
                else
                {
                    isExecute = false;
                    break;
                }
            }

            // Example: 8:00 plus 7:30 gives 930 minutes, shown as "15:30". A sum of zero shows
            // nothing. The sign is written once in front, so -30 minutes shows as "-0:30".
            if (isExecute && totalNum != 0)
            {
                statusSelectTime.Text = (totalNum < 0 ? "-" : "") + (Math.Abs(totalNum) / 60).ToString("0")
                    + ":" + (Math.Abs(totalNum) % 60).ToString("00");
            }
        }

        // ============================================================
        // キーダウン / マウスホイール
        // ============================================================

        /// <summary>PreviewKeyDownイベント処理</summary>
        private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys typed in a cell being edited belong to its editor: Delete deletes a character
            // and Escape cancels the edit.
            if (e.OriginalSource is TextBox) return;
            // Delete clears only the clock-in and clock-out cells in the selection and leaves
            // other selected cells untouched. Setting Handled stops the DataGrid's own handling of
            // these keys.
            switch (e.Key)
            {
                case Key.Delete: // 空白にする
                    foreach (var cell in dataGrid.SelectedCells)
                    {
                        int col = cell.Column.DisplayIndex;
                        if (col == (int)WorkDayItem.Columns.StartTime ||
                            col == (int)WorkDayItem.Columns.EndTime)
                        {
                            var wi = cell.Item as WorkDayItem;
                            if (wi != null)
                            {
                                if (col == (int)WorkDayItem.Columns.StartTime)
                                    wi.StartTime = "";
                                else
                                    wi.EndTime = "";
                            }
                        }
                    }
                    e.Handled = true;
                    break;

                // Cancels a running log load; cts is null before the first load, and the null
                // check covers that case.
                case Key.Escape: // ESC（読み込みキャンセル）
                    cts?.Cancel();
                    e.Handled = true;
                    break;

                // Reloads without awaiting; LoadEventLogAsync handles its own errors and shows
                // them itself.
                case Key.F5:
                    _ = LoadEventLogAsync();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>PreviewMouseWheelイベント処理（Ctrl+ホイールフォントサイズ変更）</summary>
        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Acts only when Ctrl is the sole modifier. Each notch changes the font size by 2,
            // clamped to the range 7 to 30, e.g. 29 + 2 gives 31, which is stored as 30. The size
            // is held in settings.DgvFontSize.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Delta > 0)
                    settings!.DgvFontSize += 2;
                else
                    settings!.DgvFontSize -= 2;

                if (settings.DgvFontSize < 7) settings.DgvFontSize = 7;
                else if (settings.DgvFontSize > 30) settings.DgvFontSize = 30;
                dataGrid.FontSize = settings.DgvFontSize;
                e.Handled = true;
            }
        }

        // ============================================================
        // 編集開始制限
        // ============================================================

        /// <summary>入力開始時の処理</summary>
        private void DataGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            int col = e.Column.DisplayIndex;
            // Date and weekday come from the calendar and are never editable. The holiday box is
            // saved by its own click handler, and an edit of its cell would save an empty value.
            if (col == (int)WorkDayItem.Columns.Date || col == (int)WorkDayItem.Columns.DayOfWeek ||
                col == (int)WorkDayItem.Columns.Holiday)
                e.Cancel = true;
        }

        // ============================================================
        // タブ切替
        // ============================================================

        /// <summary>勤務時刻取得 / イベントログカウント のタブ切替処理</summary>
        private async void Tab_Changed(object sender, RoutedEventArgs e)
        {
            // Checked events can fire while the XAML is initialized, before the window has loaded
            // and before settings are read.
            if (!IsLoaded) return;

            // The tabs switch which view is visible: the grid with its totals bar, or the counts
            // panel.
            bool isLogCount = tabLogCount.IsChecked == true;
            dataGrid.Visibility = isLogCount ? Visibility.Collapsed : Visibility.Visible;
            logCountPanel.Visibility = isLogCount ? Visibility.Visible : Visibility.Collapsed;
            totalBorder.Visibility = isLogCount ? Visibility.Collapsed : Visibility.Visible;

            // Counts are read only on the first showing of the tab after a load, not on every
            // switch.
            if (isLogCount && !logCountLoaded && workDayItems!.Count > 0)
            {
                await LoadLogCountDataAsync();
            }
            UpdateLogCountStatusMessage();
        }

        /// <summary>イベントログカウントの状況欄表示</summary>
        private void UpdateLogCountStatusMessage()
        {
            // On the counts tab the status line shows the event-ID filter when filtering is on,
            // and the name of the computer whose log is shown.
            bool isLog = tabLogCount.IsChecked == true;
            if (isLog && settings != null && settings.EventIdFlg && !string.IsNullOrWhiteSpace(settings.EventIds))
                statusMessage.Text = string.Format(Properties.Resources.LogCountFilterIds, settings.EventIds);
            else
                statusMessage.Text = "";

            if (isLog)
            {
                // Shows an empty name when the variable is missing.
                string computerName = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "";
                statusComputerName.Text = string.Format(Properties.Resources.LogCountComputerName, computerName);
            }
            else
            {
                statusComputerName.Text = "";
            }
        }

        // -------- イベントログカウント --------

        /// イベントログカウント表示中ならば再読み込み
        private async Task ReloadLogCountIfVisibleAsync()
        {
            // Clears the loaded flag so the counts follow the newly loaded rows.
            if (tabLogCount.IsChecked == true && workDayItems!.Count > 0)
            {
                logCountLoaded = false;
                await LoadLogCountDataAsync();
            }
        }

        /// <summary>
        /// Reads counts for the date range of the current rows and rebuilds the grid. An error is
        /// shown and leaves logCountLoaded false, so the next showing of the tab tries again.
        /// Callers must make sure at least one row exists.
        /// </summary>
        private async Task LoadLogCountDataAsync()
        {
            statusMessage.Text = Properties.Resources.StatusLoadingLogCount;
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;

            try
            {
                // The range runs from the first row to the last, so it follows the period rather
                // than the calendar month.
                DateTime startDate = workDayItems![0].Date;
                DateTime endDate = workDayItems[workDayItems.Count - 1].Date;

                var result = await EventLogService.ReadHourlyCountsAsync(
                    startDate,
                    endDate,
                    settings!.EventIdFlg,
                    settings.EventIds,
                    0);

                // Stored before the build because BuildLogCountGrid and the PDF export both read
                // this field.
                hourlyCountsCache = result;
                BuildLogCountGrid();
                logCountLoaded = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Properties.Resources.ErrorLogCountLoad + "\n" + ex.Message,
                    Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                progressBar.IsIndeterminate = false;
                progressBar.Visibility = Visibility.Hidden;
                UpdateLogCountStatusMessage();
            }
        }

        /// <summary>
        /// Width of each hour column in the counts grid. The PNG export, the scroll step and the
        /// mapping from mouse X to an hour use it as well.
        /// </summary>
        private const double LogCellSize = 36.0; // セルの大きさ

        /// <summary>イベントログカウント表示のグリッド（固定列＋24時間列）を作成</summary>
        private void BuildLogCountGrid()
        {
            // All four grids are rebuilt from nothing on each call, so the old rows, their
            // handlers and the column highlight are discarded.
            logCountGrid.Children.Clear();
            logCountGrid.RowDefinitions.Clear();
            logCountGrid.ColumnDefinitions.Clear();
            logFixedGrid.Children.Clear();
            logFixedGrid.RowDefinitions.Clear();
            logFixedGrid.ColumnDefinitions.Clear();
            logHeaderGrid.Children.Clear();
            logHeaderGrid.ColumnDefinitions.Clear();
            logFixedHeaderGrid.Children.Clear();
            logFixedHeaderGrid.ColumnDefinitions.Clear();

            // Starts at 1 so the ratio below never divides by zero, even when every count is zero.
            // Bar heights and colours are relative to the busiest hour of the whole period.
            int maxCount = 1;
            foreach (var wi in workDayItems!)
            {
                if (hourlyCountsCache != null && hourlyCountsCache.TryGetValue(wi.Date, out int[]? counts))
                {
                    for (int i = 0; i < 24; i++)
                        if (counts[i] > maxCount) maxCount = counts[i];
                }
            }

            // One column per hour of the day, 0 through 23.
            int numCols = 24;

            // 固定列ヘッダー
            logFixedHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
            // These widths must equal the fixed grid's widths below and fixedW in
            // ExportLogCountPng: 45 + 28 + 50 + 50 = 173.
            logFixedHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            logFixedHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            logFixedHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });

            string[] fixedHeaders = new[] { Properties.Resources.LogHeaderDate, Properties.Resources.LogHeaderDay, Properties.Resources.LogHeaderClockIn, Properties.Resources.LogHeaderClockOut };
            for (int i = 0; i < fixedHeaders.Length; i++)
            {
                var h = new TextBlock
                {
                    Text = fixedHeaders[i],
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                Grid.SetColumn(h, i);
                logFixedHeaderGrid.Children.Add(h);
            }

            // 時間ヘッダー
            for (int col = 0; col < numCols; col++)
            {
                // Header columns use LogCellSize so they line up with the count columns.
                logHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LogCellSize) });
                var hHeader = new TextBlock
                {
                    Text = string.Format(Properties.Resources.LogHeaderHour, col),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                Grid.SetColumn(hHeader, col);
                logHeaderGrid.Children.Add(hHeader);
            }

            // スクロールバー分の余白を合わせる
            logHeaderGrid.Margin = new Thickness(
                0, 0,
                SystemParameters.VerticalScrollBarWidth,
                0);

            // 固定グリッドの列定義
            logFixedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
            logFixedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            logFixedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            logFixedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });

            // データグリッドの列定義
            for (int col = 0; col < numCols; col++)
                logCountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LogCellSize) });

            Brush timeBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51));
            Brush outlineBrush = new SolidColorBrush(Color.FromRgb(255, 102, 0));
            DateTime todayDate = DateTime.Today;
            // Rebuilt together with the rows, so entry r always belongs to row r.
            _logRowHovers = new List<(Border fixedHover, Border countHover)>();

            // Layers in each row, from bottom to top: weekend or holiday background, bottom rule,
            // count cells, column highlight (z 4), hover overlays and the mouse overlay (z 5), the
            // date link (z 6), and work-time outlines (z 10, not hit-testable).
            for (int r = 0; r < workDayItems.Count; r++)
            {
                var wiRow = workDayItems[r];
                logFixedGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
                logCountGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });

                // 行背景（土日祝日の色を反映，透過ならスキップ）
                Brush rowBg = GetLogRowBackground(wiRow);
                // GetLogRowBackground returns the shared Brushes.Transparent instance for plain
                // weekdays, so a reference check is enough to skip those rows.
                if (!ReferenceEquals(rowBg, Brushes.Transparent))
                {
                    var rbFixed = new Border { Background = rowBg };
                    Grid.SetRow(rbFixed, r); Grid.SetColumnSpan(rbFixed, 4);
                    logFixedGrid.Children.Add(rbFixed);

                    var rbCount = new Border { Background = rowBg };
                    Grid.SetRow(rbCount, r); Grid.SetColumnSpan(rbCount, numCols);
                    logCountGrid.Children.Add(rbCount);
                }

                // 行ホバー用オーバーレイ（固定列側はホバーと詳細ダブルクリック、カウント列側は表示のみ）
                Border hoverFixed = new Border { Background = Brushes.Transparent };
                // On the fixed side this overlay takes the mouse itself. On the count side the
                // hover layer is not hit-testable, and fixedOverlay, added later, takes the mouse
                // instead.
                Panel.SetZIndex(hoverFixed, 5);
                Grid.SetRow(hoverFixed, r); Grid.SetColumnSpan(hoverFixed, 4);
                logFixedGrid.Children.Add(hoverFixed);

                Border hoverCount = new Border { Background = Brushes.Transparent, IsHitTestVisible = false };
                Panel.SetZIndex(hoverCount, 5);
                Grid.SetRow(hoverCount, r); Grid.SetColumnSpan(hoverCount, numCols);
                logCountGrid.Children.Add(hoverCount);

                _logRowHovers.Add((hoverFixed, hoverCount));
                // Copied on each pass so every lambda keeps its own row index; capturing the loop
                // variable r itself would leave all handlers with its final value.
                int capturedRow = r;
                hoverFixed.MouseEnter += (s, ev) => LogRowMouseEnter(capturedRow);
                hoverFixed.MouseLeave += (s, ev) => LogRowMouseLeave(capturedRow);
                // A double-click on the row's fixed part opens the detail dialog, as the date link
                // does.
                hoverFixed.MouseLeftButtonDown += (s, ev) => { if (ev.ClickCount == 2) OpenEventDetailWindow(capturedRow); };


                {
                    var b = new Border
                    {
                        BorderBrush = new SolidColorBrush(Color.FromRgb(232, 236, 240)),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        VerticalAlignment = System.Windows.VerticalAlignment.Bottom
                    };
                    Grid.SetRow(b, r); Grid.SetColumnSpan(b, 4);
                    logFixedGrid.Children.Add(b);

                    var b2 = new Border
                    {
                        BorderBrush = new SolidColorBrush(Color.FromRgb(232, 236, 240)),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        VerticalAlignment = System.Windows.VerticalAlignment.Bottom
                    };
                    Grid.SetRow(b2, r); Grid.SetColumnSpan(b2, numCols);
                    logCountGrid.Children.Add(b2);
                }

                // The date text sits above the hover overlay, so its link gets the click. Its own
                // enter and leave handlers keep the row highlighted while the pointer is over it.
                var fc0 = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Padding = new Thickness(0, 0, 4, 0)
                };

                // The link has no underline until the pointer is over it, so dates read as plain
                // text until then.
                var dateHyperlink = new System.Windows.Documents.Hyperlink
                {
                    Foreground = new SolidColorBrush(Color.FromRgb(51, 102, 204)),
                    TextDecorations = null
                };
                dateHyperlink.Inlines.Add(wiRow.DateStr);
                dateHyperlink.Click += (s, ev) => OpenEventDetailWindow(capturedRow);
                fc0.Inlines.Add(dateHyperlink);

                Panel.SetZIndex(fc0, 6);
                Grid.SetRow(fc0, r); Grid.SetColumn(fc0, 0);
                fc0.MouseEnter += (s, ev) =>
                {
                    LogRowMouseEnter(capturedRow);
                    dateHyperlink.TextDecorations = System.Windows.TextDecorations.Underline;
                };
                fc0.MouseLeave += (s, ev) =>
                {
                    LogRowMouseLeave(capturedRow);
                    dateHyperlink.TextDecorations = null;
                };
                logFixedGrid.Children.Add(fc0);

                // Uses the same weekday colours as SetCellBackColor in the timesheet.
                Brush dowBrush = Brushes.Black;
                if (wiRow.DayOfWeek == LocalizationHelper.SaturdayName) dowBrush = new SolidColorBrush(Color.FromRgb(51, 102, 204));
                else if (wiRow.DayOfWeek == LocalizationHelper.SundayName) dowBrush = new SolidColorBrush(Color.FromRgb(204, 51, 51));

                var fc1 = new TextBlock
                {
                    Text = wiRow.DayOfWeek,
                    FontSize = 12,
                    Foreground = dowBrush,
                    FontWeight = (wiRow.DayOfWeek == LocalizationHelper.SaturdayName
                        || wiRow.DayOfWeek == LocalizationHelper.SundayName)
                        ? FontWeights.Bold : FontWeights.Normal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                Grid.SetRow(fc1, r); Grid.SetColumn(fc1, 1);
                logFixedGrid.Children.Add(fc1);

                // Clock-in and clock-out show the rows' values as PopulateDataGrid left them.
                var fc2 = new TextBlock
                {
                    Text = wiRow.StartTime ?? "",
                    FontSize = 11,
                    Foreground = timeBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Padding = new Thickness(0, 0, 4, 0)
                };
                Grid.SetRow(fc2, r); Grid.SetColumn(fc2, 2);
                logFixedGrid.Children.Add(fc2);

                var fc3 = new TextBlock
                {
                    Text = wiRow.EndTime ?? "",
                    FontSize = 11,
                    Foreground = timeBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Padding = new Thickness(0, 0, 4, 0)
                };
                Grid.SetRow(fc3, r); Grid.SetColumn(fc3, 3);
                logFixedGrid.Children.Add(fc3);

                // 勤務時間帯の枠
                int startH = ParseHour(wiRow.StartTime);
                // -1 when a time is empty or its hour is outside 0 to 23.
                int endH = ParseHour(wiRow.EndTime);

                if (startH >= 0 && endH >= 0)
                {
                    // Same-day work: e.g. 9:00 to 18:30 outlines hours 9 through 18, a span of 10.
                    if (endH >= startH)
                    {
                        int span = endH - startH + 1;
                        var outline = new Border { BorderBrush = outlineBrush, BorderThickness = new Thickness(1), IsHitTestVisible = false };
                        Panel.SetZIndex(outline, 10);
                        Grid.SetRow(outline, r);
                        Grid.SetColumn(outline, startH);
                        Grid.SetColumnSpan(outline, span);
                        logCountGrid.Children.Add(outline);
                    }
                    else
                    {
                        // 日跨ぎ：当日分（出勤時刻～23時）と翌日行の分（0時～退勤時刻）
                        int span1 = 24 - startH;
                        // Overnight work, e.g. start 22 and end 3: columns 22 and 23 on this row
                        // with no right border, then columns 0 through 3 on the next row with no
                        // left border, so the two parts read as one frame.
                        var outline1 = new Border { BorderBrush = outlineBrush, BorderThickness = new Thickness(1, 1, 0, 1), IsHitTestVisible = false };
                        Panel.SetZIndex(outline1, 10);
                        Grid.SetRow(outline1, r);
                        Grid.SetColumn(outline1, startH);
                        Grid.SetColumnSpan(outline1, span1);
                        logCountGrid.Children.Add(outline1);

                        // On the period's last row the after-midnight part is dropped, because
                        // there is no next row to draw it on.
                        if (r + 1 < workDayItems.Count)
                        {
                            int span2 = endH + 1;
                            var outline2 = new Border { BorderBrush = outlineBrush, BorderThickness = new Thickness(0, 1, 1, 1), IsHitTestVisible = false };
                            Panel.SetZIndex(outline2, 10);
                            Grid.SetRow(outline2, r + 1);
                            Grid.SetColumn(outline2, 0);
                            Grid.SetColumnSpan(outline2, span2);
                            logCountGrid.Children.Add(outline2);
                        }
                    }
                }
                else if (startH >= 0 && endH < 0)
                {
                    // A start without an end is outlined only on today's row, up to the current
                    // hour.
                    DateTime rowDate = wiRow.Date.Date;
                    if (rowDate == todayDate)
                    {
                        int curH = DateTime.Now.Hour;
                        // At least one column wide: start 9 at 9:40 gives a span of 1, and at
                        // 14:10 a span of 6.
                        int span = Math.Max(1, curH - startH + 1);
                        var outline = new Border { BorderBrush = outlineBrush, BorderThickness = new Thickness(1, 1, 0, 1), IsHitTestVisible = false };
                        Panel.SetZIndex(outline, 10);
                        Grid.SetRow(outline, r);
                        Grid.SetColumn(outline, startH);
                        Grid.SetColumnSpan(outline, span);
                        logCountGrid.Children.Add(outline);
                    }
                }

                int[]? rowCounts = null;
                // Days missing from the cache draw no cells.
                hourlyCountsCache?.TryGetValue(wiRow.Date, out rowCounts);

                for (int col = 0; col < numCols; col++)
                {
                    // Hours with no events draw nothing, so the row background shows through.
                    int val = rowCounts != null ? rowCounts[col] : 0;
                    if (val <= 0) continue;

                    // Example: 5 events against a maximum of 20 gives ratio 0.25 and a bar 5.5
                    // high out of 22; any non-zero count gets a bar at least 2 high.
                    double ratio = (double)val / maxCount;
                    var cellGrid = new Grid { IsHitTestVisible = false };
                    double barH = 22;
                    var bar = new Border
                    {
                        Background = GetLogBarBrush(ratio),
                        VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                        Height = Math.Max(2, ratio * barH),
                        Margin = new Thickness(2, 0, 2, 1)
                    };
                    cellGrid.Children.Add(bar);

                    var tb = new TextBlock
                    {
                        Text = val.ToString(),
                        FontSize = 10,
                        Foreground = timeBrush,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    cellGrid.Children.Add(tb);

                    Grid.SetRow(cellGrid, r);
                    Grid.SetColumn(cellGrid, col);
                    logCountGrid.Children.Add(cellGrid);
                }

                // カウント列側の透過オーバーレイ（ホバー、列ハイライト、詳細ダブルクリック）
                var fixedOverlay = new Border
                {
                    Background = Brushes.Transparent
                };
                // This count-side overlay adds the column highlight and the double-click. It is
                // added after the cells, and its z index keeps it above them.
                Panel.SetZIndex(fixedOverlay, 5);
                Grid.SetRow(fixedOverlay, r);
                Grid.SetColumnSpan(fixedOverlay, numCols);
                fixedOverlay.MouseEnter += (s, ev) => LogRowMouseEnter(capturedRow);
                fixedOverlay.MouseLeave += (s, ev) =>
                {
                    LogRowMouseLeave(capturedRow);
                    if (_logColHighlight != null)
                        _logColHighlight.Visibility = Visibility.Collapsed;
                };
                // Maps the pointer to an hour column and moves the band there; outside 0 to 23 the
                // band is hidden.
                fixedOverlay.MouseMove += (s, ev) =>
                {
                    if (_logColHighlight != null)
                    {
                        var pos = ev.GetPosition(logCountGrid);
                        int col = GetLogColumnFromX(pos.X);
                        if (col >= 0 && col < 24)
                        {
                            Grid.SetColumn(_logColHighlight, col);
                            _logColHighlight.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            _logColHighlight.Visibility = Visibility.Collapsed;
                        }
                    }
                };
                fixedOverlay.MouseLeftButtonDown += (s, ev) => { if (ev.ClickCount == 2) OpenEventDetailWindow(capturedRow); };
                logCountGrid.Children.Add(fixedOverlay);
            }

            // 列ハイライト
            _logColHighlight = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(24, 0, 0, 0)),
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            // Sits below the overlays and is not hit-testable, so it never takes the mouse from
            // them.
            Panel.SetZIndex(_logColHighlight, 4);
            Grid.SetRow(_logColHighlight, 0);
            // Spans every row, with a minimum of 1 because a row span of 0 is not allowed.
            Grid.SetRowSpan(_logColHighlight, Math.Max(1, workDayItems.Count));
            logCountGrid.Children.Add(_logColHighlight);
        }

        /// <summary>ログ行の背景ホバー表示更新</summary>
        private void SetLogRowHover(int rowIndex, bool highlight)
        {
            // Ignores indexes outside the current rows, such as -1 or an index left over from
            // before a rebuild.
            if (_logRowHovers == null || rowIndex < 0 || rowIndex >= _logRowHovers.Count) return;
            var color = highlight
                ? new SolidColorBrush(Color.FromArgb(48, 0, 0, 0))
                : Brushes.Transparent;
            _logRowHovers[rowIndex].fixedHover.Background = color;
            _logRowHovers[rowIndex].countHover.Background = color;
        }

        /// <summary>Hover開始処理</summary>
        private void LogRowMouseEnter(int rowIndex)
        {
            // The earlier row is cleared before the new one is lit, so only one row is highlighted
            // at a time.
            if (_isDetailWindowOpen) return;
            if (_logHoverRow >= 0 && _logHoverRow != rowIndex)
                SetLogRowHover(_logHoverRow, false);
            _logHoverRow = rowIndex;
            SetLogRowHover(rowIndex, true);
        }

        /// <summary>Hover終了処理</summary>
        private void LogRowMouseLeave(int rowIndex)
        {
            if (_isDetailWindowOpen) return;
            // A leave clears only the row it belongs to, so a late leave from the previous row
            // cannot clear the new one.
            if (_logHoverRow == rowIndex)
            {
                SetLogRowHover(rowIndex, false);
                _logHoverRow = -1;
            }
        }

        /// <summary>時刻hh:mm形式→時刻を取得</summary>
        private static int ParseHour(string? time)
        {
            // Returns the hour part of an h:mm time, e.g. "9:30" gives 9, while "", "24:00" and
            // "x:10" give -1.
            if (string.IsNullOrEmpty(time)) return -1;
            var parts = time.Split(':');
            if (parts.Length >= 1 && int.TryParse(parts[0], out int h) && h >= 0 && h <= 23)
                return h;
            return -1;
        }

        /// <summary>イベント詳細ダイアログ表示</summary>
        private async void OpenEventDetailWindow(int rowIndex)
        {
            // Ignores indexes outside the rows; the index comes from a lambda captured when the
            // grid was built.
            if (rowIndex < 0 || rowIndex >= workDayItems!.Count) return;
            var wi = workDayItems[rowIndex];

            try
            {
                statusMessage.Text = Properties.Resources.StatusRetrievingEventLog;
                // Reads only the chosen day's events, with the same filter and Kyokaijikan as the
                // main load; the status line is restored afterwards.
                var items = await EventLogService.ReadEventLogForDateAsync(
                    wi.Date,
                    settings!.EventIdFlg,
                    settings.EventIds,
                    settings.Kyokaijikan);
                UpdateLogCountStatusMessage();

                // ダイアログが最前面で開いている間は、マウスカーソル位置の行ホバーを抑止する
                _isDetailWindowOpen = true;
                // The row stays highlighted while the dialog is open, because hover events are
                // ignored while the flag is set.
                var hoverBrush = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0));
                if (_logRowHovers != null && rowIndex < _logRowHovers.Count)
                {
                    _logRowHovers[rowIndex].fixedHover.Background = hoverBrush;
                    _logRowHovers[rowIndex].countHover.Background = hoverBrush;
                }

                var win = new EventDetailWindow(
                    wi.Date,
                    items,
                    wi.StartTime,
                    wi.EndTime)
                {
                    Owner = this
                };
                // Modal, so the code below runs only after the dialog closes.
                win.ShowDialog();

                // ESC/クリックで閉じた場合も、ホバー制御を元に戻す
                _isDetailWindowOpen = false;
                // The highlight is cleared on close even if the pointer is still over the row; the
                // next mouse enter lights it again.
                if (_logRowHovers != null && rowIndex < _logRowHovers.Count)
                {
                    _logRowHovers[rowIndex].fixedHover.Background = Brushes.Transparent;
                    _logRowHovers[rowIndex].countHover.Background = Brushes.Transparent;
                }
            }
            catch (Exception ex)
            {
                UpdateLogCountStatusMessage();
                MessageBox.Show(
                    Properties.Resources.ErrorEventLogRetrieve + "\n" + ex.Message,
                    Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>日付行ごとの背景色（土=青, 日/休日=赤, 平日=透過）</summary>
        private Brush GetLogRowBackground(WorkDayItem item)
        {
            // Checks Saturday first, then Sunday or a holiday. Every other day gets the shared
            // transparent brush, which BuildLogCountGrid tests by reference.
            if (item.DayOfWeek == LocalizationHelper.SaturdayName)
                return new SolidColorBrush(Color.FromRgb(240, 240, 255)); // 青
            if (item.DayOfWeek == LocalizationHelper.SundayName || item.Holiday)
                return new SolidColorBrush(Color.FromRgb(255, 240, 240)); // 赤
            return Brushes.Transparent;
        }

        /// <summary>カウントバーの背景色</summary>
        private static SolidColorBrush GetLogBarBrush(double ratio)
        {
            // Colours grow darker and greener as the ratio rises: ratio 0.25 gives red 164, green
            // 216 and blue 164, and ratio 1 gives 80, 168 and 80. The ratio stays within 0 to 1,
            // so the bytes never wrap.
            byte r = (byte)(192 - (int)(112 * ratio));
            byte g = (byte)(232 - (int)(64 * ratio));   // 232 - 64*ratio
            byte b = (byte)(192 - (int)(112 * ratio));
            // Alpha 187 lets the row background show through the bars.
            return new SolidColorBrush(Color.FromArgb(187, r, g, b));
        }

        /// <summary>LogContentScrollのスクロールイベント</summary>
        private void LogContentScroll_ScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            // The content scroller leads: the hour header follows it sideways and the fixed
            // columns follow it up and down.
            logHeaderScroll.ScrollToHorizontalOffset(logContentScroll.HorizontalOffset);
            logFixedScroll.ScrollToVerticalOffset(logContentScroll.VerticalOffset);

            // The separate scroll bar's range is updated only when the content or viewport width
            // changes. Maximum is the hidden width, e.g. 864 of content in a 600-wide view gives
            // 264.
            if (e.ExtentWidthChange != 0 || e.ViewportWidthChange != 0)
            {
                logHScrollBar.Maximum = Math.Max(0.0,
                    logContentScroll.ExtentWidth - logContentScroll.ViewportWidth);
                logHScrollBar.ViewportSize = logContentScroll.ViewportWidth;
                // A click on the track pages by one view width, and an arrow click moves by one
                // hour column.
                logHScrollBar.LargeChange = logContentScroll.ViewportWidth;
                logHScrollBar.SmallChange = LogCellSize;
            }

            // Skipped when the scroll bar's own handler caused this scroll, so the two handlers do
            // not loop.
            if (!_isHScrollBarUpdating)
            {
                _isHScrollBarUpdating = true;
                logHScrollBar.Value = logContentScroll.HorizontalOffset;
                _isHScrollBarUpdating = false;
            }
        }

        /// <summary>LogHScrollBarの値変更イベント</summary>
        private void LogHScrollBar_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Moves the content and the header together and blocks the resulting ScrollChanged
            // from writing back to the bar.
            if (!_isHScrollBarUpdating)
            {
                _isHScrollBarUpdating = true;
                logContentScroll.ScrollToHorizontalOffset(logHScrollBar.Value);
                logHeaderScroll.ScrollToHorizontalOffset(logHScrollBar.Value);
                _isHScrollBarUpdating = false;
            }
        }

        /// <summary>固定列側ホイールで縦スクロールをコンテンツ側に伝播</summary>
        private void LogFixedScroll_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            // The wheel over the fixed columns scrolls the content, which then moves the fixed
            // side through ScrollChanged. A standard notch of 120 moves 40 units, and Handled
            // stops the fixed scroller from also scrolling on its own.
            logContentScroll.ScrollToVerticalOffset(
                logContentScroll.VerticalOffset - e.Delta / 3.0);
            e.Handled = true;
        }

        /// <summary>
        /// Truncates X to a column index, e.g. X 100 with 36-wide columns gives 2; callers check
        /// that the result is within 0 to 23.
        /// </summary>
        private int GetLogColumnFromX(double x)
            => (int)(x / LogCellSize);

        // ============================================================
        // メニュー・ツールバーイベント
        // ============================================================

        /// <summary>既定の出力ファイル名を作成</summary>
        private string BuildDefaultExportFileName(string? kind)
        {
            // Parts are joined by underscores: the year and two-digit month, the optional kind,
            // then the department and person name from the Excel items, or the computer name when
            // both are empty. Viewing April 2024 with kind "logcount" and no names gives
            // "202404_logcount_" followed by the computer name.
            var parts = new List<string> { string.Format("{0}{1:00}", viewYear, viewMonth) };
            if (!string.IsNullOrEmpty(kind))
                parts.Add(kind);

            string affiliation = SanitizeFileNamePart(settings!.GetExcelItemValue(SettingsManager.ExcelItemDepartment));
            string personName = SanitizeFileNamePart(settings.GetExcelItemValue(SettingsManager.ExcelItemPersonName));
            if (affiliation.Length > 0 || personName.Length > 0)
            {
                if (affiliation.Length > 0) parts.Add(affiliation);
                if (personName.Length > 0) parts.Add(personName);
            }
            else
            {
                string computerName = SanitizeFileNamePart(
                    Environment.GetEnvironmentVariable("COMPUTERNAME") ?? Environment.MachineName);
                if (computerName.Length > 0) parts.Add(computerName);
            }
            return string.Join("_", parts);
        }

        /// <summary>ファイル名に使えない文字を置換</summary>
        private static string SanitizeFileNamePart(string? value)
        {
            // Blank or whitespace-only input gives "". Characters not allowed in file names become
            // underscores, and trailing dots and spaces are dropped, e.g. " A/B. " gives "A_B".
            if (string.IsNullOrWhiteSpace(value)) return "";
            char[] invalidChars = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(value.Length);
            foreach (char c in value.Trim())
                sb.Append(Array.IndexOf(invalidChars, c) >= 0 ? '_' : c);
            return sb.ToString().TrimEnd('.', ' ');
        }

        /// <summary>出力（出退勤表）</summary>
        private async void MenuExportKinmu_Click(object sender, RoutedEventArgs e)
        {
            // This may show a reminder or warning, but it does not stop the export by itself.
            LicenseCheckAndShowDialog();
            // Unlicensed users may export only the current and the previous period.
            if (!settings!.CheckLicense(App.IsStoreApp) && !IsCurrentOrPreviousViewMonth())
            {
                MessageBox.Show(Properties.Resources.MsgExportRestrictedUnregistered, Properties.Resources.AppName,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // FilterIndex is 1-based and follows the order of the cases below: 1 xlsx, 2 csv, 3
            // xml, 4 json, 5 pdf. The last choice is restored from FIdxBk.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Properties.Resources.ExportKinmuTitle,
                FileName = BuildDefaultExportFileName(null),
                Filter = Properties.Resources.ExportKinmuFilter,
                FilterIndex = settings.FIdxBk,
                RestoreDirectory = true,
                OverwritePrompt = true
            };

            if (dlg.ShowDialog() == true)
            {
                // Remembered for the next export.
                settings.FIdxBk = dlg.FilterIndex;
                string fileName = dlg.FileName;
                try
                {
                    progressBar.Visibility = Visibility.Visible;
                    progressBar.Value = 0;
                    statusMessage.Text = Properties.Resources.StatusSaving;

                    // 出力時点の合計表示をキャプチャ
                    string jtText = statusJitsudo.Text;
                    // The totals are read here on the UI thread because the export runs on a
                    // worker thread, which must not touch controls.
                    string ztText = statusZangyo.Text;

                    switch (dlg.FilterIndex)
                    {
                        case 1: // .xlsx
                            // When an Excel process is running the user is asked whether to
                            // continue. Answering No returns from inside the try, and the finally
                            // block still hides the bar and restores the status line.
                            if (Process.GetProcessesByName("excel").Length > 0)
                            {
                                if (MessageBox.Show(Properties.Resources.MsgExcelRunning,
                                        Properties.Resources.ExportTitle, MessageBoxButton.YesNo, MessageBoxImage.Question)
                                    != MessageBoxResult.Yes)
                                    return;
                            }
                            {
                                // The Progress object is created on the UI thread, so reports from
                                // the worker reach the bar there.
                                var excelProgress = new Progress<int>(v => progressBar.Value = v);
                                await Task.Run(() =>
                                    ExportService.ExportExcel(
                                        fileName,
                                        workDayItems!,
                                        jtText,
                                        ztText,
                                        yearS, yearE,
                                        monthS, monthE,
                                        viewYear, viewMonth,
                                        settings,
                                        App.IsStoreApp,
                                        excelProgress));
                            }
                            break;
                        case 2: // .csv
                            // The CSV, XML and PDF branches delete an existing file first; the
                            // save dialog has already asked before overwriting.
                            if (File.Exists(fileName)) File.Delete(fileName);
                            await Task.Run(() =>
                                ExportService.ExportCsv(
                                    fileName,
                                    workDayItems!,
                                    jtText,
                                    ztText,
                                    yearS, yearE,
                                    settings,
                                    App.IsStoreApp));
                            break;
                        case 3: // .xml
                            if (File.Exists(fileName)) File.Delete(fileName);
                            await Task.Run(() =>
                                ExportService.ExportXml(fileName, workDayItems!, yearS, yearE));
                            break;
                        case 4: // .json
                            await Task.Run(() =>
                                ExportService.ExportJson(
                                    fileName,
                                    workDayItems!,
                                    jtText,
                                    ztText,
                                    viewYear,
                                    viewMonth));
                            break;
                        case 5: // PDF
                            if (Process.GetProcessesByName("excel").Length > 0)
                            {
                                if (MessageBox.Show(Properties.Resources.MsgExcelRunning,
                                        Properties.Resources.ExportTitle, MessageBoxButton.YesNo, MessageBoxImage.Question)
                                    != MessageBoxResult.Yes)
                                    return;
                            }
                            if (File.Exists(fileName)) File.Delete(fileName);
                            {
                                var pdfProgress = new Progress<int>(v => progressBar.Value = v);
                                await Task.Run(() =>
                                    ExportService.ExportKinmuPdf(
                                        fileName,
                                        workDayItems!,
                                        jtText,
                                        ztText,
                                        yearS, yearE,
                                        monthS, monthE,
                                        viewYear, viewMonth,
                                        settings,
                                        App.IsStoreApp,
                                        pdfProgress));
                            }
                            break;
                    }

                    UpdateLogCountStatusMessage();
                    progressBar.Visibility = Visibility.Hidden;

                    // The offer to open the file depends only on the file existing afterwards.
                    if (File.Exists(fileName))
                    {
                        if (MessageBox.Show(
                                Properties.Resources.MsgOpenSavedFile + "\n\n" + fileName,
                                Properties.Resources.ExportTitle,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            ShellHelper.OpenFile(fileName, this);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        Properties.Resources.ErrorFileSave + "\n" + ex.Message,
                        Properties.Resources.AppName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                finally
                {
                    progressBar.Visibility = Visibility.Hidden;
                    UpdateLogCountStatusMessage();
                }
            }
        }

        /// <summary>出力（イベントカウント）</summary>
        private async void MenuExportLogCount_Click(object sender, RoutedEventArgs e)
        {
            // Same license rule as the timesheet export.
            LicenseCheckAndShowDialog();
            if (!settings!.CheckLicense(App.IsStoreApp) && !IsCurrentOrPreviousViewMonth())
            {
                MessageBox.Show(Properties.Resources.MsgExportRestrictedUnregistered, Properties.Resources.AppName,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Properties.Resources.ExportLogCountTitle,
                FileName = BuildDefaultExportFileName("logcount"),
                Filter = Properties.Resources.ExportLogCountFilter,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true
            };

            if (dlg.ShowDialog() == true)
            {
                string fileName = dlg.FileName;

                try
                {
                    progressBar.Visibility = Visibility.Visible;
                    progressBar.Value = 0;
                    statusMessage.Text = Properties.Resources.StatusSaving;

                    // Counts are loaded here if the tab was never shown, since both formats need
                    // them.
                    if (!logCountLoaded && workDayItems!.Count > 0)
                        await LoadLogCountDataAsync();

                    switch (dlg.FilterIndex)
                    {
                        // PNG is rendered here on the UI thread because it draws the live grid
                        // elements; PDF runs on a worker thread from hourlyCountsCache.
                        case 1: // .png
                            ExportLogCountPng(fileName);
                            break;
                        case 2: // .pdf
                            if (Process.GetProcessesByName("excel").Length > 0)
                            {
                                if (MessageBox.Show(Properties.Resources.MsgExcelRunning,
                                        Properties.Resources.ExportTitle, MessageBoxButton.YesNo, MessageBoxImage.Question)
                                    != MessageBoxResult.Yes)
                                    return;
                            }
                            if (File.Exists(fileName)) File.Delete(fileName);
                            await Task.Run(() =>
                                ExportService.ExportLogCountPdf(
                                    fileName,
                                    workDayItems!,
                                    hourlyCountsCache,
                                    viewYear,
                                    viewMonth,
                                    settings));
                            break;
                    }

                    UpdateLogCountStatusMessage();
                    progressBar.Visibility = Visibility.Hidden;

                    if (File.Exists(fileName))
                    {
                        if (MessageBox.Show(
                                Properties.Resources.MsgOpenSavedFile + "\n\n" + fileName,
                                Properties.Resources.ExportTitle,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            ShellHelper.OpenFile(fileName, this);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Properties.Resources.ErrorFileSave + "\n" + ex.Message,
                        Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    progressBar.Visibility = Visibility.Hidden;
                    UpdateLogCountStatusMessage();
                }
            }
        }

        /// <summary>『log_count.png 出力』</summary>
        private void ExportLogCountPng(string fileName)
        {
            // おおよその表示サイズ
            const double fixedW = 45 + 28 + 50 + 50;
            // Sizes are in device-independent units and rendered at 96 DPI, so one unit is one
            // pixel. With 31 rows the image is 173 + 864 = 1037 wide and 22 + 744 + 1 = 767 high.
            const double colW = LogCellSize;
            const int numCols = 24;
            const double hdrH = 22;

            double totalW = fixedW + colW * numCols;
            double rows = 24 * workDayItems!.Count;
            double totalH = hdrH + rows + 1;

            // イベントログカウントが非表示なら一時的に表示してサイズを計測
            bool wasPanelHidden = logCountPanel.Visibility == Visibility.Collapsed;
            // A collapsed panel is not laid out, so its grids would render empty. The panel is
            // shown for the export and collapsed again in finally.
            if (wasPanelHidden)
            {
                logCountPanel.Visibility = Visibility.Visible;
                logCountPanel.UpdateLayout();
            }

            // ヘッダーマージンを一時リセット
            var origHeaderMargin = logHeaderGrid.Margin;
            // The header margin reserves room for the vertical scroll bar; without resetting it,
            // the header would be laid out with that margin inside the export width.
            logHeaderGrid.Margin = new Thickness(0);
            try
            {
                // Each grid is measured and arranged at its full size at the origin, so rows
                // scrolled out of view are rendered too.
                logFixedHeaderGrid.Measure(new Size(fixedW, hdrH));
                logFixedHeaderGrid.Arrange(new Rect(0, 0, fixedW, hdrH));
                logHeaderGrid.Measure(new Size(colW * numCols, hdrH));
                logHeaderGrid.Arrange(new Rect(0, 0, colW * numCols, hdrH));
                logFixedGrid.Measure(new Size(fixedW, rows));
                logFixedGrid.Arrange(new Rect(0, 0, fixedW, rows));
                logCountGrid.Measure(new Size(colW * numCols, rows));
                logCountGrid.Arrange(new Rect(0, 0, colW * numCols, rows));

                var drawVisual = new DrawingVisual();
                // Composes the image: a white page, the header strip, the two header grids, then
                // the two body grids one unit below the header. The divider line sits at the half
                // unit so a 1-wide pen covers exactly one pixel row.
                using (DrawingContext dc = drawVisual.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, totalW, totalH));
                    dc.DrawRectangle(
                        new SolidColorBrush(Color.FromRgb(240, 244, 248)),
                        null,
                        new Rect(0, 0, totalW, hdrH));

                    dc.DrawImage(RenderElement(logFixedHeaderGrid, fixedW, hdrH),
                        new Rect(0, 0, fixedW, hdrH));
                    dc.DrawImage(RenderElement(logHeaderGrid, colW * numCols, hdrH),
                        new Rect(fixedW, 0, colW * numCols, hdrH));
                    dc.DrawImage(RenderElement(logFixedGrid, fixedW, rows),
                        new Rect(0, hdrH + 1, fixedW, rows));
                    dc.DrawImage(RenderElement(logCountGrid, colW * numCols, rows),
                        new Rect(fixedW, hdrH + 1, colW * numCols, rows));
                    dc.DrawLine(
                        new Pen(new SolidColorBrush(Color.FromRgb(208, 214, 222)), 1),
                        new Point(0, hdrH + 0.5), new Point(totalW, hdrH + 0.5));
                }

                // The final bitmap takes the composed size, rounded up to whole pixels.
                var rtbPng = new RenderTargetBitmap(
                    (int)Math.Ceiling(totalW), (int)Math.Ceiling(totalH),
                    96, 96, PixelFormats.Pbgra32);
                rtbPng.Render(drawVisual);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtbPng));

                // FileMode.Create replaces any existing file.
                using var fs = new FileStream(fileName, FileMode.Create);
                encoder.Save(fs);
            }
            finally
            {
                // Restores the margin and visibility, then forces a new layout so the on-screen
                // grids return to the scroller's size after the manual Arrange.
                logHeaderGrid.Margin = origHeaderMargin;
                if (wasPanelHidden)
                    logCountPanel.Visibility = Visibility.Collapsed;
                logCountPanel.InvalidateMeasure();
                logCountPanel.InvalidateArrange();
                logCountPanel.UpdateLayout();
            }
        }

        /// <summary>UI要素を指定サイズでレンダリング</summary>
        private static RenderTargetBitmap RenderElement(UIElement element, double width, double height)
        {
            // Rounds up so a fractional size does not cut off the last pixel row or column.
            int w = (int)Math.Ceiling(width);
            int h = (int)Math.Ceiling(height);
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(element);
            return rtb;
        }

        /// <summary>設定(S)</summary>
        private async void MenuSettingOpen_Click(object sender, RoutedEventArgs e)
        {
            // Opens settings on the default tab; the language menu opens the same window on its
            // language tab.
            await OpenSettingWindowAsync(false);
        }

        /// <summary>言語(L)</summary>
        private async void MenuLanguageOpen_Click(object sender, RoutedEventArgs e)
        {
            await OpenSettingWindowAsync(true);
        }

        /// <summary>設定(S)</summary>
        private async Task OpenSettingWindowAsync(bool selectLanguageTab)
        {
            // The values that affect the log read are kept, so a new read happens only when one of
            // them changes.
            int kyokaijikan = settings!.Kyokaijikan;
            bool isEvIdFlagBk = settings.EventIdFlg;
            string evIdsBk = settings.EventIds;
            string languageBefore = settings.Language ?? "";

            var setting = new SettingWindow(settings);
            if (selectLanguageTab)
                setting.SelectLanguageTab();
            // Only an accepted dialog leads to the updates below; cancelling changes nothing in
            // this window.
            if (setting.ShowDialog() == true)
            {
                string languageAfter = settings.Language ?? "";
                // A new language reinitializes the resources and relabels the window at once,
                // without a restart.
                if (languageBefore != languageAfter)
                {
                    LocalizationHelper.Initialize(languageAfter);
                    ApplyLocalization();
                }
                // A change of event IDs matters only while the ID filter is on.
                if (kyokaijikan != settings.Kyokaijikan || isEvIdFlagBk != settings.EventIdFlg ||
                    (settings.EventIdFlg && evIdsBk != settings.EventIds))
                {
                    await LoadEventLogAsync();
                }
                else
                {
                    // Other setting changes only need the rows rebuilt and recalculated from the
                    // log data already loaded. The rows' period can change, so the counts are
                    // stale as after a load.
                    dataChangeFlg = true;
                    PopulateDataGrid();
                    GetWorkingTime();
                    dataChangeFlg = false;
                    logCountLoaded = false;
                }
                // Runs after either branch, so an open counts tab matches the new rows.
                await ReloadLogCountIfVisibleAsync();
                UpdateLogCountStatusMessage();
            }
        }

        /// <summary>初期化する</summary>
        private void MenuSettingReset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.MsgResetSettings, Properties.Resources.AppName,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The file is deleted and the app restarted, so the new instance starts with
                // default settings.
                if (File.Exists(settingFile))
                    File.Delete(settingFile);
                settings!.SettingNotSave = true; // 終了時の設定保存を抑止する
                // Starts a new copy of this executable before shutting down the current one.
                string exePath = Environment.ProcessPath!;
                Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true });
                Application.Current.Shutdown();
            }
        }

        /// <summary>勤怠データ初期化</summary>
        private void MenuClearAllTimes_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.MsgClearAllTimes, Properties.Resources.AppName,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // After the saved times are deleted, the rows are rebuilt from the log data
                // already in memory.
                settings!.DeleteSyuttaikin();
                PopulateDataGrid();
                GetWorkingTime();
            }
        }

        /// <summary>共有設定をエクスポート…</summary>
        private void MenuSettingExport_Click(object sender, RoutedEventArgs e)
        {
            // A default name with the .xml extension is suggested, and the dialog adds the
            // extension when the user leaves it out.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Properties.Resources.SettingsExportTitle,
                Filter = Properties.Resources.SettingsFileFilter,
                FileName = "evlog_shared_settings.xml",
                DefaultExt = ".xml",
                AddExtension = true
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // A write error is shown, and the settings in memory stay unchanged.
                settings!.ExportShareableSettings(dlg.FileName);
                MessageBox.Show(Properties.Resources.MsgSettingsExportSuccess, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.ErrorFileSave + "\n\n" + ex.Message, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>共有設定をインポート…</summary>
        private async void MenuSettingImport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Properties.Resources.SettingsImportTitle,
                Filter = Properties.Resources.SettingsFileFilter,
                CheckFileExists = true
            };
            if (dlg.ShowDialog(this) != true) return;
            if (MessageBox.Show(Properties.Resources.MsgSettingsImportConfirm, Properties.Resources.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // False means the file was not accepted; nothing is saved or reloaded in that case.
            if (!settings!.ImportShareableSettings(dlg.FileName))
            {
                MessageBox.Show(Properties.Resources.MsgSettingsImportInvalid, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Saved first, then the log is read again, since the imported settings can change the
            // event filter and the time settings.
            settings.SaveSettings();
            await LoadEventLogAsync();
            await ReloadLogCountIfVisibleAsync();
            MessageBox.Show(Properties.Resources.MsgSettingsImportSuccess, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>個人設定をエクスポート…</summary>
        private void MenuPersonalSettingExport_Click(object sender, RoutedEventArgs e)
        {
            // Saved before the export so the exported files reflect the current settings in
            // memory.
            settings!.SaveSettings();
            // A folder is chosen, not a file; ExportPersonalSettings decides the file names inside
            // it.
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = Properties.Resources.PersonalSettingsExportTitle
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                settings.ExportPersonalSettings(dlg.FolderName);
                MessageBox.Show(Properties.Resources.MsgPersonalSettingsExportSuccess, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.ErrorFileSave + "\n\n" + ex.Message, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>個人設定をインポート…</summary>
        private void MenuPersonalSettingImport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Properties.Resources.PersonalSettingsImportTitle,
                Filter = Properties.Resources.SettingsFileFilter,
                CheckFileExists = true
            };
            if (dlg.ShowDialog(this) != true) return;
            if (MessageBox.Show(Properties.Resources.MsgPersonalSettingsImportConfirm, Properties.Resources.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Any exception counts as a failed import.
            bool ok;
            try
            {
                ok = settings!.ImportPersonalSettings(dlg.FileName);
            }
            catch
            {
                ok = false;
            }
            if (!ok)
            {
                MessageBox.Show(Properties.Resources.MsgPersonalSettingsImportInvalid, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show(Properties.Resources.MsgPersonalSettingsImportSuccess, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            // Set before the restart, as in the reset menu, so the new instance starts from the
            // imported settings.
            settings.SettingNotSave = true;
            string exePath = Environment.ProcessPath!;
            Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true });
            Application.Current.Shutdown();
        }

        /// <summary>イベントビューアー</summary>
        private void MenuEventViewer_Click(object sender, RoutedEventArgs e)
        {
            // Opens the Windows Event Viewer from the System folder; any failure is ignored
            // without a message.
            try
            {
                string exePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System), "eventvwr.exe");
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch { }
        }

        /// <summary>ヘルプ(H)</summary>
        private void MenuHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string exeDir = AppContext.BaseDirectory;
                // A Japanese UI culture picks help.html and any other culture picks help-en.html.
                // If that file is missing the other one is tried, and if neither exists the online
                // help page is opened.
                string targetName = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "ja"
                    ? "help.html" : "help-en.html";
                string filePath = Path.Combine(exeDir, targetName);

                // ロケールに対応するファイルが見つからない場合はもう一方にフォールバック
                if (!File.Exists(filePath))
                {
                    string fallbackName = targetName == "help.html" ? "help-en.html" : "help.html";
                    string fallbackPath = Path.Combine(exeDir, fallbackName);
                    if (File.Exists(fallbackPath))
                        filePath = fallbackPath;
                }

                if (File.Exists(filePath))
                {
                    ShellHelper.OpenFile(filePath, this);
                }
                else
                {
                    var info = new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        FileName = "https://www.lormeria.example/help/getevlog/"
                    };
                    Process.Start(info);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.AppName,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>バージョン情報</summary>
        private void MenuVersion_Click(object sender, RoutedEventArgs e)
        {
            // Modal and owned by this window.
            var version = new VersionWindow { Owner = this };
            version.ShowDialog();
        }

        /// <summary>
        /// Shows the license window with a status text: registered plus the expiry date; registered
        /// alone when the expiry equals the DateTime constructed below; or the unregistered message
        /// when reading the key throws.
        /// </summary>
        private void MenuLicense_Click(object sender, RoutedEventArgs e)
        {
            string msg;
            try
            {
                msg = Properties.Resources.LicenseRegistered;
                DateTime kigen = SettingsManager.GetLicenseKigen(
                    ClassEncrypt.DecryptString(settings!.LicenseKey, ""));
                if (kigen != new DateTime(9999, 12, 31))
                    msg += "\r\n" + string.Format(Properties.Resources.LicenseExpiry, kigen.ToString("d"));
            }
            catch
            {
                msg = licenseMsg;
            }
            var license = new LicenseWindow(msg, settings!) { Owner = this };
            license.ShowDialog();
        }

        // DataGridコピー等で使用

        /// <summary>コピー</summary>
        private void MenuCopy_Click(object sender, RoutedEventArgs e)
        {
            // Uses the DataGrid's own copy command on the selected cells.
            ApplicationCommands.Copy.Execute(null, dataGrid);
        }

        /// <summary>貼り付け</summary>
        private void MenuPaste_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard access can throw while another process holds the clipboard; that case is
            // treated as empty.
            string clipText;
            try { clipText = Clipboard.GetText(); }
            catch { clipText = ""; }

            if (string.IsNullOrEmpty(clipText)) return;

            // The whole clipboard text goes into every selected cell of the time, hours, overtime
            // and remarks columns. Date and weekday are skipped, and the holiday column has no
            // case in the switch, so it is left alone.
            foreach (var cell in dataGrid.SelectedCells)
            {
                int col = cell.Column.DisplayIndex;
                if (col == (int)WorkDayItem.Columns.Date ||
                    col == (int)WorkDayItem.Columns.DayOfWeek)
                    continue;

                var wi = cell.Item as WorkDayItem;
                if (wi == null) continue;

                switch (col)
                {
                    case (int)WorkDayItem.Columns.StartTime: wi.StartTime = clipText; break;
                    case (int)WorkDayItem.Columns.EndTime: wi.EndTime = clipText; break;
                    case (int)WorkDayItem.Columns.ActualHours: wi.ActualHours = clipText; break;
                    case (int)WorkDayItem.Columns.Overtime: wi.Overtime = clipText; break;
                    case (int)WorkDayItem.Columns.Remarks: wi.Remarks = clipText; break;
                }
            }
        }

        /// <summary>編集データの消去</summary>
        private void MenuClearEditData_Click(object sender, RoutedEventArgs e)
        {
            bool isModified = false;
            // A row with several selected cells is cleared only once.
            var processed = new HashSet<DateTime>();
            foreach (var cell in dataGrid.SelectedCells)
            {
                var wi = cell.Item as WorkDayItem;
                if (wi != null && !processed.Contains(wi.Date))
                {
                    processed.Add(wi.Date);
                    if (settings!.DeleteXmlDataItem(wi.Date)) isModified = true;
                }
            }
            // The message appears when none of the selected rows had saved edits; the grid is
            // rebuilt either way.
            if (!isModified)
                MessageBox.Show(Properties.Resources.ErrorNoEditData,
                    Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            PopulateDataGrid();
            GetWorkingTime();
        }

        /// <summary>更新</summary>
        private async void MenuRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadEventLogAsync();
        }

        // ============================================================
        // 祝日チェックボックス
        // ============================================================

        private void HolidayCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var chk = sender as CheckBox;
            if (chk == null) return;

            var item = chk.DataContext as WorkDayItem;
            if (item == null) return;

            // CheckBox.Clickは即座に発火するため、WorkDayItem.Holidayを明示的に更新
            item.Holiday = chk.IsChecked == true;

            // Colours and totals are updated, and the state is saved at once, in the same steps as
            // WorkDayItem_PropertyChanged.
            SetCellBackColor();
            bool backupFlg = dataChangeFlg;
            dataChangeFlg = true;
            GetWorkingTime();
            dataChangeFlg = backupFlg;
            settings!.ModifySave(item, (int)WorkDayItem.Columns.Holiday,
                item.Holiday ? "True" : "False");
        }

        // ============================================================
        // Window イベント
        // ============================================================

        /// <summary>キー押下処理</summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Window-level keys: Escape cancels a load, F1 opens help and F5 reloads.
            switch (e.Key)
            {
                case Key.Escape: cts?.Cancel(); break;
                case Key.F1: MenuHelp_Click(null, null); break;
                case Key.F5: _ = LoadEventLogAsync(); break;
            }
        }

        /// <summary>終了処理</summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Stops a running load before the window goes away.
            cts?.Cancel();
            // Skipped while the first load has not finished, so a window closed during startup
            // does not overwrite the saved sizes.
            if (!loadFlg)
            {
                settings!.WindowWidth = Width;
                settings.WindowHeight = Height;
                settings.ColumnWidths = CaptureColumnWidths();
                settings.SaveSettings();
            }
        }

        /// <summary>
        /// Applies a comma-separated list of widths in column order, covering every column except
        /// remarks. Missing, non-numeric or non-positive entries leave that column as it is, e.g.
        /// "40,abc,60" sets only columns 0 and 2.
        /// </summary>
        private void ApplyColumnWidths()
        {
            if (string.IsNullOrWhiteSpace(settings!.ColumnWidths)) return;
            if (dataGrid == null || dataGrid.Columns.Count == 0) return;

            var parts = settings.ColumnWidths.Split(',');
            int count = dataGrid.Columns.Count - 1; // 最終列（備考）は除外
            for (int i = 0; i < parts.Length && i < count; i++)
            {
                if (double.TryParse(parts[i].Trim(), out double width) && width > 0)
                    dataGrid.Columns[i].Width = new DataGridLength(width);
            }
        }

        /// <summary>列見出し文字列を列幅に収める（列を広げるのみ、狭めない＝ユーザーの手動調整を尊重）</summary>
        private void EnsureHeaderTextFits()
        {
            // Measures each header with the header font and widens its column to the text width
            // plus 14 for padding; the remarks column is skipped.
            if (dataGrid == null || dataGrid.Columns.Count == 0) return;

            var typeface = new Typeface(
                new FontFamily("Segoe UI"),
                FontStyles.Normal,
                FontWeights.SemiBold,
                FontStretches.Normal);
            double fontSize = 12;
            // Pixels per DIP scales the measurement on high-DPI screens.
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            int count = dataGrid.Columns.Count - 1; // 最終（備考）は広げない
            for (int i = 0; i < count; i++)
            {
                string? headerStr = dataGrid.Columns[i].Header?.ToString();
                if (string.IsNullOrEmpty(headerStr)) continue;

                var ft = new FormattedText(
                    headerStr,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    Brushes.Black,
                    dpi);

                double requiredWidth = Math.Ceiling(ft.Width) + 14;
                double currentWidth = dataGrid.Columns[i].ActualWidth;

                // Before the first layout ActualWidth is 0, so the declared absolute width is
                // checked instead; auto and star widths are left as they are.
                if (currentWidth > 0 && currentWidth < requiredWidth)
                {
                    dataGrid.Columns[i].Width = new DataGridLength(requiredWidth);
                }
                else if (currentWidth == 0)
                {
                    double curWidth = dataGrid.Columns[i].Width.IsAbsolute
                        ? dataGrid.Columns[i].Width.Value
                        : 0;
                    if (curWidth > 0 && curWidth < requiredWidth)
                    {
                        dataGrid.Columns[i].Width = new DataGridLength(requiredWidth);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the rounded actual widths joined by commas, e.g. 39.6 and 60.2 give "40,60". If
        /// any column has no width yet, the saved string is returned unchanged instead of zeros.
        /// </summary>
        private string CaptureColumnWidths()
        {
            if (dataGrid == null || dataGrid.Columns.Count == 0)
                return settings!.ColumnWidths;

            int count = dataGrid.Columns.Count - 1; // 最終列（備考）は除外
            var widths = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                double w = dataGrid.Columns[i].ActualWidth;
                if (w <= 0) return settings!.ColumnWidths;
                widths.Add(((int)Math.Round(w)).ToString());
            }
            return string.Join(",", widths);
        }

        /// <summary>
        /// Returns the month whose period contains today, by the same start-day rule as
        /// Window_Loaded.
        /// </summary>
        private (int year, int month) GetTodayViewMonth()
        {
            int year = DateTime.Now.Year;
            int month = DateTime.Now.Month;
            int kaisibi = settings!.Kaisibi;
            if (kaisibi < 15 && kaisibi > DateTime.Now.Day)
                month--;
            else if (kaisibi >= 15 && kaisibi <= DateTime.Now.Day)
                month++;

            if (month > 12) { year++; month -= 12; }
            else if (month < 1) { year--; month += 12; }
            return (year, month);
        }

        /// <summary>
        /// True when the view is the current period or the one before it, e.g. when the current
        /// period is January 2025, December 2024 also counts.
        /// </summary>
        private bool IsCurrentOrPreviousViewMonth()
        {
            var (curYear, curMonth) = GetTodayViewMonth();
            int prevYear = curYear;
            int prevMonth = curMonth - 1;
            if (prevMonth == 0) { prevMonth = 12; prevYear--; }

            return (viewYear == curYear && viewMonth == curMonth)
                || (viewYear == prevYear && viewMonth == prevMonth);
        }

        /// <summary>有効期限チェック、メッセージボックス</summary>
        private void LicenseCheckAndShowDialog()
        {
            // Store builds skip both the expiry warning and the reminder.
            if (App.IsStoreApp) return;
            try
            {
                // Any exception while decrypting or reading the key is treated as an unregistered
                // license.
                DateTime kigen = SettingsManager.GetLicenseKigen(
                    ClassEncrypt.DecryptString(settings!.LicenseKey, ""));
                // An expired license only triggers a warning here; callers decide what is allowed
                // through CheckLicense.
                if (DateTime.Now > kigen)
                {
                    MessageBox.Show(
                        string.Format(Properties.Resources.LicenseExpired, kigen.ToString("d")),
                        Properties.Resources.AppName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch
            {
                // 未登録ならばダイアログ表示
                Random rnd = new Random();
                // Next(3) returns 0, 1 or 2, so the unregistered reminder appears about one time
                // in three.
                if (rnd.Next(3) == 0)
                {
                    var licDlg = new LicenseWindow(licenseMsg, settings!) { Owner = this };
                    licDlg.ShowDialog();
                }
            }
        }
    }
}
