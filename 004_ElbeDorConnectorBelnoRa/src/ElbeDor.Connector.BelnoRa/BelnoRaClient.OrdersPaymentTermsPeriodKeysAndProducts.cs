/*
 * Maps orders and their lines between the connector's entity objects and the business-system order
 * tables, and looks up payment terms, period keys and products. Reading starts in NewOrderFrom,
 * which builds an Order from a header result row and then calls NewOrderLineFrom for each child
 * line row. Writing runs the other way: the order-level SetRowData fills the header row and ends
 * by calling AddOrderLines, which joins the line table and adds note rows, one row per order line
 * through the line-level SetRowData, and extra text-only rows for long descriptions. Several
 * column numbers and switches are derived from configuration whenever they are read, and
 * OrderLineDescriptionOnOwnLine is cached after its first read, so a bad setting shows up as a
 * BelnoRaConnectorException only when that property is used. Each lookup opens and disposes its
 * own BelnoRaConnection, and the lookups by number, key, product number or guid return null for a
 * zero or empty argument without querying.
 */
using System;
using System.Collections.Generic;
using ElbeDor.Connector.BelnoRa.Entities;
using C = Visma.BusinessModel.C;
using Visma.BusinessServices.Wrapper;
using Visma.BusinessServices.Generic;
using Visma.BusinessModel;
using ElbeDor.Connector;
using Product = ElbeDor.Connector.BelnoRa.Entities.Product;

namespace ElbeDor.Connector.BelnoRa
{
    public partial class BelnoRaClient : Connector.VismaClient, IBelnoRaClient
    {
        #region Order-methods

        /// <summary>
        /// Builds an Order from one header result row, including every line found in its joined
        /// order-line child result set.
        /// </summary>
        private Order NewOrderFrom(ResultRow resultRow)
        {
            var order = new Order();
            order.No = resultRow.GetIntegerValue(C.Order.OrderNo);
            // The guid, department, project and order-number columns are resolved through
            // configurable column numbers rather than fixed C.Order members, so the same mapping
            // serves differently set-up databases.
            order.Guid = resultRow.GetStringValue(OrderGuidColumnNumber);
            order.CustomerNo = resultRow.GetIntegerValue(C.Order.OrderCustomerNo);

            // The department column may hold text or a number depending on configuration; reading
            // it with the wrong getter would give the wrong value, so the configured data type
            // picks the getter.
            if(this.DepartmentNoColumnDataType == typeof(string))
            {
                order.DepartmentNo = resultRow.GetStringValue(OrderDepartmentColumnNumber);
            }
            else
            {
                order.DepartmentNo = resultRow.GetIntegerValue(OrderDepartmentColumnNumber);
            }
            
            order.LanguageNo = resultRow.GetIntegerValue(C.Order.OrderLanguageNo);
            order.CurrencyNo = resultRow.GetIntegerValue(C.Order.OrderCurrencyNo);
            // Order and due dates are stored as integers in the table and converted here by
            // BelnoRaUtil; SetRowData writes them back through BelnoRaUtil.ToDateLong.
            order.OrderDate = BelnoRaUtil.ToDateTime(resultRow.GetIntegerValue(C.Order.OrderOrderDate));
            order.DueDate = BelnoRaUtil.ToDateTime(resultRow.GetIntegerValue(C.Order.OrderDueDate));
            order.InvoiceNumber = resultRow.GetStringValue(C.Order.OrderInvoiceNumber);
            order.Cid = resultRow.GetStringValue(C.Order.OrderCid);
            order.PaymentTermNo = resultRow.GetIntegerValue(C.Order.OrderTermsNo);
            order.OurReference = resultRow.GetStringValue(C.Order.OrderReferenceOur);
            order.YourReference = resultRow.GetStringValue(C.Order.OrderReferenceYour);
            order.ContactAssociateNo = resultRow.GetIntegerValue(C.Order.OrderSenderAssociateNo);
            order.EmployeeNo = resultRow.GetIntegerValue(C.Order.OrderSalesPersonNo);
            order.Official = resultRow.GetIntegerValue(C.Order.OrderInvoiceRecipientNo);
            order.Addressline1 = resultRow.GetStringValue(C.Order.OrderDeliveryAddress1);
            order.Addressline2 = resultRow.GetStringValue(C.Order.OrderDeliveryAddress2);
            order.Addressline3 = resultRow.GetStringValue(C.Order.OrderDeliveryAddress3);
            order.Addressline4 = resultRow.GetStringValue(C.Order.OrderDeliveryAddress4);
            order.PostCode = resultRow.GetStringValue(C.Order.OrderDeliveryPostalCode);
            order.PostalArea = resultRow.GetStringValue(C.Order.OrderDeliveryPostalArea);
            order.CountryNo = resultRow.GetIntegerValue(C.Order.OrderDeliveryCountryNo);
            order.OrderType = resultRow.GetIntegerValue(C.Order.OrderDocType);

            // The change timestamp is combined from the separate export date and export time
            // columns and read as UTC.
            order.ChangedDateTime = resultRow.GetDateTimeUtc(C.Order.OrderExportDate, C.Order.OrderExportTime);

            if (ProjectNoColumnDataType == typeof(string))
            {
                order.ProjectNo = resultRow.GetStringValue(OrderProjectColumnNumber);
            }
            else
            {
                order.ProjectNo = resultRow.GetIntegerValue(OrderProjectColumnNumber);
            }            

            // The order-number column is optional; when it is not configured OrderNumber keeps the
            // value it gets from the Order constructor.
            if (OrderNumberColumnNumber.HasValue)
            {
                order.OrderNumber = resultRow.GetStringValueByColumnDataType(OrderNumberColumnNumber.Value);
            }

            // The header row must have been fetched with the order-line table joined, since every
            // line is read from that child result set.
            var orderLinesResultRows = resultRow.GetChildResultSet(T.OrderRow).ResultRows;

            foreach (var orderLinesResultRow in orderLinesResultRows)
            {
                var orderLine = NewOrderLineFrom(orderLinesResultRow);
                order.OrderLines.Add(orderLine);
            }

            return order;
        }

