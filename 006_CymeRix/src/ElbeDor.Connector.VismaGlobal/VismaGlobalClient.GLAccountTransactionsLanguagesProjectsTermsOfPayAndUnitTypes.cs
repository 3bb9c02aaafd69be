/*
 * Maps ledger transaction, language, project, customer terms-of-pay and unit-type records between
 * Visma Global server components and the connector's entity classes, as part of the
 * VismaGlobalClient partial class. Each public method opens its own GlobalComponent on Server and
 * calls EstablishData and BindData. It then narrows rows with a SQL-style filter built from
 * GetTableObjectName column names. From there it either copies fields into entities through a Read
 * helper, or stages values with Update calls and persists them with SaveRecord or AddNew. The
 * private Get helpers try a primary key first and a secondary identifier second, and report
 * whether a row was found, so callers can choose between updating and inserting. The ChangedSince
 * queries turn a UTC cutoff into local time and compare it with the last-update stamp, falling
 * back to the creation stamp.
 */
using System;
using System.Collections.Generic;
using RG_SRVLib;
using RG_SRVLib.Interop;
using System.Globalization;
using ElbeDor.Connector.VismaGlobal.Entities;

namespace ElbeDor.Connector.VismaGlobal {
    public partial class VismaGlobalClient : VismaClient, IDisposable {
		#region GLAccountTransaction
		/// <summary>
		/// Copies every column of the row the component is currently on into the entity, so
		/// FetchFirst or FetchNext must have positioned it first. The final call opens a second
		/// component for each transaction to fetch its VAT percentage, so reading N rows runs N
		/// extra queries.
		/// </summary>
		void ReadGLAccountTransaction(GlobalComponent globalComponent, GLAccountTransaction entity)
	    {
			entity.GLAccountNo = globalComponent.GetInt(1620);
			entity.VoucherDate = globalComponent.GetTimeStamp(1623);
			entity.VoucherNo = globalComponent.GetInt(1633);
			entity.Amount = globalComponent.GetDouble(1636);
			entity.AccountingYear = globalComponent.GetInt(1621);
			entity.AttestStatus = globalComponent.GetInt(4642);
			entity.BatchNo = globalComponent.GetInt(1632);
			entity.CorrectedFromUniqueNo = globalComponent.GetInt(4641);
			entity.CountryType = globalComponent.GetInt(7052);
			entity.Created = globalComponent.GetTimeStamp(4845);
			entity.CreatedBy = globalComponent.GetInt(4844);
			entity.CurrencyNo = globalComponent.GetInt(1629);
			entity.DepNo = globalComponent.GetInt(1628);
			entity.Description = globalComponent.GetStr(1634);
			entity.EmployeeNo = globalComponent.GetInt(1624);
			entity.ExchangeAmount = globalComponent.GetDouble(1637);
			entity.ExchangeRate = globalComponent.GetDouble(3639);
			entity.ExtraCostUnitIIINo = globalComponent.GetInt(4400);
			entity.ExtraCostUnitIINo = globalComponent.GetInt(4399);
			entity.ExtraCostUnitINo = globalComponent.GetInt(4398);
			entity.ExtraCostUnitIVNo = globalComponent.GetInt(4401);
			entity.LastUpdate = globalComponent.GetTimeStamp(4847);
			entity.LastUpdatedBy = globalComponent.GetInt(4846);
			entity.OldGLAccountNo = globalComponent.GetStr(7570);
			entity.Period = globalComponent.GetInt(1622);
			entity.PLDocNo = globalComponent.GetInt(6431);
			entity.ProductNo = globalComponent.GetInt(1626);
			entity.ProjectNo = globalComponent.GetInt(1627);
			entity.Quantity = globalComponent.GetDouble(1638);
			entity.SLAccount = globalComponent.GetInt(4397);
			entity.StatusTransaction = globalComponent.GetInt(4640);
			entity.TaxClassNo = globalComponent.GetInt(1625);
			entity.UniqueNo = globalComponent.GetInt(1630);
			entity.UtilityBits = globalComponent.GetStr(4219);
			entity.VATCode = globalComponent.GetInt(1635);
			entity.VoucherTypeNo = globalComponent.GetInt(1631);
			entity.WeekNo = globalComponent.GetInt(2729);
			entity.VATReportCode = globalComponent.GetStr(7614);
			entity.VatReportID = globalComponent.GetInt(7659);
			entity.EntryDate = globalComponent.GetTimeStamp(7810);
			entity.BankReconciliationRef = globalComponent.GetStr(7873);
			entity.BankReconciliationStatus = globalComponent.GetInt(7874);
			entity.VoucherChainNo = globalComponent.GetInt(7886);
			entity.ChangeDone = globalComponent.GetInt(7933);
			entity.VoucherSerialNo = globalComponent.GetStr(10011046);
			entity.MainVoucherText = globalComponent.GetStr(10011048);
			entity.CustomerNo = globalComponent.GetInt(8357);
			entity.SupplierNo = globalComponent.GetInt(8358);
			entity.ContraEntryChainNo = globalComponent.GetInt(9504);
			entity.StatusChain = globalComponent.GetInt(8540);
			entity.VoucherID = globalComponent.GetInt(8664);
			entity.ReferenceType = globalComponent.GetInt(8850);
			entity.ReferenceId = globalComponent.GetStr(8851);
			entity.ReferenceRemainderValue = globalComponent.GetDouble(8852);
			entity.DalverenGUID = globalComponent.GetStr(9322);
			// Must stay after the assignments above, because the VAT lookup filters on the
			// TaxClassNo and VoucherDate just read.
			GetGLAccountTransactionVat(entity);
		}

