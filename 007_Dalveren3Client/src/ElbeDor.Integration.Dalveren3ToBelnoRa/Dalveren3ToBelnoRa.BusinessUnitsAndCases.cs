/*
 * Synchronizes three kinds of data between Dalveren 3 and BelnoRa: addresses (with the customer's
 * billing-address link), business units and departments, and cases and projects. Each direction
 * looks up its counterpart first by GUID and, where offered, by code or number. It then adds a
 * missing item or rewrites a differing one and writes the other side's identifiers back onto the
 * item, so later runs match by GUID. Business units and departments are reordered so parents go
 * before children, because mapping a child needs the parent to exist already on the target side.
 * Cases go to BelnoRa before projects go to Dalveren, and CaseMaster decides which side's case
 * data wins on updates.
 */
using System;
using System.Collections.Generic;

namespace ElbeDor.Integration
{
    public partial class Dalveren3ToBelnoRa
    {
        /// <summary>
        /// Pushes one Dalveren address to BelnoRa and keeps the owning customer's billing-address
        /// link in line with it. The customer is found through the account that owns the address's
        /// company GUID, so an address with no account or customer can still be updated in BelnoRa
        /// but never touches any billing link.
        /// </summary>
        private void TransferAddressToBelnoRa(ElbeDor.Connector.Dalveren3.Dalveren3Api.Address dalverenAddress)
        {
            var dalverenAccount = Dalveren.GetAccountByCompanyGuid(dalverenAddress.CompanyGUID);
            ElbeDor.Connector.BelnoRa.Entities.Customer vismaCustomer = null;
            if (dalverenAccount != null)
                vismaCustomer = Visma.GetCustomerByGuid(dalverenAccount.GUID);
            var vismaAddress = Visma.GetAddressByGuid(dalverenAddress.GUID);
            // The address is not yet in BelnoRa. Without a customer, AddNewAddressToBelnoRa would
            // return null anyway, so nothing is done.
            if (vismaAddress == null)
            {
                if (vismaCustomer == null)
                    return;
                // The customer still points its billing address at this GUID even though no
                // BelnoRa address has it, so the link is cleared and saved before the address is
                // re-added.
                if (vismaCustomer.BillingAddressGuid == dalverenAddress.GUID) // Remove deleted billing address from Customer
                {
                    RemoveMapBillingAddressToCustomer(vismaCustomer);
                    LogUpdatingItem("(cleared) billing address of customer", vismaCustomer.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_CustomerBillingAddress);
                    Visma.UpdateCustomer(vismaCustomer);
                }
                AddNewAddressToBelnoRa(dalverenAddress);
                // The new address becomes the billing address only when it is flagged as one and
                // the customer has none yet; an existing billing link is never replaced here.
                if (dalverenAddress.IsBillingAddress && string.IsNullOrEmpty(vismaCustomer.BillingAddressGuid))
                {
                    MapBillingAddressToCustomer(dalverenAddress, vismaCustomer);
                    LogUpdatingItem("billing address of customer", vismaCustomer.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_CustomerBillingAddress);
                    Visma.UpdateCustomer(vismaCustomer);
                    return;
                }
            }
            else if (!ContentEquals(vismaAddress, dalverenAddress, TransferParty.BelnoRa) || (vismaCustomer != null && !dalverenAddress.IsBillingAddress && vismaCustomer.BillingAddressGuid == dalverenAddress.GUID) || (vismaCustomer != null && dalverenAddress.IsBillingAddress && string.IsNullOrEmpty(vismaCustomer.BillingAddressGuid)))
            {
                UpdateAddressInBelnoRa(dalverenAddress, vismaAddress);
                if (vismaCustomer == null)
                    return;
                // Here the customer already bills to this address, so it is simply re-mapped with
                // the new content. In every other case the billing link is rebuilt from the
                // account's first billing address in Dalveren: cleared if there is none, re-mapped
                // if its content differs.
                if (dalverenAddress.IsBillingAddress && vismaCustomer.BillingAddressGuid == dalverenAddress.GUID)
                    MapBillingAddressToCustomer(dalverenAddress, vismaCustomer);
                else
                {
                    var billAddr = Dalveren.GetFirstAccountsBillingAddress(vismaCustomer.Guid);
                    if (billAddr == null)
                        RemoveMapBillingAddressToCustomer(vismaCustomer);
                    else if (!ContentEquals(vismaCustomer, billAddr, TransferParty.Dalveren3))
                        MapBillingAddressToCustomer(billAddr, vismaCustomer);
                }
                // The customer is saved on every pass through this branch, even when neither
                // billing-link call ran.
                LogUpdatingItem("billing address of customer", vismaCustomer.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_CustomerBillingAddress);
                Visma.UpdateCustomer(vismaCustomer);
            }
        }

