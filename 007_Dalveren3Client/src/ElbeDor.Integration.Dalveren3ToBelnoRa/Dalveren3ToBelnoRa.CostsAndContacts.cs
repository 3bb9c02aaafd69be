/*
 * Part of the Dalveren3ToBelnoRa class that turns BelnoRa projects into Dalveren cases, copies
 * BelnoRa cost lines into Dalveren case items, and keeps contacts on both sides in step. Cost
 * settings come from Configuration through properties that re-parse the raw strings on every
 * access. Costs are read from vouchers, from general ledger transactions, or from both, split at
 * the time the general ledger setting was last changed. Duplicate costs are caught against a
 * per-case item cache. Contacts share one guid across both systems, and the TryEnsure helpers
 * create a record missing on one side from its counterpart on the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Connector.Dalveren3.Dalveren3Api;
using ElbeDor.Connector.BelnoRa;
using ElbeDor.Connector.BelnoRa.Entities;
using ElbeDor.Integrations.Configurations.BelnoRa;
using DalverenContact = ElbeDor.Connector.Dalveren3.Dalveren3Api.Contact;
using VismaContact = ElbeDor.Connector.BelnoRa.Entities.Contact;

namespace ElbeDor.Integration
{
    public partial class Dalveren3ToBelnoRa
    {
        void MapProjectToCase( Project source, Case target )
        {
            // The account is ensured first. A null account leaves AccountGUID empty and turns off
            // the currency fallback further down.
            Account account = TryEnsureAccountInDalveren3ByCustomerNo( source.CustomerNo );
            User responsibleUser = MapEmployeeNoToUser( source.ResponsibleEmployeeNo, true );
            target.AccountGUID = account != null ? account.GUID : string.Empty;
            target.CaseNumber = source.NoAsInt64;
            target.Name = source.Name;
            // For a new case (empty GUID) this value is replaced by source.Name a few lines below,
            // so the short name only reaches cases that already exist.
            if( CaseMaster == TransferParty.BelnoRa )
                target.InternalName = source.ShortName;
            // When the department maps to null or empty, the business unit falls back to the
            // responsible user's unit. It stays empty if there is no user either.
            target.BusinessUnitGUID = MapDepartmentNoToBusinessUnitGuid( source.DepartmentNo );
            if( string.IsNullOrEmpty( target.BusinessUnitGUID ) && responsibleUser != null )
                target.BusinessUnitGUID = responsibleUser.BusinessUnitGUID;
            target.CaseOwnerUserGUID = responsibleUser != null ? responsibleUser.GUID : string.Empty;
            target.ContactGUID = MapContactNoToGuid( source.ContactNo );
            // The GUID is cleared and the currency is given by its ISO code. When the project's
            // currency maps to nothing, the account's currency code is used instead.
            target.CurrencyGUID = null;
            target.CurrencyShortform = MapCurrencyNoToIsoCode( source.CurrencyNo );
            if( string.IsNullOrEmpty( target.CurrencyShortform ) && account != null )
                target.CurrencyShortform = account.CurrencyCode; // Inherit from account
            // Defaults are set only when the target has no GUID yet. Cases that already exist keep
            // their billing flags, internal name and sales process.
            if( string.IsNullOrEmpty( target.GUID ) )
            {
                target.InternalName = source.Name;
                target.UseDefaultProductsInWorkTimeEntry = true;
                target.UseDefaultWorkTypes = true;
                target.IsMileageBillable = true;
                target.IsOtherTravelExpensesBillable = true;
                target.IsDailyAllowanceBillable = true;
                // A configured CaseSalesStatusName must match a process name, ignoring case, or
                // the method throws. With no name configured, the first process flagged IsWon is
                // used. Example: setting "won" matches a process named "Won". With an empty
                // setting and no won process, SalesProcessGUID stays empty.
                if( string.IsNullOrEmpty( target.SalesProcessGUID ) )
                {
                    SalesProcess[] salesProcesses = Dalveren.GetSalesProcesses();
                    string salesProcessName = CaseSalesStatusName;
                    if( salesProcessName.Length > 0 )
                    {
                        foreach( SalesProcess process in salesProcesses )
                        {
                            if( string.Equals( process.Name, salesProcessName, StringComparison.OrdinalIgnoreCase ) )
                            {
                                target.SalesProcessGUID = process.GUID;
                                break;
                            }
                        }
                        // Reached when the loop found no process name equal to the configured one.
                        if( string.IsNullOrEmpty( target.SalesProcessGUID ) )
                            throw new Dalveren3ToBelnoRaException( string.Format( "Dalveren3CaseSalesStatus {0} does not exist in Dalveren.", salesProcessName ) );
                    }
                    // Only hit when no status name is configured, because a configured name that
                    // fails to match has already thrown above.
                    if( string.IsNullOrEmpty( target.SalesProcessGUID ) )
                    {
                        foreach( SalesProcess process in salesProcesses )
                        {
                            if( process.IsWon )
                            {
                                target.SalesProcessGUID = process.GUID;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure that a project in BelnoRa exists for the given case guid.
        /// </summary>
        /// <param name="guid">The unique guid identifying the case/project.</param>
        Project TryEnsureProjectInBelnoRaByGuid( string guid, bool useCache = false )
        {
            // useCache switches both this lookup and the case lookup below to CachedCaseProjects
            // instead of direct calls.
            Project project = useCache ? CachedCaseProjects.GetVismaObjectByGuid( guid, true ) : Visma.GetProjectByGuid( guid );
            if( project == null )
            { // Project doesn't exist in Visma
                // The project is missing, so the Dalveren case with the same guid is transferred
                // to BelnoRa to create it. The result stays null when the case does not exist
                // either.
                Case dalverenCase = useCache ? CachedCaseProjects.GetDalverenObjectByGuid( guid, true ) : Dalveren.GetCaseByGuid( guid );
                if( dalverenCase != null )
                    project = TransferCaseToBelnoRa( dalverenCase, false );
            }

            return project;
        }

        /// <summary>
        /// Returns object so that it can hold either the project number or Visma.ProjectNoNull when
        /// neither side has the case.
        /// </summary>
        object MapCaseGuidToProjectNo( string guid, bool useCache = false )
        {
            Project project = TryEnsureProjectInBelnoRaByGuid( guid, useCache );
            if( project == null )
                return Visma.ProjectNoNull;
            return project.No;
        }

        /// <summary>
        /// Parsed with Decimal.Parse in the current culture on every read. It throws when the
        /// setting is null or not a number.
        /// </summary>
        public decimal SalesValuePercentage { get { return Decimal.Parse( Configuration.BelnoRaApiCostSalesValuePercentage ); } }
        public string CostTransferProductCode { get { return Configuration.BelnoRaApiCostProductCode; } }
        /// <summary>
        /// Union of VoucherTypes and CreditNoteVoucherTypes without duplicates. Each getter parses
        /// into a new list, so adding here never changes a later VoucherTypes result. Example:
        /// "1,2" and "2,5" give [1,2,5].
        /// </summary>
        public List<long> TransferVoucherTypes
        {
            get
            {
                List<long> types = VoucherTypes;
                foreach( var type in CreditNoteVoucherTypes )
                    if( !types.Contains( type ) )
                        types.Add( type );
                return types;
            }
        }
        /// <summary>
        /// This property and the ones below parse Configuration strings with ParseValues, which
        /// accepts comma lists and "a-b" ranges.
        /// </summary>
        public List<long> VoucherTypes { get { return ParseValues( Configuration.BelnoRaApiCostVoucherTypes ); } }
        public List<long> ExcludeVoucherTypes { get { return ParseValues( Configuration.BelnoRaApiCostExcludeVoucherTypes ); } }
        public List<long> CreditNoteVoucherTypes { get { return ParseValues( Configuration.BelnoRaApiCostCreditNoteVoucherTypes ); } }
        public bool IsCreditNoteVoucherType( long voucherType ) { return CreditNoteVoucherTypes.Contains( voucherType ); }
        /// <summary>
        /// The trailing ", " gives the last field the same two-character separator that
        /// ParseItemDescriptionFields skips after every match. Example: "[SupplierNo], [Text]"
        /// yields [true,false,false,false,true,false].
        /// </summary>
        public List<bool> ItemDescriptionFields { get { return ParseItemDescription( Configuration.BelnoRaApiCostItemDescription + ", " ); } }
        public List<long> TransferAccountNumbers { get { return ParseValues( Configuration.BelnoRaApiCostAccountNumbers ); } }
        /// <summary>
        /// Set to "yes" to transfer costs from GeneralLedger tables instead of vouchers.
        /// </summary>
        private bool ShouldTransferCostsFromGeneralLedger
        {
            get
            {
                // Null becomes empty. Only "yes" or "true", in any letter case, turn the mode on.
                string setting = (Configuration.TransferCostsFromGeneralLedger ?? "").ToLower();
                return setting == "yes" || setting == "true";
            }
        }
        private DateTime TransferCostsFromGeneralLedgerLastModifiedTime
        {
            get
            {
                string setting = Configuration.TransferCostsFromGeneralLedgerSettingLastModifiedTime;
                DateTime modifiedTime;
                // The setting must match LastTransferTimeFormat exactly. An empty or unparseable
                // value falls back to the Unix epoch in UTC, so any later fromUtc takes the
                // single-source path in TransferCostsToDalveren3.
                if( !string.IsNullOrEmpty( setting ) && DateTime.TryParseExact( setting, LastTransferTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out modifiedTime ) )
                    return modifiedTime;
                return new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );
            }
        }

        /// <summary>
        /// Results are cached in _itemsForCaseCache per case guid. Later calls for the same guid
        /// return the same list instance without another Dalveren query.
        /// </summary>
        private List<Item> GetExistingDalverenItemsForCase( string caseGuid )
        {
            if( _itemsForCaseCache.ContainsKey( caseGuid ) )
                return _itemsForCaseCache[caseGuid];

            var items = new List<Item>( Dalveren.GetItemsByCaseGuid( caseGuid ) );
            _itemsForCaseCache.Add( caseGuid, items );
            return items;
        }

        /// <summary>
        /// Costs flow in one direction only, from BelnoRa into Dalveren items.
        /// </summary>
        void TransferCosts( DateTime fromUtc )
        {
            TransferCostsToDalveren3( fromUtc );
        }

        void TransferCostsToDalveren3( DateTime fromUtc )
        {
            string productCode = CostTransferProductCode;
            List<long> allVoucherTypes = TransferVoucherTypes;
            List<long> voucherTypes = VoucherTypes; // Not creditnote voucher types
            List<long> creditNoteVoucherTypes = CreditNoteVoucherTypes;
            List<long> excludeVoucherTypes = ExcludeVoucherTypes;
            List<long> accountNumbers = TransferAccountNumbers;
            // Nothing is transferred without account numbers. Voucher types are needed only in
            // voucher mode, because general ledger mode filters by excluded types instead.
            if( accountNumbers.Count == 0 || ( allVoucherTypes.Count == 0 && !ShouldTransferCostsFromGeneralLedger ) )
                return;

            // The transfer methods use List.BinarySearch on these lists, which gives correct
            // results only on sorted lists.
            accountNumbers.Sort();
            excludeVoucherTypes.Sort();
            allVoucherTypes.Sort();
            // Marks the switch between the voucher source and the general ledger source, so that
            // one period is never read from both.
            DateTime lastModifiedTime = TransferCostsFromGeneralLedgerLastModifiedTime;

            // When fromUtc is at or after the switch time T, only the currently selected source is
            // read. Otherwise the range is split at T.
            if( fromUtc.CompareTo( lastModifiedTime ) >= 0 )
            {
                if( ShouldTransferCostsFromGeneralLedger )
                    TransferFromGeneralLedgerTransactions( fromUtc, null, excludeVoucherTypes, accountNumbers, productCode );
                else
                    TransferFromVouchers( fromUtc, null, allVoucherTypes, accountNumbers, productCode );
            }
            else
            {
                // Example with general ledger mode on: vouchers cover fromUtc up to T and general
                // ledger rows cover T onward. With the mode off, the two sources swap.
                if( ShouldTransferCostsFromGeneralLedger )
                {
                    // In order to not transfer the same costs twice,
                    //  A) old costs are transferred from Vouchers (< GeneralLedger modification date)
                    //  B) new costs are transferred from GeneralLedger (fromUtc - [new])
                    TransferFromVouchers( fromUtc, lastModifiedTime, allVoucherTypes, accountNumbers, productCode );
                    TransferFromGeneralLedgerTransactions( lastModifiedTime, null, excludeVoucherTypes, accountNumbers, productCode );
                }
                else
                {
                    // Transfer old costs from GeneralLedger
                    TransferFromGeneralLedgerTransactions( fromUtc, lastModifiedTime, excludeVoucherTypes, accountNumbers, productCode );
                    // Transfer new costs from Vouchers
                    TransferFromVouchers( lastModifiedTime, null, allVoucherTypes, accountNumbers, productCode );
                }
            }
        }

        /// <summary>
        /// Vouchers are fetched already filtered by type and changed between fromUtc and toUtc,
        /// where a null toUtc means no upper bound. Each voucher is handled in its own try block,
        /// so one failure is logged and the loop goes on.
        /// </summary>
        void TransferFromVouchers( DateTime fromUtc, DateTime? toUtc, List<long> allVoucherTypes, List<long> accountNumbers, string productCode )
        {
            // Transfer voucher only if a account number is matches, and project is set
            foreach( Voucher voucher in Visma.GetVouchersChangedSince( fromUtc, toUtc, allVoucherTypes ) )
            {
                try
                {
                    // A cost can only be attached when both the project number and the project
                    // guid are set.
                    if( String.IsNullOrEmpty( voucher.ProjectNoString ) || String.IsNullOrEmpty( voucher.ProjectGuid ) )
                        continue;

                    // The type is checked again against the sorted list. A negative BinarySearch
                    // result means the type is not in it.
                    bool isTransferVoucherType = allVoucherTypes.BinarySearch( voucher.VoucherType ) > -1;
                    if( !isTransferVoucherType )
                        continue;

                    // A voucher matches when either its debit account or its credit account is in
                    // the configured list.
                    bool hasAccountNumberMatch = accountNumbers.BinarySearch( voucher.DebitAccountNo ) > -1 || accountNumbers.BinarySearch( voucher.CreditAccountNo ) > -1;
                    if( !hasAccountNumberMatch )
                        continue;

                    // We have a match, get items for case
                    List<Item> caseItems = GetExistingDalverenItemsForCase( voucher.ProjectGuid );

                    // An existing item whose Name equals the voucher's UniqueId counts as already
                    // transferred.
                    bool costAlreadyExists = caseItems.Exists( i => i.Name == voucher.UniqueId );
                    if( costAlreadyExists )
                        continue;

                    // Cost does not exist, set up Item instance
                    var item = new Item();
                    // The item is filled from the voucher and tagged with the configured cost
                    // product code.
                    CopyMembers( voucher, item, productCode );

                    // The format arguments are out of order on purpose: {0} is the project, {1}
                    // the description and {2} the voucher date.
                    string message = string.Format( "{1} on {2} for case {0}", voucher.ProjectNoString, item.Description, voucher.VoucherDate.ToString( "yyyy-MM-dd" ) );
                    LogAddingItem( "cost from voucher", message, TransferParty.Dalveren3, EventID.DalverenAdd_Item );
                    // This is a second duplicate check by content (description, event date, unit
                    // cost and quantity), for items that have a different Name.
                    if( ItemExistsInDalveren( item, caseItems ) )
                        LogInformation( "Skipped voucher! Because a cost with same description, unit cost and event date already exists.", EventID.Trace );
                    else
                        Dalveren.AddNewItem( item );
                }
                catch( Exception x )
                {
                    // Logs and swallows the failure so that the rest of the vouchers are still
                    // processed.
                    HandleException( x, string.Format( "Could not transfer voucher (Date:'{0}' Amount:'{1}') to Dalveren", voucher.VoucherDate, voucher.AmountInBaseCurrency ) );
                }
            }
        }

        /// <summary>
        /// Same flow as TransferFromVouchers, but rows are filtered by excluded voucher types and
        /// by a single account number.
        /// </summary>
        void TransferFromGeneralLedgerTransactions( DateTime fromUtc, DateTime? toUtc, List<long> excludeVoucherTypes, List<long> accountNumbers, string productCode )
        {
            // Transfer transaction only if a account number is matches, and project is set
            foreach( GeneralLedger generalLedger in Visma.GetGeneralLedgersChangedSince( fromUtc, toUtc, excludeVoucherTypes ) )
            {
                try
                {
                    if( String.IsNullOrEmpty( generalLedger.ProjectNoString ) || String.IsNullOrEmpty( generalLedger.ProjectGuid ) )
                        continue;

                    // A non-negative BinarySearch result means the voucher type is excluded, so
                    // the row is skipped.
                    if( excludeVoucherTypes.BinarySearch( generalLedger.VoucherType ) >= 0 )
                        continue;

                    // General ledger rows carry one AccountNo, unlike the debit and credit pair on
                    // vouchers.
                    bool hasAccountNumberMatch = accountNumbers.BinarySearch( generalLedger.AccountNo ) > -1;
                    if( !hasAccountNumberMatch )
                        continue;

                    // We have a match, get items for case
                    List<Item> caseItems = GetExistingDalverenItemsForCase( generalLedger.ProjectGuid );
                    // Rows are identified by UniqueId in the item Name, in the same way as
                    // vouchers.
                    bool costAlreadyExists = caseItems.Exists( i => i.Name == generalLedger.UniqueId );
                    if( costAlreadyExists )
                        continue;

                    var item = new Item();
                    // Fills the item from the general ledger row together with the cost product
                    // code.
                    CopyMembers( generalLedger, item, productCode );

                    string message = string.Format( "{0} ({1}) on {2} for case {3}", item.Description, generalLedger.UniqueId, generalLedger.VoucherDate.ToString( "yyyy-MM-dd" ), generalLedger.ProjectNoString );
                    LogAddingItem( "cost from GL", message, TransferParty.Dalveren3, EventID.DalverenAdd_Item );
                    // Content duplicate check on description, event date, unit cost and quantity.
                    // Only when it finds no match is the item added to Dalveren.
                    if( ItemExistsInDalveren( item, caseItems ) )
                        LogInformation( "Skipped GL! Because a cost with same description, unit cost, quantity and event date already exists.", EventID.Trace );
                    else
                        Dalveren.AddNewItem( item );
                }
                catch( Exception x )
                {
                    // Logs and swallows the failure so that the remaining ledger rows still
                    // transfer.
                    HandleException( x, string.Format( "Could not transfer general ledger transaction (Date:'{0}' Amount:'{1}') to Dalveren", generalLedger.VoucherDate, generalLedger.Basis ) );
                }
            }
        }

        private bool ItemExistsInDalveren(Item item, List<Item> caseItems)
        {
            // Every field must match exactly. UnitCost is compared with object.Equals, which also
            // treats two nulls as equal.
            return caseItems.Exists(i =>
                i.Description == item.Description && i.EventDate == item.EventDate &&
                object.Equals(i.UnitCost, item.UnitCost) && decimal.Equals(i.Quantity, item.Quantity));
        }

        #region Contacts

        /// <summary>
        /// Contacts changed in Dalveren are written to BelnoRa first, and BelnoRa changes are
        /// pushed to Dalveren afterwards.
        /// </summary>
        void TransferContacts( DateTime fromUtc )
        {
            TransferContactsToBelnoRa( fromUtc );
            TransferContactsToDalveren3( fromUtc );
        }

        /// <summary>
        /// Transfers all changed contact records form Visma B[usiness] to Dalveren 3.
        /// </summary>
        void TransferContactsToDalveren3( DateTime fromUtc )
        {
            // A null customer filter requests changed contacts for all customers.
            foreach( VismaContact vismaContact in Visma.GetContactsChangedSince( null, fromUtc ) )
            {
                try
                {
                    TransferContactToDalveren3( vismaContact );
                }
                catch( Exception x )
                {
                    // One failing contact is logged and the loop goes on with the next one.
                    HandleException( x, string.Format( "Could not transfer contact (Name:'{0}' AssociateNo:'{1}') to Dalveren", vismaContact.Name, vismaContact.AssociateNo ) );
                }
            }
        }

        /// <summary>
        /// Transfers all changed contact records form Visma B[usiness] to Dalveren 3.
        /// </summary>
        /// <param name="customerAssociateNo">Specifies which contacts to be transferred by the customer associate no.</param>
        void TransferContactsToDalveren3( long customerAssociateNo )
        {
            // Zero is rejected as "no customer". Without this check, the null-style filter would
            // not be what the caller meant.
            if( customerAssociateNo == 0 )
                throw new ArgumentNullException( "customerAssociateNo" );

            // The early start date pulls every contact of the customer. There is no per-contact
            // catch here, so the first failure propagates to the caller.
            foreach( VismaContact vismaContact in Visma.GetContactsChangedSince( customerAssociateNo, new DateTime( 1900, 1, 1 ) ) )
                TransferContactToDalveren3( vismaContact );
        }

        /// <summary>
        /// Transfers a Visma B[usiness] to Dalveren 3.
        /// </summary>
        /// <param name="vismaContact">Contact record to be transferred.</param>
        void TransferContactToDalveren3( VismaContact vismaContact )
        {
            // The BelnoRa contact's guid is the key into Dalveren. Existing contacts are written
            // only when ContentEquals finds a difference.
            var dalverenContact = Dalveren.GetContactByGuid( vismaContact.Guid );
            if( dalverenContact == null )
                dalverenContact = AddNewContactToDalveren3( vismaContact ); // New contact
            else if( !ContentEquals( vismaContact, dalverenContact ) )
                UpdateContactInDalveren3( vismaContact, dalverenContact ); // Existing contact with different content
        }

        /// <summary>
        /// Add a new contact to Dalveren 3.
        /// </summary>
        /// <param name="vismaContact">The contact record to be transfered from visma to Dalveren 3.</param>
        /// <returns>The newly created contact record in Dalveren 3 or null if the contact could not be created</returns>
        DalverenContact AddNewContactToDalveren3( VismaContact vismaContact )
        {
            // Get the customer the contact belongs to
            var customer = Visma.GetCustomerByAssociateNo( vismaContact.CustomerAssociateNo );
            // Both the customer and its Dalveren account, found by the customer's guid, must
            // exist. Otherwise null is returned with nothing created.
            if( customer != null )
            { // Found customer
                var account = Dalveren.GetAccountByGuid( customer.Guid );
                if( account != null )
                { // Found account
                    var dalverenContact = ConvertContact( vismaContact ); // Properties
                    dalverenContact.AccountGUID = account.GUID;

                    LogAddingItem( "contact", dalverenContact.FirstName + " " + dalverenContact.LastName, TransferParty.Dalveren3, EventID.DalverenAdd_Contact );
                    var newContact = Dalveren.AddNewContact( dalverenContact );

                    // The guid Dalveren assigned is written back to the BelnoRa contact, which
                    // links the pair for later guid lookups.
                    vismaContact.Guid = newContact.GUID;
                    Visma.UpdateContact( vismaContact );

                    return newContact;
                }
            }

            return null;
        }

        /// <summary>
        /// Updates a contact in Dalveren 3.
        /// </summary>
        /// <param name="vismaContact">Contact record to be updated.</param>
        void UpdateContactInDalveren3( VismaContact vismaContact, DalverenContact dalverenContact )
        {
            // Fields of the existing Dalveren contact are overwritten in place before the update
            // call.
            dalverenContact = ConvertContact( vismaContact, dalverenContact );

            LogUpdatingItem( "contact", dalverenContact.FirstName + " " + dalverenContact.LastName, TransferParty.Dalveren3, EventID.DalverenUpdate_Contact );
            Dalveren.UpdateContact( dalverenContact );
        }

        /// <summary>
        /// Transfers all contacts changed in Dalveren 3 since fromUtc.
        /// </summary>
        void TransferContactsToBelnoRa( DateTime fromUtc )
        {
            // Communication methods are requested so that ContentEquals and ConvertContact can
            // compare and copy email, phone and fax.
            const AccountGetOptions getOptions = AccountGetOptions.EmailAddress | AccountGetOptions.Fax | AccountGetOptions.MobilePhone | AccountGetOptions.Phone;

            // Update/Insert in Visma B[usiness]
            foreach( DalverenContact dalverenContact in Dalveren.GetContactsChangedSince( null, fromUtc, getOptions ) )
            {
                try
                {
                    TransferContactToBelnoRa( dalverenContact );
                }
                catch( Exception x )
                {
                    // A failure for one contact is logged so the rest of the loop still runs.
                    HandleException( x, string.Format( "Could not transfer contact (Name:'{0} {1}') to Business", dalverenContact.FirstName, dalverenContact.LastName ) );
                }
            }
        }

        /// <summary>
        /// Transfers all contacts for an account in Dalveren 3.
        /// </summary>
        /// <param name="accountGuid">Specifies which contacts to be transferred by the account guid.</param>
        void TransferContactsToBelnoRa( string accountGuid )
        {
            // An empty guid is rejected before any query is made. There is no per-contact catch
            // here, so errors reach the caller.
            if( string.IsNullOrEmpty( accountGuid ) )
                throw new ArgumentNullException( "accountGuid" );

            foreach( DalverenContact dalverenContact in Dalveren.GetContactsByAccountGuid( accountGuid ) )
                TransferContactToBelnoRa( dalverenContact );
        }

        /// <summary>
        /// Transfer a contact to Visma B[usiness]
        /// </summary>
        /// <param name="dalverenContact">Contact record to be transferred.</param>
        void TransferContactToBelnoRa( DalverenContact dalverenContact )
        {
            // The contact is looked up in BelnoRa by the Dalveren GUID, which is the same guid
            // written back when the contact was created from BelnoRa.
            var vismaContact = Visma.GetContactByGuid( dalverenContact.GUID );
            if( vismaContact == null )
                vismaContact = AddNewContactToBelnoRa( dalverenContact ); // New contact
            else if( !ContentEquals( vismaContact, dalverenContact ) )
                UpdateContactInBelnoRa( dalverenContact, vismaContact ); // Existing contact with different content
        }

        /// <summary>
        /// Add a new contact to Visma B[usiness]
        /// </summary>
        /// <param name="dalverenContact">The contact record to be transfered from Dalveren 3 to visma.</param>
        /// <returns>The newly created contact record in Visma or null if the contact could not be created</returns>
        VismaContact AddNewContactToBelnoRa( DalverenContact dalverenContact )
        {
            // Get the account the contact belongs to
            var customer = Visma.GetCustomerByGuid( dalverenContact.AccountGUID );
            // The customer is found by the Dalveren account guid, which matches the customer guid
            // that AddNewContactToDalveren3 uses in the other direction.
            if( customer != null )
            { // Found account
                var vismaContact = ConvertContact( dalverenContact ); // Properties
                vismaContact.CustomerAssociateNo = customer.AssociateNo;
                LogAddingItem( "contact", vismaContact.Name, TransferParty.BelnoRa, EventID.BusinessAdd_Contact );
                // Returns whatever Visma.AddContact gives back for the new contact.
                return Visma.AddContact( vismaContact );
            }

            return null;
        }

        /// <summary>
        /// Update a contact in Visma B[usiness]
        /// </summary>
        /// <param name="dalverenContact">The contact record to be transfered from Dalveren 3 to visma.</param>
        /// <returns>The updated contact record in Visma</returns>
        VismaContact UpdateContactInBelnoRa( DalverenContact dalverenContact, VismaContact vismaContact )
        {
            vismaContact = ConvertContact( dalverenContact, vismaContact );
            LogUpdatingItem( "contact", vismaContact.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Contact );
            // Returns the result of the update call rather than the converted object.
            return Visma.UpdateContact( vismaContact );
        }

        /// <summary>
        /// Compares one BelnoRa field with the first Dalveren method of that type, using a
        /// case-sensitive type match. With methods null, only an empty BelnoRa value counts as
        /// equal. When methods exist but none has that type, the field counts as equal.
        /// </summary>
        bool AreEqual( string vismaValue, DalverenContact.CommunicationMethod[] methods, CommunicationMethodName type )
        {
            string dalverenValue = null;
            if( methods != null )
            {
                bool matchFound = false;
                foreach( DalverenContact.CommunicationMethod method in methods )
                    if( method.Type == type.ToString() )
                    {
                        dalverenValue = method.Value;
                        matchFound = true;
                        break;
                    }

                if( !matchFound )
                    return true; // Skip comparison if no matching attribute found in Dalveren
            }

            // Null and empty are treated alike on both sides. The comparison is ordinal and
            // case-sensitive.
            return ( vismaValue ?? "" ).Equals( dalverenValue ?? "" );
        }

        bool ContentEquals( VismaContact vismaContact, DalverenContact dalverenContact )
        {
            // Example: first name "Ann" with a null last name gives "Ann " and trims to "Ann".
            // Activity is compared inverted, because BelnoRa stores Inactive and Dalveren stores
            // IsActive.
            return
            (
                ( vismaContact.Name ?? "" ).Trim() == ( dalverenContact.FirstName + ' ' + dalverenContact.LastName ).Trim() &&
                ( vismaContact.Title ?? "" ).Trim() == ( dalverenContact.JobTitle ?? "" ).Trim() &&
                vismaContact.LanguageNo == MapLanguageGuidToLanguageNo( dalverenContact.LanguageGUID ) &&
                vismaContact.Inactive == !dalverenContact.IsActive &&
                AreEqual( vismaContact.EmailAddress, dalverenContact.CommunicationMethods, CommunicationMethodName.EmailAddress ) &&
                AreEqual( vismaContact.MobilePhone, dalverenContact.CommunicationMethods, CommunicationMethodName.MobilePhone ) &&
                AreEqual( vismaContact.Phone, dalverenContact.CommunicationMethods, CommunicationMethodName.Phone ) &&
                AreEqual( vismaContact.Fax1, dalverenContact.CommunicationMethods, CommunicationMethodName.Fax )
            );
        }

        bool AreEqual( string type, CommunicationMethodName expectedType )
        {
            // Unlike the three-argument AreEqual, this type match ignores case.
            return String.Compare( type, expectedType.ToString(), StringComparison.OrdinalIgnoreCase ) == 0;
        }

        /// <summary>
        /// Copies from Dalveren to BelnoRa. The name is first and last name joined by one space.
        /// Only the first method of each type is used. A type with no method leaves the target's
        /// existing field unchanged.
        /// </summary>
        VismaContact ConvertContact( DalverenContact source, VismaContact target = null )
        {
            if( target == null )
                target = new VismaContact();
            target.Guid = source.GUID;
            target.Name = source.FirstName + ' ' + source.LastName;
            target.Title = source.JobTitle;
            target.LanguageNo = MapLanguageGuidToLanguageNo( source.LanguageGUID );
            target.Inactive = !source.IsActive;
            if( source.CommunicationMethods != null )
            {
                bool emailFound = false, phoneFound = false, phone2Found = false, faxFound = false;
                foreach( DalverenContact.CommunicationMethod method in source.CommunicationMethods )
                {
                    if( !emailFound && AreEqual( method.Type, CommunicationMethodName.EmailAddress ) )
                    {
                        target.EmailAddress = method.Value;
                        emailFound = true;
                    }
                    else if( !phoneFound && AreEqual( method.Type, CommunicationMethodName.MobilePhone ) )
                    {
                        target.MobilePhone = method.Value;
                        phoneFound = true;
                    }
                    else if( !phone2Found && AreEqual( method.Type, CommunicationMethodName.Phone ) )
                    {
                        target.Phone = method.Value;
                        phone2Found = true;
                    }
                    else if( !faxFound && AreEqual( method.Type, CommunicationMethodName.Fax ) )
                    {
                        target.Fax1 = method.Value;
                        faxFound = true;
                    }
                }
            }
            return target;
        }

        DalverenContact ConvertContact( VismaContact source, DalverenContact target = null )
        {
            if( target == null )
                target = new DalverenContact();
            target.GUID = source.Guid;
            // Trimming keeps trailing spaces from causing needless name rewrites.
            string sourceName = ( source.Name ?? string.Empty ).Trim(); // Remove any trailing spaces
            // The name is split only when it differs from the current first and last name, so a
            // split already made in Dalveren is kept. A new target compares against " ", which a
            // trimmed name can never equal, so it is always split.
            if( sourceName != ( target.FirstName ?? "" ).Trim() + " " + ( target.LastName ?? "" ).Trim() ) // Avoid unnecessary updates
            {
                // Splits at the last space. Example: "Anna Maria Berg" gives first name "Anna
                // Maria" and last name "Berg". "Berg" gives first name "?" and last name "Berg".
                // An empty name gives "?" for both.
                int splitPosition = sourceName.LastIndexOf( ' ' );
                if( splitPosition < 0 ) // Single contact name
                {
                    target.FirstName = "?";
                    target.LastName = sourceName.Length > 0 ? sourceName : "?";
                }
                else // First and last name
                {
                    target.FirstName = sourceName.Substring( 0, splitPosition ).TrimEnd();
                    target.LastName = sourceName.Substring( splitPosition + 1 ).TrimStart();
                }
            }
            target.JobTitle = source.Title;
            target.LanguageGUID = MapLanguageNoToGuid( source.LanguageNo );
            target.IsActive = !source.Inactive;

            // Only non-empty BelnoRa values are written, so an emptied BelnoRa field leaves the
            // existing Dalveren method in place.
            AddCommunicationMethod( target, CommunicationMethodName.EmailAddress, source.EmailAddress );
            AddCommunicationMethod( target, CommunicationMethodName.MobilePhone, source.MobilePhone );
            AddCommunicationMethod( target, CommunicationMethodName.Phone, source.Phone );
            AddCommunicationMethod( target, CommunicationMethodName.Fax, source.Fax1 );
            return target;
        }

        void AddCommunicationMethod( DalverenContact dalverenContact, CommunicationMethodName type, string value )
        {
            // Every existing method of this type (matched ignoring case) is replaced by one new
            // entry, and the array is rebuilt. A null array is treated as empty.
            if( !string.IsNullOrEmpty( value ) )
            {
                var method = new DalverenContact.CommunicationMethod();
                method.Type = type.ToString();
                method.Value = value;
                List<DalverenContact.CommunicationMethod> methods = new List<DalverenContact.CommunicationMethod>( dalverenContact.CommunicationMethods ?? new DalverenContact.CommunicationMethod[ 0 ] );
                methods.RemoveAll( m => AreEqual( m.Type, type ) );
                methods.Add( method );
                dalverenContact.CommunicationMethods = methods.ToArray();
            }
        }

        /// <summary>
        /// Makes sure that a contact in Dalveren 3 exists and is fully updated.
        /// </summary>
        /// <param name="guid">The unique guid identifying the contact.</param>
        DalverenContact TryEnsureContactInDalveren3ByGuid( string guid )
        {
            // A Dalveren contact that already exists is returned as it is. Only a missing one is
            // created from BelnoRa.
            var dalverenContact = Dalveren.GetContactByGuid( guid );
            if( dalverenContact == null )
            { // Contact does not exist in Dalveren 3
                var vismaContact = Visma.GetContactByGuid( guid );
                if( vismaContact != null )
                { // Contact exist in Visma, sync it
                    // Stays null when the BelnoRa contact's customer or account cannot be
                    // resolved.
                    dalverenContact = AddNewContactToDalveren3( vismaContact );
                }
            }

            return dalverenContact;
        }

        /// <summary>
        /// Makes sure that a contact in BelnoRa exists and is fully updated.
        /// </summary>
        /// <param name="guid">The unique guid identifying the contact.</param>
        VismaContact TryEnsureContactInBelnoRaByGuid( string guid )
        {
            // An existing BelnoRa contact is returned unchanged. A missing one is created from
            // Dalveren when possible.
            var vismaContact = Visma.GetContactByGuid( guid );
            if( vismaContact == null )
            { // Contact doesn't exist in Visma
                var dalverenContact = Dalveren.GetContactByGuid( guid );
                if( dalverenContact != null )
                { // Contact exist in Dalveren, sync it
                    vismaContact = AddNewContactToBelnoRa( dalverenContact );
                }
            }

            return vismaContact;
        }

        long MapContactNameToAssociateNo( string contactName, bool useCache = false )
        {
            // useCache reads from CachedVBContacts by name instead of querying. Zero is returned
            // when no contact is found.
            var contact = useCache ? CachedVBContacts.GetObject( contactName ) : Visma.GetContactByName( contactName );
            if( contact != null )
                return contact.AssociateNo;
            return 0;
        }

        /// <summary>
        /// For a contact in Dalveren, make sure that it exists in BelnoRa and return its associate number.
        /// For a contact in BelnoRa, return its associate number.
        /// </summary>
        long MapContactGuidToAssociateNo(string guid)
        {
            // Returns 0 when the contact exists on neither side or cannot be created in BelnoRa.
            VismaContact vismaContact = TryEnsureContactInBelnoRaByGuid(guid);
            if (vismaContact == null)
                return 0;
            else
                return vismaContact.AssociateNo;
        }

        /// <summary>
        /// Looks up a Visma B[usiness] contact by its associate id, makes sure it exists in Dalveren 3 and returns its Dalveren 3 guid.
        /// </summary>
        /// <param name="associateId">Associate id of the contact in Visma B[usiness].</param>
        /// <returns>Contact guid in Dalveren 3, or an empty string if not found</returns>
        string MapContactNoToGuid(long associateId)
        {
            // Make sure the Contact for the Case exists in Dalveren 3
            var vismaContact = Visma.GetContactByAssociateNo(associateId);
            // Returns an empty string when the associate number is unknown in BelnoRa or the
            // contact cannot be created in Dalveren.
            if (vismaContact != null)
            {  // Contact exist in Visma, sync it
                var dalverenContact = TryEnsureContactInDalveren3ByGuid(vismaContact.Guid);
                if (dalverenContact != null)
                {
                    return dalverenContact.GUID; // Return guid
                }
            }

            return string.Empty;
        }
        #endregion Contacts

        /// <summary>
        /// Reads a comma list of numbers and inclusive "a-b" ranges. Null gives an empty list.
        /// Example: "10, 20-22" gives [10,20,21,22]. A reversed range like "5-3" adds nothing. An
        /// entry starting with '-' is read as a range with an empty start, and long.Parse throws on
        /// it, as it does on any non-number.
        /// </summary>
        private List<long> ParseValues( string input )
        {
            var result = new List<long>();
            string[] values = ( input ?? string.Empty ).Split( ',' );
            foreach( string value in values )
            {
                string v = value.Trim();
                if( !string.IsNullOrEmpty( v ) )
                {
                    int i = v.IndexOf( '-' );
                    if( i == -1 ) // Not a range?
                        result.Add( long.Parse( v ) );
                    else // A xx - xx range
                    {
                        long from = long.Parse( v.Remove( i ).TrimEnd() );
                        long to = long.Parse( v.Substring( i + 1 ).TrimStart() );
                        for( long n = from; n <= to; n++ ) // Add all values in range
                            result.Add( n );
                    }
                }
            }
            return result;
        }

        private List<bool> ParseItemDescription( string input )
        {
            string temp = input;
            // Six flags in a fixed order. temp is consumed as fields match, so a field listed out
            // of this order is not detected.
            return new List<bool>( 6 )
            {
                ParseItemDescriptionFields(ref temp, "[SupplierNo]"),
                ParseItemDescriptionFields(ref temp, "[SupplierName]"),
                ParseItemDescriptionFields(ref temp, "[VoucherNo]"),
                ParseItemDescriptionFields(ref temp, "[InvoiceNo]"),
                ParseItemDescriptionFields(ref temp, "[Text]"),
                ParseItemDescriptionFields(ref temp, "[AdditionalText]")
            };
        }

        private bool ParseItemDescriptionFields( ref string description, string fieldName )
        {
            // The field must sit at the very start of the remaining text. StartsWith here uses the
            // current culture.
            if( !String.IsNullOrEmpty( description ) && description.StartsWith( fieldName ) )
            {
                // Skips the field name plus the two-character ", " separator. The caller appends
                // that separator so the last field is handled the same way.
                description = description.Substring( fieldName.Length + 2 );
                return true;
            }
            return false;
        }
    }
}