        /// <summary>
        /// Writes only the caller's DalverenGUID onto the stored transaction whose unique number
        /// matches. This is the same column ReadGLAccountTransaction puts into UniqueNo, and no
        /// other column is touched. A null argument throws before any server call.
        /// </summary>
        public void UpdateGLAccountTransactionGUID(GLAccountTransaction glAccountTransaction) {
            if(glAccountTransaction == null) {
                throw new ArgumentNullException("glAccountTransaction");
            }

            // One component per call, disposed by the using block. EstablishData and BindData run
            // before any filter is set, the same order every method in this class follows.
            using(GlobalComponent globalComponent = new GlobalComponent(Server, 155)) {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // The unique number is written as a quoted literal, so UniqueNo 1234 produces a
                // filter of the form column = '1234'.
                string filterString = string.Format(" {0} = '{1}'", 
                    globalComponent.GetTableObjectName(1630), glAccountTransaction.UniqueNo);

                globalComponent.SetFilterRequeryStr(filterString);
                // Fetches with true, the same value GetProject forwards when it positions a row
                // for editing, before the GUID column is changed.
                globalComponent.FetchFirst(true);

                globalComponent.UpdateStr(9322, glAccountTransaction.DalverenGUID);

                // Persists the single UpdateStr change made on the fetched row.
                globalComponent.SaveRecord();
            }
        }

        /// <summary>
        /// Returns every transaction whose last-update stamp, or its creation stamp when the
        /// last-update stamp is null, is at or after the cutoff. When nothing matches the result is
        /// an empty list, not null.
        /// </summary>
        public ICollection<GLAccountTransaction> GetGLAccountTransactionsChangedSince(DateTime fromUtc) {
            // The stamps are compared as local server-side times, so the UTC cutoff is shifted
            // first. For example, 14:05:30 UTC on a machine one hour ahead of UTC becomes
            // 15:05:30. A DateTime whose Kind is Local makes ConvertTimeFromUtc throw.
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);

            using(GlobalComponent globalComponent = new GlobalComponent(Server, 155)) {
				globalComponent.EstablishData();
                globalComponent.BindData();

				// InvariantCulture and the fixed yyyy-MM-dd HH:mm:ss pattern keep the literal
				// independent of the machine's culture and match the style 121 that SQL Server's
				// convert expects. Fractional seconds are dropped, so a cutoff of 15:05:30.900
				// matches rows from 15:05:30.000 onward.
				string filterString = string.Format(CultureInfo.InvariantCulture, 
					" IsNull({0}, {1}) >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121) ",
					globalComponent.GetTableObjectName(4847),
					globalComponent.GetTableObjectName(4845), localTime);

                globalComponent.SetFilterRequeryStr(filterString);

                List<GLAccountTransaction> list = new List<GLAccountTransaction>();
                // The do/while reads the row FetchFirst landed on before FetchNext moves on, so
                // the first match is not skipped.
                if(globalComponent.FetchFirst(false)) {
                    do {
						GLAccountTransaction glAccountTransaction = new GLAccountTransaction();
						ReadGLAccountTransaction(globalComponent, glAccountTransaction);
						
                        list.Add(glAccountTransaction);
                    } while(globalComponent.FetchNext(false));
                }
                
                return list;
            }
        }