        /// <summary>
        /// Creates the BelnoRa address under the customer that matches the address's company
        /// account. It returns null, and adds nothing, when either the account or the customer
        /// cannot be found.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Address AddNewAddressToBelnoRa(ElbeDor.Connector.Dalveren3.Dalveren3Api.Address dalverenAddress)
        {
            var dalverenAccount = Dalveren.GetAccountByCompanyGuid(dalverenAddress.CompanyGUID);
            if (dalverenAccount == null)
                return null;
            var vismaCustomer = Visma.GetCustomerByGuid(dalverenAccount.GUID);
            if (vismaCustomer == null)
                return null;
            // CustomerAssociateNo is set only on creation; CopyMembers does not touch it, so an
            // update keeps the address under its original customer.
            var vismaAddress = new ElbeDor.Connector.BelnoRa.Entities.Address() { CustomerAssociateNo = vismaCustomer.AssociateNo };
            CopyMembers(dalverenAddress, vismaAddress);
            LogAddingItem("address", vismaAddress.Addressline1, TransferParty.BelnoRa, EventID.BusinessAdd_Address);
            return Visma.AddAddress(vismaAddress);
        }

        /// <summary>
        /// Overwrites the fetched BelnoRa address with the Dalveren values and saves it, returning
        /// whatever the save call returns.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Address UpdateAddressInBelnoRa(ElbeDor.Connector.Dalveren3.Dalveren3Api.Address dalverenAddress, ElbeDor.Connector.BelnoRa.Entities.Address vismaAddress)
        {
            CopyMembers(dalverenAddress, vismaAddress);
            LogUpdatingItem("address", vismaAddress.Addressline1, TransferParty.BelnoRa, EventID.BusinessUpdate_Address);
            return Visma.UpdateAddress(vismaAddress);
        }

        /// <summary>
        /// Compares the GUID exactly and the text fields after trimming, treating null as empty.
        /// The joined BelnoRa address lines are compared with the single Dalveren address line. The
        /// country is compared only once everything else matches.
        /// </summary>
        private bool ContentEquals(ElbeDor.Connector.BelnoRa.Entities.Address vismaAddress, ElbeDor.Connector.Dalveren3.Dalveren3Api.Address dalverenAddress, TransferParty targetSystem)
        {
            var result = vismaAddress.Guid == dalverenAddress.GUID
                && MapAddressLines(vismaAddress).Trim() == (dalverenAddress.Addressline ?? "").Trim()
                && (vismaAddress.PostalCode ?? "").Trim() == (dalverenAddress.PostalCode ?? "").Trim()
                && (vismaAddress.City ?? "").Trim() == (dalverenAddress.City ?? "").Trim()
                && (vismaAddress.Phone ?? "").Trim() == (dalverenAddress.Phone ?? "").Trim()
                && vismaAddress.isBillingAddress == dalverenAddress.IsBillingAddress
                && (vismaAddress.Fax ?? "").Trim() == (dalverenAddress.Fax ?? "").Trim();
            if (result)
            {
                // The country is converted into the target system's form before comparing. Toward
                // Dalveren 3 the BelnoRa country number becomes a GUID; otherwise the Dalveren
                // country GUID becomes a BelnoRa country number.
                if (targetSystem == TransferParty.Dalveren3)
                {
                    if (dalverenAddress.CountryGUID != MapCountryNoToGuid(vismaAddress.CountryNo))
                        return false;
                }
                else
                {
                    if (vismaAddress.CountryNo != MapCountryGuidToCountryNo(dalverenAddress.CountryGUID))
                        return false;
                }
            }
            return result;
        }

        /// <summary>
        /// Copies a Dalveren address into a BelnoRa address, including the GUID and billing flag.
        /// The single newline-separated address line is split across the four BelnoRa lines.
        /// </summary>
        private void CopyMembers(ElbeDor.Connector.Dalveren3.Dalveren3Api.Address source, ElbeDor.Connector.BelnoRa.Entities.Address target)
        {
            target.Guid = source.GUID;
            MapAddressLines(source.Addressline, target);
            target.PostalCode = source.PostalCode;
            target.City = source.City;
            target.CountryNo = MapCountryGuidToCountryNo(source.CountryGUID);
            target.Phone = source.Phone;
            target.Fax = source.Fax;
            target.isBillingAddress = source.IsBillingAddress;
        }

        /// <summary>
        /// Copies a BelnoRa address into a Dalveren address. GUID and billing flag are left as they
        /// are. The country is sent only as a GUID, with CountryCode cleared.
        /// </summary>
        private void CopyMembers(ElbeDor.Connector.BelnoRa.Entities.Address source, ElbeDor.Connector.Dalveren3.Dalveren3Api.Address target)
        {
            target.Addressline = MapAddressLines(source);
            target.PostalCode = source.PostalCode;
            target.City = source.City;
            target.CountryGUID = MapCountryNoToGuid(source.CountryNo);
            target.CountryCode = null;
            target.Phone = source.Phone;
            target.Fax = source.Fax;
        }