        /// <summary>
        /// Writes an Order into a header row; adding selects insert behaviour, and the order lines
        /// are appended only after all header columns are set.
        /// </summary>
        private void SetRowData(Row row, Order order, bool adding)
        {
            // A new order gets a number suggested by the system and a fixed document type of 2,
            // while an update keeps the document type already stored on the Order.
            if (adding)
            {
                row.SuggestValue(C.Order.OrderNo);
                row.SetIntegerValue(C.Order.OrderDocType, 2);
            }
            else
            {
                row.SetIntegerValue(C.Order.OrderDocType, order.OrderType);
            }

            row.SetStringValue(OrderGuidColumnNumber, order.Guid);
            row.SetIntegerValue(C.Order.OrderCustomerNo, order.CustomerNo);

            // Mirrors the read in NewOrderFrom: with a text department column the value is written
            // as a string, otherwise it is converted to a 64-bit integer.
            if (this.DepartmentNoColumnDataType == typeof(string))
            {
                row.SetStringValue(OrderDepartmentColumnNumber, Convert.ToString(order.DepartmentNo));
            }
            else
            {
                row.SetIntegerValue(OrderDepartmentColumnNumber, Convert.ToInt64(order.DepartmentNo));
            }
            
            row.SetIntegerValue(C.Order.OrderLanguageNo, order.LanguageNo);
            row.SetIntegerValue(C.Order.OrderCurrencyNo, order.CurrencyNo);
            row.SetIntegerValue(C.Order.OrderOrderDate, BelnoRaUtil.ToDateLong(order.OrderDate));
            row.SetIntegerValue(C.Order.OrderTermsNo, order.PaymentTermNo);
            row.SetStringValue(C.Order.OrderReferenceOur, order.OurReference);
            row.SetStringValue(C.Order.OrderReferenceYour, order.YourReference);
            row.SetIntegerValue(C.Order.OrderSenderAssociateNo, order.ContactAssociateNo);
            row.SetIntegerValue(C.Order.OrderSalesPersonNo, order.EmployeeNo);
            row.SetIntegerValue(C.Order.OrderInvoiceRecipientNo, order.Official);

            if (SenderEmployeeColumnNumber.HasValue)
            {
                row.SetIntegerValue(SenderEmployeeColumnNumber.Value, order.Official);
            }
            
            row.SetStringValue(C.Order.OrderDeliveryAddress1, order.Addressline1);
            row.SetStringValue(C.Order.OrderDeliveryAddress2, order.Addressline2);
            row.SetStringValue(C.Order.OrderDeliveryAddress3, order.Addressline3);
            row.SetStringValue(C.Order.OrderDeliveryAddress4, order.Addressline4);
            row.SetStringValue(C.Order.OrderDeliveryPostalCode, order.PostCode);
            row.SetStringValue(C.Order.OrderDeliveryPostalArea, order.PostalArea);
            row.SetIntegerValue(C.Order.OrderDeliveryCountryNo, order.CountryNo);
            if(ProjectNoColumnDataType == typeof(string))
            {
                row.SetStringValue(OrderProjectColumnNumber, Convert.ToString(order.ProjectNo));
            }
            else
            {
                row.SetIntegerValue(OrderProjectColumnNumber, Convert.ToInt64(order.ProjectNo));
            }

            // Writes the order number only when the column and value allow it, so orders without a
            // configured order-number column are still saved.
            row.TrySetValueByColumnDataType(OrderNumberColumnNumber, order.OrderNumber);            
            row.SetIntegerValue(C.Order.OrderDueDate, BelnoRaUtil.ToDateLong(order.DueDate));

            // Lines are added last, after every header column has been set on this row.
            AddOrderLines(row, order);
        }