		/// <summary>
		/// Finds the rate row for the transaction's tax class that took effect on or before the
		/// voucher date, and stores its percentage in OutputVatPer. If no row qualifies,
		/// OutputVatPer keeps whatever value it already had.
		/// </summary>
		void GetGLAccountTransactionVat(GLAccountTransaction glAccountTransaction)
		{
			using(GlobalComponent globalComponent = new GlobalComponent(Server, 187)) {
				globalComponent.EstablishData();
				globalComponent.BindData();

				// A null TaxClassNo is filtered as 0 and a null VoucherDate as default(DateTime),
				// so the query still runs with those fallback values instead of throwing.
				string filterString = string.Format(CultureInfo.InvariantCulture,
					@" {0} = {1} 
                        and {2} <= convert(datetime, '{3:yyyy-MM-dd HH:mm:ss}', 121) ",
					globalComponent.GetTableObjectName(1884), glAccountTransaction.TaxClassNo ?? 0,
					globalComponent.GetTableObjectName(1883), glAccountTransaction.VoucherDate.GetValueOrDefault());

				// Sorting the effective-date column descending makes FetchFirst land on the latest
				// qualifying row. With rows effective on day 10 and day 40 and a voucher on day
				// 50, the day-40 rate is used.
				globalComponent.SetOrderStr(globalComponent.GetTableObjectName(1883) + " desc");

				globalComponent.SetFilterRequeryStr(filterString);

				if(globalComponent.FetchFirst(false)) {
					glAccountTransaction.OutputVatPer = globalComponent.GetDouble(1885);
				}
			}
		}
		#endregion
        #region Language
        /// <summary>
        /// Copies the current language row into the entity, overwriting the LanguageNo or
        /// LanguageCode that was used to find it.
        /// </summary>
        void ReadLanguage(GlobalComponent globalComponent, Language entity)
        {
            entity.LanguageNo = globalComponent.GetInt(1677);
            entity.Name = globalComponent.GetStr(1678);
            entity.UtilityBits = globalComponent.GetStr(4221);
            entity.LastUpdate = globalComponent.GetTimeStamp(4863);
            entity.LastUpdatedBy = globalComponent.GetInt(4862);
            entity.Created = globalComponent.GetTimeStamp(4861);
            entity.CreatedBy = globalComponent.GetInt(4860);
            entity.LanguageCode = globalComponent.GetStr(6311);
        }

        /// <summary>
        /// Stages only the name and language code on the current row; the key and audit columns are
        /// not written. The caller must save or add the record afterwards.
        /// </summary>
        void UpdateVismaLanguage(GlobalComponent globalComponent, Language entity, bool updateAll)
        {
            globalComponent.UpdateStr(1678, entity.Name);
            globalComponent.UpdateStr(6311, entity.LanguageCode);
        }

        /// <summary>
        /// Looks the language up by LanguageNo first and, only if that finds nothing, by
        /// LanguageCode; returns true when a row was found. With forEdit false the row is copied
        /// into the entity. With true the entity keeps the caller's values so they can be written
        /// to the found row.
        /// </summary>
        bool GetLanguage(GlobalComponent globalComponent, Language language, bool forEdit)
        {
            if (language == null)
            {
                throw new ArgumentNullException("Language");
            }

            string filterString;

                // A number that matches no row does not end the search but falls through to the
                // code lookup. For example, a missing LanguageNo 99 with code 'en' present still
                // returns the 'en' row.
                if (language.LanguageNo != null)
                {
                    filterString = string.Format(" {0} = {1}",
                        globalComponent.GetTableObjectName(1677), language.LanguageNo);

                    globalComponent.SetFilterRequeryStr(filterString);
                    if (globalComponent.FetchFirst(false))
                    {
                        if(!forEdit) {
                            ReadLanguage(globalComponent, language);
                        }
                        return true;
                    }
                }

                if (!string.IsNullOrEmpty(language.LanguageCode))
                {
                    // Single quotes are doubled, so a code such as a'b becomes the literal 'a''b'
                    // inside the filter.
                    filterString = string.Format(" {0} = '{1}'",
                        globalComponent.GetTableObjectName(6311), language.LanguageCode.Replace("'", "''"));

                    globalComponent.SetFilterRequeryStr(filterString);
                    if (globalComponent.FetchFirst(false))
                    {
                        if(!forEdit) {
                            ReadLanguage(globalComponent, language);
                        }
                        return true;
                    }
                }
            
            // Reached when neither key was set or neither key matched any row.
            return false;
        }