        /// <summary>
        /// Joins the four address lines with '\n' up to the last non-empty one, keeping empty lines
        /// in between. For example, lines "A", "", "C", null give "A\n\nC". Concatenating a null
        /// line with "\n" gives just "\n".
        /// </summary>
        private string MapAddressLines(ElbeDor.Connector.BelnoRa.Entities.Address address)
        {
            var result = address.Addressline1 ?? String.Empty;
            if (!String.IsNullOrEmpty(address.Addressline2) || !String.IsNullOrEmpty(address.Addressline3) || !String.IsNullOrEmpty(address.Addressline4))
                result += (Convert.ToString('\n') + address.Addressline2 ?? String.Empty);
            if (!String.IsNullOrEmpty(address.Addressline3) || !String.IsNullOrEmpty(address.Addressline4))
                result += (Convert.ToString('\n') + address.Addressline3 ?? String.Empty);
            if (!String.IsNullOrEmpty(address.Addressline4))
                result += (Convert.ToString('\n') + address.Addressline4 ?? String.Empty);
            return result;
        }

        private void MapAddressLines(string addressline, ElbeDor.Connector.BelnoRa.Entities.Address address)
        {
            // Splits on '\n' and fills four lines, using empty strings when there are fewer parts.
            // A fifth or later part is dropped, so "A\nB\nC\nD\nE" keeps only A to D.
            var lines = (addressline ?? String.Empty).Split(new char[] { '\n' });
            address.Addressline1 = lines.Length > 0 ? lines[0] : String.Empty;
            address.Addressline2 = lines.Length > 1 ? lines[1] : String.Empty;
            address.Addressline3 = lines.Length > 2 ? lines[2] : String.Empty;
            address.Addressline4 = lines.Length > 3 ? lines[3] : String.Empty;
        }

        /// <summary>
        /// Business units go to BelnoRa first. Departments created by that step may then show up as
        /// changed when departments are sent back to Dalveren 3.
        /// </summary>
        private void TransferBusinessUnits(DateTime fromUtc)
        {
            TransferBusinessUnitsToBelnoRa(fromUtc);
            TransferDepartmentsToDalveren3(fromUtc);
        }

        /// <summary>
        /// Copies the changed departments into an array so SortForTransfer can reorder them in
        /// place. Each department is sent on its own, so one failure is reported through
        /// HandleException and the loop carries on.
        /// </summary>
        private void TransferDepartmentsToDalveren3(DateTime fromUtc)
        {
            var departments = Visma.GetDepartmentsChangedSince(fromUtc);
            var items = new ElbeDor.Connector.BelnoRa.Entities.Department[departments.Count];
            departments.CopyTo(items, 0);
            SortForTransfer(items);
            foreach (var department in items)
            {
                try
                {
                    TransferDepartmentToDalveren3(department);
                }
                catch (Exception ex)
                {
                    HandleException(ex, String.Format("Could not transfer department (Number:'{0}' Name:'{1}') to Dalveren", department.No, department.Name));
                }
            }
        }

        /// <summary>
        /// Finds the matching business unit by GUID, then by code. It adds the unit when none is
        /// found and updates it only when ContentEquals reports a difference.
        /// </summary>
        private ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit TransferDepartmentToDalveren3(ElbeDor.Connector.BelnoRa.Entities.Department department)
        {
            var businessUnit = TryGetBusinessUnit(department);
            if (businessUnit == null)
                businessUnit = AddNewBusinessUnitToDalveren3(department);
            else if (!ContentEquals(department, businessUnit))
                businessUnit = UpdateBusinessUnitInDalveren3(department, businessUnit);
            return businessUnit;
        }

        /// <summary>
        /// New units are created active. After the add, the department is re-mapped from the
        /// returned unit and saved, which stores the new Dalveren GUID on the BelnoRa department.
        /// </summary>
        private ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit AddNewBusinessUnitToDalveren3(ElbeDor.Connector.BelnoRa.Entities.Department department)
        {
            var businessUnit = new ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit();
            businessUnit.IsActive = true;
            MapDepartmentToBusinessUnit(department, businessUnit);
            LogAddingItem("business unit", businessUnit.Name, TransferParty.Dalveren3, EventID.DalverenAdd_BusinessUnit);
            businessUnit = Dalveren.AddNewBusinessUnit(businessUnit);
            department = UpdateDepartmentInBelnoRa(businessUnit, department);
            return businessUnit;
        }

        /// <summary>
        /// The department's GUID is filled in first. The unit is then mapped from the department
        /// that BelnoRa hands back, not from the stale copy.
        /// </summary>
        private ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit UpdateBusinessUnitInDalveren3(ElbeDor.Connector.BelnoRa.Entities.Department department, ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit businessUnit)
        {
            department = UpdateMissingGuidOfDepartmentInBelnoRa(department, businessUnit);
            MapDepartmentToBusinessUnit(department, businessUnit);
            LogUpdatingItem("business unit", department.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_BusinessUnit);
            businessUnit = Dalveren.UpdateBusinessUnit(businessUnit);
            return businessUnit;
        }