        /// <summary>
        /// Adds all line rows under the header row in a fixed sequence: note text, a blank
        /// separator, the real order lines with any description overflow, then a blank line and the
        /// closing notes.
        /// </summary>
        private void AddOrderLines(Row row, Order order)
        {
            // Joins the order-line table to the header row, so every row added through this
            // handler is created as a line of this order.
            var orderLineTable = row.JoinTable(T.OrderRow);

            // The product for note lines is fetched and checked before any row is added, so a
            // product number that cannot be found throws before the order gets partial lines; with
            // an empty product number the note lines carry no product.
            Product orderProduct = null;
            if (ShouldTransferInvoiceNotes && ProductNoForInvoiceNotes.Length > 0)
            {
                orderProduct = GetProductByNo(ProductNoForInvoiceNotes);
                if (orderProduct == null)
                {
                    throw new BelnoRaConnectorException(string.Format("The product '{0}' could not be found.", ProductNoForInvoiceNotes));
                }
            }

            // Leading notes and notes placed before the invoice rows each become one or more text
            // rows, and a single blank row follows if either of them produced text.
            if (ShouldTransferInvoiceNotes)
            {
                var addEmpty = false;
                if (!String.IsNullOrEmpty(order.Notes))
                {
                    AddRemainingTextToNewOrderLines(orderLineTable, row, order.Notes, orderProduct);
                    addEmpty = true;
                }

                if (!String.IsNullOrEmpty(order.NotesBeforeInvoiceRows))
                {
                    AddRemainingTextToNewOrderLines(orderLineTable, row, order.NotesBeforeInvoiceRows, orderProduct);
                    addEmpty = true;
                }

                if (addEmpty)
                {
                    AddEmptyLine(orderLineTable, row);
                }
            }

            // Each line's Description is shortened or cleared while its rows are written and
            // restored afterwards, so the caller's Order object comes out unchanged.
            foreach (var orderLine in order.OrderLines)
            {
                var originalDescription = orderLine.Description;

                string remainingDescription;

                // With descriptions on their own line, the product row gets no text at all and the
                // whole description goes to the text rows that follow it; the line-level
                // SetRowData skips the text column in this mode.
                if (OrderLineDescriptionOnOwnLine)
                {
                    remainingDescription = orderLine.Description;
                    orderLine.Description = string.Empty;
                }
                else
                {
                    // Otherwise the first part of the description, as cut by SplitString to
                    // OrderLineDescriptionColumnLength, stays on the product row and the rest is
                    // returned in remainingDescription.
                    SplitString(OrderLineDescriptionColumnLength, ref orderLine.Description, out remainingDescription);
                }
                
                var newRow = orderLineTable.AddRow();
                SetRowData(newRow, order, orderLine, row);

                // The overflow text is added as text-only rows directly after its product row,
                // with no product set on them.
                AddRemainingTextToNewOrderLines(orderLineTable, row, remainingDescription);

                orderLine.Description = originalDescription;
            }

            // Notes after the invoice rows are only written when note transfer is switched on and
            // the text is not empty, and are separated from the order lines by a blank row.
            if (ShouldTransferInvoiceNotes && !String.IsNullOrEmpty(order.NotesAfterInvoiceRows))
            {
                AddEmptyLine(orderLineTable, row);
                AddRemainingTextToNewOrderLines(orderLineTable, row, order.NotesAfterInvoiceRows, orderProduct);
            }
        }

        /// <summary>
        /// Writes text as successive rows of the line table, each holding the next part cut by
        /// SplitString, optionally tagged with a product number, until no text remains.
        /// </summary>
        private void AddRemainingTextToNewOrderLines(TableHandler orderLineTable, Row row, string remainingDescription, Product product = null)
        {
            // The loop ends only once SplitString leaves an empty remainder; an empty input string
            // adds no rows.
            while (remainingDescription.Length > 0)
            {
                var description = remainingDescription;
                // description starts as the whole remaining text; SplitString shortens it to the
                // part for this row and puts the rest back into remainingDescription for the next
                // pass.
                SplitString(OrderLineDescriptionColumnLength, ref description, out remainingDescription);

                var newRow = orderLineTable.AddRow();

                // Setting the product first lets note rows be tied to the configured notes
                // product; text-overflow rows from order lines pass no product and stay plain
                // text.
                if (product != null)
                {
                    var productAssignment = newRow.SetStringValue(C.OrderLine.OrderLineProductNo, product.No);
                    productAssignment.Operation.EscalateErrorToOperation = row;
                }

                // Errors from these assignments are routed to the header row's operation, the same
                // as for every other line value written in this file.
                var assignment = newRow.SetStringValue(C.OrderLine.OrderLineTextCells, description);
                assignment.Operation.EscalateErrorToOperation = row;
            }
        }

