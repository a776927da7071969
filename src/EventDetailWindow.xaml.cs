/*
 * Shows one day's events as a vertical histogram. The constructor fills the header from the given
 * date, event count and clock-in/out strings, then BuildTimeline puts the timestamps into
 * fixed-minute slots and adds one row per slot to timelinePanel through CreateTimelineRow. The
 * interval radio buttons route to TimeUnit_Changed, which rebuilds the whole timeline from the
 * same stored fields. Clock times become minutes after midnight; when clock-out is earlier than
 * clock-in, the range runs past 24:00 and timestamps dated after the target day are shifted by
 * 1440 minutes. Rows overlapping the clock-in to clock-out span are tinted as work time.
 */
using EventLogTimesheet.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EventLogTimesheet
{
    public partial class EventDetailWindow : Window
    {
        /// <summary>
        /// Holds the caller's list instance, so every rebuild counts from whatever it contains at
        /// that moment.
        /// </summary>
        private readonly List<DateTime> eventTimestamps;
        /// <summary>
        /// Only its Date part is read, to tell which timestamps belong to the following calendar
        /// day.
        /// </summary>
        private readonly DateTime targetDate;
        /// <summary>
        /// Hours:minutes text, never null after construction; empty parses to -1, meaning no
        /// clock-in.
        /// </summary>
        private readonly string startTime;
        private readonly string endTime;

        public EventDetailWindow(DateTime date, List<DateTime> timestamps, string startTime, string endTime)
        {
            InitializeComponent();
            targetDate = date;
            eventTimestamps = timestamps;
            // Null becomes empty, so ParseTimeToMinutes returns -1 instead of failing on Split.
            this.startTime = startTime ?? "";
            this.endTime = endTime ?? "";

            Title = Properties.Resources.EventDetailTitle;
            txtClockInLabel.Text = Properties.Resources.EventDetailClockIn;
            txtClockOutLabel.Text = Properties.Resources.EventDetailClockOut;
            txtTimeUnitLabel.Text = Properties.Resources.EventDetailTimeUnit;

            txtDate.Text = date.ToString("yyyy/MM/dd") + " (" + GetDayOfWeekStr(date.DayOfWeek) + ")";
            txtEventCount.Text = string.Format(Properties.Resources.EventDetailEventCount, timestamps.Count.ToString("#,0"));

            // The "--:--" placeholder is shown when a time is missing; the stored field stays
            // empty.
            txtStartTime.Text = string.IsNullOrEmpty(startTime) ? "--:--" : startTime;
            txtEndTime.Text = string.IsNullOrEmpty(endTime) ? "--:--" : endTime;

            // Built here directly because TimeUnit_Changed ignores changes raised before the
            // window has loaded.
            BuildTimeline(10); // default 10-min intervals
        }

        private static string GetDayOfWeekStr(DayOfWeek dow)
        {
            // Indexes the localized name array by the enum's integer value, which runs from Sunday
            // as 0 to Saturday as 6.
            return LocalizationHelper.GetDayOfWeekNames()[(int)dow];
        }

        private void TimeUnit_Changed(object sender, RoutedEventArgs e)
        {
            // Checked events raised before loading are ignored; the constructor has already drawn
            // the 10-minute view.
            if (!IsLoaded) return;
            // Stays at 10 if no interval button is checked.
            int interval = 10;
            if (rb1min.IsChecked == true) interval = 1;
            else if (rb5min.IsChecked == true) interval = 5;
            else if (rb10min.IsChecked == true) interval = 10;
            else if (rb30min.IsChecked == true) interval = 30;
            else if (rb60min.IsChecked == true) interval = 60;
            BuildTimeline(interval);
        }

        /// <summary>
        /// Counts events per slot, picks the span of slots to show, and replaces every row in the
        /// panel, so it can be called again for any interval.
        /// </summary>
        private void BuildTimeline(int intervalMinutes)
        {
            timelinePanel.Children.Clear();

            int clockInMin = ParseTimeToMinutes(startTime);
            int clockOutMin = ParseTimeToMinutes(endTime);

            // True only when both times parse and clock-out is earlier, e.g. 22:00 (1320) in and
            // 1:30 (90) out.
            bool crossesMidnight = clockInMin >= 0 && clockOutMin >= 0 && clockOutMin < clockInMin;

            int rangeEndMin, displayEndMin;
            if (crossesMidnight)
            {
                // For 1:30 out this gives 90/60+2 = 3, so the range ends at 27:00 (1620 minutes)
                // and the work span ends at 1530.
                int endHourCeiling = (clockOutMin / 60 + 2);
                rangeEndMin = (24 + endHourCeiling) * 60;
                displayEndMin = 24 * 60 + clockOutMin;
            }
            else
            {
                // Without a midnight crossing the range is one day, and displayEndMin may be -1
                // when clock-out is missing.
                rangeEndMin = 24 * 60;
                displayEndMin = clockOutMin;
            }

            // Every offered interval divides 60 and the range is whole hours, so the slots fit
            // exactly: 1440/10 = 144, 1620/30 = 54.
            int totalSlots = rangeEndMin / intervalMinutes;
            var slots = new int[totalSlots];

            foreach (var ts in eventTimestamps)
            {
                int tsMinutes = ts.Hour * 60 + ts.Minute;
                // Next-day events are placed after 24:00 only when the shift is crossing midnight.
                if (crossesMidnight && ts.Date > targetDate.Date)
                    tsMinutes += 24 * 60;
                int slot = tsMinutes / intervalMinutes;
                // Counts outside the range are dropped.
                if (slot >= 0 && slot < totalSlots)
                    slots[slot]++;
            }

            int maxCount = slots.Length > 0 ? slots.Max() : 0;
            // A floor of 1 keeps the bar ratio defined when no slot has events.
            if (maxCount == 0) maxCount = 1;

            // With no events these defaults span every slot; the clock times below can only widen
            // the span.
            int firstNonZero = 0, lastNonZero = totalSlots - 1;
            for (int i = 0; i < totalSlots; i++) { if (slots[i] > 0) { firstNonZero = i; break; } }
            for (int i = totalSlots - 1; i >= 0; i--) { if (slots[i] > 0) { lastNonZero = i; break; } }

            if (clockInMin >= 0)
            {
                int ciSlot = clockInMin / intervalMinutes;
                if (ciSlot < firstNonZero) firstNonZero = ciSlot;
            }
            if (displayEndMin >= 0)
            {
                // Clamped because displayEndMin can lie beyond the last slot.
                int coSlot = Math.Min(displayEndMin / intervalMinutes, totalSlots - 1);
                if (coSlot > lastNonZero) lastNonZero = coSlot;
            }

            // One slot of padding is added on each side, kept within the array.
            int startSlot = Math.Max(0, firstNonZero - 1);
            int endSlot = Math.Min(totalSlots - 1, lastNonZero + 1);

            for (int i = startSlot; i <= endSlot; i++)
            {
                int slotStartMin = i * intervalMinutes;
                // Hours wrap past midnight, so slot minute 1500 is labelled "1:00".
                int labelHour = (slotStartMin / 60) % 24;
                int labelMinute = slotStartMin % 60;
                string label = $"{labelHour}:{labelMinute:00}";

                bool isWorkTime = false;
                if (clockInMin >= 0 && displayEndMin >= 0 && clockInMin < displayEndMin)
                {
                    // A slot is work time if it overlaps the span, its end included: with
                    // 9:00–18:00 at 10 minutes, the 8:50 slot is not, but the 18:00 slot is.
                    isWorkTime = slotStartMin <= displayEndMin && (slotStartMin + intervalMinutes) > clockInMin;
                }

                var row = CreateTimelineRow(label, slots[i], maxCount, isWorkTime, intervalMinutes);
                timelinePanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Returns minutes from the first two colon parts, or -1: "9:30" gives 570, "9:30:15" gives
        /// 570, "26:15" gives 1575, "abc" gives -1.
        /// </summary>
        private static int ParseTimeToMinutes(string time)
        {
            if (string.IsNullOrEmpty(time)) return -1;
            var parts = time.Split(':');
            if (parts.Length >= 2 && int.TryParse(parts[0], out int h) && int.TryParse(parts[1], out int m))
                return h * 60 + m;
            return -1;
        }

        private static Border CreateTimelineRow(string timeLabel, int count, int maxCount, bool isWorkTime, int intervalMinutes)
        {
            // Coarser intervals get taller rows: 14, 18, 22, 32 or 40 pixels.
            int rowH = intervalMinutes <= 1 ? 14 : intervalMinutes <= 5 ? 18 : intervalMinutes <= 10 ? 22 : intervalMinutes <= 30 ? 32 : 40;
            int barH = rowH - 4;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            grid.Height = rowH;

            var labelBlock = new TextBlock
            {
                Text = timeLabel,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(labelBlock, 0);
            grid.Children.Add(labelBlock);

            var axisLine = new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 0)
            };
            Grid.SetColumn(axisLine, 1);
            grid.Children.Add(axisLine);

            if (count > 0)
            {
                // Ratio lies in (0, 1] because maxCount is the largest slot count.
                double ratio = (double)count / maxCount;
                // The colour darkens as the ratio grows, reaching (0x33, 0x77, 0xDD) for the
                // busiest slot.
                byte r = (byte)(0xCC - (int)(0x99 * ratio));
                byte g = (byte)(0xE2 - (int)(0x6B * ratio));
                byte b = (byte)(0xFF - (int)(0x22 * ratio));

                var bar = new Border
                {
                    Height = barH,
                    Background = new SolidColorBrush(Color.FromRgb(r, g, b)),
                    CornerRadius = new CornerRadius(2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 1, 4, 1)
                };
                // Width is set on SizeChanged because the star column's width is known only after
                // layout.
                grid.SizeChanged += (s, e) =>
                {
                    // The 4 subtracted matches the bar's right margin; Math.Max keeps even tiny
                    // counts 3 pixels wide.
                    double colW = grid.ColumnDefinitions[1].ActualWidth - 4;
                    if (colW > 0)
                        bar.Width = Math.Max(3, ratio * colW);
                };
                Grid.SetColumn(bar, 1);
                grid.Children.Add(bar);
            }

            // Empty slots show no number, so only the label and axis line appear.
            var countBlock = new TextBlock
            {
                Text = count > 0 ? count.ToString("#,0") : "",
                FontSize = 11,
                Foreground = count > 0 ? new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)) : new SolidColorBrush(Color.FromRgb(0xBB, 0xBB, 0xBB)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 4, 0)
            };
            Grid.SetColumn(countBlock, 2);
            grid.Children.Add(countBlock);

            // Work-time rows get a tinted background with left and right edges only.
            var rowBorder = new Border
            {
                Child = grid,
                Padding = new Thickness(4, 0, 4, 0),
                Background = isWorkTime ? new SolidColorBrush(Color.FromRgb(0xE8, 0xF0, 0xFE)) : Brushes.Transparent,
                BorderBrush = isWorkTime ? new SolidColorBrush(Color.FromRgb(0xD0, 0xE0, 0xF8)) : Brushes.Transparent,
                BorderThickness = new Thickness(isWorkTime ? 1 : 0, 0, isWorkTime ? 1 : 0, 0)
            };
            return rowBorder;
        }
    }
}
