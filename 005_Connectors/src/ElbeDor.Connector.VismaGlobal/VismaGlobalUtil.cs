/*
 * Static helpers that shift DateTime values between local time and UTC by the machine's time zone
 * offset, and convert nullable numbers between types, passing null through unchanged.
 */
using System;
using ElbeDor.Connector.VismaGlobal.Entities;

namespace ElbeDor.Connector.VismaGlobal
{
    public static class VismaGlobalUtil
    {
        /// <summary>
        /// Subtracts the local offset found for the given time, so 12:00 at an offset of +2 hours
        /// gives 10:00; the value's Kind is left unchanged.
        /// </summary>
        public static DateTime ToUtc(DateTime local)
        {
            var ticks = TimeZoneInfo.Local.GetUtcOffset(local).Ticks;
            return local.AddTicks(-ticks);
        }
        public static DateTime ToLocal(DateTime utc)
        {
            var ticks = TimeZoneInfo.Local.GetUtcOffset(utc).Ticks;
            return utc.AddTicks(ticks);
        }

        public static double? ToDouble(decimal? value)
        {
            return value.HasValue ? (double?)value.Value : null;
        }
        public static decimal? ToDecimal(double? value)
        {
            return value.HasValue ? (decimal?)value.Value : null;
        }
        public static double? ToDouble(int? value)
        {
            return value.HasValue ? (double?)value.Value : null;
        }
        /// <summary>
        /// The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
        /// </summary>
        public static int? ToInt(double? value)
        {
            return value.HasValue ? (int?)value.Value : null;
        }
    }
}