        /// <summary>
        /// Fetches changed business units with no limit. It sorts them so parents come first,
        /// because MapBusinessUnitToDepartment throws when a parent has no BelnoRa department yet.
        /// Each unit is handled on its own, so one failure does not stop the run.
        /// </summary>
        private void TransferBusinessUnitsToBelnoRa(DateTime fromUtc)
        {
            var options = ElbeDor.Connector.Dalveren3.BusinessUnitGetOptions.NoLimit;
            var businessUnits = Dalveren.GetBusinessUnitsChangedSince(fromUtc, options);
            SortForTransfer(businessUnits);
            foreach (var businessUnit in businessUnits)
            {
                try
                {
                    TransferBusinessUnitToBelnoRa(businessUnit);
                }
                catch (Exception ex)
                {
                    HandleException(ex, String.Format("Could not transfer business unit (Code:'{0}' Name:'{1}') to Business", businessUnit.Code, businessUnit.Name));
                }
            }
        }

        /// <summary>
        /// An inactive unit with no matching department is skipped and null is returned. A
        /// department that already exists is updated whether or not the unit is active.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Department TransferBusinessUnitToBelnoRa(ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit businessUnit)
        {
            var department = TryGetDepartment(businessUnit);
            if (department == null)
            {
                if (businessUnit.IsActive)
                    department = AddNewDepartmentToBelnoRa(businessUnit);
            }
            else if (!ContentEquals(department, businessUnit))
                department = UpdateDepartmentInBelnoRa(businessUnit, department);
            return department;
        }

        /// <summary>
        /// BelnoRa may give the new department a different number than the unit's code. In that
        /// case the number is written back to Dalveren 3 as the unit's code, so the two stay
        /// matched by code.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Department AddNewDepartmentToBelnoRa(ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit businessUnit)
        {
            var department = new ElbeDor.Connector.BelnoRa.Entities.Department();
            MapBusinessUnitToDepartment(businessUnit, department);
            LogAddingItem("business unit", department.Name, TransferParty.BelnoRa, EventID.BusinessAdd_Department);
            department = Visma.AddDepartment(department);
            if (department.NoAsString != businessUnit.Code)
                businessUnit = UpdateBusinessUnitInDalveren3(department, businessUnit);
            return department;
        }

        /// <summary>
        /// Re-maps the department from the unit and saves it. This is also how a newly created
        /// unit's GUID reaches BelnoRa.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Department UpdateDepartmentInBelnoRa(ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit businessUnit, ElbeDor.Connector.BelnoRa.Entities.Department department)
        {
            MapBusinessUnitToDepartment(businessUnit, department);
            LogUpdatingItem("business unit", department.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Department);
            department = Visma.UpdateDepartment(department);
            return department;
        }

        /// <summary>
        /// Writes the unit's GUID onto the department only when the department has none. It saves
        /// only in that case and otherwise returns the department unchanged.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Department UpdateMissingGuidOfDepartmentInBelnoRa(ElbeDor.Connector.BelnoRa.Entities.Department department, ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit businessUnit)
        {
            if (String.IsNullOrEmpty(department.Guid))
            {
                department.Guid = businessUnit.GUID;
                LogUpdatingItem("guid of business unit", department.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Department_BusinessUnitGUID);
                return Visma.UpdateDepartment(department);
            }
            return department;
        }

        /// <summary>
        /// Reorders the array in place so each unit's parent comes before it, when the parent is in
        /// the array. Each item is moved to the list and its slot set to null; its parent chain is
        /// pulled forward first. For example, [child of P, P] becomes [P, child]. A parent that
        /// appears earlier is already in the list, so the order holds.
        /// </summary>
        private void SortForTransfer(ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit[] items)
        {
            var list = new List<ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit>(items.Length);
            for (int i = 0; i < items.Length; ++i)
            {
                var item = items[i];
                if (item != null)
                {
                    if (!String.IsNullOrEmpty(item.ParentBusinessUnitGUID))
                        MoveParentBusinessUnit(item.ParentBusinessUnitGUID, items, i + 1, list);
                    list.Add(item);
                    items[i] = null;
                }
            }
            // Throws when the list count does not match the array length, for instance when the
            // input held null entries, which the loop skips.
            if (items.Length != list.Count)
                throw new Dalveren3ToBelnoRaException("Sort algorithm has a bug.");
            for (int i = 0; i < items.Length; ++i)
                items.SetValue(list[i], i);
        }

