/*
 * Wraps one navigation object that the Visma Global server hands out for a component id, and
 * forwards column reads and writes, filtering, ordering, record fetching and record changes to it.
 * Many calls return an integer status that goes through CheckReturnValue, which turns 0 into true
 * and 4 into false and throws for anything else. The exception message adds the server's error
 * code, the current table name and the active filter. Dispose releases the COM reference, so the
 * instance should not be used afterwards.
 */
using System;
using RG_SRVLib.Interop;

namespace ElbeDor.Connector.VismaGlobal
{
    internal class GlobalComponent : IDisposable
    {
        public IBisComNavigate vismaNavigate { get; private set; }

        /// <summary>
        /// Gets the COM object by indexing the server with componentId and throws on null, so every
        /// other member can rely on vismaNavigate being set.
        /// </summary>
        public GlobalComponent(GlobalServerComponent server, int componentId)
        {
            vismaNavigate = server[componentId];

            if (vismaNavigate == null) throw new VismaGlobalClientException("Couldn't create global component");
        }

        public void Dispose()
        {
            // ReleaseComObject lowers the runtime wrapper's reference count, and once it reaches
            // zero any later call through vismaNavigate fails.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(vismaNavigate);
        }

        internal void SetDefaultValuesActive(int value)
        {
            var ret = vismaNavigate.bcSetDefaultValuesActive(value);
            CheckReturnValue(ret);
        }

        internal void SetInitialValues()
        {
            var ret = vismaNavigate.bcSetInitialValues();

            CheckReturnValue(ret);
        }

        /// <summary>
        /// The getters and setters return or pass values straight through without checking any
        /// status.
        /// </summary>
        public int GetInt(int columnId)
        {
            return vismaNavigate.bcGetInt(columnId);
        }

        public double GetDouble(int columnId)
        {
            return vismaNavigate.bcGetDouble(columnId);
        }

        public string GetStr(int columnId)
        {
            return vismaNavigate.bcGetStr(columnId);
        }

        internal DateTime? GetTimeStamp(int columnId)
        {
            return vismaNavigate.bcGetTimeStamp(columnId);
        }

        internal void SetValueFromStr(int columnId, string value)
        {
            vismaNavigate.bcSetValueFromStr(columnId, value);
        }

        internal void SetInt(int columnId, int value)
        {
            vismaNavigate.bcSetInt(columnId, value);
        }

        internal void SetTimeStamp(int columnId, DateTime value)
        {
            vismaNavigate.bcSetTimeStamp(columnId, value);
        }

        internal void SetOrderStr(string orderBy)
        {
            vismaNavigate.bcSetOrderStr(orderBy);
        }

        internal void SetDouble(int columnId, double value)
        {
            vismaNavigate.bcSetDouble(columnId, value);
        }

        internal void UpdateStr(int columnId, string value)
        {
            // The status is checked but the bool result is dropped, so a status of 4 passes
            // silently here and in the other Update and record methods, while other non-zero codes
            // throw.
            var ret = vismaNavigate.bcUpdateStr(columnId, value);
            CheckReturnValue(ret);
        }

        internal void UpdateDouble(int columnId, double value)
        {
            var ret = vismaNavigate.bcUpdateDouble(columnId, value);
            CheckReturnValue(ret);
        }

        internal void UpdateDate(int columnId, DateTime value)
        {
            // The COM method takes the date by ref, so it gets this method's local copy and the
            // caller's variable is left unchanged.
            var ret = vismaNavigate.bcUpdateDate(columnId, ref value);
            CheckReturnValue(ret);
        }

        internal void UpdateInt(int columnId, int value)
        {
            var ret = vismaNavigate.bcUpdateInt(columnId, value);
            CheckReturnValue(ret);
        }

        internal int GetNoteTableID()
        {
            return vismaNavigate.bcGetNoteTableID();
        }

        internal string GetNoteKeyStr()
        {
            return vismaNavigate.bcGetNoteKeyStr();
        }

        internal string GetTableObjectName(int columnId)
        {
            return vismaNavigate.bcGetTableObjectName(columnId);
        }

        internal string GetObjectName(int columnId)
        {
            return vismaNavigate.bcGetObjectName(columnId);
        }