        /// <summary>
        /// Adds a line row whose text column is set to an empty string, used as a visual separator
        /// between note blocks and order lines.
        /// </summary>
        private void AddEmptyLine(TableHandler orderLineTable, Row row)
        {
            var assignment = orderLineTable.AddRow().SetStringValue(C.OrderLine.OrderLineTextCells, string.Empty);
            assignment.Operation.EscalateErrorToOperation = row;
        }

        /// <summary>
        /// Resolves the order-line project column by parsing the name of the configured project
        /// table as a C.OrderLine member, ignoring case; a table name with no matching member makes
        /// Enum.Parse throw.
        /// </summary>
        private long OrderLineProjectColumnNumber
        {
            get
            {
                string tableName = ProjectTable.ToString();
                return (int)(C.OrderLine)Enum.Parse(typeof(C.OrderLine), tableName, true);
            }
        }

        /// <summary>
        /// Resolves the order-line department column the same way, from the name of the configured
        /// department table.
        /// </summary>
        private long OrderLineDepartmentColumnNumber
        {
            get
            {
                string tableName = DepartmentTable.ToString();
                return (int)(C.OrderLine)Enum.Parse(typeof(C.OrderLine), tableName, true);
            }
        }

        /// <summary>
        /// True only for the configuration text "true" or "yes" in any letter case; for example
        /// "YES" gives true, while "1", an empty value or a missing value give false.
        /// </summary>
        private bool ShouldTransferInvoiceRowCost
        {
            get
            {
                var value = (Configuration.TransferInvoiceRowCost ?? "").ToLower();
                return value == "true" || value == "yes";
            }
        }

        /// <summary>
        /// Tax code written on every line of a tax-free order; it is only read for such orders, so
        /// a missing setting fails only when a tax-free order is saved.
        /// </summary>
        private int ReverseChargeTaxCode
        {
            get
            {
                // Any text that parses as an int is accepted, and anything else, including an
                // empty or missing value, throws with guidance for the setting.
                if (int.TryParse(Configuration.BelnoRaApiReverseChargeTaxCode, out int value))
                    return value;

                throw new BelnoRaConnectorException("Please, add value for BelnoRaApiReverseChargeTaxCode with correct value (e.g. 4) to configuration.");
            }
        }

        /// <summary>
        /// Decides whether order-line descriptions are written on separate text rows instead of on
        /// the product row; "true" or "yes" in any case switches it on.
        /// </summary>
        private bool OrderLineDescriptionOnOwnLine
        {
            get
            {
                // The setting is read and stored in _OrderLineDescriptionOnOwnLine on first use,
                // so later configuration changes are not seen by this client instance.
                if (!_OrderLineDescriptionOnOwnLine.HasValue)
                {
                    var value = (Configuration.BelnoRaApiOrderLineDescriptionOnOwnLine ?? String.Empty).ToLower();
                    this._OrderLineDescriptionOnOwnLine = (value == "true" || value == "yes");
                }

                return this._OrderLineDescriptionOnOwnLine.Value;
            }
        }

        /// <summary>
        /// Projects the order-line columns that NewOrderLineFrom reads; both lists must be kept in
        /// step, including the project and department columns resolved from configuration.
        /// </summary>
        private void AddOrderLineResultColumns(ProjectionTable projection)
        {
            projection.AddColumn(C.OrderLine.OrderLineOrderNo);
            projection.AddColumn(C.OrderLine.OrderLineLineNo);
            projection.AddColumn(C.OrderLine.OrderLineProductNo);
            projection.AddColumn(C.OrderLine.OrderLineTextCells);
            projection.AddColumn(C.OrderLine.OrderLineInvoicedQuantity);
            projection.AddColumn(C.OrderLine.OrderLinePeriodKey);
            projection.AddColumn(C.OrderLine.OrderLineUnitNo);
            projection.AddColumn(C.OrderLine.OrderLineProductPricePerUnit);
            projection.AddColumn(C.OrderLine.OrderLineProductCostPerUnit);
            projection.AddColumn(C.OrderLine.OrderLineMaximumAmount);
            projection.AddColumn(C.OrderLine.OrderLineExportDate);
            projection.AddColumn(C.OrderLine.OrderLineExportTime);
            // The project and department columns are numbers worked out from configuration, so
            // they are added here as computed values rather than as fixed C.OrderLine members.
            projection.AddColumn(OrderLineProjectColumnNumber);            
            projection.AddColumn(C.OrderLine.OrderLineEmployeeNo);
            projection.AddColumn(OrderLineDepartmentColumnNumber);
            projection.AddColumn(C.OrderLine.OrderLineDeliveryDate);
        }