        /// <summary>
        /// Gets a Language
        /// </summary>
        /// <param name="languageNo">Primary Key</param>
        public Language GetLanguageByLanguageNo(int languageNo)
        {
            // Only LanguageNo is set on the probe, so GetLanguage skips the code lookup. The
            // object returned is the probe itself, filled by ReadLanguage, or null when no row has
            // this number.
            Language language = new Language();
            language.LanguageNo = languageNo;

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 161))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetLanguage(globalComponent, language, false))
                {
                    return language;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets a Language
        /// </summary>
        /// <param name="languageCode">the language code (example sv. en. etc.)</param>
        public Language GetLanguageByLanguageCode(string languageCode)
        {
            // A null or empty languageCode leaves both keys unset, so GetLanguage returns false
            // without querying and this method returns null.
            Language language = new Language();
            language.LanguageCode = languageCode;

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 161))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetLanguage(globalComponent, language, false))
                {
                    return language;
                }
                else
                {
                    return null;
                }
            }
        }
        #endregion

        #region Project
        /// <summary>
        /// Copies the current project row into the entity. The older yes/no flags and
        /// TransRegAccess are narrowed to short? with a cast to fit their properties, while the
        /// later yes/no fields are assigned directly.
        /// </summary>
        void ReadProject(GlobalComponent globalComponent, Project entity)
        {
            entity.ProjectNo = globalComponent.GetInt(1766);
            entity.Name = globalComponent.GetStr(1770);
            entity.StartTime = globalComponent.GetTimeStamp(1771);
            entity.StopTime = globalComponent.GetTimeStamp(1772);
            entity.DepNo = globalComponent.GetInt(1769);
            entity.CustomerNo = globalComponent.GetInt(6463);
            entity.ProductNo = globalComponent.GetInt(3994);
            entity.PMEmployeeNo = globalComponent.GetInt(6459);
            entity.ProjectCategoryNo = globalComponent.GetInt(1768);
            entity.ProjectType = globalComponent.GetInt(6464);
            entity.MainProjectNo = globalComponent.GetInt(6462);
            entity.Status = globalComponent.GetInt(6810);
            entity.CostEstimate = globalComponent.GetDouble(6460);
            entity.IncomeEstimate = globalComponent.GetDouble(6461);
            entity.MarkupPercent = globalComponent.GetDouble(6796);
            entity.HourEstimate = globalComponent.GetDouble(6798);
            entity.TransRegAccess = (short?)globalComponent.GetInt(6466);
            entity.IsMainProjectYesNo = (short?)globalComponent.GetInt(6467);
            entity.InvoiceableYesNo = (short?)globalComponent.GetInt(6465);
            entity.ProjectApprovalYesNo = (short?)globalComponent.GetInt(6458);
            entity.TransferNewYearYesNo = (short?)globalComponent.GetInt(1773);
            entity.InActiveYesNo = (short?)globalComponent.GetInt(2563);
            entity.LastUpdate = globalComponent.GetTimeStamp(4099);
            entity.UtilityBits = globalComponent.GetStr(4230);
            entity.LastUpdatedBy = globalComponent.GetInt(4902);
            entity.Created = globalComponent.GetTimeStamp(4901);
            entity.CreatedBy = globalComponent.GetInt(4900);
            entity.InvoiceGroupingMode = globalComponent.GetInt(7173);
            entity.OfficeExpensesPercent = globalComponent.GetDouble(7529);
            entity.UseInvoicePlanYesNo = globalComponent.GetInt(7546);
            entity.TransferInvPlanSumsYesNo = globalComponent.GetInt(7548);
            entity.ContactNo = globalComponent.GetInt(7727);
            entity.UseOfficeExpensesYesNo = globalComponent.GetInt(7755);
            entity.TimeIncludeExtCommentAsTextLineYesNo = globalComponent.GetInt(8880);
            entity.DalverenGUID = globalComponent.GetStr(9321);
        }

        /// <summary>
        /// Stages every editable project column on the current row, writing 0 for null numbers. The
        /// project number is set only when updateProjectNo is true, which callers use for
        /// non-master inserts whose key comes from the entity. The customer number is written only
        /// when updateCustomerNo is true. Nothing is saved here; the caller follows with SaveRecord
        /// or AddNew.
        /// </summary>
        void UpdateVismaProject(GlobalComponent globalComponent, Project entity, bool updateCustomerNo, bool updateProjectNo)
        {
            if (updateProjectNo) {
                globalComponent.SetInt(1766, entity.ProjectNo ?? 0);
            }
            if (updateCustomerNo) {
                globalComponent.UpdateInt(6463, entity.CustomerNo ?? 0);
            }
            globalComponent.UpdateStr(1770, entity.Name);
            // A null StartTime or StopTime is written as default(DateTime) rather than left unset.
            globalComponent.SetTimeStamp(1771, entity.StartTime.GetValueOrDefault());
            globalComponent.SetTimeStamp(1772, entity.StopTime.GetValueOrDefault());
            globalComponent.UpdateInt(1769, entity.DepNo ?? 0);
            globalComponent.UpdateInt(3994, entity.ProductNo ?? 0);
            globalComponent.UpdateInt(6459, entity.PMEmployeeNo ?? 0);
            globalComponent.UpdateInt(1768, entity.ProjectCategoryNo ?? 0);
            globalComponent.UpdateInt(6464, entity.ProjectType ?? 0);
            globalComponent.UpdateInt(6462, entity.MainProjectNo ?? 0);
            globalComponent.UpdateInt(6810, entity.Status ?? 0);
            globalComponent.UpdateDouble(6460, entity.CostEstimate ?? 0);
            globalComponent.UpdateDouble(6461, entity.IncomeEstimate ?? 0);
            globalComponent.UpdateDouble(6796, entity.MarkupPercent ?? 0);
            globalComponent.UpdateDouble(6798, entity.HourEstimate ?? 0);
            globalComponent.UpdateInt(6466, entity.TransRegAccess ?? 0);
            globalComponent.UpdateInt(6467, entity.IsMainProjectYesNo ?? 0);
            globalComponent.UpdateInt(6465, entity.InvoiceableYesNo ?? 0);
            globalComponent.UpdateInt(6458, entity.ProjectApprovalYesNo ?? 0);
            globalComponent.UpdateInt(1773, entity.TransferNewYearYesNo ?? 0);
            globalComponent.UpdateInt(2563, entity.InActiveYesNo ?? 0);
            globalComponent.UpdateInt(7173, entity.InvoiceGroupingMode ?? 0);
            globalComponent.UpdateDouble(7529, entity.OfficeExpensesPercent ?? 0);
            globalComponent.UpdateInt(7546, entity.UseInvoicePlanYesNo ?? 0);
            globalComponent.UpdateInt(7548, entity.TransferInvPlanSumsYesNo ?? 0);
            globalComponent.UpdateInt(7727, entity.ContactNo ?? 0);
            globalComponent.UpdateInt(7755, entity.UseOfficeExpensesYesNo ?? 0);
            globalComponent.UpdateInt(8880, entity.TimeIncludeExtCommentAsTextLineYesNo ?? 0);
            globalComponent.UpdateStr(9321, entity.DalverenGUID);
        }

        /// <summary>
        /// Positions the component on a project by ProjectNo, or failing that by DalverenGUID,
        /// passing forEdit through to FetchFirst. If neither matches and forEdit is false, the
        /// entity is overwritten with the server's initial values for a new record. A caller that
        /// gets false therefore sees defaults in the object, not its original fields.
        /// </summary>
        bool GetProject(GlobalComponent globalComponent, Project project, bool forEdit)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            string filterString;

            if (project.ProjectNo != null)
            {
                filterString = string.Format(" {0} = {1}",
                    globalComponent.GetTableObjectName(1766), project.ProjectNo.Value);

                globalComponent.SetFilterRequeryStr(filterString);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if(!forEdit) {
                        ReadProject(globalComponent, project);
                    }
                    return true;
                }
            }

            if (!string.IsNullOrEmpty(project.DalverenGUID))
            {
                // Quotes inside the GUID are doubled so the value stays a single string literal in
                // the filter.
                filterString = string.Format(" {0} = '{1}'",
                    globalComponent.GetTableObjectName(9321), project.DalverenGUID.Replace("'", "''"));

                globalComponent.SetFilterRequeryStr(filterString);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if(!forEdit) {
                        ReadProject(globalComponent, project);
                    }
                    return true;
                }
            }

            // Runs only for read lookups. Editing callers call InitData and SetInitialValues
            // themselves before staging values for an insert.
            if (!forEdit)
            {
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                ReadProject(globalComponent, project);
            }

            return false;
        }

        /// <summary>
        /// Gets a Project
        /// </summary>
        /// <param name="project">the project</param>
        public bool GetProject(Project project)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            // Read-only lookup: forEdit is false, so a match is copied into project and a miss
            // fills it with new-record defaults.
            using (GlobalComponent globalComponent = new GlobalComponent(Server, 173))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                return GetProject(globalComponent, project, false);
            }
        }

        /// <summary>
        /// Returns null on a miss, discarding the probe that GetProject filled with defaults.
        /// </summary>
        public Project GetProjectByNo(int projectNo)
        {
            Project project = new Project();
            project.ProjectNo = projectNo;

            if (GetProject(project))
            {
                return project;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Updates a Project
        /// </summary>
        /// <param name="project"></param>
        public void UpdateProject(Project project, bool asMaster)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 173))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // Editing lookup. On a match the entity's values replace the stored ones,
                // including the customer number, but the project number is never rewritten because
                // updateProjectNo is false here.
                if(GetProject(globalComponent, project, true))
                {
                    UpdateVismaProject(globalComponent, project, true, false);
                    globalComponent.SaveRecord();
                }
                else
                {
                    // Insert path. With asMaster true the entity's ProjectNo is not written and
                    // IncrementPrimaryKey supplies the key. With asMaster false the entity's
                    // ProjectNo becomes the key, so a non-master insert of project 500 is stored
                    // as 500.
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaProject(globalComponent, project, true, !asMaster);
                    if(asMaster) {
                        globalComponent.IncrementPrimaryKey();
                    }
                    globalComponent.AddNew();

                    // Reading back after AddNew copies the stored values into the caller's object,
                    // including a key assigned by IncrementPrimaryKey.
                    ReadProject(globalComponent, project);
                }
            }
        }

        /// <summary>
        /// Unlike UpdateProject, an existing project is not overwritten. Only its DalverenGUID is
        /// replaced, and only when it differs, so repeating the call with the same entity saves
        /// nothing. A missing project is inserted the same way UpdateProject inserts it.
        /// </summary>
        public void AddProject(Project project, bool asMaster) {
            if(project == null) {
                throw new ArgumentNullException("project");
            }

            using(GlobalComponent globalComponent = new GlobalComponent(Server, 173)) {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if(GetProject(globalComponent, project, true)) {
                    // String inequality is ordinal, and a null GUID counts as different from an
                    // empty stored value.
                    if(globalComponent.GetStr(9321) != project.DalverenGUID) {
                        globalComponent.UpdateStr(9321, project.DalverenGUID);
                        globalComponent.SaveRecord();
                    }
                }
                else {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaProject(globalComponent, project, true, !asMaster);
                    if(asMaster) {
                        globalComponent.IncrementPrimaryKey();
                    }
                    globalComponent.AddNew();

                    ReadProject(globalComponent, project);
                }
            }
        }

        /// <summary>
        /// asMaster selects the filter. With true, rows updated or created since the cutoff qualify
        /// if they already carry a DalverenGUID, or if they are active (inactive flag 0) and have a
        /// name. With false, only rows created since the cutoff that have no DalverenGUID yet, are
        /// active and are named qualify; later edits to those rows do not pass the stamp test.
        /// </summary>
        public ICollection<Project> GetProjectsChangedSince(DateTime fromUtc, bool asMaster) {
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);

            using(GlobalComponent globalComponent = new GlobalComponent(Server, 173)) {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string filterString;
                if(asMaster) {
                    filterString = string.Format(CultureInfo.InvariantCulture, 
                        @" IsNull({0}, {1}) >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121) 
                        and (IsNull({3}, '') <> '' or ({4} = 0 and IsNull({5}, '') <> '')) ", 
                        globalComponent.GetTableObjectName(4099), 
                        globalComponent.GetTableObjectName(4901), 
                        localTime,
                        globalComponent.GetTableObjectName(9321),
                        globalComponent.GetTableObjectName(2563),
                        globalComponent.GetTableObjectName(1770));
                }
                else {
                    filterString = string.Format(CultureInfo.InvariantCulture,
                        @" {0} >= convert(datetime, '{1:yyyy-MM-dd HH:mm:ss}', 121) 
                        and IsNull({2}, '') = '' and {3} = 0 and IsNull({4}, '') <> '' ", 
                        globalComponent.GetTableObjectName(4901),
                        localTime,
                        globalComponent.GetTableObjectName(9321),
                        globalComponent.GetTableObjectName(2563),
                        globalComponent.GetTableObjectName(1770));
                }

                globalComponent.SetFilterRequeryStr(filterString);

                List<Project> list = new List<Project>();
                if(globalComponent.FetchFirst(false)) {
                    do {
                        Project project = new Project();
                        ReadProject(globalComponent, project);
                        
                        list.Add(project);
                    } while(globalComponent.FetchNext(false));
                }
                
                return list;
            }
        }

        /// <summary>
        /// The caller's GUID is captured before the lookup. Because forEdit is true, the lookup
        /// does not copy the row into project. A project found by number receives this GUID even if
        /// it already stored a different one, and when no row matches nothing is written and no
        /// error is raised.
        /// </summary>
        public void UpdateProjectGUID(Project project) {
            if(project == null) {
                throw new ArgumentNullException("project");
            }

            using(GlobalComponent globalComponent = new GlobalComponent(Server, 173)) {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string dalverenGUID = project.DalverenGUID;
                if(GetProject(globalComponent, project, true)) {
                    globalComponent.UpdateStr(9321, dalverenGUID);
                    globalComponent.SaveRecord();
                }
            }
        }
        #endregion

        #region Terms of pay, customer
        /// <summary>
        /// Copies the current customer terms-of-pay row into the entity, narrowing the
        /// free-delivery flag to short? with a cast.
        /// </summary>
        void ReadTermsOfPayCustomer(GlobalComponent globalComponent, TermsOfPayCustomer entity)
        {
            entity.TermsOfPayCustNo = globalComponent.GetInt(1896);
            entity.Name = globalComponent.GetStr(1899);
            entity.NumberOfDays = globalComponent.GetInt(1900);
            entity.CashDiscountNo = globalComponent.GetInt(3912);
            entity.FreeDeliveryMonthYesNo = (short?)globalComponent.GetInt(1901);
            entity.DueDateAdjustment = globalComponent.GetInt(3667);
            entity.UtilityBits = globalComponent.GetStr(4242);
            entity.LastUpdate = globalComponent.GetTimeStamp(4958);
            entity.LastUpdatedBy = globalComponent.GetInt(4957);
            entity.Created = globalComponent.GetTimeStamp(4956);
            entity.CreatedBy = globalComponent.GetInt(4955);
            entity.EdiCode = globalComponent.GetStr(7610);
            entity.RentefriaDagar = globalComponent.GetInt(10010073);
        }

        /// <summary>
        /// Stages the editable terms columns on the current row, writing 0 for null numbers; the
        /// key and audit columns are not written. The caller must save or add afterwards.
        /// </summary>
        void UpdateVismaTermsOfPayCustomer(GlobalComponent globalComponent, TermsOfPayCustomer entity, bool updateAll)
        {
            globalComponent.UpdateStr(1899, entity.Name);
            globalComponent.UpdateInt(1900, entity.NumberOfDays ?? 0);
            globalComponent.UpdateInt(3912, entity.CashDiscountNo ?? 0);
            globalComponent.UpdateInt(1901, entity.FreeDeliveryMonthYesNo ?? 0);
            globalComponent.UpdateInt(3667, entity.DueDateAdjustment ?? 0); 
            globalComponent.UpdateStr(7610, entity.EdiCode);
            globalComponent.UpdateInt(10010073, entity.RentefriaDagar ?? 0);
        }

        /// <summary>
        /// Uses the same two-step lookup as GetLanguage: first by TermsOfPayCustNo, then by
        /// NumberOfDays. Several terms can share a day count, so the second step returns whichever
        /// matching row FetchFirst lands on first.
        /// </summary>
        bool GetTermsOfPayCustomer(GlobalComponent globalComponent, TermsOfPayCustomer termsOfPayCustomer, bool forEdit)
        {
            if (termsOfPayCustomer == null)
            {
                throw new ArgumentNullException("TermsOfPayCustomer");
            }
            string filterString;

                if (termsOfPayCustomer.TermsOfPayCustNo != null)
                {
                    filterString = string.Format(" {0} = {1}",
                        globalComponent.GetTableObjectName(1896), termsOfPayCustomer.TermsOfPayCustNo);

                    globalComponent.SetFilterRequeryStr(filterString);
                    if (globalComponent.FetchFirst(false))
                    {
                        if(!forEdit) {
                            ReadTermsOfPayCustomer(globalComponent, termsOfPayCustomer);
                        }
                        return true;
                    }
                }

                if (termsOfPayCustomer.NumberOfDays != null)
                {
                    filterString = string.Format(" {0} = {1}",
                        globalComponent.GetTableObjectName(1900), termsOfPayCustomer.NumberOfDays);

                    globalComponent.SetFilterRequeryStr(filterString);
                    if (globalComponent.FetchFirst(false))
                    {
                        if(!forEdit) {
                            ReadTermsOfPayCustomer(globalComponent, termsOfPayCustomer);
                        }
                        return true;
                    }
                }
            
            return false;
        }

        /// <summary>
        /// Gets a TermsOfPayCustomer
        /// </summary>
        /// <param name="termsOfPayCustNo">Primary Key, TermsOfPayCustNo</param>
        public TermsOfPayCustomer GetTermsOfPayCustomerByTermsOfPayCustomerNo(int termsOfPayCustNo)
        {
            // NumberOfDays is left unset on the probe, so the day-count fallback is skipped and a
            // missing number yields null.
            TermsOfPayCustomer termsOfPayCustomer = new TermsOfPayCustomer();
            termsOfPayCustomer.TermsOfPayCustNo = termsOfPayCustNo;

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 190))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetTermsOfPayCustomer(globalComponent, termsOfPayCustomer, false))
                {
                    return termsOfPayCustomer;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets a TermsOfPayCustomer
        /// </summary>
        /// <param name="numberOfDays">Numer of days according to termsofpay</param>
        public TermsOfPayCustomer GetTermsOfPayCustomerByNumberOfDays(int numberOfDays)
        {
            // numberOfDays is a plain int, so the day-count lookup always runs; 0 is filtered as =
            // 0. Asking for 30 returns the first row whose day count is 30, read into a new
            // object, or null.
            TermsOfPayCustomer termsOfPayCustomer = new TermsOfPayCustomer();
            termsOfPayCustomer.NumberOfDays = numberOfDays;

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 190))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetTermsOfPayCustomer(globalComponent, termsOfPayCustomer, false))
                {
                    return termsOfPayCustomer;
                }
                else
                {
                    return null;
                }
            }
        }
        #endregion

        #region UnitType
        /// <summary>
        /// Copies the current unit-type row into the entity; the component must already be
        /// positioned on a row. The yes/no flags are narrowed to short? from GetInt with a cast.
        /// </summary>
        void ReadUnitType(GlobalComponent globalComponent, UnitType entity)
        {
            entity.UnitTypeNo = globalComponent.GetInt(4150);
            entity.ArticleNo = globalComponent.GetStr(4149);
            entity.WareHouseNo = globalComponent.GetInt(5505);
            entity.Name = globalComponent.GetStr(4152);
            entity.UnitNamePurchase = globalComponent.GetStr(5519);
            entity.Factor = globalComponent.GetDouble(4151);
            entity.UtilityBits = globalComponent.GetStr(4313);
            entity.LastUpdate = globalComponent.GetTimeStamp(5261);
            entity.LastUpdatedBy = globalComponent.GetInt(5260);
            entity.Created = globalComponent.GetTimeStamp(5259);
            entity.CreatedBy = globalComponent.GetInt(5258);
            entity.ISOCode = globalComponent.GetStr(7089);
            entity.PreviousUnit = globalComponent.GetInt(7489);
            entity.Height = globalComponent.GetDouble(7491);
            entity.VariableQtyYesNo = (short?)globalComponent.GetInt(7492);
            entity.Width = globalComponent.GetDouble(7493);
            entity.Length = globalComponent.GetDouble(7494);
            entity.Volume = globalComponent.GetDouble(7495);
            entity.Rounding = globalComponent.GetInt(7496);
            entity.PriceListNo = globalComponent.GetInt(7497);
            entity.Comment = globalComponent.GetStr(7498);
            entity.UnitInPurchase = globalComponent.GetInt(7500);
            entity.SplitPurchaseYesNo = (short?)globalComponent.GetInt(7501);
            entity.UnitInSales = globalComponent.GetInt(7502);
            entity.SplitSalesYesNo = (short?)globalComponent.GetInt(7504);
            entity.FactorCalcMethod = globalComponent.GetInt(7505);
            entity.Weight = globalComponent.GetDouble(7526);
            entity.UnitNo = globalComponent.GetInt(7527);
            entity.PackingType = globalComponent.GetStr(7528);
            entity.ComparableUnitYesNo = (short?)globalComponent.GetInt(7802);
            entity.Location = globalComponent.GetStr(9013);
        }
        #endregion
    }
}
