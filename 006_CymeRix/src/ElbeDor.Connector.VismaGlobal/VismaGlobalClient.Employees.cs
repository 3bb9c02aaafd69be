/*
 * Maps Employee entities to and from the EMPLOYEE table through a GlobalComponent cursor,
 * following the same pattern as the department code. ReadEmployee copies the current record into
 * an entity, and UpdateVismaEmployee writes an entity onto the current record. The private
 * GetEmployee positions the cursor by employee number and then by GUID, reading into the entity
 * only when not editing. Each public method opens, binds and disposes its own component. Add and
 * Update look up first and insert on a miss, while GetEmployeesChangedSince returns changed
 * employees ordered by their inactive flag.
 */
using RG_SRVLib;
using RG_SRVLib.Interop;
using System;
using System.Collections.Generic;
using System.Globalization;
using ElbeDor.Connector.VismaGlobal.Entities;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {
        /// <summary>
        /// Raw field ids read with GetInt and written with UpdateInt for the department, country,
        /// commission, project, product and user numbers. Both ReadEmployee and UpdateVismaEmployee
        /// use these constants, so changing one changes both directions.
        /// </summary>
        private const int EmployeeDepNoField = 1572;
        private const int EmployeeCountryNoField = 1567;
        private const int EmployeeCommissionNoField = 1560;
        private const int EmployeeProjectNoField = 2815;
        private const int EmployeeProductNoField = 2844;
        private const int EmployeeUserNoField = 4619;

        /// <summary>
        /// Copies the current record into the entity, including the Password and BizWebPassword
        /// strings. It does not read LastUpdate, LastUpdatedBy, Created or CreatedBy, so those
        /// properties keep whatever values they had before the call. Birthday comes back as a
        /// string, and the price, hours and attestation amount fields as doubles.
        /// </summary>
        private void ReadEmployee(GlobalComponent globalComponent, Employee entity)
        {
            entity.EmployeeNo = globalComponent.GetInt(FieldConstants.EMPLOYEE_NO);
            entity.Name = globalComponent.GetStr(FieldConstants.EMP_NAME);
            entity.Titel = globalComponent.GetStr(FieldConstants.EMP_TITEL);
            entity.DepNo = globalComponent.GetInt(EmployeeDepNoField);
            entity.InternalTelephone = globalComponent.GetStr(FieldConstants.EMP_TELEPHONE1);
            entity.MobileTelephone = globalComponent.GetStr(FieldConstants.EMP_GSM);
            entity.CountryNo = globalComponent.GetInt(EmployeeCountryNoField);
            entity.PostOffice = globalComponent.GetStr(FieldConstants.EMP_POSTOFFICE);
            entity.PostCode = globalComponent.GetStr(FieldConstants.EMP_POSTCODE);
            entity.Address1 = globalComponent.GetStr(FieldConstants.EMP_ADDRESS);
            entity.CommissionNo = globalComponent.GetInt(EmployeeCommissionNoField);
            entity.Telefax = globalComponent.GetStr(FieldConstants.EMP_TELEFAX);
            entity.PrivateTelephone = globalComponent.GetStr(FieldConstants.EMP_TELEPHONE2);
            entity.HireDate = globalComponent.GetTimeStamp(FieldConstants.EMP_HIREDATE);
            entity.ReportsTo = globalComponent.GetInt(FieldConstants.EMP_REPORTSTO);
            entity.NameReportsTo = globalComponent.GetStr(FieldConstants.EMP_REPORTSTONAME);
            // Yes/no and status columns are read through GetInt and narrowed to short? for the
            // entity.
            entity.InActiveYesNo = (short?)globalComponent.GetInt(FieldConstants.EMP_INACTIVEYESNO);
            entity.BankAccount = globalComponent.GetStr(FieldConstants.EMP_BANKACCOUNT);
            entity.PostAccount = globalComponent.GetStr(FieldConstants.EMP_POSTACCOUNT);
            entity.InternalEmailAddress = globalComponent.GetStr(FieldConstants.EMP_EMAILADDRESS1);
            entity.PrivateEmailAddress = globalComponent.GetStr(FieldConstants.EMP_EMAILADDRESS2);
            entity.ProjectNo = globalComponent.GetInt(EmployeeProjectNoField);
            entity.ProductNo = globalComponent.GetInt(EmployeeProductNoField);
            entity.Address3 = globalComponent.GetStr(FieldConstants.EMP_ADDRESS3);
            entity.Address2 = globalComponent.GetStr(FieldConstants.EMP_ADDRESS2);
            entity.NickName = globalComponent.GetStr(FieldConstants.EMP_NICKNAME);
            entity.BusyReason = globalComponent.GetStr(FieldConstants.EMP_BUSYREASON);
            entity.BusyStatus = (short?)globalComponent.GetInt(FieldConstants.EMP_BUSYSTATUS);
            entity.EndedDate = globalComponent.GetTimeStamp(FieldConstants.EMP_ENDEDDATE);
            entity.Sex = (short?)globalComponent.GetInt(FieldConstants.EMP_SEX);
            entity.Bleeper = globalComponent.GetStr(FieldConstants.EMP_BLEEPER);
            entity.PersonalWWWAddress = globalComponent.GetStr(FieldConstants.EMP_PERSONALWWWADDE);
            entity.UserNo = globalComponent.GetInt(EmployeeUserNoField);
            entity.Birthday = globalComponent.GetStr(FieldConstants.EMP_BIRTHDAY);
            entity.MiddleName = globalComponent.GetStr(FieldConstants.EMP_MIDDLE_NAME);
            entity.FamilyName = globalComponent.GetStr(FieldConstants.EMP_FAMILY_NAME);
            entity.ParentFamilyName = globalComponent.GetStr(FieldConstants.EMP_PARENTFAMILYNAME);
            entity.ParentName = globalComponent.GetStr(FieldConstants.EMP_PARENTNAME);
            entity.EbusinessType = globalComponent.GetInt(FieldConstants.EMP_EBUSINESSTYPE);
            entity.Password = globalComponent.GetStr(FieldConstants.EMP_PASSWORD);
            entity.PLUser = globalComponent.GetInt(FieldConstants.EMP_PLUSER);
            entity.TSApproverEmployeeNo = globalComponent.GetInt(FieldConstants.EMP_TSAPPROVER);
            entity.DeviationControlYesNo = (short?)globalComponent.GetInt(FieldConstants.EMP_DEVIATIONCONTROL);
            entity.SubstManagerYesNo = (short?)globalComponent.GetInt(FieldConstants.EMP_SUBSTMANAGER);
            entity.EmployeeCatNo = globalComponent.GetInt(FieldConstants.EMP_EMPCATNO);
            entity.TimeCostPrice = globalComponent.GetDouble(FieldConstants.EMP_TIMECOSTPRICE);
            entity.TimeSalesPrice = globalComponent.GetDouble(FieldConstants.EMP_TIMESALESPRICE);
            entity.WorkingHours = globalComponent.GetDouble(FieldConstants.EMP_WORKINGHOURS);
            entity.AllowTimeSheetRegAllUsers = (short?)globalComponent.GetInt(FieldConstants.EMP_TSRALLDEP);
            entity.UseWagesortYesNo = globalComponent.GetInt(FieldConstants.EMP_USEWAGESORT);
            entity.TimeWgSrtNo = globalComponent.GetInt(FieldConstants.EMP_TIMEWGSRT);
            entity.DeputyNo = globalComponent.GetInt(FieldConstants.EMP_DEPUTY);
            entity.MaxAttestationAmount = globalComponent.GetDouble(FieldConstants.EMP_MAXATTESTAMOUNT);
            entity.SuperiorNo = globalComponent.GetInt(FieldConstants.EMP_SUPERIOR);
            entity.BizWebUser = globalComponent.GetStr(FieldConstants.EMP_BIZWEBUSER);
            entity.BizWebPassword = globalComponent.GetStr(FieldConstants.EMP_BIZWEBPASSWORD);
            entity.DalverenGUID = globalComponent.GetStr(FieldConstants.EMP_SEVERAGUID);
        }

        /// <summary>
        /// Writes the entity onto the current record. EmployeeNo is never written, so the key comes
        /// from the matched record or from IncrementPrimaryKey on insert. Null properties are
        /// stored as defaults: a null HireDate or EndedDate becomes default(DateTime), and a null
        /// DepNo becomes 0.
        /// </summary>
        private void UpdateVismaEmployee(GlobalComponent globalComponent, Employee entity, bool updateAll)
        {
            globalComponent.UpdateStr(FieldConstants.EMP_NAME, entity.Name);
            globalComponent.UpdateStr(FieldConstants.EMP_TITEL, entity.Titel);
            globalComponent.UpdateInt(EmployeeDepNoField, entity.DepNo.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.EMP_TELEPHONE1, entity.InternalTelephone);
            globalComponent.UpdateStr(FieldConstants.EMP_GSM, entity.MobileTelephone);
            globalComponent.UpdateInt(EmployeeCountryNoField, entity.CountryNo.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.EMP_POSTOFFICE, entity.PostOffice);
            globalComponent.UpdateStr(FieldConstants.EMP_POSTCODE, entity.PostCode);
            globalComponent.UpdateStr(FieldConstants.EMP_ADDRESS, entity.Address1);
            globalComponent.UpdateInt(EmployeeCommissionNoField, entity.CommissionNo.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.EMP_TELEFAX, entity.Telefax);
            globalComponent.UpdateStr(FieldConstants.EMP_TELEPHONE2, entity.PrivateTelephone);
            globalComponent.SetTimeStamp(FieldConstants.EMP_HIREDATE, entity.HireDate.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_REPORTSTO, entity.ReportsTo.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.EMP_REPORTSTONAME, entity.NameReportsTo);
            globalComponent.UpdateInt(FieldConstants.EMP_INACTIVEYESNO, entity.InActiveYesNo.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.EMP_BANKACCOUNT, entity.BankAccount);
            globalComponent.UpdateStr(FieldConstants.EMP_POSTACCOUNT, entity.PostAccount);
            globalComponent.UpdateStr(FieldConstants.EMP_EMAILADDRESS1, entity.InternalEmailAddress);
            globalComponent.UpdateStr(FieldConstants.EMP_EMAILADDRESS2, entity.PrivateEmailAddress);
            globalComponent.UpdateInt(EmployeeProjectNoField, entity.ProjectNo.GetValueOrDefault());
            globalComponent.UpdateInt(EmployeeProductNoField, entity.ProductNo.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.EMP_ADDRESS3, entity.Address3);
            globalComponent.UpdateStr(FieldConstants.EMP_ADDRESS2, entity.Address2);
            // LastUpdate is written only when updateAll is true, which here is the insert path;
            // updates keep the record's own value.
            if (updateAll)
            {
                globalComponent.SetTimeStamp(FieldConstants.EMP_LASTUPDATE, entity.LastUpdate.GetValueOrDefault());
            }
            globalComponent.UpdateStr(FieldConstants.EMP_NICKNAME, entity.NickName);
            globalComponent.UpdateStr(FieldConstants.EMP_BUSYREASON, entity.BusyReason);
            globalComponent.UpdateInt(FieldConstants.EMP_BUSYSTATUS, entity.BusyStatus.GetValueOrDefault());
            globalComponent.SetTimeStamp(FieldConstants.EMP_ENDEDDATE, entity.EndedDate.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_SEX, entity.Sex.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.EMP_BLEEPER, entity.Bleeper);
            globalComponent.UpdateStr(FieldConstants.EMP_PERSONALWWWADDE, entity.PersonalWWWAddress);
            globalComponent.UpdateInt(EmployeeUserNoField, entity.UserNo.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.EMP_BIRTHDAY, entity.Birthday);
            globalComponent.UpdateStr(FieldConstants.EMP_MIDDLE_NAME, entity.MiddleName);
            globalComponent.UpdateStr(FieldConstants.EMP_FAMILY_NAME, entity.FamilyName);
            globalComponent.UpdateStr(FieldConstants.EMP_PARENTFAMILYNAME, entity.ParentFamilyName);
            globalComponent.UpdateStr(FieldConstants.EMP_PARENTNAME, entity.ParentName);
            // The creator and last-updater audit columns are likewise written only on insert.
            // ReadEmployee never fills these properties, so they carry what the caller set, or
            // defaults when null.
            if (updateAll)
            {
                globalComponent.UpdateInt(FieldConstants.EMP_LASTUPDATEDBY, entity.LastUpdatedBy.GetValueOrDefault());
                globalComponent.SetTimeStamp(FieldConstants.EMP_CREATEDDATE, entity.Created.GetValueOrDefault());
                globalComponent.UpdateInt(FieldConstants.EMP_CREATEDBY, entity.CreatedBy.GetValueOrDefault());
            }
            globalComponent.UpdateInt(FieldConstants.EMP_EBUSINESSTYPE, entity.EbusinessType.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.EMP_PASSWORD, entity.Password);
            globalComponent.UpdateInt(FieldConstants.EMP_PLUSER, entity.PLUser.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_TSAPPROVER, entity.TSApproverEmployeeNo.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_DEVIATIONCONTROL, entity.DeviationControlYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_SUBSTMANAGER, entity.SubstManagerYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_EMPCATNO, entity.EmployeeCatNo.GetValueOrDefault());
            globalComponent.UpdateDouble(FieldConstants.EMP_TIMECOSTPRICE, entity.TimeCostPrice.GetValueOrDefault());
            globalComponent.UpdateDouble(FieldConstants.EMP_TIMESALESPRICE, entity.TimeSalesPrice.GetValueOrDefault());
            globalComponent.UpdateDouble(FieldConstants.EMP_WORKINGHOURS, entity.WorkingHours.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_TSRALLDEP, entity.AllowTimeSheetRegAllUsers.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_USEWAGESORT, entity.UseWagesortYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_TIMEWGSRT, entity.TimeWgSrtNo.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_DEPUTY, entity.DeputyNo.GetValueOrDefault());
            globalComponent.UpdateDouble(FieldConstants.EMP_MAXATTESTAMOUNT, entity.MaxAttestationAmount.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.EMP_SUPERIOR, entity.SuperiorNo.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.EMP_BIZWEBUSER, entity.BizWebUser);
            globalComponent.UpdateStr(FieldConstants.EMP_BIZWEBPASSWORD, entity.BizWebPassword);
            globalComponent.UpdateStr(FieldConstants.EMP_SEVERAGUID, entity.DalverenGUID);
        }

        /// <summary>
        /// Looks up by EmployeeNo first and then, if that is null or finds nothing, by
        /// DalverenGUID. With forEdit true a hit only positions the cursor and leaves the entity
        /// unchanged, so Add, Update and UpdateEmployeeGUID can write the caller's values onto it.
        /// With forEdit false the found record is read into the entity.
        /// </summary>
        private bool GetEmployee(GlobalComponent globalComponent, Employee employee, bool forEdit)
        {
            if (employee == null)
            {
                throw new ArgumentNullException("Employee");
            }

            string filterStr;

            if (employee.EmployeeNo != null)
            {
                // Unlike the GUID filter, the number goes in unquoted. For example, EmployeeNo 42
                // gives " <qualified EMPLOYEE_NO> = 42".
                filterStr = string.Format(" {0} = {1}",
                    globalComponent.GetTableObjectName(FieldConstants.EMPLOYEE_NO), employee.EmployeeNo);
                globalComponent.SetFilterRequeryStr(filterStr);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadEmployee(globalComponent, employee);
                    }
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(employee.DalverenGUID))
            {
                // Single quotes in the GUID are doubled so it stays one SQL string literal; x'y
                // becomes 'x''y'.
                filterStr = string.Format(" {0} = '{1}'",
                    globalComponent.GetTableObjectName(FieldConstants.EMP_SEVERAGUID), employee.DalverenGUID.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filterStr);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadEmployee(globalComponent, employee);
                    }
                    return true;
                }
            }

            // On a read miss the entity is overwritten from a freshly initialised record, so
            // EmployeeNo and DalverenGUID are replaced by initial values. The audit properties
            // stay untouched because ReadEmployee does not read them. On an edit miss the entity
            // stays as given for the following insert.
            if (!forEdit)
            {
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                ReadEmployee(globalComponent, employee);
            }
            return false;
        }

        /// <summary>
        /// Returns whether a record matched; the entity is filled from the record, or from blank
        /// initial values on a miss.
        /// </summary>
        public bool GetEmployee(Employee employee)
        {
            if (employee == null)
            {
                throw new ArgumentNullException("employee");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.EMPLOYEE))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                return GetEmployee(globalComponent, employee, false);
            }
        }

        /// <summary>
        /// Returns null on a miss, as the probe has then been reset to blank values.
        /// </summary>
        public Employee GetEmployeeByNo(int employeeNo)
        {
            Employee employee = new Employee();
            employee.EmployeeNo = employeeNo;
            if(GetEmployee(employee))
            {
                return employee;
            }
            return null;
        }

        /// <summary>
        /// If the employee exists, only its GUID is updated, and saved only when it differs from
        /// the entity's. A record found by GUID already has that GUID, so this write happens only
        /// for a number match. Otherwise a blank record is filled with updateAll true, keyed,
        /// inserted and read back into the entity.
        /// </summary>
        public void AddEmployee(Employee employee)
        {
            if (employee == null)
            {
                throw new ArgumentNullException("Employee");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.EMPLOYEE))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetEmployee(globalComponent, employee, true))
                {
                    if (globalComponent.GetStr(FieldConstants.EMP_SEVERAGUID) != employee.DalverenGUID)
                    {
                        globalComponent.UpdateStr(FieldConstants.EMP_SEVERAGUID, employee.DalverenGUID);
                        globalComponent.SaveRecord();
                    }
                }
                else
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaEmployee(globalComponent, employee, true);
                    globalComponent.IncrementPrimaryKey();
                    // AddNew runs only after IncrementPrimaryKey; the following read copies the
                    // component's current values, including EMPLOYEE_NO, back into the entity.
                    globalComponent.AddNew();
                    ReadEmployee(globalComponent, employee);
                }
            }
        }

        /// <summary>
        /// Upsert: a match gets the editable fields with updateAll false, keeping its audit
        /// columns, and is saved with SaveRecord. A miss inserts the entity with updateAll true, as
        /// in AddEmployee.
        /// </summary>
        public void UpdateEmployee(Employee employee)
        {
            if (employee == null)
            {
                throw new ArgumentNullException("Employee");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.EMPLOYEE))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetEmployee(globalComponent, employee, true))
                {
                    UpdateVismaEmployee(globalComponent, employee, false);
                    globalComponent.SaveRecord();
                }
                else
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaEmployee(globalComponent, employee, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadEmployee(globalComponent, employee);
                }
            }
        }

        /// <summary>
        /// Stores the entity's GUID on the matched record only; when neither EmployeeNo nor GUID
        /// matches, nothing is written or inserted. The GUID is captured before the lookup, which
        /// with forEdit true leaves the entity unchanged.
        /// </summary>
        public void UpdateEmployeeGUID(Employee employee)
        {
            if (employee == null)
            {
                throw new ArgumentNullException("employee");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.EMPLOYEE))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string dalverenGUID = employee.DalverenGUID;

                if (GetEmployee(globalComponent, employee, true))
                {
                    globalComponent.UpdateStr(FieldConstants.EMP_SEVERAGUID, dalverenGUID);
                    globalComponent.SaveRecord();
                }
            }
        }

        /// <summary>
        /// With asMaster true, returns employees changed (last update, or creation when that is
        /// null) at or after fromUtc that either have a GUID or are active with a name and at least
        /// one e-mail address. With asMaster false, returns only employees created at or after
        /// fromUtc that have no GUID, are active, and have a name and an e-mail address. For
        /// example, an active named employee with only a private e-mail, no GUID, and creation and
        /// last update at or after fromUtc passes both filters. An inactive one without a GUID
        /// passes neither.
        /// </summary>
        public ICollection<Employee> GetEmployeesChangedSince(DateTime fromUtc, bool asMaster)
        {
            // fromUtc is shifted to this machine's local zone and formatted with invariant culture
            // as yyyy-MM-dd HH:mm:ss, the form SQL style 121 reads.
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);
            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.EMPLOYEE))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string filter;
                if (asMaster)
                {
                    // IsNull(x, '') <> '' treats NULL and empty strings alike, so a name of ''
                    // counts as no name.
                    filter = string.Format(CultureInfo.InvariantCulture, @" IsNull({0}, {1}) >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121) 
                    and (IsNull({3}, '') <> '' or ({4} = 0 and IsNull({5}, '') <> '' and (IsNull({6}, '') <> '' or IsNull({7}, '') <> ''))) ",
                              globalComponent.GetTableObjectName(FieldConstants.EMP_LASTUPDATE),
                              globalComponent.GetTableObjectName(FieldConstants.EMP_CREATEDDATE),
                              fromUtc,
                              globalComponent.GetTableObjectName(FieldConstants.EMP_SEVERAGUID),
                              globalComponent.GetTableObjectName(FieldConstants.EMP_INACTIVEYESNO),
                              globalComponent.GetTableObjectName(FieldConstants.EMP_NAME),
                              globalComponent.GetTableObjectName(FieldConstants.EMP_EMAILADDRESS1),
                              globalComponent.GetTableObjectName(FieldConstants.EMP_EMAILADDRESS2)
                        );
                }
                else
                {
                    filter = string.Format(CultureInfo.InvariantCulture, @" {0} >= convert(datetime, '{1:yyyy-MM-dd HH:mm:ss}', 121) 
                    and IsNull({2}, '') = '' and {3} = 0 and IsNull({4}, '') <> '' and (IsNull({5}, '') <> '' or IsNull({6}, '') <> '') ",
                              globalComponent.GetTableObjectName(FieldConstants.EMP_CREATEDDATE),
                              fromUtc,
                              globalComponent.GetTableObjectName(FieldConstants.EMP_SEVERAGUID),
                              globalComponent.GetTableObjectName(FieldConstants.EMP_INACTIVEYESNO),
                              globalComponent.GetTableObjectName(FieldConstants.EMP_NAME),
                              globalComponent.GetTableObjectName(FieldConstants.EMP_EMAILADDRESS1),
                              globalComponent.GetTableObjectName(FieldConstants.EMP_EMAILADDRESS2)
                        );
                }
                // Sorts by InActiveYesNo descending, so nonzero flags come before 0; this is set
                // before SetFilterRequeryStr applies the filter. With asMaster false every row has
                // 0, so the order matters only for the master query.
                globalComponent.SetOrderStr(globalComponent.GetTableObjectName(FieldConstants.EMP_INACTIVEYESNO) + " desc");
                globalComponent.SetFilterRequeryStr(filter);

                List<Employee> result = new List<Employee>();
                // Each fetched row is read into a new Employee with forEdit false; when nothing
                // matches, the list is returned empty.
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        Employee entity = new Employee();
                        ReadEmployee(globalComponent, entity);
                        result.Add(entity);
                    }
                    while (globalComponent.FetchNext(false));
                }

                return result;
            }
        }
    }
}