        internal void AddMoreColumns(int[] columnIDs, int[] foreignKeyIDs)
        {
            // The arrays are boxed into object locals because the COM method takes ref object
            // arguments, and anything it writes back into them is not read.
            object columns = columnIDs;
            object foreignKeys = foreignKeyIDs;
            vismaNavigate.bcAddMoreColumns(ref columns, ref foreignKeys);
        }

        internal void EstablishData()
        {
            // Here 0 means failure, the opposite of CheckReturnValue's rule, and the message names
            // the table of the component's current id.
            if (vismaNavigate.bcEstablishData() == 0) throw new VismaGlobalClientException(string.Format("Failed to EstablishData for {0}", vismaNavigate.bcGetTableName(vismaNavigate.bcGetID())));
        }

        internal void BindData()
        {
            // Only -1 counts as success, and any other value, including 0, throws.
            if (vismaNavigate.bcBindData() != -1) throw new VismaGlobalClientException(string.Format("Failed to BindData for {0}", vismaNavigate.bcGetTableName(vismaNavigate.bcGetID())));
        }

        internal void SetFilterRequeryStr(string strWhereClause)
        {
            var ret = vismaNavigate.bcSetFilterRequeryStr(strWhereClause);
            CheckReturnValue(ret);
        }

        internal bool FetchFirst(bool editable)
        {
            // Passes editable as 1 or 0, and returns false when no record matches (status 4), so a
            // caller can call FetchFirst and then FetchNext until one returns false.
            var ret = vismaNavigate.bcFetchFirst(editable ? 1 : 0);

            return CheckReturnValue(ret);
        }

        internal bool FetchNext(bool editable)
        {
            var ret = vismaNavigate.bcFetchNext(editable ? 1 : 0);

            return CheckReturnValue(ret);
        }

        internal void InitData()
        {
            vismaNavigate.bcInitData();
        }

        internal void IncrementPrimaryKey()
        {
            var ret = vismaNavigate.bcIncrementPrimaryKey();

            CheckReturnValue(ret);
        }

        internal void NewRecord()
        {
            var ret = vismaNavigate.bcNewRecord();

            CheckReturnValue(ret);
        }

        internal void SaveRecord()
        {
            var ret = vismaNavigate.bcSaveRecord();

            CheckReturnValue(ret);
        }

        internal void AddNew()
        {
            var ret = vismaNavigate.bcAddNew();

            CheckReturnValue(ret);
        }

        internal string GetTableName(int tableId)
        {
            return vismaNavigate.bcGetTableName(tableId);
        }

        internal void DeleteEqual()
        {
            var ret = vismaNavigate.bcDeleteEqual();

            CheckReturnValue(ret);
        }

        public string GetErrorMessage(int globalErrorNo)
        {
            var errorMessage = string.Empty;
            try
            {
                errorMessage = vismaNavigate.bcGetMessageText(globalErrorNo);
            }
            catch (Exception)
            {
                // If the message lookup itself throws, this fixed text that includes the raw code
                // is used instead, so building an error message does not throw from here.
                errorMessage = $"Global returned an error code of {globalErrorNo}. Could not find message for the code.";
            }

            return errorMessage;
        }

        public bool CheckReturnValue(int returnValue)
        {
            // For example, 0 returns true, 4 returns false, and 7 throws with the text built by
            // GetErrorMessageForException.
            if (returnValue == 0) return true;
            if (returnValue == 4) //No matching record found
            {
                return false;
            }

            throw new VismaGlobalClientException(GetErrorMessageForException(returnValue));
        }

        public string GetErrorMessageForException(int returnValue)
        {
            var msg = GetErrorMessage(returnValue);

            // These defaults stay if a diagnostic call throws, and the catch keeps any values
            // filled in before the failure, for example a real error number next to an unknown
            // table.
            var ErrorNumber = -1;
            var ErrorMsg = "unknown";
            var ErrorTable = "unknown";
            var ErrorFilter = "unknown";
            try
            {
                vismaNavigate.bcGetErrorCode(out ErrorNumber, out ErrorMsg);
                ErrorTable = vismaNavigate.bcGetTableName(vismaNavigate.bcGetID());
                ErrorFilter = vismaNavigate.bcGetFilterStr();
            }
            catch (Exception)
            {
            }

            return $"ERROR: {ErrorNumber} {ErrorMsg}, MESSAGE: {returnValue} {msg}, TABLE: {ErrorTable}, FILTER: {ErrorFilter}";
        }
    }
}
