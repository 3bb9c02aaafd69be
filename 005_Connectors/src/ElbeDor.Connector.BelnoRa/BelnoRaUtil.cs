using System;

namespace ElbeDor.Connector.BelnoRa
{
    public static class BelnoRaUtil
    {
        /// <summary>
        /// The date is yyyyMMdd and the time is hhmm. For example, time 1430 gives 14 hours and 30
        /// minutes.
        /// </summary>
        public static DateTime? ToDateTime(this long date, long time = 0)
        {
            // Null is returned only when both values are 0. A date of 0 with a non-zero time fails
            // to parse and throws.
            if (date == 0 && time == 0)
            {
                return null;
            }

            DateTime result;
            if (DateTime.TryParseExact(date.ToString(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result))
            {
                // We have to take the hours and minues from time, which is on the format hhmm
                var hours = Math.Truncate((double)time / 100);
                // Minutes are not checked against 59, so 1275 gives 12 hours plus 75 minutes,
                // which is 13:15.
                var minutes = time - (hours * 100);
                result = result.AddHours(hours);
                result = result.AddMinutes(minutes);
                return result;
            }
            else
            {
                throw new BelnoRaConnectorException(String.Format("Could not convert {0} {1} to date/time.", date, time));
            }
        }

        public static DateTime? ToUtc(this long date, long time)
        {
            var local = ToDateTime(date, time);
            if (local != null)
                return ToUtc(local.Value);
            return null;
        }

        public static DateTime ToUtc(DateTime local)
        {
            // This uses the offset of this machine's time zone at that moment. With an offset of
            // +2h, 14:30 becomes 12:30. DateTime.Kind is left unchanged.
            var offset = TimeZoneInfo.Local.GetUtcOffset(local).Ticks;
            return local.AddTicks(-offset);
        }

        public static DateTime ToLocal(DateTime utc)
        {
            var offset = TimeZoneInfo.Local.GetUtcOffset(utc).Ticks;
            return utc.AddTicks(offset);
        }

        public static long ToDateLong(DateTime? date)
        {
            // Year*10000 + Month*100 + Day, so month 3 and day 5 end in 0305. A null date gives 0.
            if (date != null)
                return 10000 * date.Value.Year + 100 * date.Value.Month + date.Value.Day;
            return 0;
        }
        public static long ToLocalDateLong(this DateTime utc)
        {
            return ToDateLong(ToLocal(utc));
        }
    }
}
