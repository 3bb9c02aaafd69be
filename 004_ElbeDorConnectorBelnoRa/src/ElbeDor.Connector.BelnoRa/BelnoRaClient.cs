/*
 * Core of the partial client that the entity-specific parts build on. It keeps the configuration
 * and resolves the configurable associate columns and flag values from it. The generic read, add
 * and update helpers all follow the same pattern: a callback adds the projected columns, the
 * connection is dispatched, and any failure becomes a BelnoRaConnectorException with a reason
 * built from the response messages. Result rows are then mapped through a second callback. The
 * business-model metadata is fetched once, on first construction, into the static
 * BelnoRaModel.Model and reused afterwards.
 */
namespace ElbeDor.Connector.BelnoRa
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Visma.BusinessModel;
    using Visma.BusinessServices.Generic;
    using Visma.BusinessServices.Wrapper;
    using ElbeDor.Connector.BelnoRa.Entities;
    using ElbeDor.Integration;
    using ElbeDor.Integrations.Configurations.BelnoRa;

    public partial class BelnoRaClient : VismaClient, IBelnoRaClient
    {
        private int? _OrderLineDescriptionColumnLength;

        private bool? _OrderLineDescriptionOnOwnLine;

        /// <summary>
        /// The configuration is set before LoadModel, because LoadModel opens a connection from it.
        /// </summary>
        public BelnoRaClient(Configuration configuration)
        {
            this.Configuration = configuration;
            this.LoadModel();
        }

        /// <summary>
        /// Same as the other constructor, but appSettings is passed on to the base client.
        /// </summary>
        public BelnoRaClient(Configuration configuration, AppSettingsFile appSettings) : base(appSettings)
        {
            this.Configuration = configuration;
            this.LoadModel();
        }

        #region Common configuration
        private Configuration Configuration { get; set; }

        /// <summary>
        /// Resolved on every read by parsing the configured name as a member of the Associate
        /// column enum, for example "Group1". A missing or unknown name is rethrown as a
        /// BelnoRaConnectorException.
        /// </summary>
        private long AssociateInactiveColumnNumber
        {
            get
            {
                try
                {
                    var inactiveFieldName = this.Configuration.BelnoRaApiAssociateInactiveFieldName;
                    var value = Enum.Parse(typeof(Visma.BusinessModel.C.Associate), inactiveFieldName);
                    return (int)value;
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiAssociateInactiveFieldName with correct value (e.g. Group1) to configuration.", ex);
                }
            }
        }

        /// <summary>
        /// Active is fixed at 0, which is why AssociateInactiveValue rejects zero.
        /// </summary>
        private long AssociateActiveValue
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Parsed on every read: "1" gives 1. The zero check throws inside the try, so the catch
        /// rewraps it under the general configuration message.
        /// </summary>
        private long AssociateInactiveValue
        {
            get
            {
                try
                {
                    var inactiveValue = long.Parse(this.Configuration.BelnoRaApiAssociateInactiveValue);
                    if (inactiveValue == 0)
                    {
                        throw new BelnoRaConnectorException("Zero is not an allowed value!");
                    }

                    return inactiveValue;
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiAssociateInactiveValue with correct integer value (e.g. 1) to configuration.", ex);
                }
            }
        }

        /// <summary>
        /// Optional setting: a null or empty field name gives null, meaning no do-not-transfer
        /// column. Any other name must parse as an Associate column.
        /// </summary>
        private long? AssociateDoNotTransferColumnNumber
        {
            get
            {
                try
                {
                    var doNotTransferFieldName = this.Configuration.BelnoRaApiAssociateDoNotTransferFieldName;
                    if (string.IsNullOrEmpty(doNotTransferFieldName))
                    {
                        return null;
                    }

                    var value = Enum.Parse(typeof(Visma.BusinessModel.C.Associate), doNotTransferFieldName);
                    return (int)value;
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiAssociateDoNotTransferFieldName with correct value (e.g. Group1) to configuration.", ex);
                }
            }
        }

        /// <summary>
        /// Returns the configured value when it parses as a long. Otherwise the message depends on
        /// whether a field name is configured. Evaluating AssociateDoNotTransferColumnNumber can
        /// itself throw if that name is invalid.
        /// </summary>
        private long AssociateDoNotTransferValue
        {
            get
            {
                long doNotTransferValue;
                var configValue = this.Configuration.BelnoRaApiAssociateDoNotTransferValue;
                if (!string.IsNullOrEmpty(configValue) && long.TryParse(configValue, out doNotTransferValue))
                {
                    return doNotTransferValue;
                }

                if (this.AssociateDoNotTransferColumnNumber != null)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiAssociateDoNotTransferValue with correct value (e.g. 1) to configuration.");
                }

                throw new BelnoRaConnectorException("Please, do not use AssociateDoNotTransferValue property when BelnoRaApiAssociateDoNotTransferFieldName is not defined!");
            }
        }
        #endregion

        #region Common members
        /// <summary>
        /// Scans the operation results, optionally only the one with a given operation number, and
        /// returns the rows of the first projection result. A failed projection stops the scan and
        /// gives an empty collection, the same as when no projection is found.
        /// </summary>
        private System.Collections.ObjectModel.ReadOnlyCollection<ResultRow> FindProjectionResultRows(ResponseReader responseReader, int? operationNo = null)
        {
            foreach (OperationResult operationResult in responseReader.OperationResultDictionary.Values)
            {
                if (operationNo != null && operationResult.OperationNo != (int)operationNo)
                {
                    continue;
                }

                if (operationResult is ProjectionResult)
                {
                    if (!operationResult.Succeeded)
                    {
                        break;
                    }

                    return ((ProjectionResult)operationResult).ResultSet.ResultRows;
                }
            }

            return new System.Collections.ObjectModel.ReadOnlyCollection<ResultRow>(new List<ResultRow>());
        }

        /// <summary>
        /// Exactly one row is mapped. Zero or several rows give default, which is null for entity
        /// classes, so an ambiguous lookup reads as not found.
        /// </summary>
        private TYPE GetEntity<TYPE>(ResponseReader responseReader, NewEntityFrom<TYPE> entityFrom, int? operationNo = null)
        {
            var resultRows = this.FindProjectionResultRows(responseReader, operationNo);
            if (resultRows.Count == 1)
            {
                return entityFrom(resultRows[0]);
            }

            return default(TYPE);
        }

        /// <summary>
        /// Dispatches everything queued on the connection; any failed operation throws with the
        /// collected reason instead of returning.
        /// </summary>
        private TYPE GetEntity<TYPE>(BelnoRaConnection connection, NewEntityFrom<TYPE> entityFrom, int? operationNo = null)
        {
            ResponseReader responseReader = connection.Dispatch();
            if (!responseReader.AllSucceeded)
            {
                var reason = this.GetErrorReason(responseReader);
                throw new BelnoRaConnectorException($"Reading object of type {typeof(TYPE).Name} from BelnoRa failed. Reason: {reason}");
            }

            return this.GetEntity(responseReader, entityFrom, operationNo);
        }

        private TYPE GetEntity<TYPE>(BelnoRaConnection connection, RowSelection rowSelection, AddResultColumns<TYPE> addResultColumns, NewEntityFrom<TYPE> entityFrom)
        {
            // The columns must be added before dispatch, because the projection is part of the
            // request.
            addResultColumns(rowSelection.Row);

            return GetEntity(connection, entityFrom);
        }

        /// <summary>
        /// Maps every row of the first projection result in returned order; an empty result gives
        /// an empty list.
        /// </summary>
        private ICollection<TYPE> GetCollection<TYPE>(BelnoRaConnection connection, RowsSelection rowsSelection, AddResultColumns<TYPE> addResultColumns, NewEntityFrom<TYPE> entityFrom)
        {
            addResultColumns(rowsSelection.Rows);

            ResponseReader responseReader = connection.Dispatch();
            if (!responseReader.AllSucceeded)
            {
                var reason = this.GetErrorReason(responseReader);
                throw new BelnoRaConnectorException($"Reading object of type {typeof(TYPE).Name} from BelnoRa failed. Reason: {reason}");
            }

            var entities = new List<TYPE>();

            var resultRows = this.FindProjectionResultRows(responseReader);
            foreach (ResultRow resultRow in resultRows)
            {
                TYPE entity = entityFrom(resultRow);
                entities.Add(entity);
            }

            return entities;
        }

        /// <summary>
        /// Returns mapped rows whose ChangedDateTime lies in a window around fromUtc and toUtc.
        /// Both bounds are truncated to whole minutes, and both are inclusive.
        /// </summary>
        private ICollection<TYPE> GetChangesSince<TYPE>(BelnoRaConnection connection, RowsSelection rowsSelection, DateTime fromUtc, AddResultColumns<TYPE> addResultColumns, NewEntityFrom<TYPE> entityFrom, DateTime? toUtc = null) where TYPE : BelnoRaEntity
        {
            addResultColumns(rowsSelection.Rows);

            ResponseReader responseReader = connection.Dispatch();
            if (!responseReader.AllSucceeded)
            {
                var reason = this.GetErrorReason(responseReader);
                throw new BelnoRaConnectorException($"Reading object of type {typeof(TYPE).Name} from BelnoRa failed. Reason: {reason}");
            }

            // The lower bound is moved back 15 seconds and cut to the minute. For example, fromUtc
            // 10:30:10 becomes 10:29:55 and then 10:29:00, so a change at 10:29:30 is included and
            // may be returned again on a later call.
            var workFromUtc = fromUtc.AddSeconds(-15);
            workFromUtc = new DateTime(workFromUtc.Year, workFromUtc.Month, workFromUtc.Day, workFromUtc.Hour, workFromUtc.Minute, 0);

            var entities = new List<TYPE>();

            var resultRows = this.FindProjectionResultRows(responseReader);
            foreach (ResultRow resultRow in resultRows)
            {
                TYPE entity = entityFrom(resultRow);
                var changedDateTime = entity.ChangedDateTime;
                if (changedDateTime >= workFromUtc)
                {
                    // The upper bound is only truncated. For example, toUtc 11:00:45 becomes
                    // 11:00:00, so a change at 11:00:30 is skipped.
                    if (toUtc != null)
                    {
                        var workToUtc = toUtc.Value;
                        workToUtc = new DateTime(workToUtc.Year, workToUtc.Month, workToUtc.Day, workToUtc.Hour, workToUtc.Minute, 0);
                        if (changedDateTime > workToUtc)
                        {
                            continue;
                        }
                    }

                    entities.Add(entity);
                }
            }

            return entities;
        }

        /// <summary>
        /// Adds one row on a fresh connection: setRowData gets true for a new row, and the same row
        /// is projected so the stored values come back. Default is returned unless exactly one row
        /// is returned.
        /// </summary>
        private TYPE AddEntity<TYPE>(Visma.BusinessModel.T table, TYPE entity, SetRowDataFromEntity<TYPE> setRowData, AddResultColumns<TYPE> addResultColumns, NewEntityFrom<TYPE> entityFrom)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                Row row = connection.UseTable(table).AddRow();
                setRowData(row, entity, true);

                addResultColumns(row);
                var responseReader = connection.Dispatch();
                if (!responseReader.AllSucceeded)
                {
                    var reason = this.GetErrorReason(responseReader);
                    throw new BelnoRaConnectorException($"Adding object of type {typeof(TYPE).Name} to BelnoRa failed. Reason: {reason}");
                }

                return this.GetEntity(responseReader, entityFrom);
            }
        }

        /// <summary>
        /// Selects the row through setPrimaryKeyData, writes it with setRowData(false), and
        /// projects the same row. Default is returned when the response does not hold exactly one
        /// row.
        /// </summary>
        private TYPE UpdateEntity<TYPE>(Visma.BusinessModel.T table, TYPE entity, SetPrimaryKeyDataForEntity<TYPE> setPrimaryKeyData, SetRowDataFromEntity<TYPE> setRowData, AddResultColumns<TYPE> addResultColumns, NewEntityFrom<TYPE> entityFrom)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                RowSelection rowSelection = connection.UseTable(table).SelectRow();
                setPrimaryKeyData(rowSelection, entity);

                Row row = rowSelection.Row;
                setRowData(rowSelection.Row, entity, false);

                addResultColumns(row);
                var responseReader = connection.Dispatch();
                if (!responseReader.AllSucceeded)
                {
                    var reason = this.GetErrorReason(responseReader);
                    throw new BelnoRaConnectorException($"Updating object of type {typeof(TYPE).Name} in BelnoRa failed. Reason: {reason}");
                }

                return this.GetEntity(responseReader, entityFrom);
            }
        }

        /// <summary>
        /// Builds the reason text from the service access status, then the global messages joined
        /// with "; ". Each failed operation follows with its status, its messages and its failed
        /// rows with their messages, joined with ", ".
        /// </summary>
        private string GetErrorReason(ResponseReader responseReader)
        {
            var reason = responseReader.ServiceAccess.ToString();
            
            if (responseReader.Messages != null)
            {
                foreach (Message m in responseReader.Messages)
                {
                    if (reason.Length > 0) reason += "; ";
                    reason += m.Severity.ToString() + " " + m.Text;
                }
            }

            var operationsWithErrors = responseReader.GetOperationsWithErrors();

            foreach (OperationResult or in operationsWithErrors)
            {
                if (reason.Length > 0) reason += "; ";
                reason += or.StatusObject.ToString();

                foreach (Message m in or.Messages)
                {
                    if (reason.Length > 0) reason += ", ";
                    reason += m.Severity.ToString() + " " + m.Text;
                }

                var rowsWithErrors = or.GetRowsWithErrors();
                foreach (AssignmentRowResult r in rowsWithErrors)
                {
                    if (reason.Length > 0) reason += ", ";
                    reason += r.Status.ToString();
                    foreach (Message m in r.Messages)
                    {
                        if (reason.Length > 0) reason += ", ";
                        reason += m.Severity.ToString() + " " + m.Text;
                    }
                }
            }

            return reason;
        }

        /// <summary>
        /// Fetches the model only while the static BelnoRaModel.Model is null, so later clients
        /// reuse the first result. A model exception is rethrown with its message only.
        /// </summary>
        private void LoadModel()
        {
            if (BelnoRaModel.Model == null)
            {
                using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
                {
                    ResponseReader responseReader;
                    try
                    {
                        responseReader = connection.Dispatch();
                    }
                    catch (Visma.BusinessModel.Meta.ModelException e)
                    {
                        throw new ElbeDorIntegrationUtilityException(e.Message);
                    }

                    BelnoRaModel.Model = responseReader.Model;
                }
            }
        }

        /// <summary>
        /// Cuts the text to at most length characters, breaking at the last whitespace or
        /// punctuation among the first length characters. Whitespace at the break is dropped, while
        /// punctuation stays on the first part. Null is treated as empty.
        /// </summary>
        private void SplitString(int length, ref string inputOutputString, out string remainingString)
        {
            if (inputOutputString == null)
            {
                inputOutputString = string.Empty;
            }

            // Text that already fits is kept whole, and the remainder is empty.
            if (inputOutputString.Length <= length)
            {
                remainingString = string.Empty;
            }
            else
            {
                // With length 8, "Hello world again" breaks at the space at index 5 into "Hello"
                // and "world again". "a,bcdef" with length 4 gives "a," and "bcdef".
                for (var i = length - 1; i >= 0; i--)
                {
                    if (char.IsWhiteSpace(inputOutputString[i]) || char.IsPunctuation(inputOutputString[i]))
                    {
                        remainingString = inputOutputString.Substring(i + 1);
                        inputOutputString = inputOutputString.Substring(0, char.IsPunctuation(inputOutputString[i]) ? i + 1 : i);
                        return;
                    }
                }

                // With no break character in range, the text is cut hard at exactly length
                // characters.
                remainingString = inputOutputString.Substring(length);
                inputOutputString = inputOutputString.Substring(0, length);
            }
        }
        #endregion
    }
}
