/*
 * Write helpers for rows that use the column metadata in BelnoRaModel. Strings are cut to the
 * column's length, and text input is parsed into the numeric type a column declares before it is
 * written. A null column number makes both Try methods write nothing.
 */
using System;
using Visma.BusinessModel;
using Visma.BusinessModel.Meta;
using Visma.BusinessServices.Wrapper;

namespace ElbeDor.Connector.BelnoRa
{
    public static class RowExtensions
    {
        /// <summary>
        /// Sets a string value to the row.
        /// Gets the max length of the column from the model and
        /// trim the text to the maximum length. 
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public static void TrySetStringValue(this Row row, long? columnNumber, string text)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row");
            }

            // A null column number is skipped silently. Otherwise the maximum length is looked up
            // in BelnoRaModel, which must already hold a Model.
            if (columnNumber.HasValue)
            {
                var maxLength = BelnoRaModel.GetColumnLength(columnNumber.GetValueOrDefault());
                SetStringValue(row, columnNumber.Value, text, maxLength);
            }
        }

        public static void SetStringValue(this Row row, long columnNumber, string text, int maxLength)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row");
            }

            // Null is written as an empty string, and longer text is cut to its first maxLength
            // characters: with maxLength 10, a 15-character text keeps characters 0 to 9.
            if (text == null)
            {
                text = string.Empty;
            }
            else if (text.Length > maxLength)
            {
                text = text.Remove(maxLength);
            }

            row.SetStringValue(columnNumber, text);
        }

        /// <summary>
        /// Gets column data type from model file (contains xml of sql table)
        /// and then tries to convert string value to proper data type and set it to row.
        /// Returns false if conversion fails.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public static bool TrySetValueByColumnDataType(this Row row, long? columnNumber, string text)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row");
            }

            // Returns true only when a value was written. Numeric kinds parse with the matching
            // TryParse, so a Short column given "40000" or a Byte column given "-1" writes nothing
            // and returns false, as does null text.
            if (columnNumber.HasValue)
            {
                var dataType = BelnoRaModel.GetColumnDataType(columnNumber.Value);
                switch (dataType)
                {
                    case DataType.Byte:
                        byte byteValue;
                        if (byte.TryParse(text, out byteValue))
                        {
                            row.SetIntegerValue(columnNumber.Value, byteValue);
                            return true;
                        }
                        break;
                    case DataType.Short:
                        short shortValue;
                        if (short.TryParse(text, out shortValue))
                        {
                            row.SetIntegerValue(columnNumber.Value, shortValue);
                            return true;
                        }
                        break;
                    case DataType.Int:
                        int intValue;
                        if (int.TryParse(text, out intValue))
                        {
                            row.SetIntegerValue(columnNumber.Value, intValue);
                            return true;
                        }
                        break;
                    case DataType.Fixed:
                        long longValue;
                        if (long.TryParse(text, out longValue))
                        {
                            row.SetIntegerValue(columnNumber.Value, longValue);
                            return true;
                        }
                        break;                        
                    // Text goes through TrySetStringValue and is trimmed to the column length,
                    // while Image is written as given without trimming. Both count as success
                    // whatever the text.
                    case DataType.Text:
                        row.TrySetStringValue(columnNumber.Value, text);
                        return true;
                    case DataType.Image:
                        row.SetStringValue(columnNumber.Value, text);
                        return true;
                }
            }

            // Reached for a null column number, a failed parse, or a data type with no case above.
            return false;
        }
    }
}