        /// <summary>
        /// Builds an OrderLine from one line result row, choosing string or integer getters for
        /// project and department to match their configured column types.
        /// </summary>
        private OrderLine NewOrderLineFrom(ResultRow resultRow)
        {
            var orderLine = new OrderLine();

            orderLine.OrderNo = resultRow.GetIntegerValue(C.OrderLine.OrderLineOrderNo);
            orderLine.LineNo = resultRow.GetIntegerValue(C.OrderLine.OrderLineLineNo);
            orderLine.ProductNo = resultRow.GetStringValue(C.OrderLine.OrderLineProductNo);
            orderLine.Description = resultRow.GetStringValue(C.OrderLine.OrderLineTextCells);
            orderLine.Quantity = resultRow.GetDecimalValue(C.OrderLine.OrderLineInvoicedQuantity);
            orderLine.PeriodKey = resultRow.GetIntegerValue(C.OrderLine.OrderLinePeriodKey);
            orderLine.UnitNo = resultRow.GetIntegerValue(C.OrderLine.OrderLineUnitNo);
            orderLine.Price = resultRow.GetDecimalValue(C.OrderLine.OrderLineProductPricePerUnit);
            orderLine.Cost = resultRow.GetDecimalValue(C.OrderLine.OrderLineProductCostPerUnit);
            orderLine.OutstandingAmount = resultRow.GetDecimalValue(C.OrderLine.OrderLineMaximumAmount);
            // As for the header, the line's change timestamp is combined from its export date and
            // export time columns as UTC.
            orderLine.ChangedDateTime = resultRow.GetDateTimeUtc(C.OrderLine.OrderLineExportDate, C.OrderLine.OrderLineExportTime);

            if (ProjectNoColumnDataType == typeof(string))
            {
                orderLine.ProjectNo = resultRow.GetStringValue(OrderLineProjectColumnNumber);
            }
            else
            {
                orderLine.ProjectNo = resultRow.GetIntegerValue(OrderLineProjectColumnNumber);
            }            

            orderLine.EmployeeNo = resultRow.GetIntegerValue(C.OrderLine.OrderLineEmployeeNo);

            if(DepartmentNoColumnDataType == typeof(string))
            {
                orderLine.DepartmentNo = resultRow.GetStringValue(OrderLineDepartmentColumnNumber);
            }
            else
            {
                orderLine.DepartmentNo = resultRow.GetIntegerValue(OrderLineDepartmentColumnNumber);
            }

            orderLine.TransactionDate = BelnoRaUtil.ToDateTime(resultRow.GetIntegerValue(C.OrderLine.OrderLineDeliveryDate));
            
            return orderLine;
        }

