using System.Collections.Generic;
using Visma.BusinessModel.Meta;
using System;

namespace ElbeDor.Connector.BelnoRa
{
    /// <remarks>Not thread safe.</remarks>
    public static class BelnoRaModel
    {
        #region Columns information

        /// <summary>
        /// Filled lazily by GetColumn and keyed by column number. Entries are never removed,
        /// including when Model is replaced.
        /// </summary>
        private static readonly Dictionary<long, Column> _columnCache = new Dictionary<long, Column>();

        #endregion

        #region Properties

        private static Model _model;

        /// <summary>
        /// This should be set when client is initialized.
        /// Contains all of the tables and columns in database and
        /// information about them i.e. column name, length/size
        /// and data type.
        /// </summary>
        public static Model Model
        {
            get { return _model; }
            set { _model = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Gets data type of specified column from Model (model is provided when client is initialized).
        /// </summary>
        public static DataType GetColumnDataType(long columnNumber)
        {
            var column = GetColumn(columnNumber);
            return column.Domain.DataType;
        }

        /// <summary>
        /// Gets length of specified column from Model (model is provided when client is initialized).
        /// </summary>
        public static int GetColumnLength(long columnNumber)
        {
            var column = GetColumn(columnNumber);
            return column.Domain.Length;
        }

        /// <summary>
        /// Never returns null: a column is either found in the cache, found in the model and then
        /// cached, or an exception is thrown.
        /// </summary>
        private static Column GetColumn(long columnNumber)
        {
            var column = TryGetColumnFromCache(columnNumber);
            if (column == null)
            {
                column = GetColumnFromModel(columnNumber);
                // Reached only after a cache miss, so in single-threaded use Add never meets a
                // duplicate key.
                _columnCache.Add(columnNumber, column);
            }
            return column;
        }

        private static Column TryGetColumnFromCache(long columnNumber)
        {
            Column column;
            if (_columnCache.TryGetValue(columnNumber, out column))
            {
                return column;
            }
            return null;
        }

        private static Column GetColumnFromModel(long columnNumber)
        {
            // Model must be set before the first lookup of an uncached column. The search is
            // linear, and the first table holding the number wins.
            foreach (var table in Model.TableDictionary.Values)
            {
                Column column;
                if (table.ColumnDictionary.TryGetValue(columnNumber, out column))
                {
                    return column;
                }
            }
            // A missing column is never cached, so every later request for it searches the whole
            // model again.
            string message = string.Format("BelnoRaModel.GetColumnFromModel() could not find column {0}.", columnNumber);
            throw new ArgumentOutOfRangeException("columnNumber", message);
        }
        #endregion
    }
}
