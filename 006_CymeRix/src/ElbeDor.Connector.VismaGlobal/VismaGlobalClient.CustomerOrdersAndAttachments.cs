/*
 * Writes customer orders and their lines into Visma Global through the order-entry interface,
 * lists orders changed since a given time, and registers file attachments against an order's note
 * record. SaveCustomerOrder either opens an existing order by number and reconciles its lines
 * against the incoming ones, or starts a new order. In both cases it cancels the entry and
 * rethrows on any exception. Line names longer than 100 characters are first split into extra
 * lines by HandleRowWrapping. GetAttachmentId takes a note table id and key of the kind
 * GetCustomerOrderNoteInfo returns, plus a type id of the kind GetAttachmentTypeId returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using RG_SRVLib.Interop;

using ElbeDor.Connector.VismaGlobal.Entities;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {
        /// <summary>
        /// A null customerOrder throws before any component is opened; customerOrderLines is not
        /// checked here, and a null collection fails in HandleRowWrapping's loop.
        /// </summary>
        public void SaveCustomerOrder(CustomerOrder customerOrder, ICollection<CustomerOrderLine> customerOrderLines)
        {
            if (customerOrder == null)
                throw new ArgumentNullException("CustomerOrder");

            using (var global = new GlobalComponent(Server, 25))
            {
                global.EstablishData();
                global.BindData();

                // If the navigate object does not support IBisComOrderEntry, the method throws
                // before anything in Visma has been changed.
                var vismaNavigate = global.vismaNavigate as IBisComOrderEntry;

                if (vismaNavigate == null)
                {
                    throw new VismaGlobalClientException("IBisComOrderEntry couldn't be created");
                }

                // Wrapping runs before either branch, so the update path and the insert path both
                // see the split lines; the lines' Name values may be shortened in place.
                customerOrderLines = HandleRowWrapping(customerOrderLines);

                int ret = 0;
                // A non-empty OrderNo means an existing order is updated; null or empty means a
                // new order is created and takes the number Visma assigns.
                if (!string.IsNullOrEmpty(customerOrder.OrderNo))
                {
                    ret = vismaNavigate.bcFetchExistingOrder(customerOrder.OrderNo);

                    if (ret != 0)
                        throw new VismaGlobalClientException(ret, global.GetErrorMessage(ret));

                    try
                    {
                        UpdateVismaCustomerOrder(global, customerOrder, false);

                        var updatedCustomerOrderLines = new List<CustomerOrderLine>(customerOrderLines);

                        var linesToDelete = new List<int>();

                        int i = 1;
                        // Lines are walked from the last index down to 0, so linesToDelete is
                        // filled in descending order, and deleting in that order never shifts a
                        // line still waiting to be deleted.
                        i = vismaNavigate.bcGetNoOfLines() - 1;
                        for (; i >= 0; --i)
                        {
                            vismaNavigate.bcChangeLine(i);
                            // The line's stored GUID is the key for pairing it with an incoming
                            // line; a Visma line with no match is marked for deletion instead of
                            // changed.
                            string dalverenGUID = global.GetStr(9324);

                            var customerOrderLine = GetCustomerOrderLine(updatedCustomerOrderLines, dalverenGUID);

                            if (customerOrderLine == null)
                            {
                                linesToDelete.Add(i);
                                continue;
                            }

                            UpdateVismaCustomerOrderLine(global, customerOrderLine, false);

                            ValidateLine(vismaNavigate);

                            // Reading the validated line back puts the values Visma stored into
                            // the caller's entity.
                            ReadCustomerOrderLine(global, customerOrderLine);

                            // Removing matched lines leaves only the incoming lines with no Visma
                            // counterpart, and the next loop appends those as new lines.
                            updatedCustomerOrderLines.Remove(customerOrderLine);
                        }

                        // New lines start at the current line count, after all existing ones; with
                        // 3 existing lines, the first new line goes to index 3.
                        i = vismaNavigate.bcGetNoOfLines();
                        foreach (var customerOrderLine in updatedCustomerOrderLines)
                        {
                            vismaNavigate.bcChangeLine(i);

                            customerOrderLine.OrderNo = customerOrder.OrderNo;
                            UpdateVismaCustomerOrderLine(global, customerOrderLine, false);

                            ValidateLine(vismaNavigate);

                            ReadCustomerOrderLine(global, customerOrderLine);
                            ++i;
                        }

                        // Deletions run after the appends; appended lines sit above every index in
                        // linesToDelete, so they are not affected.
                        foreach (int iDel in linesToDelete)
                        {
                            global.CheckReturnValue(vismaNavigate.bcDeleteLine(iDel));
                        }
                        
                        // The order is saved only after all lines are updated, appended and
                        // removed; any exception thrown up to this point cancels the edit in the
                        // catch below.
                        global.CheckReturnValue(vismaNavigate.bcSaveAndFinish());
                    }
                    catch (Exception)
                    {
                        vismaNavigate.bcCancelOrder();
                        throw;
                    }
                }
                else
                {
                    vismaNavigate.bcInitNewOrder("");
                    try
                    {
                        // The value of field 2113, read right after bcInitNewOrder, becomes
                        // customerOrder.OrderNo, and each line below is stamped with it.
                        customerOrder.OrderNo = global.GetStr(2113);
                        UpdateVismaCustomerOrder(global, customerOrder, false);
                        ReadCustomerOrder(global, customerOrder);

                        // On a new order, lines are written from index 0 upward in the order of
                        // the wrapped collection.
                        int i = 0;
                        foreach (var customerOrderLine in customerOrderLines)
                        {
                            vismaNavigate.bcChangeLine(i);

                            customerOrderLine.OrderNo = customerOrder.OrderNo;
                            UpdateVismaCustomerOrderLine(global, customerOrderLine, false);

                            ValidateLine(vismaNavigate);

                            ReadCustomerOrderLine(global, customerOrderLine);
                            ++i;
                        }

                        global.CheckReturnValue(vismaNavigate.bcSaveAndFinish());
                    }
                    catch (Exception)
                    {
                        vismaNavigate.bcCancelAndFinish();
                        throw;
                    }
                }
            }
        }

        public ICollection<CustomerOrder> GetCustomerOrdersChangedSince(DateTime fromUtc, bool asMaster)
        {
            // Converts the UTC argument to this machine's local zone before it goes into the SQL
            // text; a DateTime whose Kind is Local makes ConvertTimeFromUtc throw
            // ArgumentException. The format below drops fractional seconds, so 10:15:30.900
            // becomes 10:15:30 and the whole starting second is included.
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);
            using (var global = new GlobalComponent(Server, 203))
            {
                global.EstablishData();
                global.BindData();

                string filter;
                // asMaster selects orders whose field 9323 is non-empty, compared on field 4994
                // with a fallback to 4992 when it is null; otherwise only orders with a null or
                // empty 9323 are returned, compared on 4992 alone. Invariant culture and style 121
                // keep the date text and its parsing independent of locale settings.
                if (asMaster)
                {
                    filter = string.Format(CultureInfo.InvariantCulture,
                    @" IsNull({0}, {1}) >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121) 
                    and IsNull({3}, '') <> '' ",
                    global.GetTableObjectName(4994),
                    global.GetTableObjectName(4992),
                    fromUtc,
                    global.GetTableObjectName(9323));
                }
                else
                {
                    filter = string.Format(CultureInfo.InvariantCulture,
                    @" {0} >= convert(datetime, '{1:yyyy-MM-dd HH:mm:ss}', 121) 
                    and IsNull({2}, '') = '' ",
                    global.GetTableObjectName(4992),
                    fromUtc,
                    global.GetTableObjectName(9323));
                }

                global.SetFilterRequeryStr(filter);
                var outputCollection = new List<CustomerOrder>();
                // When FetchFirst finds nothing, the result is an empty list, not null.
                if (global.FetchFirst(false))
                {
                    do
                    {
                        var customerOrder = new CustomerOrder();
                        ReadCustomerOrder(global, customerOrder);
                        outputCollection.Add(customerOrder);
                    } while (global.FetchNext(false));
                }

                return outputCollection;
            }
        }

        /// <summary>
        /// Returns the same collection untouched when no Name exceeds 100 characters. Otherwise it
        /// builds a new list in which each original line is followed by extra lines holding only
        /// the overflow text. Example: a 130-character name whose last space before position 100 is
        /// at index 80 becomes the original line with 80 characters plus one new line with the
        /// remaining 49.
        /// </summary>
        private ICollection<CustomerOrderLine> HandleRowWrapping(ICollection<CustomerOrderLine> customerOrderLines)
        {
            var wrappingNeeded = false;
            foreach (var cOL in customerOrderLines)
            {
                if ((cOL.Name ?? string.Empty).Length > 100)
                {
                    wrappingNeeded = true;
                }
            }
            if (!wrappingNeeded)
            {
                return customerOrderLines;
            }
            var newRows = new List<CustomerOrderLine>();

            foreach (var cOL in customerOrderLines)
            {
                var strRest = "";
                // The ref on cOL.Name shortens the original line's Name in place and turns a null
                // Name into an empty string, for every line once wrapping is needed.
                SplitString(100, ref cOL.Name, out strRest);
                newRows.Add(cOL);
                while (strRest.Length > 0)
                {
                    var strWorking = strRest;
                    SplitString(100, ref strWorking, out strRest);
                    // Continuation lines carry only Name; their OrderNo is set later by
                    // SaveCustomerOrder.
                    var anotherCOL = new CustomerOrderLine
                    {
                        Name = strWorking
                    };

                    newRows.Add(anotherCOL);
                }
            }
            return newRows;
        }

        #region Global utilities
        /// <summary>
        /// Finds the order whose field 2113 equals orderNo and returns that record's note table id
        /// and key string through the ref parameters; it throws when no order matches. Single
        /// quotes are doubled so the number can sit inside an SQL string literal, and a null
        /// orderNo is searched as an empty string.
        /// </summary>
        void GetCustomerOrderNoteInfo(string orderNo, ref int noteTableId, ref string keyValue)
        {
            using (var global = new GlobalComponent(Server, 203))
            {
                global.EstablishData();
                global.BindData();
                string sqlFilter;
                sqlFilter = global.GetTableObjectName(2113);
                sqlFilter += " = '" + (orderNo ?? string.Empty).Replace("'", "''") + "'";
                global.SetFilterRequeryStr(sqlFilter);
                if (!global.FetchFirst(false))
                    throw new VismaGlobalClientException(string.Format("Customer order {0} not found", orderNo));
                noteTableId = global.GetNoteTableID();
                keyValue = global.GetNoteKeyStr();
            }
        }

        /// <summary>
        /// Looks up the attachment type by extension and creates it if none exists. Either way the
        /// id is read from field 40040 of the current record, so a new type yields the id assigned
        /// on save.
        /// </summary>
        int GetAttachmentTypeId(string strOrigFileExt)
        {
            using (var global = new GlobalComponent(Server, 1139))
            {
                global.EstablishData();
                global.BindData();
                global.SetInitialValues();

                string sqlFilter;
                sqlFilter = global.GetTableObjectName(40042);
                sqlFilter += " LIKE '" + (strOrigFileExt ?? string.Empty).Replace("'", "''") + "'";
                global.SetFilterRequeryStr(sqlFilter);

                if (!global.FetchFirst(false))
                {
                    global.NewRecord();
                    global.UpdateStr(40042, strOrigFileExt);
                    global.SaveRecord();
                }
                return global.GetInt(40040);
            }
        }

        /// <summary>
        /// Builds the storage path from the table name of noteTableId, a backslash, the extension
        /// and a trailing backslash; table "T" with extension "pdf" gives "T\pdf\". The path is
        /// returned through attachmentsLocationPath and stored on a new attachment record. That
        /// record is saved before the link so its id, from field 40031, can go into the link row
        /// with the note key and table id.
        /// </summary>
        int GetAttachmentId(ref string attachmentsLocationPath,
            string attachmentFileName,
            string attachmentFileExtension,
            int attachmentTypeId,
            int noteTableId,
            string keyValueStr)
        {
            using (var attachment = new GlobalComponent(Server, 1138))
            {
                attachment.EstablishData();
                attachment.BindData();

                using (var attachmentLink = new GlobalComponent(Server, 1140))
                {
                    attachmentLink.EstablishData();
                    attachmentLink.BindData();

                    attachmentsLocationPath = attachmentLink.GetTableName(noteTableId) + @"\" + attachmentFileExtension + @"\";

                    attachment.SetInitialValues();
                    attachment.NewRecord();
                    attachment.UpdateStr(40032, attachmentFileName);
                    attachment.UpdateStr(40033, attachmentsLocationPath);
                    attachment.UpdateInt(40034, attachmentTypeId);
                    attachment.SaveRecord();

                    int attachmentId = attachment.GetInt(40031);

                    // The link record is reset, filled and written with AddNew, with no separate
                    // SaveRecord.
                    attachmentLink.InitData();
                    attachmentLink.SetInt(40054, attachmentId);
                    attachmentLink.SetValueFromStr(40053, keyValueStr);
                    attachmentLink.SetInt(40052, noteTableId);
                    attachmentLink.AddNew();

                    return attachmentId;
                }
            }
        }
        #endregion
    }
}