        /// <summary>
        /// Writes one order line into a new line row; every assignment routes its errors to the
        /// header row so a failing line is reported against the whole order.
        /// </summary>
        private void SetRowData(Row row, Order order, OrderLine orderLine, Row orderRow)
        {
            // The line number is suggested by the system rather than taken from the OrderLine.
            var assignment = row.SuggestValue(C.OrderLine.OrderLineLineNo);
            assignment.Operation.EscalateErrorToOperation = orderRow;
            assignment = row.SetStringValue(C.OrderLine.OrderLineProductNo, orderLine.ProductNo);
            assignment.Operation.EscalateErrorToOperation = orderRow;

            // When descriptions go on their own rows, AddOrderLines has already cleared
            // Description and moved the text to following rows, so the text column is left
            // untouched here.
            if (!OrderLineDescriptionOnOwnLine)
            {
                assignment = row.SetStringValue(C.OrderLine.OrderLineTextCells, orderLine.Description);
                assignment.Operation.EscalateErrorToOperation = orderRow;
            }

            assignment = row.SetDecimalValue(C.OrderLine.OrderLineInvoicedQuantity, orderLine.Quantity);
            assignment.Operation.EscalateErrorToOperation = orderRow;
            // The project value is written as text or as a 64-bit integer to match the configured
            // column type, and the next statement applies to whichever assignment was made.
            if(ProjectNoColumnDataType == typeof(string))
            {
                assignment = row.SetStringValue(OrderLineProjectColumnNumber, Convert.ToString(orderLine.ProjectNo));
            }
            else
            {
                assignment = row.SetIntegerValue(OrderLineProjectColumnNumber, Convert.ToInt64(orderLine.ProjectNo));
            }
            
            assignment.Operation.EscalateErrorToOperation = orderRow;
            assignment = row.SetIntegerValue(C.OrderLine.OrderLineEmployeeNo, orderLine.EmployeeNo);
            assignment.Operation.EscalateErrorToOperation = orderRow;

            if(DepartmentNoColumnDataType == typeof(string))
            {
                assignment = row.SetStringValue(OrderLineDepartmentColumnNumber, Convert.ToString(orderLine.DepartmentNo));
            }
            else
            {
                assignment = row.SetIntegerValue(OrderLineDepartmentColumnNumber, Convert.ToInt64(orderLine.DepartmentNo));
            }
            
            assignment.Operation.EscalateErrorToOperation = orderRow;

            assignment = row.SetIntegerValue(C.OrderLine.OrderLineDeliveryDate, BelnoRaUtil.ToDateLong(orderLine.TransactionDate));
            assignment.Operation.EscalateErrorToOperation = orderRow;

            // Tax-free orders get the configured reverse-charge code on every line and other
            // orders get 0; reading ReverseChargeTaxCode can throw if the setting is not an
            // integer.
            int reverseChargeCode = order.IsTaxFree
                ? ReverseChargeTaxCode
                : 0;

            assignment = row.SetIntegerValue(C.OrderLine.OrderLineTaxCode, reverseChargeCode);
            assignment.Operation.EscalateErrorToOperation = orderRow;

            assignment = row.SetIntegerValue(C.OrderLine.OrderLineUnitNo, orderLine.UnitNo);
            assignment.Operation.EscalateErrorToOperation = orderRow;

            assignment = row.SetIntegerValue(C.OrderLine.OrderLinePeriodKey, orderLine.PeriodKey);
            assignment.Operation.EscalateErrorToOperation = orderRow;

            assignment = row.SetDecimalValue(C.OrderLine.OrderLineProductPricePerUnit, orderLine.Price);
            assignment.Operation.EscalateErrorToOperation = orderRow;

            // Cost per unit is only sent when TransferInvoiceRowCost is switched on; otherwise the
            // cost column is not set by this method.
            if (ShouldTransferInvoiceRowCost)
            {
                assignment = row.SetDecimalValue(C.OrderLine.OrderLineProductCostPerUnit, orderLine.Cost);
                assignment.Operation.EscalateErrorToOperation = orderRow;
            }
        }

        #endregion Order-methods

        #region PaymentTerm-methods

        /// <summary>
        /// Looks up one payment term by number; a number of 0 returns null without opening a
        /// connection.
        /// </summary>
        public PaymentTerm GetPaymentTermByNo(long no)
        {
            // The number is later cast to int for the filter, so only values in int range select
            // the intended row.
            if (no == 0)
                return null;

            using (var connection = new BelnoRaConnection(this.Configuration))
            {
                var selectedRow = connection.UseTable(T.PaymentTerm).SelectRow()
                    .IntegerColumnValue(C.PaymentTerm.PaymentTermNo, ComparisonOperator.Equal, (int)no);

                return GetEntity<PaymentTerm>(connection, selectedRow, AddPaymentTermResultColumns, NewPaymentTermFrom);
            }
        }

        /// <summary>
        /// Finds the payment term with the given number of days whose non-working-days column is 0;
        /// unlike the lookup by number, 0 days is still queried.
        /// </summary>
        public PaymentTerm GetPaymentTermByDays(int days)
        {
            using (var connection = new BelnoRaConnection(this.Configuration))
            {
                // Both conditions must hold, so terms counted in non-working days are never
                // returned by this lookup even when their day count matches.
                var selectedRow = connection.UseTable(T.PaymentTerm).SelectRow()
                    .IntegerColumnValue(C.PaymentTerm.PaymentTermNonWorkingDays, ComparisonOperator.Equal, 0)
                    .And()
                    .IntegerColumnValue(C.PaymentTerm.PaymentTermDays, ComparisonOperator.Equal, days);

                return GetEntity<PaymentTerm>(connection, selectedRow, AddPaymentTermResultColumns, NewPaymentTermFrom);
            }
        }

