/*
 * Reads the Windows System event log with EventLogReader, using XPath queries built here and
 * optionally limited to a comma-separated list of event IDs. ReadEventLogAsync scans the whole log
 * and turns the sorted event times into per-day records, taking the first event of a day as its
 * clock-in and the last as its clock-out; the hour kyokaijikan marks where a day begins.
 * ReadHourlyCountsAsync and ReadEventLogForDateAsync add a time range to the query, returning
 * per-hour counts for each logical day or the sorted local timestamps of one logical day. Each
 * reader runs on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EventLogTimesheet
{
    public class EventLogService
    {
        /// <summary>
        /// Log name used both to open the reader and as the Path inside the query XML.
        /// </summary>
        const string EventSection = "System";

        /// <summary>
        /// Keeps only non-negative integers: "7001, x, -5,7002" gives [7001, 7002]; empty input
        /// gives an empty list.
        /// </summary>
        private static List<int> ParseValidEventIds(string eventIds)
        {
            var validIds = new List<int>();
            if (string.IsNullOrEmpty(eventIds)) return validIds;
            foreach (var s in eventIds.Split(','))
            {
                if (int.TryParse(s.Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int id) && id >= 0)
                    validIds.Add(id);
            }
            return validIds;
        }

        /// <summary>
        /// Without the flag or without a usable ID the query selects every System event.
        /// </summary>
        public static string GetQuery(bool eventIdFlg, string eventIds)
        {
            var validIds = eventIdFlg ? ParseValidEventIds(eventIds) : null;
            var query = "<QueryList><Query Id=\"0\" Path=\"System\">";
            if (validIds != null && validIds.Count > 0)
            {
                // IDs [7001, 7002] produce *[System[(EventID = 7001 or EventID = 7002)]].
                query += "<Select Path=\"System\">*[System[(";
                for (int i = 0; i < validIds.Count; i++)
                {
                    if (i > 0) query += " or ";
                    query += $"EventID = {validIds[i].ToString(CultureInfo.InvariantCulture)}";
                }
                query += ")]]</Select>";
            }
            else
            {
                query += "<Select Path=\"System\">*</Select>";
            }
            query += "</Query></QueryList>";
            return query;
        }

        /// <summary>
        /// The range includes the start and excludes the end; the comparison operators are
        /// entity-escaped because the XPath sits inside XML text.
        /// </summary>
        private static string GetQueryWithTimeRange(bool eventIdFlg, string eventIds, DateTime startUtc, DateTime endUtc)
        {
            var validIds = eventIdFlg ? ParseValidEventIds(eventIds) : null;
            // The trailing Z is written literally, so callers must pass UTC values.
            var fmt = "yyyy-MM-ddTHH:mm:ss.fffZ";
            var startStr = startUtc.ToString(fmt, CultureInfo.InvariantCulture);
            var endStr = endUtc.ToString(fmt, CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            sb.Append("<QueryList><Query Id=\"0\" Path=\"System\"><Select Path=\"System\">*[System[");
            if (validIds != null && validIds.Count > 0)
            {
                sb.Append('(');
                for (int i = 0; i < validIds.Count; i++)
                {
                    if (i > 0) sb.Append(" or ");
                    sb.Append("EventID = ").Append(validIds[i].ToString(CultureInfo.InvariantCulture));
                }
                sb.Append(") and ");
            }
            sb.Append("TimeCreated[@SystemTime&gt;='").Append(startStr)
              .Append("' and @SystemTime&lt;'").Append(endStr).Append("']");
            sb.Append("]]</Select></Query></QueryList>");
            return sb.ToString();
        }

        /// <summary>
        /// Yields null when cancellation is requested while reading or when reading throws.
        /// </summary>
        public static async Task<KinmuStruct[]?> ReadEventLogAsync(bool eventIdFlg, string eventIds, int kyokaijikan, IProgress<int> progress, CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                var evLogs = new List<EvLogStruct>(1024);
                try
                {
                    var query = GetQuery(eventIdFlg, eventIds);
                    // The query has no time range, so the whole log is read.
                    using var reader = new EventLogReader(new EventLogQuery(EventSection, PathType.LogName, query));
                    EventRecord? record;
                    while ((record = reader.ReadEvent()) != null)
                    {
                        using (record)
                        {
                            // Checked once per record; returning inside the using blocks still
                            // disposes the record and the reader.
                            if (cancellationToken.IsCancellationRequested) return null;
                            if (record.TimeCreated == null) continue;
                            evLogs.Add(new EvLogStruct { dt = (DateTime)record.TimeCreated, id = record.Id });
                        }
                    }
                }
                catch (Exception) { return null; }

                var resultList = new List<KinmuStruct>();
                // An empty log yields a single default entry.
                if (evLogs.Count == 0) { resultList.Add(new KinmuStruct()); return resultList.ToArray(); }

                // Sorting is required because each event is compared only with the one before it
                // to find day changes.
                evLogs.Sort((x, y) => x.dt.CompareTo(y.dt));

                // A fixed culture and calendar keep the "yyyy/MM/dd H:mm:ss" text independent of
                // the user's settings.
                var dateCulture = CultureInfo.CreateSpecificCulture("ja-JP");
                dateCulture.DateTimeFormat.Calendar = new GregorianCalendar();

                string? bef = null;

                for (int i = 0; i < evLogs.Count; i++)
                {
                    var eventDateTime = evLogs[i].dt;
                    string dtStr;
                    if (eventDateTime.Year > 1900)
                    {
                        // Events before hour kyokaijikan belong to the previous day and are written
                        // with hour + 24, e.g. 2:15:00 on the 5th becomes "…/04 26:15:00".
                        if (kyokaijikan > eventDateTime.Hour)
                        {
                            // The last six characters of ymd are ":mm:ss", appended after the hour
                            // plus 24.
                            var ymd = string.Format(dateCulture, "{0:yyyy/MM/dd H:mm:ss}", eventDateTime);
                            dtStr = string.Format(dateCulture, "{0:yyyy}/{0:MM}/{0:dd} ", eventDateTime.AddDays(-1)) +
                                        (eventDateTime.Hour + 24).ToString() + ymd.Substring(ymd.Length - 6, 6);
                        }
                        else
                        {
                            dtStr = string.Format(dateCulture, "{0:yyyy}/{0:MM}/{0:dd} {0:H:mm:ss}", eventDateTime);
                        }
                        // Makes sure the date part uses slashes before the fixed-position
                        // comparisons below.
                        dtStr = dtStr.Replace("-", "/");
                        // The first event seeds bef, so it never opens a day by itself.
                        bef ??= dtStr;
                        // The first 10 characters are the logical date; a change means the
                        // previous event ended the earlier day.
                        if (bef.Substring(0, 10) != dtStr.Substring(0, 10))
                        {
                            if (resultList.Count == 0)
                                resultList.Add(new KinmuStruct { date = bef.Substring(0, 10), taikin = bef.Substring(11, bef.Length - 14) });
                            else
                            {
                                // The previous day's entry is read, given its clock-out, and
                                // stored back into the list.
                                var lastDay = resultList[resultList.Count - 1];
                                lastDay.taikin = bef.Substring(11, bef.Length - 14);
                                resultList[resultList.Count - 1] = lastDay;
                            }
                            // The event that starts the new day becomes its clock-in.
                            resultList.Add(new KinmuStruct { date = dtStr.Substring(0, 10), syukkin = dtStr.Substring(11, dtStr.Length - 14) });
                        }
                        bef = dtStr;
                    }
                }
                // The last day keeps only its clock-in, and a default entry ends the array; if
                // every event shares one date, that entry is the whole result.
                resultList.Add(new KinmuStruct());
                return resultList.ToArray();
            }, cancellationToken);
        }

        /// <summary>
        /// Returns, for each logical day in the range, 24 counts indexed by local clock hour; read
        /// errors propagate through the task.
        /// </summary>
        public static async Task<Dictionary<DateTime, int[]>> ReadHourlyCountsAsync(DateTime startDate, DateTime endDate, bool eventIdFlg, string eventIds, int kyokaijikan)
        {
            return await Task.Run(() =>
            {
                var result = new Dictionary<DateTime, int[]>();
                // At least one hour of padding is queried on each side of the range.
                var kyokai = Math.Max(kyokaijikan, 1);
                // For kyokaijikan 5 the query covers the day before startDate from 19:00 up to
                // 05:00 after endDate, local time.
                var utcStart = startDate.Date.AddHours(-kyokai);
                var utcEnd = endDate.Date.AddDays(1).AddHours(kyokai);
                var query = GetQueryWithTimeRange(eventIdFlg, eventIds, utcStart.ToUniversalTime(), utcEnd.ToUniversalTime());

                using var reader = new EventLogReader(new EventLogQuery(EventSection, PathType.LogName, query));
                EventRecord? record;
                while ((record = reader.ReadEvent()) != null)
                {
                    using (record)
                    {
                        if (record.TimeCreated == null) continue;
                        var utc = record.TimeCreated.Value;
                        var local = utc.ToLocalTime();
                        var logicalDate = local.Date;
                        // An event at 03:10 with kyokaijikan 5 counts toward the previous date.
                        if (kyokaijikan > 0 && local.Hour < kyokaijikan)
                            logicalDate = logicalDate.AddDays(-1);
                        // Events in the padding that map outside the requested dates are dropped.
                        if (logicalDate < startDate.Date || logicalDate > endDate.Date) continue;

                        if (!result.TryGetValue(logicalDate, out var arr))
                        {
                            arr = new int[24];
                            result[logicalDate] = arr;
                        }
                        // Indexed by clock hour, so hours before the boundary on the next calendar
                        // day fill the low slots of the earlier day's array.
                        arr[local.Hour]++;
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Returns the sorted local timestamps of one logical day.
        /// </summary>
        public static async Task<List<DateTime>> ReadEventLogForDateAsync(DateTime date, bool eventIdFlg, string eventIds, int kyokaijikan)
        {
            return await Task.Run(() =>
            {
                var result = new List<DateTime>();
                // The logical day runs from kyokaijikan o'clock on this date until kyokaijikan
                // o'clock the next day, in local time.
                var utcStart = date.Date.AddHours(kyokaijikan);
                // These bounds are local times; they are converted to UTC only for the query.
                var utcEnd = date.Date.AddDays(1).AddHours(kyokaijikan);
                var query = GetQueryWithTimeRange(eventIdFlg, eventIds, utcStart.ToUniversalTime(), utcEnd.ToUniversalTime());

                using var reader = new EventLogReader(new EventLogQuery(EventSection, PathType.LogName, query));
                EventRecord? record;
                while ((record = reader.ReadEvent()) != null)
                {
                    using (record)
                    {
                        if (record.TimeCreated == null) continue;
                        var utc = record.TimeCreated.Value;
                        var local = utc.ToLocalTime();
                        // Events are filtered again by local time against the same bounds.
                        if (local >= utcStart && local < utcEnd)
                            result.Add(local);
                    }
                }
                result.Sort();
                return result;
            });
        }

        /// <summary>
        /// Pairs an event's TimeCreated value with its ID so the collected events can be sorted by
        /// time.
        /// </summary>
        private struct EvLogStruct
        {
            public DateTime dt;
            public int id;
        }
    }
}
