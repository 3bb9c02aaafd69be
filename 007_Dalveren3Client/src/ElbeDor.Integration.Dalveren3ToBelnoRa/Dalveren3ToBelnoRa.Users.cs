/*
 * Keeps users in Dalveren 3 and employees in BelnoRa in step, in both directions. The Transfer
 * methods find the counterpart record. They create it when it is missing and the source is active,
 * or rewrite it when ContentEquals reports a difference. The Convert methods copy fields into the
 * other system's form, including address lines, names, languages, countries, departments and
 * superiors. Superiors are resolved through the Map methods, which create a missing counterpart
 * when ensure is set, so one conversion can add further records in either system. SortForTransfer
 * orders lists so that superiors come before their subordinates, and the two cache classes memoize
 * lookups made through delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Connector.Dalveren3.Dalveren3Api;
using ElbeDor.Connector.BelnoRa;
using ElbeDor.Connector.BelnoRa.Entities;

namespace ElbeDor.Integration
{
    /// <summary>
    /// Dalveren and BelnoRa
    /// </summary>
    public partial class Dalveren3ToBelnoRa
    {
        private static readonly DateTime LastTransferTimeDefault = new DateTime(1900, 1, 1);

        /// <summary>
        /// The four entries follow the order of the .NET NumberFormatInfo.CurrencyPositivePattern
        /// values 0 to 3, where $ stands for the currency symbol and n for the number.
        /// </summary>
        private static readonly string[] CurrencyPositivePatterns = { "$n", "n$", "$ n", "n $" };

        /// <summary>
        /// The sixteen entries follow the order of the .NET
        /// NumberFormatInfo.CurrencyNegativePattern values 0 to 15.
        /// </summary>
        private static readonly string[] CurrencyNegativePatterns =
        {
            "($n)", "-$n", "$-n", "$n-", "(n$)", "-n$", "n-$", "n$-",
            "-n $", "-$ n", "n $-", "$ n-", "$ -n", "n- $", "($ n)", "(n $)"
        };

        #region Classes

        private enum CommunicationMethodName
        {
            EmailAddress = 0,
            Fax = 1,
            MobilePhone = 2,
            Phone = 3
        }

        /// <summary>
        /// Pairs one country from each system; both fields are set once in the constructor.
        /// </summary>
        private class CountryMap
        {
            public readonly Connector.Dalveren3.Dalveren3Api.Country Dalveren3Country;
            public readonly Connector.BelnoRa.Entities.Country BelnoRaCountry;

            public CountryMap(Connector.Dalveren3.Dalveren3Api.Country dalverenCountry, Connector.BelnoRa.Entities.Country vismaCountry)
            {
                Dalveren3Country = dalverenCountry;
                BelnoRaCountry = vismaCountry;
            }
        }

        /// <summary>
        /// Memoizes a one-argument lookup by string key; the shown members never remove entries, so
        /// results live as long as the cache.
        /// </summary>
        public class CacheForInvoice<T>
        {

            private readonly Dictionary<string, T> _cache;
            private readonly DelegateMethod _getFromApi;
            public CacheForInvoice(DelegateMethod @delegate)
            {
                _getFromApi = @delegate;
                _cache = new Dictionary<string, T>();
            }

            public T GetObject(string param)
            {
                if (string.IsNullOrEmpty(param)) return default(T);
                if (_cache.ContainsKey(param)) return _cache[param];
                // Only non-null results are stored, so a key the delegate cannot resolve is
                // fetched again on every call.
                var result = _getFromApi(param);
                if (result != null)
                    _cache[param] = result;
                return result;
            }

            public void AddObject(string key, T obj)
            {
                if (string.IsNullOrEmpty(key)) return;
                // Overwrites any entry already held under the key; an empty or null key is
                // ignored.
                _cache[key] = obj;
            }

            public delegate T DelegateMethod(String param);

        }

        /// <summary>
        /// Holds two independent GUID-keyed caches, one per system, each filled on a miss by its
        /// own delegate.
        /// </summary>
        public class CacheForInvoice<T1, T2>
        {
            private readonly Dictionary<string, T1> _dalverenCache;
            private readonly Dictionary<string, T2> _belnoRaCache;
            private readonly DalverenDelegate _getFromDalveren;
            private readonly BelnoRaDelegate _getFromBelnoRa;

            public CacheForInvoice(DalverenDelegate dalverenDelegate, BelnoRaDelegate belnoRaDelegate)
            {
                _getFromDalveren = dalverenDelegate;
                _getFromBelnoRa = belnoRaDelegate;

                _dalverenCache = new Dictionary<string, T1>();
                _belnoRaCache = new Dictionary<string, T2>();
            }

            public T1 GetDalverenObjectByGuid(string guid, bool addIfNotExist = true)
            {
                if (string.IsNullOrEmpty(guid)) return default(T1);
                if (_dalverenCache.ContainsKey(guid)) return _dalverenCache[guid];
                var result = _getFromDalveren(guid);
                // With addIfNotExist false the fetched object is returned but not stored; an
                // object already cached is still returned from the cache.
                if (result != null && addIfNotExist)
                    _dalverenCache[guid] = result;
                return result;
            }

            public T2 GetVismaObjectByGuid(string guid, bool addIfNotExist = true)
            {
                if (string.IsNullOrEmpty(guid)) return default(T2);
                if (_belnoRaCache.ContainsKey(guid)) return _belnoRaCache[guid];
                var result = _getFromBelnoRa(guid);
                if (result != null && addIfNotExist)
                    _belnoRaCache[guid] = result;
                return result;
            }

            public void AddObject(string key, T1 obj)
            {
                if (string.IsNullOrEmpty(key)) return;
                _dalverenCache[key] = obj;
            }

            public void AddObject(string key, T2 obj)
            {
                if (string.IsNullOrEmpty(key)) return;
                _belnoRaCache[key] = obj;
            }

            public ICollection<T1> GetAllDalverenObjects()
            {
                // Returns the dictionary's live Values view, so it holds only objects fetched or
                // added so far and shows later additions.
                return _dalverenCache.Values;
            }

            public ICollection<T2> GetAllBelnoRaObjects()
            {
                return _belnoRaCache.Values;
            }

            public delegate T1 DalverenDelegate(String guid);

            public delegate T2 BelnoRaDelegate(String guid);

        }

        #endregion

        #region Private

        /// <summary>
        /// Uses ensure false so the lookup never creates anything; an inactive user with no
        /// matching employee returns null and nothing is added to BelnoRa.
        /// </summary>
        private Employee TransferUserToBelnoRa(User user)
        {
            var employee = MapUserToEmployee(user, false);

            // Employee does not exist in BelnoRa.
            if (employee == null)
            {
                if (user.IsActive)
                {
                    employee = AddNewEmployeeToBelnoRa(user);
                }
            }
            else if (!ContentEquals(employee, user, TransferParty.BelnoRa))
            {
                employee = UpdateEmployeeInBelnoRa(user, employee);
            }

            return employee;
        }

        /// <summary>
        /// Mirror of TransferUserToBelnoRa: an inactive employee with no matching user returns null
        /// and creates nothing.
        /// </summary>
        private User TransferEmployeeToDalveren(Employee employee)
        {
            var user = MapEmployeeToUser(employee, false);

            // User does not exist in Dalveren 3.
            if (user == null)
            {
                if (employee.IsActive)
                {
                    user = AddNewUserToDalveren(employee);
                }
            }
            else if (!ContentEquals(employee, user, TransferParty.Dalveren3))
            {
                user = UpdateUserInDalveren(employee, user);
            }

            return user;
        }

        private Employee AddNewEmployeeToBelnoRa(User user)
        {
            var employee = ConvertUserToEmployee(user);
            LogAddingItem("employee", employee.Name, TransferParty.BelnoRa, EventID.BusinessAdd_Employee);
            employee = Visma.AddEmployee(employee);

            // If the BelnoRa server does not accept the wanted employee number, retrieve the number the server gave the employee.
            if (employee.EmployeeNo.ToString() != user.Code)
            {
                // ConvertEmployeeToUser writes the server's EmployeeNo into user.Code, so Dalveren
                // 3 receives the assigned number; the returned user is not used further.
                user = UpdateUserInDalveren(employee, user);
            }

            return employee;
        }

        private Employee UpdateEmployeeInBelnoRa(User user, Employee employee)
        {
            // Overwrites the fields of the fetched employee in place; fields the conversion does
            // not set, such as EmployeeNo and AssociateNo, keep their BelnoRa values.
            employee = ConvertUserToEmployee(user, employee);
            LogUpdatingItem("employee", employee.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Employee);
            employee = Visma.UpdateEmployee(employee);

            return employee;
        }

        private User AddNewUserToDalveren(Employee employee)
        {
            var user = ConvertEmployeeToUser(employee);
            LogAddingItem("user", user.FirstName + " " + user.LastName, TransferParty.Dalveren3, EventID.DalverenAdd_User);
            user = Dalveren.AddNewUser(user);
            // Writes the new user back to BelnoRa so the employee takes the GUID of the user
            // returned by AddNewUser; the employee returned here is discarded.
            employee = UpdateEmployeeInBelnoRa(user, employee);

            return user;
        }

        private User UpdateUserInDalveren(Employee employee, User user)
        {
            // Fills the passed user in place; the return value is ignored.
            ConvertEmployeeToUser(employee, user);
            LogUpdatingItem("user", user.FirstName + " " + user.LastName, TransferParty.Dalveren3, EventID.DalverenUpdate_User);
            user = Dalveren.UpdateUser(user);
            // Activation is compared against the user that UpdateUser returned.
            user = UpdateUserActivationInDalveren(employee, user);

            return user;
        }

        /// <summary>
        /// Calls EnableUser or DisableUser only when the employee's IsActive differs from the
        /// user's, and sets the local flag only after the call succeeds.
        /// </summary>
        private User UpdateUserActivationInDalveren(Employee employee, User user)
        {
            // Activate or deactivate
            if (employee.IsActive)
            {
                if (!user.IsActive)
                {
                    LogUpdatingItem("user as active", user.FirstName + " " + user.LastName, TransferParty.Dalveren3, EventID.DalverenUpdate_User_Enable);
                    if (Dalveren.EnableUser(user.GUID))
                    {
                        user.IsActive = true;
                    }
                    else
                    {
                        // When Dalveren 3 refuses to enable the user, the employee is disabled in
                        // BelnoRa instead, so both systems end up inactive; the returned user
                        // keeps IsActive false.
                        Visma.DisableEmployee(employee.AssociateNo);
                    }
                }
            }
            else if (user.IsActive)
            {
                LogUpdatingItem("user as inactive", user.FirstName + " " + user.LastName, TransferParty.Dalveren3, EventID.DalverenUpdate_User_Disable);
                if (Dalveren.DisableUser(user.GUID))
                {
                    user.IsActive = false;
                }
                else
                {
                    // A failed disable throws, which stops the transfer of this user.
                    throw new Dalveren3ToBelnoRaException("Could not disable user");
                }
            }

            return user;
        }

        /// <summary>
        /// Returns true only when Name, DepartmentIdString and EmailAddress are all non-empty.
        /// </summary>
        private bool CanTransferEmployee(Employee employee)
        {
            if (string.IsNullOrEmpty(employee.Name))
            {
                return false;
            }
            if (string.IsNullOrEmpty(employee.DepartmentIdString))
            {
                return false;
            }
            if (string.IsNullOrEmpty(employee.EmailAddress))
            {
                return false;
            }

            return true;
        }

        private bool ContentEquals(Employee employee, User user, TransferParty targetSystem)
        {
            // Shared fields are compared with null treated as empty and with whitespace trimmed,
            // but GUIDs are not trimmed. The name check joins the user's parts, so employee "Ann
            // Lee" matches FirstName "Ann" and LastName "Lee". Address lines are compared in their
            // joined \n form. EmployeeNo is compared as text, and GetBusinessUnitGUID queries
            // BelnoRa on each call.
            if (employee.EmployeeNo.ToString().Trim() == (user.Code ?? "").Trim() &&
                (employee.Guid ?? "") == (user.GUID ?? "") &&
                employee.IsActive == user.IsActive &&
                MapAddressLines(employee).Trim() == (user.Addressline ?? "").Trim() &&
                (employee.EmailAddress ?? "").Trim() == (user.Email ?? "").Trim() &&
                (employee.Name ?? "").Trim() == (user.FirstName + " " + user.LastName).Trim() &&
                (GetBusinessUnitGUID(employee) ?? "") == (user.BusinessUnitGUID ?? "") &&
                (employee.Phone ?? "").Trim() == (user.Phone ?? "").Trim() &&
                (employee.PostalArea ?? "").Trim() == (user.PostOffice ?? "").Trim() &&
                (employee.PostCode ?? "").Trim() == (user.PostalCode ?? "").Trim() &&
                (employee.Title ?? "").Trim() == (user.Title ?? "").Trim())
            {
                // Toward BelnoRa the employee's numbers are mapped to Dalveren 3 GUIDs and
                // compared with the user; otherwise the user's GUIDs are mapped back to numbers.
                if (targetSystem == TransferParty.BelnoRa)
                {
                    if (user.LanguageGUID != MapLanguageNoToGuid(employee.LanguageNo))
                    {
                        return false;
                    }
                    if (user.CountryGUID != MapCountryNoToGuid(employee.CountryNo))
                    {
                        return false;
                    }
                    if (employee.MainAssociateNo != 0)
                    {
                        // With ensure true this comparison can create the superior's user in
                        // Dalveren 3; if no user is found, the superior check passes.
                        var mainUser = MapEmployeeAssociateNoToUser(employee.MainAssociateNo, true);
                        if (mainUser != null && mainUser.GUID != (user.SuperiorUserGUID ?? ""))
                        {
                            return false;
                        }
                    }
                    else if (!String.IsNullOrEmpty(user.SuperiorUserGUID))
                    {
                        return false;
                    }
                }
                else
                {
                    if (employee.LanguageNo != MapLanguageGuidToLanguageNo(user.LanguageGUID))
                    {
                        return false;
                    }
                    if (employee.CountryNo != MapCountryGuidToCountryNo(user.CountryGUID))
                    {
                        return false;
                    }
                    if (!String.IsNullOrEmpty(user.SuperiorUserGUID))
                    {
                        // With ensure true this comparison can create the superior's employee in
                        // BelnoRa; if none is found, the check passes.
                        var mainEmployee = MapUserGuidToEmployee(user.SuperiorUserGUID, true);
                        if (mainEmployee != null && mainEmployee.AssociateNo != employee.MainAssociateNo)
                        {
                            return false;
                        }
                    }
                    else if (employee.MainAssociateNo != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a new employee when target is null, or else overwrites target; EmployeeNo and
        /// AssociateNo are never set here.
        /// </summary>
        private Employee ConvertUserToEmployee(User source, Employee target = null)
        {
            if (target == null)
            {
                target = new Employee();
            }

            target.Guid = source.GUID;
            target.IsActive = source.IsActive;
            MapAddressLines(source.Addressline, target);
            target.EmailAddress = source.Email;
            target.LanguageNo = MapLanguageGuidToLanguageNo(source.LanguageGUID);
            target.CountryNo = MapCountryGuidToCountryNo(source.CountryGUID);
            // Clears the ISO code, leaving CountryNo as the only country value written.
            target.CountryIsoCode = "";
            // Ensure true creates the superior's employee if it is missing; a user with no
            // superior gives 0. The long AssociateNo is cast to int.
            target.MainAssociateNo = (int)MapUserGuidToEmployeeAssociateNo(source.SuperiorUserGUID, true);
            // Joins the parts with one space; a null part becomes empty, so FirstName "Ann" with a
            // null LastName gives "Ann ".
            target.Name = $"{source.FirstName} {source.LastName}";
            // Ensure false, so no department is created for an unknown business unit.
            target.DepartmentId = GetDepartmentId(source);
            target.Phone = source.Phone;
            target.PostalArea = source.PostOffice;
            target.PostCode = source.PostalCode;
            target.Title = source.Title;

            return target;
        }

        private User ConvertEmployeeToUser(Employee employee, User user = null)
        {
            if (user == null)
            {
                user = new User();
            }

            // EmployeeNo 0 is written as an empty Code rather than "0".
            user.Code = employee.EmployeeNo != 0 ? employee.EmployeeNo.ToString() : "";
            user.GUID = employee.Guid;
            user.IsActive = employee.IsActive;
            user.Addressline = MapAddressLines(employee);
            user.Email = employee.EmailAddress;
            user.LanguageCode = MapLanguageNoToIetfTag(employee.LanguageNo);
            user.LanguageGUID = MapLanguageNoToGuid(employee.LanguageNo);
            // The country travels only as a GUID; the code is cleared.
            user.CountryCode = null;
            user.CountryGUID = MapCountryNoToGuid(employee.CountryNo);
            // May create the superior's user in Dalveren 3; yields an empty string when there is
            // no superior.
            user.SuperiorUserGUID = MapEmployeeAssociateNoToGuid(employee.MainAssociateNo, true);
            // Employee.Name must not be null, because Trim would throw.
            var name = employee.Name.Trim();
            // The name is re-split only when it differs from the joined current parts, so an
            // existing split such as FirstName "Anna Maria" and LastName "Berg" survives.
            if (name != (user.FirstName ?? "").Trim() + " " + (user.LastName ?? "").Trim())
            {
                // Splits at the last space: "Anna Maria Berg" gives FirstName "Anna Maria" and
                // LastName "Berg".
                var pos = name.LastIndexOf(' ');
                if (pos < 0)
                {
                    // With no space, "Cher" gives FirstName "?" and LastName "Cher"; an empty name
                    // sets both to "?".
                    user.FirstName = "?";
                    user.LastName = name.Length > 0 ? name : "?";
                }
                else
                {
                    user.FirstName = name.Substring(0, pos).TrimEnd();
                    user.LastName = name.Substring(pos + 1).TrimStart();
                }
            }
            user.BusinessUnitGUID = GetBusinessUnitGUID(employee);
            user.Phone = employee.Phone;
            user.PostOffice = employee.PostalArea;
            user.PostalCode = employee.PostCode;
            user.Title = employee.Title;

            return user;
        }

        /// <summary>
        /// Replaces the platform newline with \n and drops blank lines, so on Windows "A\r\n\r\nB"
        /// becomes AddressLine1 "A", AddressLine2 "B" and the other two lines empty.
        /// </summary>
        private void MapAddressLines(string addressLines, Employee employee)
        {
            // Unify new lines to \n
            addressLines = (addressLines ?? "").Replace(Environment.NewLine, "\n");

            // Address lines are stored in Dalveren 3 as a single, whereas
            // they are stored in separate fields in BelnoRa.
            var lines = addressLines.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Lines after the fourth are dropped, and unused fields are cleared to "" rather than
            // left with old values.
            employee.AddressLine1 = lines.Length > 0 ? lines[0] : "";
            employee.AddressLine2 = lines.Length > 1 ? lines[1] : "";
            employee.AddressLine3 = lines.Length > 2 ? lines[2] : "";
            employee.AddressLine4 = lines.Length > 3 ? lines[3] : "";
        }

        /// <summary>
        /// Joins the non-empty lines with \n, so "A", "", "C", "" gives "A\nC"; blank lines in the
        /// middle collapse.
        /// </summary>
        private string MapAddressLines(Employee employee)
        {
            string addressLines = string.Empty;
            if (!string.IsNullOrEmpty(employee.AddressLine1))
            {
                if (!string.IsNullOrEmpty(addressLines))
                {
                    addressLines += "\n";
                }
                addressLines += employee.AddressLine1;
            }
            if (!string.IsNullOrEmpty(employee.AddressLine2))
            {
                if (!string.IsNullOrEmpty(addressLines))
                {
                    addressLines += "\n";
                }
                addressLines += employee.AddressLine2;
            }
            if (!string.IsNullOrEmpty(employee.AddressLine3))
            {
                if (!string.IsNullOrEmpty(addressLines))
                {
                    addressLines += "\n";
                }
                addressLines += employee.AddressLine3;
            }
            if (!string.IsNullOrEmpty(employee.AddressLine4))
            {
                if (!string.IsNullOrEmpty(addressLines))
                {
                    addressLines += "\n";
                }
                addressLines += employee.AddressLine4;
            }

            return addressLines;
        }

        private string GetBusinessUnitGUID(Employee employee)
        {
            // One BelnoRa lookup per call; returns null when no department matches.
            var department = Visma.GetDepartmentByNo(employee.DepartmentId);
            return department?.Guid;
        }

        /// <summary>
        /// Ensure false, so an unknown business unit is not created in BelnoRa.
        /// </summary>
        private object GetDepartmentId(User activeUser)
        {
            return MapBusinessUnitGuidToDepartmentNo(activeUser.BusinessUnitGUID, false);
        }
        
        /// <summary>
        /// Puts inactive employees before active ones, then reorders so that a superior found in
        /// the list precedes its subordinates.
        /// </summary>
        private List<Employee> SortForTransfer(List<Employee> employees)
        {
            var unsorted = new List<Employee>();
            unsorted.AddRange(employees.FindAll(e => !e.IsActive));
            unsorted.AddRange(employees.FindAll(e => e.IsActive));

            var sorted = new List<Employee>();
            SortByHierarchy(unsorted, sorted, null);

            // Each non-null entry is added exactly once, so the counts differ only when the input
            // holds null entries, which are skipped; that case throws.
            if (sorted.Count != employees.Count)
            {
                throw new Dalveren3ToBelnoRaException("Sort algorithm has a bug.");
            }

            return sorted;
        }

        
        
        
        /// <summary>
        /// With associateNo null it takes every remaining entry; with a number it takes only
        /// entries with that AssociateNo. Each superior chain is emitted before the employee.
        /// </summary>
        private void SortByHierarchy(List<Employee> unsorted, List<Employee> sorted, int? associateNo)
        {
            for (var i = 0; i < unsorted.Count; i++)
            {
                var employee = unsorted[i];
                if (employee == null)
                {
                    continue;
                }
                if (associateNo != null && employee.AssociateNo != associateNo)
                {
                    continue;
                }

                // Clearing the slot before recursing stops cycles: if A's superior is B and B's
                // superior is A, sorting A clears A, recurses to B, finds A already cleared, and
                // adds B and then A.
                unsorted[i] = null;
                if (employee.MainAssociateNo != 0)
                {
                    // A superior not in the list matches nothing, and the employee is added
                    // anyway.
                    SortByHierarchy(unsorted, sorted, employee.MainAssociateNo);
                }
                sorted.Add(employee);
            }
        }
        private List<User> SortForTransfer(List<User> users)
        {
            var oldList = new List<User>();
            // The copy is required because SortByHierarchy nulls out entries; the caller's list
            // stays intact. Users are not split by activity, so unrelated users keep their input
            // order.
            oldList.AddRange(users);

            var newList = new List<User>();
            SortByHierarchy(oldList, newList, null);

            if (newList.Count != users.Count)
            {
                throw new Dalveren3ToBelnoRaException("Sort algorithm has a bug.");
            }

            return newList;
        }

        /// <summary>
        /// Same algorithm as the employee overload, keyed by GUID and SuperiorUserGUID.
        /// </summary>
        private void SortByHierarchy(List<User> unsorted, List<User> sorted, string guid)
        {
            for (var i = 0; i < unsorted.Count; i++)
            {
                var user = unsorted[i];
                if (user == null)
                {
                    continue;
                }
                if (guid != null && user.GUID != guid)
                {
                    continue;
                }

                unsorted[i] = null;
                if (!String.IsNullOrEmpty(user.SuperiorUserGUID))
                {
                    SortByHierarchy(unsorted, sorted, user.SuperiorUserGUID);
                }
                sorted.Add(user);
            }
        }

        private long MapUserGuidToEmployeeAssociateNo(String guid, bool ensure)
        {
            var employee  = MapUserGuidToEmployee(guid, ensure);
            // Returns 0 when no employee is found or created.
            return employee?.AssociateNo ?? 0;
        }


        private long MapUserGuidToEmployeeNo(String guid, bool ensure, bool useCache = false)
        {
            var employee = MapUserGuidToEmployee(guid, ensure, useCache);
            return employee?.EmployeeNo ?? 0;
        }

        /// <summary>
        /// Looks up the employee by GUID, then falls back to the Dalveren 3 user and
        /// MapUserToEmployee, which tries the user's Code and creates the employee when ensure is
        /// set.
        /// </summary>
        private Employee MapUserGuidToEmployee(String guid, bool ensure, bool useCache = false)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            // With useCache a miss is fetched and stored by the cache's delegate.
            var employee = useCache
                ? CachedUserEmployees.GetVismaObjectByGuid(guid)
                : Visma.GetEmployeeByGuid(guid);
            if (employee == null)
            {
                var user = useCache
                    ? CachedUserEmployees.GetDalverenObjectByGuid(guid)
                    : Dalveren.GetUserByGuid(guid);
                if (user == null)
                {
                    return null;
                }
                employee = MapUserToEmployee(user, ensure, useCache);
            }
            return employee;
        }

        private string MapEmployeeAssociateNoToGuid(long employeeAssociateNo, bool ensure)
        {
            var user = MapEmployeeAssociateNoToUser(employeeAssociateNo, ensure);
            if (user != null)
            {
                return user.GUID;
            }
            else
            {
                // Returns an empty string, not null, when no user maps.
                return string.Empty;
            }
        }

        private string MapEmployeeNoToGuid(long employeeNo, bool ensure)
        {
            var user = MapEmployeeNoToUser(employeeNo, ensure);
            if (user != null)
            {
                return user.GUID;
            }
            else
            {
                return string.Empty;
            }
        }

        private User MapEmployeeAssociateNoToUser(long employeeAssociateNo, bool ensure)
        {
            // AssociateNo 0 means there is no superior, so no lookup is made.
            if (employeeAssociateNo == 0)
            {
                return null;
            }
            var employee = Visma.GetEmployeeByAssociateNo(employeeAssociateNo);
            return employee == null ? null : MapEmployeeToUser(employee, ensure);
        }

        private User MapEmployeeNoToUser(long employeeNo, bool ensure)
        {
            if (employeeNo == 0)
            {
                return null;
            }
            var employee = Visma.GetEmployeeByEmployeeNo(employeeNo);

            return employee == null ? null : MapEmployeeToUser(employee, ensure);
        }

        /// <summary>
        /// With useCache it first checks only employees already cached, by exact name; a miss falls
        /// back to BelnoRa. Returns 0 when no employee is found.
        /// </summary>
        private long MapEmployeeNameToEmployeeNo(string employeeName, bool useCache = false)
        {
            Employee employee = null;
            if (useCache)
            {
                employee = _cachedUserEmployees.GetAllBelnoRaObjects().FirstOrDefault(c => c.Name == employeeName);
            }
            if (!useCache || employee == null)
            {
                employee = Visma.GetEmployeeByName(employeeName);
            }
            return employee?.EmployeeNo ?? 0;
        }

        private Employee MapUserToEmployee(User user, bool ensure, bool useCache = false)
        {
            var employee = useCache ? 
                CachedUserEmployees.GetVismaObjectByGuid(user.GUID) : 
                Visma.GetEmployeeByGuid(user.GUID);
            if (employee == null)
            {
                long employeeNo;
                // Code must parse as a long, so "" or "AB12" skips this lookup; the lookup by
                // number never uses the cache.
                if(!String.IsNullOrEmpty(user.Code) && long.TryParse(user.Code, out employeeNo))
                {
                    employee = Visma.GetEmployeeByEmployeeNo(employeeNo);
                }
                if (employee == null && ensure)
                {
                    // Creating the employee can also rewrite the user in Dalveren 3 when BelnoRa
                    // assigns a different EmployeeNo.
                    employee = AddNewEmployeeToBelnoRa(user);
                }
            }

            return employee;
        }
        
        private User MapEmployeeToUser(Employee employee, bool ensure)
        {
            // Tries the GUID, then the EmployeeNo as a user code (skipped for 0), then creates the
            // user when ensure is set.
            var user = Dalveren.GetUserByGuid(employee.Guid);
            if (user == null)
            {
                if (employee.EmployeeNo != 0)
                {
                    user = Dalveren.GetUserByCode(employee.EmployeeNo.ToString());
                }
                if (user == null && ensure)
                {
                    user = AddNewUserToDalveren(employee);
                }
            }
            return user;
        }
        #endregion
    }
}