        /// <summary>
        /// Projects exactly the payment-term columns that NewPaymentTermFrom reads.
        /// </summary>
        private void AddPaymentTermResultColumns(RowSet rowSet)
        {
            var projection = rowSet.ProjectColumns();

            projection.AddColumn((int)C.PaymentTerm.PaymentTermNo);
            projection.AddColumn((int)C.PaymentTerm.PaymentTermName);
            projection.AddColumn((int)C.PaymentTerm.PaymentTermDays);
            projection.AddColumn((int)C.PaymentTerm.PaymentTermExportDate);
            projection.AddColumn((int)C.PaymentTerm.PaymentTermExportTime);
        }

        /// <summary>
        /// Copies number, name, days and the UTC change time from a payment-term result row into a
        /// new PaymentTerm.
        /// </summary>
        private PaymentTerm NewPaymentTermFrom(ResultRow resultRow)
        {
            var paymentTerm = new PaymentTerm
            {
                No = resultRow.GetIntegerValue(C.PaymentTerm.PaymentTermNo),
                Name = resultRow.GetStringValue(C.PaymentTerm.PaymentTermName),
                Days = resultRow.GetIntegerValue(C.PaymentTerm.PaymentTermDays),
                ChangedDateTime = resultRow.GetDateTimeUtc(C.PaymentTerm.PaymentTermExportDate, C.PaymentTerm.PaymentTermExportTime)
            };

            return paymentTerm;
        }

        #endregion PaymentTerm-methods

        #region PeriodKey-methods

        /// <summary>
        /// Looks up a period key by its key number; 0 returns null without querying, and the number
        /// is cast to int for the filter.
        /// </summary>
        public PeriodKey GetPeriodKeyByPeriodKeyNo(long periodKeyNo)
        {
            if (periodKeyNo == 0)
                return null;

            using (var connection = new BelnoRaConnection(this.Configuration))
            {
                var selectedRow = connection.UseTable(T.PeriodKey).SelectRow()
                    .IntegerColumnValue(C.PeriodKey.Key, ComparisonOperator.Equal, (int)periodKeyNo);

                return GetEntity<PeriodKey>(connection, selectedRow, AddPeriodKeyResultColumns, NewPeriodKeyFrom);
            }
        }

        /// <summary>
        /// Projects exactly the period-key columns that NewPeriodKeyFrom reads, including debit and
        /// credit account numbers and the months before the first period.
        /// </summary>
        private void AddPeriodKeyResultColumns(RowSet rowSet)
        {
            var projection = rowSet.ProjectColumns();

            projection.AddColumn((int)C.PeriodKey.Key);
            projection.AddColumn((int)C.PeriodKey.NumberOfPeriods);
            projection.AddColumn((int)C.PeriodKey.Description);
            projection.AddColumn((int)C.PeriodKey.KeyNoDebit);
            projection.AddColumn((int)C.PeriodKey.KeyNoCredit);
            projection.AddColumn((int)C.PeriodKey.KeyMonthsFirstPeriod);
            projection.AddColumn((int)C.PeriodKey.ExportDate);
            projection.AddColumn((int)C.PeriodKey.ExportTime);
        }

        /// <summary>
        /// Maps the period-key columns onto PeriodKey; KeyMonthsFirstPeriod becomes TimeToStart and
        /// the two key-number columns become the debit and credit account numbers.
        /// </summary>
        private PeriodKey NewPeriodKeyFrom(ResultRow resultRow)
        {
            var periodKey = new PeriodKey
            {
                KeyNo = resultRow.GetIntegerValue(C.PeriodKey.Key),
                NoOfPeriods = resultRow.GetIntegerValue(C.PeriodKey.NumberOfPeriods),
                Description = resultRow.GetStringValue(C.PeriodKey.Description),
                DebitAccountNo = resultRow.GetIntegerValue(C.PeriodKey.KeyNoDebit),
                CreditAccountNo = resultRow.GetIntegerValue(C.PeriodKey.KeyNoCredit),
                TimeToStart = resultRow.GetIntegerValue(C.PeriodKey.KeyMonthsFirstPeriod),
                ChangedDateTime = resultRow.GetDateTimeUtc(C.PeriodKey.ExportDate, C.PeriodKey.ExportTime)
            };

            return periodKey;
        }

        #endregion PeriodKey-methods

        #region Product-methods

        /// <summary>
        /// Always the product table; GetProductByGuid queries through this property while
        /// GetProductByNo uses T.Product directly.
        /// </summary>
        private T ProductTable
        {
            get { return T.Product; }
        }

