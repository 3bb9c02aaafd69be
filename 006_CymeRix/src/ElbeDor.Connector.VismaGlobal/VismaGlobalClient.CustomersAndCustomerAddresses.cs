/*
 * Reads and writes customer delivery-address and invoice-address records, sets the GUID field on
 * customer records, and lists records changed since a given time, all through GlobalComponent
 * instances opened on Server. Each data-touching method opens its own component in a using block
 * and calls EstablishData then BindData before any filter or fetch, so no component state carries
 * over between calls. Lookups go through private Get helpers that try the record number first and
 * then the DalverenGUID, and either copy the match into the entity or leave the component
 * positioned for editing. Read methods copy the current record into an entity, and UpdateVisma
 * methods copy an entity into the current record. Writes end in SaveRecord for a found record, or
 * in InitData, SetInitialValues, field writes, IncrementPrimaryKey and AddNew for a new one.
 */
using RG_SRVLib.Interop;
using System;
using System.Collections.Generic;
using System.Globalization;
using ElbeDor.Connector.VismaGlobal.Entities;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable

    {
        #region Customer Code

        /// <summary>
        /// Writes the customer's DalverenGUID into field 9312 of the record GetCustomer locates,
        /// and saves it; when GetCustomer reports no match nothing is written or created.
        /// </summary>
        public void UpdateCustomerGUID(ElbeDor.Connector.VismaGlobal.Entities.Customer customer)
        {
            if (customer == null)
            {
                throw new ArgumentNullException("customer");
            }

            // The component is disposed when the using block ends, on both the save path and the
            // no-match path.
            using (GlobalComponent globalComponent = new GlobalComponent(Server, 134))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // The GUID is taken from the entity before the lookup call, so the value written
                // is the one the caller passed in.
                string dalverenGUID = customer.DalverenGUID;

                // The third argument is true here, the same edit-mode flag the address helpers use
                // before writing to a located record.
                if (GetCustomer(globalComponent, customer, true))
                {
                    globalComponent.UpdateStr(9312, dalverenGUID);
                    globalComponent.SaveRecord();
                }
            }
        }

        /// <summary>
        /// Returns one new Customer per row that passes a time filter; asMaster chooses between two
        /// filters on the same component, and an empty list comes back when no row matches.
        /// </summary>
        public ICollection<Customer> GetCustomersChangedSince(DateTime fromUtc, bool asMaster)
        {
            // The filter compares against local times, so the UTC input is shifted first; with a
            // local zone of UTC+1, 10:00 UTC becomes 11:00. A DateTime whose Kind is Local makes
            // ConvertTimeFromUtc throw ArgumentException.
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 134))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string filter;
                // Master mode keeps rows whose field 4093, or field 4783 when 4093 is null, is at
                // or after the time, and that either already have a non-empty field 9312 or have
                // field 2531 equal to 0 and a non-empty field 1449.
                if (asMaster)
                {
                    // The time is written with the invariant culture as yyyy-MM-dd HH:mm:ss and
                    // parsed back by convert style 121. Fractional seconds are dropped, so a row
                    // stamped 11:00:00.500 still passes when the input was 11:00:00.700.
                    filter = string.Format(CultureInfo.InvariantCulture,
                        " IsNull({0}, {1}) >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121) \r\n" +
                        "                    and (IsNull({3}, '') <> '' or ({4} = 0 and IsNull({5}, '') <> '')) ",
                        globalComponent.GetTableObjectName(4093),
                        globalComponent.GetTableObjectName(4783),
                        fromUtc,
                        globalComponent.GetTableObjectName(9312),
                        globalComponent.GetTableObjectName(2531),
                        globalComponent.GetTableObjectName(1449));
                }
                else
                {
                    // The non-master filter uses field 4783 directly and keeps only rows whose
                    // field 9312 is null or empty, with field 2531 equal to 0 and a non-empty
                    // field 1449.
                    filter = string.Format(CultureInfo.InvariantCulture,
                        " {0} >= convert(datetime, '{1:yyyy-MM-dd HH:mm:ss}', 121) \r\n" +
                        "                    and IsNull({2}, '') = '' and {3} = 0 and IsNull({4}, '') <> '' ",
                        globalComponent.GetTableObjectName(4783),
                        fromUtc,
                        globalComponent.GetTableObjectName(9312),
                        globalComponent.GetTableObjectName(2531),
                        globalComponent.GetTableObjectName(1449));
                }

                // The filter text is applied with SetFilterRequeryStr, and the FetchFirst and
                // FetchNext calls below walk only the rows it selects.
                globalComponent.SetFilterRequeryStr(filter);

                List<Customer> customers = new List<Customer>();
                // FetchFirst returns false when no row matches, which skips the loop. Otherwise
                // the do-while reads the current row before each FetchNext, so the first row is
                // not lost.
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        Customer customer = new Customer();
                        ReadCustomer(globalComponent, customer);
                        customers.Add(customer);
                    } while (globalComponent.FetchNext(false));
                }

                // Returning from inside the using block still disposes the component before the
                // list reaches the caller.
                return customers;
            }
        }
        #endregion



        #region CustomerDeliveryAddress Code
        /// <summary>
        /// Copies every field of the component's current record into the entity, overwriting
        /// whatever the caller had set, including DeliveryAddressNo and DalverenGUID.
        /// </summary>
        private void ReadCustomerDeliveryAddress(GlobalComponent globalComponent, CustomerDeliveryAddress entity)
        {
            entity.DeliveryAddressNo = globalComponent.GetInt(2924);
            entity.DeliveryName = globalComponent.GetStr(2929);
            entity.DeliveryAddress1 = globalComponent.GetStr(2926);
            entity.DeliveryPostCode = globalComponent.GetStr(2928);
            entity.DeliveryPostOffice = globalComponent.GetStr(2927);
            entity.DeliveryCountryNo = globalComponent.GetInt(2925);
            entity.ContactNo = globalComponent.GetInt(2975);
            entity.NameContactNo = globalComponent.GetStr(2976);
            entity.CustomerNo = globalComponent.GetInt(2930);
            entity.DeliveryAddress3 = globalComponent.GetStr(4066);
            entity.DeliveryAddress2 = globalComponent.GetStr(4065);

            // These audit fields are read here but never written by
            // UpdateVismaCustomerDeliveryAddress, so inserts and updates leave their values to the
            // component.
            entity.LastUpdate = globalComponent.GetTimeStamp(4106);
            entity.UtilityBits = globalComponent.GetStr(4278);
            entity.LastUpdatedBy = globalComponent.GetInt(5114);
            entity.Created = globalComponent.GetTimeStamp(5113);
            entity.CreatedBy = globalComponent.GetInt(5112);
            entity.DeliveryEmailaddress = globalComponent.GetStr(5373);
            entity.DeliveryEANLocationNo = globalComponent.GetStr(5372);
            entity.LocalGovernmentNo = globalComponent.GetInt(5366);
            entity.GAN = globalComponent.GetStr(10010074);
            entity.DalverenGUID = globalComponent.GetStr(9313);
        }

        /// <summary>
        /// Writes the entity's editable fields into the current record. DeliveryAddressNo is never
        /// written, so a new record gets its number from IncrementPrimaryKey, and a located record
        /// keeps its own.
        /// </summary>
        private void UpdateVismaCustomerDeliveryAddress(GlobalComponent globalComponent, CustomerDeliveryAddress entity, bool updateAll)
        {
            globalComponent.UpdateStr(2929, entity.DeliveryName);
            globalComponent.UpdateStr(2926, entity.DeliveryAddress1);
            globalComponent.UpdateStr(2928, entity.DeliveryPostCode);
            globalComponent.UpdateStr(2927, entity.DeliveryPostOffice);
            // A null number is stored as 0, so an entity without a country, contact or local
            // government number clears that field instead of leaving it as it was.
            globalComponent.UpdateInt(2925, entity.DeliveryCountryNo ?? 0);
            globalComponent.UpdateInt(2975, entity.ContactNo ?? 0);
            globalComponent.UpdateStr(2976, entity.NameContactNo);
            globalComponent.UpdateStr(4066, entity.DeliveryAddress3);
            globalComponent.UpdateStr(4065, entity.DeliveryAddress2);

            globalComponent.UpdateStr(5373, entity.DeliveryEmailaddress);
            globalComponent.UpdateStr(5372, entity.DeliveryEANLocationNo);
            globalComponent.UpdateInt(5366, entity.LocalGovernmentNo ?? 0);
            globalComponent.UpdateStr(10010074, entity.GAN);
            globalComponent.UpdateStr(9313, entity.DalverenGUID);
            // The customer number is written only when updateAll is true, which the insert paths
            // pass; updating a located address never moves it to another customer.
            if (updateAll)
            {
                globalComponent.UpdateInt(2930, entity.CustomerNo ?? 0);
            }
        }

        /// <summary>
        /// Finds an address by DeliveryAddressNo, then by DalverenGUID. On a match with forEdit
        /// false the record is read into the entity; with forEdit true the entity is left
        /// untouched, so its values can still be written to the record. On no match with forEdit
        /// false, the entity is filled with a blank record's default values; with forEdit true
        /// nothing changes. Returns true only on a match.
        /// </summary>
        private bool GetCustomerDeliveryAddress(GlobalComponent globalComponent, CustomerDeliveryAddress customerDeliveryAddress, bool forEdit)
        {
            if (customerDeliveryAddress == null)
            {
                throw new ArgumentNullException("CustomerDeliveryAddress");
            }

            string filter;
            // Any non-null number is tried, including 0. When the number finds nothing, the GUID
            // search below still runs.
            if (customerDeliveryAddress.DeliveryAddressNo != null)
            {
                filter = string.Format(" {0} = {1}",
                    globalComponent.GetTableObjectName(2924),
                    customerDeliveryAddress.DeliveryAddressNo.Value);

                globalComponent.SetFilterRequeryStr(filter);

                // FetchFirst receives forEdit, so in edit mode the located row is the one that
                // later UpdateStr and SaveRecord calls change.
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadCustomerDeliveryAddress(globalComponent, customerDeliveryAddress);
                    }
                    return true;
                }
            }

            // Skipped for a null or empty GUID, so an entity with neither a matching number nor a
            // GUID always falls through to the no-match handling.
            if (!string.IsNullOrEmpty(customerDeliveryAddress.DalverenGUID))
            {
                // Single quotes in the GUID are doubled so the value stays one SQL string literal;
                // a value such as a'b becomes 'a''b' in the filter.
                filter = string.Format(" {0} = '{1}'",
                    globalComponent.GetTableObjectName(9313),
                    customerDeliveryAddress.DalverenGUID.Replace("'", "''"));

                globalComponent.SetFilterRequeryStr(filter);

                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadCustomerDeliveryAddress(globalComponent, customerDeliveryAddress);
                    }
                    return true;
                }
            }

            // Only read mode fills the entity with defaults on a miss; in edit mode the caller's
            // values must survive for the insert that follows.
            if (!forEdit)
            {
                globalComponent.InitData();
                // The customer number is set before SetInitialValues so the defaults are built
                // with it in place, and it survives the read below because
                // ReadCustomerDeliveryAddress reads field 2930 back.
                if (customerDeliveryAddress.CustomerNo != null)
                {
                    globalComponent.UpdateInt(2930, customerDeliveryAddress.CustomerNo.Value);
                }
                globalComponent.SetInitialValues();

                ReadCustomerDeliveryAddress(globalComponent, customerDeliveryAddress);
            }

            // When this path ran with forEdit false, the entity now holds default values, even
            // though the result is false.
            return false;
        }

        /// <summary>
        /// Looks up the address in read mode, so the entity holds the stored record on true and a
        /// blank record's defaults on false.
        /// </summary>
        public bool GetCustomerDeliveryAddress(CustomerDeliveryAddress customerDeliveryAddress)
        {
            if (customerDeliveryAddress == null)
            {
                throw new ArgumentNullException("customerDeliveryAddress");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 241))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                return GetCustomerDeliveryAddress(globalComponent, customerDeliveryAddress, false);
            }
        }

        /// <summary>
        /// Returns null for a null or empty GUID without touching the data, and also when nothing
        /// matches, so the default values the lookup fills in on a miss never reach the caller.
        /// </summary>
        public CustomerDeliveryAddress GetCustomerDeliveryAddressByDalverenGUID(string dalverenGUID)
        {
            if (string.IsNullOrEmpty(dalverenGUID))
            {
                return null;
            }

            CustomerDeliveryAddress address = new CustomerDeliveryAddress();
            address.DalverenGUID = dalverenGUID;

            return GetCustomerDeliveryAddress(address) ? address : null;
        }

        /// <summary>
        /// Fills the address with a new record's default values without saving anything. The
        /// address must not be null, since it is read with no guard.
        /// </summary>
        public void InitializeCustomerDeliveryAddress(CustomerDeliveryAddress address)
        {
            using (GlobalComponent globalComponent = new GlobalComponent(Server, 241))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                
                globalComponent.InitData();
                if (address.CustomerNo != null)
                {
                    globalComponent.UpdateInt(2930, address.CustomerNo.Value);
                }
                globalComponent.SetInitialValues();
                ReadCustomerDeliveryAddress(globalComponent, address);
            }
        }

        /// <summary>
        /// Inserts the address unless a match by number or GUID exists. For a match, only the GUID
        /// field is changed and saved, and only when it differs; other stored fields stay as they
        /// are.
        /// </summary>
        public void AddCustomerDeliveryAddress(CustomerDeliveryAddress customerDeliveryAddress)
        {
            if (customerDeliveryAddress == null)
            {
                throw new ArgumentNullException("customerDeliveryAddress");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 241))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // Edit mode leaves the caller's entity untouched, so its values are still there
                // for the insert path below.
                if (GetCustomerDeliveryAddress(globalComponent, customerDeliveryAddress, true))
                {
                    // Skipping the save when the GUIDs are equal avoids a write for an address
                    // that matched by its own GUID.
                    if (globalComponent.GetStr(9313) != customerDeliveryAddress.DalverenGUID)
                    {
                        globalComponent.UpdateStr(9313, customerDeliveryAddress.DalverenGUID);
                        globalComponent.SaveRecord();
                    }
                }
                else
                {
                    // The insert path starts from a blank record, applies defaults, then
                    // overwrites them with the entity's fields.
                    globalComponent.InitData();
                    // Unlike InitializeCustomerDeliveryAddress, a customer number of 0 is not
                    // pre-set here. UpdateVismaCustomerDeliveryAddress still writes CustomerNo ??
                    // 0 afterwards, so a null number ends up stored as 0.
                    if (customerDeliveryAddress.CustomerNo.GetValueOrDefault() != 0)
                    {
                        globalComponent.UpdateInt(2930, customerDeliveryAddress.CustomerNo.Value);
                    }
                    globalComponent.SetInitialValues();
                    // updateAll is true, so the customer number is written too, replacing the one
                    // set before SetInitialValues with the same value when it was non-zero.
                    UpdateVismaCustomerDeliveryAddress(globalComponent, customerDeliveryAddress, true);
                    // The key is incremented after the fields are written and before AddNew, since
                    // the entity's own DeliveryAddressNo is never copied into the record.
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    // Reading the saved record back gives the entity its newly assigned
                    // DeliveryAddressNo and the audit values set for the new record.
                    ReadCustomerDeliveryAddress(globalComponent, customerDeliveryAddress);
                }
            }
        }

        /// <summary>
        /// Overwrites a located address with the entity's fields and saves it, or inserts a new one
        /// when no match exists. An entity whose number and GUID find nothing becomes a new record
        /// with a fresh number.
        /// </summary>
        public void UpdateCustomerDeliveryAddress(CustomerDeliveryAddress customerDeliveryAddress)
        {
            if (customerDeliveryAddress == null)
            {
                throw new ArgumentNullException("customerDeliveryAddress");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 241))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // Located in edit mode, so the entity still holds the caller's values when they
                // are written below.
                if (GetCustomerDeliveryAddress(globalComponent, customerDeliveryAddress, true))
                {
                    // updateAll is false, so the stored customer number stays as it is.
                    UpdateVismaCustomerDeliveryAddress(globalComponent, customerDeliveryAddress, false);

                    globalComponent.SaveRecord();
                }
                else
                {
                    // This insert path does not set the customer number before SetInitialValues;
                    // it is written afterwards, through updateAll, like the other fields.
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();

                    UpdateVismaCustomerDeliveryAddress(globalComponent, customerDeliveryAddress, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadCustomerDeliveryAddress(globalComponent, customerDeliveryAddress);
                }
            }
        }

        /// <summary>
        /// Writes the entity's DalverenGUID into field 9313 of the located address. The number is
        /// tried first, so an address found by DeliveryAddressNo gets its stored GUID replaced.
        /// Nothing is written when no address matches.
        /// </summary>
        public void UpdateCustomerDeliveryAddressGUID(CustomerDeliveryAddress customerDeliveryAddress)
        {
            if (customerDeliveryAddress == null)
            {
                throw new ArgumentNullException("customerDeliveryAddress");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 241))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // The value is kept before the lookup, so the GUID the caller passed in is the one
                // written.
                string dalverenGUID = customerDeliveryAddress.DalverenGUID;

                // When the match came from the GUID search, the same value is written back and
                // saved.
                if (GetCustomerDeliveryAddress(globalComponent, customerDeliveryAddress, true))
                {
                    globalComponent.UpdateStr(9313, dalverenGUID);
                    globalComponent.SaveRecord();
                }
            }
        }

        /// <summary>
        /// Lists addresses selected by asMaster, one new entity per row, after the same
        /// UTC-to-local shift as the customer query.
        /// </summary>
        public ICollection<CustomerDeliveryAddress> GetCustomerDeliveryAddressesChangedSince(DateTime fromUtc, bool asMaster)
        {
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 241))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string filter;
                // Master mode keeps addresses whose LastUpdate (field 4106), or Created (field
                // 5113) when LastUpdate is null, is at or after the local time.
                if (asMaster)
                {
                    filter = string.Format(CultureInfo.InvariantCulture,
                        " IsNull({0}, {1}) >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121) ",
                        globalComponent.GetTableObjectName(4106),
                        globalComponent.GetTableObjectName(5113),
                        fromUtc);
                }
                else
                {
                    // The other mode selects addresses whose DalverenGUID field 9313 is null or
                    // empty.
                    filter = string.Format(" IsNull({0}, '') = '' ",
                        globalComponent.GetTableObjectName(9313));
                }

                globalComponent.SetFilterRequeryStr(filter);

                List<CustomerDeliveryAddress> addresses = new List<CustomerDeliveryAddress>();
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        CustomerDeliveryAddress address = new CustomerDeliveryAddress();
                        ReadCustomerDeliveryAddress(globalComponent, address);
                        addresses.Add(address);
                    } while (globalComponent.FetchNext(false));
                }

                return addresses;
            }
        }

        /// <summary>
        /// Returns all delivery addresses whose customer number (field 2930) equals customerNo, or
        /// an empty list. Passing 0 selects addresses stored with customer number 0.
        /// </summary>
        public ICollection<CustomerDeliveryAddress> GetAllCustomerDeliveryAddresses(int customerNo)
        {
            using (GlobalComponent globalComponent = new GlobalComponent(Server, 241))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // The number is formatted straight into the filter text as an int.
                string filter = string.Format(
                    " {0} = {1} ",
                    globalComponent.GetTableObjectName(2930),
                    customerNo);

                globalComponent.SetFilterRequeryStr(filter);

                List<CustomerDeliveryAddress> addresses = new List<CustomerDeliveryAddress>();
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        CustomerDeliveryAddress address = new CustomerDeliveryAddress();
                        ReadCustomerDeliveryAddress(globalComponent, address);
                        addresses.Add(address);
                    } while (globalComponent.FetchNext(false));
                }

                return addresses;
            }
        }
        #endregion


        #region CustomerInvoiceAddress Code

        /// <summary>
        /// Copies every field of the current invoice-address record into the entity, overwriting
        /// the caller's values, including InvoiceAdressNo and DalverenGUID.
        /// </summary>
        private void ReadCustomerInvoiceAddress(GlobalComponent globalComponent, CustomerInvoiceAddress entity)
        {
            entity.InvoiceAdressName = globalComponent.GetStr(6210);
            entity.InvoiceAdress1 = globalComponent.GetStr(6204);
            entity.InvoiceAdressPostCode = globalComponent.GetStr(6208);
            entity.InvoiceAdressPostoffice = globalComponent.GetStr(6207);
            entity.InvoiceAdressNo = globalComponent.GetInt(6203);
            entity.InvoiceAdress2 = globalComponent.GetStr(6205);
            entity.InvoiceAdress3 = globalComponent.GetStr(6206);
            entity.InvoiceAdressCountryNo = globalComponent.GetInt(6209);
            entity.InvoiceAdressCustomerNo = globalComponent.GetInt(6211);
            entity.InvoiceAdressEmail = globalComponent.GetStr(6212);
            entity.InvoiceAdressContactNo = globalComponent.GetInt(6213);
            entity.InvoiceAdressContactName = globalComponent.GetStr(6215);
            entity.InvoiceAdressLocalGovernment = globalComponent.GetInt(6216);
            entity.InvoiceEANLocationNo = globalComponent.GetStr(6377);

            // The utility, timestamp and created/updated-by fields are read here but never written
            // by UpdateVismaCustomerInvoiceAddress.
            entity.UtilityBits = globalComponent.GetStr(9327);

            entity.LastUpdate = globalComponent.GetTimeStamp(9328);

            entity.LastUpdatedBy = globalComponent.GetInt(9329);

            entity.Created = globalComponent.GetTimeStamp(9330);
            entity.CreatedBy = globalComponent.GetInt(9331);

            entity.DalverenGUID = globalComponent.GetStr(9314);
        }

        /// <summary>
        /// Writes the entity's editable fields into the current record. Null numbers are stored as
        /// 0, InvoiceAdressNo is never written, and the customer number is written only when
        /// updateAll is true.
        /// </summary>
        private void UpdateVismaCustomerInvoiceAddress(GlobalComponent globalComponent, CustomerInvoiceAddress entity, bool updateAll)
        {
            globalComponent.UpdateStr(6210, entity.InvoiceAdressName);
            globalComponent.UpdateStr(6204, entity.InvoiceAdress1);
            globalComponent.UpdateStr(6208, entity.InvoiceAdressPostCode);
            globalComponent.UpdateStr(6207, entity.InvoiceAdressPostoffice);
            globalComponent.UpdateStr(6205, entity.InvoiceAdress2);
            globalComponent.UpdateStr(6206, entity.InvoiceAdress3);
            globalComponent.UpdateInt(6209, entity.InvoiceAdressCountryNo ?? 0);
            globalComponent.UpdateStr(6212, entity.InvoiceAdressEmail);
            globalComponent.UpdateInt(6213, entity.InvoiceAdressContactNo ?? 0);
            globalComponent.UpdateStr(6215, entity.InvoiceAdressContactName);
            globalComponent.UpdateInt(6216, entity.InvoiceAdressLocalGovernment ?? 0);
            globalComponent.UpdateStr(6377, entity.InvoiceEANLocationNo);
            globalComponent.UpdateStr(9314, entity.DalverenGUID);
            if (updateAll)
            {
                globalComponent.UpdateInt(6211, entity.InvoiceAdressCustomerNo ?? 0);
            }
        }

        /// <summary>
        /// Same lookup order and edit/read behavior as GetCustomerDeliveryAddress, applied to the
        /// invoice-address fields.
        /// </summary>
        private bool GetCustomerInvoiceAddress(GlobalComponent globalComponent, CustomerInvoiceAddress customerInvoiceAddress, bool forEdit)
        {
            if (customerInvoiceAddress == null)
            {
                throw new ArgumentNullException("CustomerInvoiceAddress");
            }

            string filter;
            // Unlike the delivery-address lookup, a number of 0 is treated like a missing one and
            // goes straight to the GUID search.
            if (customerInvoiceAddress.InvoiceAdressNo.GetValueOrDefault() != 0)
            {
                filter = string.Format(" {0} = {1}",
                    globalComponent.GetTableObjectName(6203),
                    customerInvoiceAddress.InvoiceAdressNo.Value);

                globalComponent.SetFilterRequeryStr(filter);

                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadCustomerInvoiceAddress(globalComponent, customerInvoiceAddress);
                    }
                    return true;
                }
            }

            // A null or empty GUID skips this search, so the result is false unless the number
            // matched.
            if (!string.IsNullOrEmpty(customerInvoiceAddress.DalverenGUID))
            {
                filter = string.Format(" {0} = '{1}'",
                    globalComponent.GetTableObjectName(9314),
                    customerInvoiceAddress.DalverenGUID.Replace("'", "''"));

                globalComponent.SetFilterRequeryStr(filter);

                if (globalComponent.FetchFirst(forEdit))

                {
                    if (!forEdit)
                    {
                        ReadCustomerInvoiceAddress(globalComponent, customerInvoiceAddress);
                    }
                    return true;
                }
            }

            // In read mode a miss fills the entity from a blank record, with the customer number
            // set first when one is given.
            if (!forEdit)
            {
                globalComponent.InitData();
                if (customerInvoiceAddress.InvoiceAdressCustomerNo != null)
                {
                    globalComponent.UpdateInt(6211, customerInvoiceAddress.InvoiceAdressCustomerNo.Value);
                }
                globalComponent.SetInitialValues();

                ReadCustomerInvoiceAddress(globalComponent, customerInvoiceAddress);
            }

            return false;
        }

        /// <summary>
        /// Looks up the address in read mode on its own component, so on false the entity holds
        /// default values, not the caller's.
        /// </summary>
        public bool GetCustomerInvoiceAddress(CustomerInvoiceAddress customerInvoiceAddress)
        {
            if (customerInvoiceAddress == null)
            {
                throw new ArgumentNullException("customerInvoiceAddress");
            }



            using (GlobalComponent globalComponent = new GlobalComponent(Server, 348))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                return GetCustomerInvoiceAddress(globalComponent, customerInvoiceAddress, false);
            }
        }

        /// <summary>
        /// Returns null for a null or empty GUID, and when no address has that GUID.
        /// </summary>
        public CustomerInvoiceAddress GetCustomerInvoiceAddressByDalverenGUID(string dalverenGUID)
        {
            if (string.IsNullOrEmpty(dalverenGUID))
            {
                return null;
            }

            CustomerInvoiceAddress address = new CustomerInvoiceAddress();
            address.DalverenGUID = dalverenGUID;

            return GetCustomerInvoiceAddress(address) ? address : null;
        }

        /// <summary>
        /// Returns null for 0 without touching the data, which matches the lookup skipping the
        /// number search for 0.
        /// </summary>
        public CustomerInvoiceAddress GetCustomerInvoiceAddressByAddressNo(int addressNo)
        {
            if (addressNo == 0)
            {
                return null;
            }

            CustomerInvoiceAddress address = new CustomerInvoiceAddress();
            address.InvoiceAdressNo = addressNo;

            return GetCustomerInvoiceAddress(address) ? address : null;
        }

        /// <summary>
        /// Returns the invoice address whose number (field 6203) equals the value in field 6214 of
        /// the record on the data that component 134 reads, where field 1434 equals customerNo.
        /// Returns null for 0 or when nothing matches.
        /// </summary>
        public CustomerInvoiceAddress GetDefaultCustomerInvoiceAddressByCustomerNo(int customerNo)
        {
            if (customerNo == 0)
            {
                return null;
            }

            CustomerInvoiceAddress address = new CustomerInvoiceAddress();
            address.InvoiceAdressCustomerNo = customerNo;

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 348))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // The subquery takes its table name from GetTableName(134), so the default address
                // is looked up within a single filter.
                string filter = string.Format(" {0} = (select {1} from {2} where {3} = {4})",
                    globalComponent.GetTableObjectName(6203),
                    globalComponent.GetTableObjectName(6214),
                    globalComponent.GetTableName(134),
                    globalComponent.GetTableObjectName(1434),
                    customerNo);

                globalComponent.SetFilterRequeryStr(filter);

                // Only the first row is read. The customer number set on the entity above is
                // overwritten by the read.
                if (globalComponent.FetchFirst(false))
                {
                    ReadCustomerInvoiceAddress(globalComponent, address);
                    return address;
                }

                return null;
            }
        }

        /// <summary>
        /// Fills the address with a new record's default values, setting the customer number before
        /// the defaults when one is given. Nothing is saved, and the address must not be null.
        /// </summary>
        public void InitializeCustomerInvoiceAddress(CustomerInvoiceAddress address)
        {
            using (GlobalComponent globalComponent = new GlobalComponent(Server, 348))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                globalComponent.InitData();

                if (address.InvoiceAdressCustomerNo != null)
                {
                    globalComponent.UpdateInt(6211, address.InvoiceAdressCustomerNo.Value);
                }
                globalComponent.SetInitialValues();
                ReadCustomerInvoiceAddress(globalComponent, address);
            }
        }

        /// <summary>
        /// Same flow as AddCustomerDeliveryAddress: for a located address only a differing GUID is
        /// saved; otherwise a new record is built from the entity and read back into it.
        /// </summary>
        public void AddCustomerInvoiceAddress(CustomerInvoiceAddress customerInvoiceAddress)
        {
            if (customerInvoiceAddress == null)
            {
                throw new ArgumentNullException("customerInvoiceAddress");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 348))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // In edit mode the entity keeps the caller's values, which the insert path below
                // needs.
                if (GetCustomerInvoiceAddress(globalComponent, customerInvoiceAddress, true))
                {
                    if (globalComponent.GetStr(9314) != customerInvoiceAddress.DalverenGUID)
                    {
                        globalComponent.UpdateStr(9314, customerInvoiceAddress.DalverenGUID);
                        globalComponent.SaveRecord();
                    }
                }
                else
                {
                    globalComponent.InitData();

                    // A customer number of 0 or null is not pre-set, but it is still written as 0
                    // by the updateAll call below.
                    if (customerInvoiceAddress.InvoiceAdressCustomerNo.GetValueOrDefault() != 0)
                    {
                        globalComponent.UpdateInt(6211, customerInvoiceAddress.InvoiceAdressCustomerNo.Value);
                    }
                    globalComponent.SetInitialValues();

                    UpdateVismaCustomerInvoiceAddress(globalComponent, customerInvoiceAddress, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadCustomerInvoiceAddress(globalComponent, customerInvoiceAddress);
                }
            }
        }

        /// <summary>
        /// Overwrites a located invoice address with the entity's fields, keeping its customer
        /// number, or inserts a new one when number and GUID both find nothing.
        /// </summary>
        public void UpdateCustomerInvoiceAddress(CustomerInvoiceAddress customerInvoiceAddress)
        {
            if (customerInvoiceAddress == null)
            {
                throw new ArgumentNullException("customerInvoiceAddress");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 348))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetCustomerInvoiceAddress(globalComponent, customerInvoiceAddress, true))
                {
                    UpdateVismaCustomerInvoiceAddress(globalComponent, customerInvoiceAddress, false);
                    
                    globalComponent.SaveRecord();
                }
                else
                {
                    // The insert path here applies defaults without pre-setting the customer
                    // number; it arrives afterwards through updateAll.
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();

                    UpdateVismaCustomerInvoiceAddress(globalComponent, customerInvoiceAddress, true);

                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadCustomerInvoiceAddress(globalComponent, customerInvoiceAddress);
                }
            }
        }

        /// <summary>
        /// Writes the entity's GUID into field 9314 of the invoice address found by number or GUID
        /// and saves it; an address found by number gets its stored GUID replaced, and a miss does
        /// nothing.
        /// </summary>
        public void UpdateCustomerInvoiceAddressGUID(CustomerInvoiceAddress customerInvoiceAddress)
        {
            if (customerInvoiceAddress == null)
            {
                throw new ArgumentNullException("customerInvoiceAddress");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(Server, 348))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string dalverenGUID = customerInvoiceAddress.DalverenGUID;

                if (GetCustomerInvoiceAddress(globalComponent, customerInvoiceAddress, true))
                {
                    globalComponent.UpdateStr(9314, dalverenGUID);
                    globalComponent.SaveRecord();
                }
            }
        }

        /// <summary>
        /// Lists invoice addresses selected by asMaster, one new entity per row.
        /// </summary>
        public ICollection<CustomerInvoiceAddress> GetCustomerInvoiceAddressesChangedSince(DateTime fromUtc, bool asMaster)
        {
            // The UTC input is turned into local time, as in the other change queries, and throws
            // for a DateTime whose Kind is Local.
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);
            using (GlobalComponent globalComponent = new GlobalComponent(Server, 348))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                List<CustomerInvoiceAddress> addresses = new List<CustomerInvoiceAddress>();

                string filter;
                if (asMaster)
                {
                    // Master mode uses LastUpdate (field 9328), then Created (field 9330), and
                    // when both are null a fixed date two days after LastTransferTimeDefault. Such
                    // rows are listed only when the requested time is at or before that date.
                    filter = string.Format(CultureInfo.InvariantCulture,
                        " IsNull({0}, IsNull({1}, convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121))) >= convert(datetime, '{3:yyyy-MM-dd HH:mm:ss}', 121) ",
                        globalComponent.GetTableObjectName(9328),
                        globalComponent.GetTableObjectName(9330),
                        LastTransferTimeDefault.AddDays(2),
                        fromUtc);
                }
                else
                {
                    // The other mode needs an empty GUID field 9314 and a Created time, or the
                    // same fallback date, at or after the requested time, so LastUpdate plays no
                    // part here.
                    filter = string.Format(CultureInfo.InvariantCulture,
                        " IsNull({0}, '') = ''\r\n" +
                        "                        and IsNull({1}, convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121)) >= convert(datetime, '{3:yyyy-MM-dd HH:mm:ss}', 121)",
                        globalComponent.GetTableObjectName(9314),
                        globalComponent.GetTableObjectName(9330),
                        LastTransferTimeDefault.AddDays(2),
                        fromUtc);
                }

                globalComponent.SetFilterRequeryStr(filter);

                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        CustomerInvoiceAddress address = new CustomerInvoiceAddress();
                        ReadCustomerInvoiceAddress(globalComponent, address);
                        addresses.Add(address);
                    } while (globalComponent.FetchNext(false));
                }

                return addresses;
            }
        }

        /// <summary>
        /// Returns all invoice addresses whose customer number (field 6211) equals customerNo, or
        /// an empty list; 0 selects addresses stored with customer number 0.
        /// </summary>
        public ICollection<CustomerInvoiceAddress> GetAllCustomerInvoiceAddresses(int customerNo)
        {
            using (GlobalComponent globalComponent = new GlobalComponent(Server, 348))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                List<CustomerInvoiceAddress> addresses = new List<CustomerInvoiceAddress>();

                // The filter has no quotes or subquery, only the field name and the int value.
                string filter = string.Format(" {0} = {1} ",
                    globalComponent.GetTableObjectName(6211),
                    customerNo);

                globalComponent.SetFilterRequeryStr(filter);

                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        CustomerInvoiceAddress address = new CustomerInvoiceAddress();
                        ReadCustomerInvoiceAddress(globalComponent, address);
                        addresses.Add(address);
                    } while (globalComponent.FetchNext(false));
                }

                return addresses;
            }
        }
        #endregion
    }
}