        /// <summary>
        /// Searches only from index onward, since earlier slots are already moved or null. It moves
        /// the first unit whose GUID matches, after first moving that unit's own parent. A parent
        /// that is not in the array is simply not found.
        /// </summary>
        private void MoveParentBusinessUnit(string parentGuid, ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit[] items, int index, List<ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit> list)
        {
            // 1. Move parent (recursively—parent might have parent) from items to list
            for (; index < items.Length; ++index)
            {
                var item = items[index];
                if (item != null && item.GUID == parentGuid)
                {
                    if (!String.IsNullOrEmpty(item.ParentBusinessUnitGUID))
                        MoveParentBusinessUnit(item.ParentBusinessUnitGUID, items, index + 1, list);
                    list.Add(item);
                    items[index] = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Same parent-first reordering as the business-unit overload, but it links a department to
        /// its parent through ParentNo and No, not through GUIDs.
        /// </summary>
        private void SortForTransfer(ElbeDor.Connector.BelnoRa.Entities.Department[] items)
        {
            var list = new List<ElbeDor.Connector.BelnoRa.Entities.Department>(items.Length);
            for (int i = 0; i < items.Length; ++i)
            {
                var item = items[i];
                if (item != null)
                {
                    if (item.HasParent)
                        MoveParentBusinessUnit(item.ParentNo, items, i + 1, list);
                    list.Add(item);
                    items[i] = null;
                }
            }
            if (items.Length != list.Count)
                throw new Dalveren3ToBelnoRaException("Sort algorithm has a bug.");
            for (int i = 0; i < items.Length; ++i)
                items.SetValue(list[i], i);
        }

        /// <summary>
        /// Department numbers are compared with object.Equals, because No and ParentNo are held as
        /// objects here.
        /// </summary>
        private void MoveParentBusinessUnit(object parentNo, ElbeDor.Connector.BelnoRa.Entities.Department[] items, int index, List<ElbeDor.Connector.BelnoRa.Entities.Department> list)
        {
            // 1. Move parent (recursively—parent might have parent) from items to list
            for (; index < items.Length; ++index)
            {
                var item = items[index];
                if (item != null && Equals(item.No, parentNo))
                {
                    if (item.HasParent)
                        MoveParentBusinessUnit(item.ParentNo, items, index + 1, list);
                    list.Add(item);
                    items[index] = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Looks up by GUID first. The code lookup catches departments that match a unit but do not
        /// yet carry its GUID.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Department TryGetDepartment(ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit businessUnit)
        {
            var result = Visma.GetDepartmentByGuid(businessUnit.GUID);
            if (result == null)
                result = Visma.GetDepartmentByCode(businessUnit.Code);
            return result;
        }

        /// <summary>
        /// Looks up by the department's GUID, then by its number as a code. This matches units that
        /// were created before the GUID link was stored.
        /// </summary>
        private ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit TryGetBusinessUnit(ElbeDor.Connector.BelnoRa.Entities.Department department)
        {
            var result = Dalveren.GetBusinessUnitByGuid(department.Guid);
            if (result == null)
                result = Dalveren.GetBusinessUnitByCode(department.NoAsString);
            return result;
        }

        /// <summary>
        /// Compares GUIDs with null treated as empty, code and name after trimming, and currency
        /// through the ISO-code mapping. Parent links are not part of the comparison, so a change
        /// of parent alone does not cause an update.
        /// </summary>
        private bool ContentEquals(ElbeDor.Connector.BelnoRa.Entities.Department department, ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit businessUnit)
        {
            return (department.Guid ?? "") == (businessUnit.GUID ?? "")
                && (department.NoAsString ?? "").Trim() == (businessUnit.Code ?? "").Trim()
                && (department.Name ?? "").Trim() == (businessUnit.Name ?? "").Trim()
                && department.CurrencyNo == MapCurrencyIsoCodeToCurrencyNo(businessUnit.CurrencyCode);
        }

        /// <summary>
        /// The department number is taken from the code only when the department has no GUID yet.
        /// This covers new or not-yet-linked departments; a linked department keeps its number even
        /// when the unit's code changes.
        /// </summary>
        private void MapBusinessUnitToDepartment(ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit source, ElbeDor.Connector.BelnoRa.Entities.Department target)
        {
            if (String.IsNullOrEmpty(target.Guid))
                target.No = source.Code;
            target.Guid = source.GUID;
            target.Name = source.Name;
            target.CurrencyNo = MapCurrencyIsoCodeToCurrencyNo(source.CurrencyCode);
            if (String.IsNullOrEmpty(source.ParentBusinessUnitGUID))
                target.ParentNo = null;
            else
            {
                // The parent must already exist in BelnoRa under the parent unit's GUID, or this
                // throws.
                var parent = Visma.GetDepartmentByGuid(source.ParentBusinessUnitGUID);
                if (parent == null)
                    throw new Dalveren3ToBelnoRaException(String.Format("BelnoRa does not contain business unit with Dalveren GUID {0}.", source.ParentBusinessUnitGUID));
                target.ParentNo = parent.No;
            }
        }

        /// <summary>
        /// The parent must exist in BelnoRa and already carry a Dalveren GUID, or this throws. That
        /// is why departments are sorted parents first before transfer.
        /// </summary>
        private void MapDepartmentToBusinessUnit(ElbeDor.Connector.BelnoRa.Entities.Department source, ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit target)
        {
            target.Code = source.NoAsString;
            target.Name = source.Name;
            target.CurrencyCode = MapCurrencyNoToIsoCode(source.CurrencyNo);
            target.CurrencyGUID = null; // Dalveren doesn't allow setting both currency code and currency guid.
            if (!source.HasParent)
                target.ParentBusinessUnitGUID = null;
            else
            {
                var parent = Visma.GetDepartmentByNo(source.ParentNo);
                if (parent == null)
                    throw new Dalveren3ToBelnoRaException(String.Format("BelnoRa does not contain business unit '{0}'.", source.ParentNo));
                if (String.IsNullOrEmpty(parent.Guid))
                    throw new Dalveren3ToBelnoRaException(String.Format("BelnoRa does not contain Dalveren 3 GUID for business unit '{0}'.", parent.No));
                target.ParentBusinessUnitGUID = parent.Guid;
            }
        }

        /// <summary>
        /// Returns null when no department has this number. Otherwise it returns the matching
        /// business unit, adding one when it is missing. An existing unit only has its GUID stored
        /// on the department; its content is not updated.
        /// </summary>
        private ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit TryEnsureBusinessUnitInDalveren3ByDepartmentNo(object departmentNo)
        {
            var department = Visma.GetDepartmentByNo(departmentNo);
            if (department == null)
                return null;
            ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit businessUnit = TryGetBusinessUnit(department);
            if (businessUnit == null)
                businessUnit = AddNewBusinessUnitToDalveren3(department);
            else
                department = UpdateMissingGuidOfDepartmentInBelnoRa(department, businessUnit);
            return businessUnit;
        }

        /// <summary>
        /// With useCache, both lookups go through CachedBusinessUnitDepartments, which adds the
        /// looked-up item to the cache when it is not there yet. When no department exists, the
        /// business unit is transferred. The result can still be null if the unit is missing or
        /// inactive.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Department TryEnsureDepartmentInBelnoRaByGuid(string guid, bool useCache = false)
        {
            ElbeDor.Connector.BelnoRa.Entities.Department department = useCache ? CachedBusinessUnitDepartments.GetVismaObjectByGuid(guid, addIfNotExist: true) : Visma.GetDepartmentByGuid(guid);
            if (department == null)
            {
                ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit businessUnit = useCache ? CachedBusinessUnitDepartments.GetDalverenObjectByGuid(guid, addIfNotExist: true) : Dalveren.GetBusinessUnitByGuid(guid);
                if (businessUnit != null)
                    department = TransferBusinessUnitToBelnoRa(businessUnit);
            }
            return department;
        }

        /// <summary>
        /// Returns the BelnoRa side's DepartmentNoNull value when no department can be found or
        /// created for the GUID.
        /// </summary>
        private object MapBusinessUnitGuidToDepartmentNo(string guid, bool useCache = false)
        {
            ElbeDor.Connector.BelnoRa.Entities.Department department = TryEnsureDepartmentInBelnoRaByGuid(guid, useCache);
            return (department == null) ? Visma.DepartmentNoNull : department.No;
        }

        /// <summary>
        /// Returns an empty string when no business unit can be found or created for the department
        /// number.
        /// </summary>
        private string MapDepartmentNoToBusinessUnitGuid(object departmentNo)
        {
            var businessUnit = TryEnsureBusinessUnitInDalveren3ByDepartmentNo(departmentNo);
            return (businessUnit == null) ? String.Empty : businessUnit.GUID;
        }

        private string CaseSalesStatusName
        {
            // A missing configuration value becomes an empty string.
            get { return (Configuration.Dalveren3CaseSalesStatus ?? String.Empty); }
        }

        private bool ShouldTransferInternalCases
        {
            get
            {
                // Only "yes" or "true", in any letter case, turn it on. Null or any other value
                // turns it off.
                var value = (Configuration.TransferInternalCases ?? "").ToLower();
                return value == "yes" || value == "true";
            }
        }

        /// <summary>
        /// Cases go to BelnoRa before projects go to Dalveren 3.
        /// </summary>
        private void TransferCases(DateTime fromUtc)
        {
            TransferCasesToBelnoRa(fromUtc);
            TransferProjectsToDalveren3(fromUtc);
        }

        /// <summary>
        /// Projects are sent in the order returned, without sorting. One failure is reported and
        /// the loop moves on; a null project number becomes an empty string in the message.
        /// </summary>
        private void TransferProjectsToDalveren3(DateTime fromUtc)
        {
            foreach (var project in Visma.GetProjectsChangedSince(fromUtc))
            {
                try
                {
                    TransferProjectToDalveren3(project);
                }
                catch (Exception ex)
                {
                    var no = (project.No != null) ? project.No.ToString() : "";
                    HandleException(ex, String.Format("Could not transfer project (Number:'{0}' Name:'{1}') to Dalveren", no, project.Name));
                }
            }
        }

        /// <summary>
        /// The case is matched by the project number as a case number. When one is found,
        /// UpdateCaseInDalveren3 decides whether anything is written.
        /// </summary>
        private ElbeDor.Connector.Dalveren3.Dalveren3Api.Case TransferProjectToDalveren3(ElbeDor.Connector.BelnoRa.Entities.Project project)
        {
            var cse = Dalveren.GetCaseByNumber(project.NoAsInt64);
            if (cse == null)
                cse = AddNewCaseToDalveren3(project);
            else
                cse = UpdateCaseInDalveren3(project, cse);
            return cse;
        }

        /// <summary>
        /// Returns null without adding anything in two cases: the project has no numeric number, or
        /// the mapped case has no account GUID or case owner GUID. After adding, the project is
        /// updated from the new case; with BelnoRa as CaseMaster that only stores the new case
        /// GUID.
        /// </summary>
        private ElbeDor.Connector.Dalveren3.Dalveren3Api.Case AddNewCaseToDalveren3(ElbeDor.Connector.BelnoRa.Entities.Project project)
        {
            if (!(project.NoAsInt64.HasValue))
                return null;
            var cse = new ElbeDor.Connector.Dalveren3.Dalveren3Api.Case();
            MapProjectToCase(project, cse);
            if (String.IsNullOrEmpty(cse.AccountGUID) || String.IsNullOrEmpty(cse.CaseOwnerUserGUID))
                return null;
            LogAddingItem("case", cse.Name, TransferParty.Dalveren3, EventID.DalverenAdd_Case);
            var newCse = Dalveren.AddNewCase(cse);
            UpdateProjectInBelnoRa(newCse, project);
            return newCse;
        }

        /// <summary>
        /// The project's missing case GUID is filled in first. Case fields are pushed to Dalveren 3
        /// only when BelnoRa is CaseMaster. Otherwise the case is returned unchanged, and null is
        /// returned when the mapping leaves the account or owner empty.
        /// </summary>
        private ElbeDor.Connector.Dalveren3.Dalveren3Api.Case UpdateCaseInDalveren3(ElbeDor.Connector.BelnoRa.Entities.Project project, ElbeDor.Connector.Dalveren3.Dalveren3Api.Case cse)
        {
            var updatedProject = UpdateMissingGuidOfProjectInBelnoRa(project, cse.GUID);
            if (updatedProject != null)
                project = updatedProject;
            if (CaseMaster == TransferParty.BelnoRa)
            {
                MapProjectToCase(project, cse);
                if (String.IsNullOrEmpty(cse.AccountGUID) || String.IsNullOrEmpty(cse.CaseOwnerUserGUID))
                    return null;
                LogUpdatingItem("case", cse.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_Case);
                return Dalveren.UpdateCase(cse);
            }
            else
                return cse;
        }

        /// <summary>
        /// With BelnoRa as CaseMaster, cases that already have a project number are excluded, so
        /// such cases are not fetched for this direction. The first pass takes numbered, not
        /// explicitly closed, non-internal cases.
        /// </summary>
        private void TransferCasesToBelnoRa(DateTime fromUtc)
        {
            // Transfer open cases
            var option = ElbeDor.Connector.Dalveren3.CaseGetOptions.HasCaseNumber | ElbeDor.Connector.Dalveren3.CaseGetOptions.NotExplicitlyClosed | ElbeDor.Connector.Dalveren3.CaseGetOptions.NoInternalCases;
            if (CaseMaster == TransferParty.BelnoRa)
                option |= ElbeDor.Connector.Dalveren3.CaseGetOptions.ExcludeIfProjectNumberExists;
            foreach (var cse in Dalveren.GetCasesChangedSince(fromUtc, option))
            {
                try
                {
                    TransferCaseToBelnoRa(cse);
                }
                catch (Exception ex)
                {
                    HandleException(ex, String.Format("Could not transfer case (Number:'{0}' Name:'{1}') to Business", cse.CaseNumber, cse.Name));
                }
            }
            // Transfer internal cases
            if (ShouldTransferInternalCases)
            {
                // Internal cases are fetched without the HasCaseNumber option. Ones with no number
                // are dropped later by TransferCaseToBelnoRa.
                option = ElbeDor.Connector.Dalveren3.CaseGetOptions.NotExplicitlyClosed | ElbeDor.Connector.Dalveren3.CaseGetOptions.OnlyInternalCases;
                if (CaseMaster != TransferParty.Dalveren3)
                    option |= ElbeDor.Connector.Dalveren3.CaseGetOptions.ExcludeIfProjectNumberExists;
                foreach (var cse in Dalveren.GetCasesChangedSince(fromUtc, option))
                {
                    try
                    {
                        TransferCaseToBelnoRa(cse);
                    }
                    catch (Exception ex)
                    {
                        HandleException(ex, String.Format("Could not transfer case (Number:'{0}' Name:'{1}') to Business", cse.CaseNumber, cse.Name));
                    }
                }
            }
        }

        /// <summary>
        /// Cases without a case number are ignored. The project is matched by case number, so the
        /// case number is also the project number.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Project TransferCaseToBelnoRa(ElbeDor.Connector.Dalveren3.Dalveren3Api.Case cse, bool requireWonCase = true)
        {
            if (!(cse.CaseNumber.HasValue))
                return null;
            var project = Visma.GetProjectByNo(cse.CaseNumber.Value);
            if (project == null)
                project = AddNewProjectToBelnoRa(cse, requireWonCase);
            else
                project = UpdateProjectInBelnoRa(cse, project);
            return project;
        }

        private ElbeDor.Connector.BelnoRa.Entities.Project AddNewProjectToBelnoRa(ElbeDor.Connector.Dalveren3.Dalveren3Api.Case cse, bool requireWonCase)
        {
            if (!(cse.CaseNumber.HasValue))
                return null;
            // Won cases must belong to a sales process that is won. Internal cases and calls with
            // requireWonCase false skip that check.
            if (cse.IsClosed) // 'Explicitly closed' is tested in the get, but 'closed because sales process has concluded' needs to be tested here (requires sales process object).
                return null;
            if (!cse.IsInternal)
            {
                if (requireWonCase)
                {
                    var salesProcess = Dalveren.GetSalesProcessByGuid(cse.SalesProcessGUID);
                    if (salesProcess == null || !salesProcess.IsWon)
                        return null;
                }
            }
            // The customer is ensured first. If no customer can be found or created for the
            // account, no project is added.
            var customer = TryEnsureCustomerInBelnoRaByGuid(cse.AccountGUID);
            if (customer == null)
                return null;
            var project = new ElbeDor.Connector.BelnoRa.Entities.Project();
            // CustomerNo is set here and then set again by MapCaseToProject from the account GUID.
            project.CustomerNo = customer.CustomerNo;
            MapCaseToProject(cse, project);
            LogAddingItem("project", project.Name, TransferParty.BelnoRa, EventID.BusinessAdd_Project);
            var newProject = Visma.AddProject(project);
            // With BelnoRa as CaseMaster, the new project is sent back to Dalveren 3 right away.
            if (CaseMaster == TransferParty.BelnoRa)
                cse = UpdateCaseInDalveren3(newProject, cse);
            return newProject;
        }

        /// <summary>
        /// With Dalveren 3 as CaseMaster, every case field is copied onto the project and saved.
        /// Otherwise only a missing case GUID is filled in.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Project UpdateProjectInBelnoRa(ElbeDor.Connector.Dalveren3.Dalveren3Api.Case cse, ElbeDor.Connector.BelnoRa.Entities.Project project)
        {
            if (CaseMaster == TransferParty.Dalveren3)
            {
                MapCaseToProject(cse, project);
                LogUpdatingItem("project", project.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Project);
                return Visma.UpdateProject(project);
            }
            else
                return UpdateMissingGuidOfProjectInBelnoRa(project, cse.GUID);
        }

        /// <summary>
        /// Saves the project only when it had no GUID. Otherwise it returns the project as given.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.Project UpdateMissingGuidOfProjectInBelnoRa(ElbeDor.Connector.BelnoRa.Entities.Project project, string newGuid)
        {
            if (String.IsNullOrEmpty(project.Guid))
            {
                project.Guid = newGuid;
                LogUpdatingItem("guid of case", project.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Project_CaseGUID);
                return Visma.UpdateProject(project);
            }
            return project;
        }

        /// <summary>
        /// The case number becomes the project number only for a project that has no number yet,
        /// and only when Dalveren 3 is CaseMaster. ShortName follows the same master rule.
        /// </summary>
        private void MapCaseToProject(ElbeDor.Connector.Dalveren3.Dalveren3Api.Case source, ElbeDor.Connector.BelnoRa.Entities.Project target)
        {
            if (!(target.NoAsInt64.HasValue) && CaseMaster == TransferParty.Dalveren3)
                target.NoAsInt64 = source.CaseNumber;
            target.Guid = source.GUID;
            target.CustomerNo = MapAccountGuidToCustomerNo(source.AccountGUID);
            target.Name = source.Name;
            if (CaseMaster == TransferParty.Dalveren3)
                target.ShortName = source.InternalName;
            // Mapping the business unit can create the department in BelnoRa, and ensure: true
            // does the same for the responsible employee. Saving one project can therefore add
            // related records first.
            target.DepartmentNo = MapBusinessUnitGuidToDepartmentNo(source.BusinessUnitGUID);
            target.ResponsibleEmployeeNo = MapUserGuidToEmployeeNo(source.CaseOwnerUserGUID, ensure: true);
            target.ContactNo = MapContactGuidToAssociateNo(source.ContactGUID);
            target.CurrencyNo = MapCurrencyIsoCodeToCurrencyNo(source.CurrencyShortform);
        }
    }
}