        /// <summary>
        /// Column holding the product guid, found by parsing the configured field name as a
        /// C.Product member; matching is case-sensitive here, and a missing or unknown name is
        /// wrapped in a BelnoRaConnectorException.
        /// </summary>
        private long ProductGuidColumnNumber
        {
            get
            {
                try
                {
                    return (int)(C.Product)Enum.Parse(typeof(C.Product), Configuration.BelnoRaApiProductGuidFieldName);
                }
                catch (Exception exception)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiProductGuidFieldName with correct value (e.g. Inf2) to configuration.", exception);
                }
            }
        }

        /// <summary>
        /// Optional product-category column: an empty or missing setting gives null, a valid
        /// C.Product member name gives its column number, and any other name throws with guidance.
        /// </summary>
        private long? ProductsProductCategoryColumnNumber
        {
            get
            {
                try
                {
                    var value = Configuration.BelnoRaApiProductsProductCategoryFieldName;

                    if (string.IsNullOrEmpty(value))
                        return null;

                    return (int)(C.Product)Enum.Parse(typeof(C.Product), value);
                }
                catch (Exception exception)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiProductsProductCategoryFieldName with correct value (e.g. ProductCategoryNo1) to configuration.", exception);
                }
            }
        }

        /// <summary>
        /// Optional column that marks products not to transfer, resolved like the category column,
        /// null when not configured.
        /// </summary>
        private long? ProductDoNotTransferColumnNumber
        {
            get
            {
                try
                {
                    var value = Configuration.BelnoRaApiProductDoNotTransferFieldName;

                    if (string.IsNullOrEmpty(value))
                        return null;

                    return (int)(C.Product)Enum.Parse(typeof(C.Product), value);
                }
                catch (Exception exception)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiProductDoNotTransferFieldName with correct value (e.g. Group1) to configuration.", exception);
                }
            }
        }

        /// <summary>
        /// Value in the do-not-transfer column that marks a product as excluded; it must parse as a
        /// long, for example "1" gives 1.
        /// </summary>
        private long ProductDoNotTransferValue
        {
            get
            {
                var value = Configuration.BelnoRaApiProductDoNotTransferValue;

                // When the value is missing or not a number, the error text depends on whether the
                // do-not-transfer column is configured; reading that column can itself throw if
                // its field name is invalid.
                if (!string.IsNullOrEmpty(value) && long.TryParse(value, out long doNotTransferValue))
                    return doNotTransferValue;

                if (ProductDoNotTransferColumnNumber.HasValue)
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiProductDoNotTransferValue with correct value (e.g. 1) to configuration.");
                else
                    throw new BelnoRaConnectorException("Please, do not use ProductDoNotTransferValue property when BelnoRaApiProductDoNotTransferFieldName is not defined!");
            }
        }

        /// <summary>
        /// Returns the products reported as changed since the given UTC time, replacing each with a
        /// fresh read by product number when that read finds it.
        /// </summary>
        public ICollection<Product> GetProductsChangedSince(DateTime fromUtc)
        {
            var products = new List<Product>();

            foreach (var productFromApi in GetProductsChangedSinceInternal(fromUtc))
            {
                // The fresh read goes through the same filters as GetProductByNo; if it returns
                // null the product from the change query is kept, so every changed product still
                // appears once in the result.
                var updatedProduct = GetProductByNo(productFromApi.No);

                if (updatedProduct != null)
                    products.Add(updatedProduct);
                else
                    products.Add(productFromApi);
            }

            return products;
        }

        /// <summary>
        /// Looks up a product by its product number; null or empty returns null without opening a
        /// connection.
        /// </summary>
        public Product GetProductByNo(string productNo)
        {
            if (string.IsNullOrEmpty(productNo))
                return null;

            using (var connection = new BelnoRaConnection(this.Configuration))
            {
                var selectedRow = connection.UseTable(T.Product).SelectRow()
                    .StringColumnValue((int)C.Product.No, ComparisonOperator.Equal, productNo);

                // Do-not-transfer products are included, so a direct lookup by number can return a
                // product that is marked to be left out.
                AddProductFilters(selectedRow, includeDoNotTransfers: true);

                return GetProductInternal(connection, selectedRow);
            }
        }

        /// <summary>
        /// Looks up a product by the value in the configured guid column; null or empty returns
        /// null, and a missing guid field setting throws when the query is built.
        /// </summary>
        public Product GetProductByGuid(string productGuid)
        {
            if (string.IsNullOrEmpty(productGuid))
                return null;

            using (var connection = new BelnoRaConnection(this.Configuration))
            {
                var selectedRow = connection.UseTable(ProductTable).SelectRow()
                    .StringColumnValue(this.ProductGuidColumnNumber, ComparisonOperator.Equal, productGuid);

                AddProductFilters(selectedRow, includeDoNotTransfers: true);

                return GetProductInternal(connection, selectedRow);
            }
        }

        #endregion Product-methods
    }
}
