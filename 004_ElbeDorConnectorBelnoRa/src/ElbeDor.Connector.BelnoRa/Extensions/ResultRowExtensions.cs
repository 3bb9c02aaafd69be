/*
 * Read helpers for result rows. Date and time columns held as integers are turned into DateTime
 * values through BelnoRaUtil, and any column can be read as a string by first looking up its data
 * type in BelnoRaModel.
 */
using System;
using System.Linq;
using Visma.BusinessModel;
using Visma.BusinessModel.Meta;
using Visma.BusinessServices.Generic;

namespace ElbeDor.Connector.BelnoRa
{
    public static class ResultRowExtensions
    {
        public static DateTime? GetDateTimeUtc(this ResultRow resultRow, long dateColumn, long timeColumn)
        {
            long date;
            long time;

            date = resultRow.GetIntegerValue(dateColumn);
            time = resultRow.GetIntegerValue(timeColumn);

            return BelnoRaUtil.ToUtc(date, time);
        }

        /// <summary>
        /// Lets enum members stand for column numbers; Convert.ToInt64 takes each member's numeric
        /// value.
        /// </summary>
        public static DateTime? GetDateTimeUtc(this ResultRow resultRow, Enum dateColumn, Enum timeColumn)
        {
            return resultRow.GetDateTimeUtc(Convert.ToInt64(dateColumn), Convert.ToInt64(timeColumn));
        }

        /// <summary>
        /// Returns whatever BelnoRaUtil.ToDateTime gives for the integer date, which can be null.
        /// </summary>
        public static DateTime? GetDateTime(this ResultRow resultRow, long dateColumn)
        {
            return BelnoRaUtil.ToDateTime(resultRow.GetIntegerValue(dateColumn));
        }

        /// <summary>
        /// Gets column data type from model file (contains xml of sql table)
        /// and then gets value of that column and converts it to string.
        /// </summary>
        /// <param name="resultRow"></param>
        /// <param name="columnNumber"></param>
        /// <returns></returns>
        /// <exception cref="System.NotSupportedException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        public static string GetStringValueByColumnDataType(this ResultRow resultRow, long columnNumber)
        {
            if (resultRow == null) throw new ArgumentNullException("resultRow");

            // The type comes from BelnoRaModel, so BelnoRaModel.Model must already be set, and an
            // unknown column throws ArgumentOutOfRangeException there.
            var dataType = BelnoRaModel.GetColumnDataType(columnNumber);
            switch (dataType)
            {
                case DataType.Byte:
                case DataType.Short:
                case DataType.Int:
                    return resultRow.GetIntegerValue(columnNumber).ToString();
                // Fixed columns are read as 64-bit values and the other integer kinds through
                // GetIntegerValue. Any data type without a case here throws NotSupportedException.
                case DataType.Fixed:
                    return resultRow.GetInt64Value(columnNumber).ToString();
                case DataType.Text:
                case DataType.Image:
                    return resultRow.GetStringValue(columnNumber);
                default:
                    throw new NotSupportedException(String.Format("Data type {0} is not supported by ResultRowExtensions.GetStringValueByColumnDataType(long columnNumber).", dataType.ToString()));
            }
        }
    }
}
