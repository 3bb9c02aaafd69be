/*
 * Keeps Dalveren accounts, together with their company records, in step with BelnoRa customers,
 * and also syncs billing addresses and account-group to account-set membership. Each transfer
 * finds the counterpart by GUID and then by number. If none exists it creates one; otherwise it
 * updates only when a ContentEquals check finds a difference. The Map methods copy fields in each
 * direction. They treat null and blank text as equal, treat a zero or missing interest rate as the
 * default rate, and pack up to four billing lines into one newline-separated string. Bulk address
 * transfers catch errors per address, while per-account transfers let errors through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Connector.Dalveren3.Dalveren3Api;
using ElbeDor.Connector.BelnoRa.Entities;
using Address = ElbeDor.Connector.Dalveren3.Dalveren3Api.Address;
using Entities = ElbeDor.Connector.BelnoRa.Entities;

namespace ElbeDor.Integration
{
	public partial class Dalveren3ToBelnoRa
	{
		/// <summary>
		/// Returns null when the account has no number or its company cannot be found. Otherwise it
		/// finds the existing customer, first by GUID and then by number, and either creates it or
		/// rewrites it only when ContentEquals reports a difference. An unchanged customer is
		/// returned as found.
		/// </summary>
		private Customer TransferAccountToBelnoRa(Account account)
		{
			if (!account.Number.HasValue)
			{
				// We cannot use the account without an account number, because the rest of the cutomer relations rely on it.
				return null;
			}

			var company = Dalveren.GetCompanyByGuid(account.CompanyGUID);
			if (company == null)
			{
				return null;
			}

			var customer = MapAccountToCustomer(account);
			if (customer == null)
			{
				customer = AddNewCustomerToBelnoRa(account, company);
			}
			else
			{
				// TransferParty.BelnoRa selects the branch that maps BelnoRa numbers into Dalveren
				// form before comparing.
				if (!ContentEquals(customer, account, company, TransferParty.BelnoRa))
				{
					customer = UpdateCustomerInBelnoRa(account, company, customer);
				}
			}
			return customer;
		}

		/// <summary>
		/// The number check repeats the caller's guard so the method is safe to call directly.
		/// After the add, the Dalveren account is rewritten from the new customer. Addresses and
		/// contacts are then transferred using the GUID of the account that the update returns.
		/// </summary>
		private Customer AddNewCustomerToBelnoRa(Account account, Company company)
		{
			if (!account.Number.HasValue)
			{
				// We cannot use the account without an account number, because the rest of the cutomer relations rely on it.
				return null;
			}

			var customer = new Customer();
			// The overload with three arguments fills the new object's fields; the one-argument
			// overload only looks up an existing customer.
			MapAccountToCustomer(account, company, customer);

			LogAddingItem("customer", customer.Name, TransferParty.BelnoRa,
				EventID.BusinessAdd_Customer);
			var newCustomer = Visma.AddCustomer(customer);
			// We need to update the account to guarantee that Visma Business customer is linked to it.
			account = UpdateAccountInDalveren3(newCustomer, account, company);

			// Add billing address
			TransferAddressesToBelnoRa(account.GUID);

			// Add contacts
			TransferContactsToBelnoRa(account.GUID);

			return newCustomer;
		}

		/// <summary>
		/// Overwrites every mapped field of the given customer with the account and company values
		/// before saving, so any BelnoRa-only edits to these fields are replaced.
		/// </summary>
		private Customer UpdateCustomerInBelnoRa(Account account, Company company, Customer customer)
		{
			MapAccountToCustomer(account, company, customer);
			LogUpdatingItem("customer", customer.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Customer);
			return Visma.UpdateCustomer(customer);
		}

		/// <summary>
		/// Writes the account GUID only into a customer whose GUID is null or empty. A customer
		/// that already carries a GUID is returned unchanged, even when that GUID differs from the
		/// account's.
		/// </summary>
		private Customer UpdateMissingGuidOfCustomerInBelnoRa(Customer customer, Account account)
		{
			if (!string.IsNullOrEmpty(customer.Guid))
			{
				return customer;
			}

			customer.Guid = account.GUID;
			LogUpdatingItem("guid of account", customer.Name, TransferParty.BelnoRa,
				EventID.BusinessUpdate_Customer_AccountGUID);
			return Visma.UpdateCustomer(customer);
		}

		/// <summary>
		/// Texts are compared trimmed, with null treated as empty, so null and "  " match. Inactive
		/// must be the opposite of IsActive, because the two systems store the flag inverted. The
		/// interest rates match when both resolve to the same value after defaulting, so a customer
		/// rate of 0 and an account rate of null both count as DefaultOverdueInterestRate. The
		/// checks that need lookups run only after the cheap field checks pass.
		/// </summary>
		private bool ContentEquals(Customer vismaCustomer, Account dalverenAccount, Company dalverenCompany,
			TransferParty targetSystem)
		{
			var equal = vismaCustomer.Guid == dalverenAccount.GUID &&
						vismaCustomer.CustomerNo == dalverenAccount.Number.GetValueOrDefault() &&
						(vismaCustomer.Name?.Trim() ?? "") == (dalverenAccount.Name?.Trim() ?? "") &&
						vismaCustomer.Inactive != dalverenAccount.IsActive &&
						(vismaCustomer.EMailAddress?.Trim() ?? "") == (dalverenCompany.Email?.Trim() ?? "") &&
						(vismaCustomer.BusinessNo?.Trim() ?? "") == (dalverenCompany.VatNumber?.Trim() ?? "") &&
						(vismaCustomer.Website?.Trim() ?? "") == (dalverenCompany.Website?.Trim() ?? "") &&
						(vismaCustomer.EanLocationCode?.Trim() ?? "") == (dalverenAccount.eInvoiceAddress?.Trim() ?? "") &&
						ToVirtualOverdueInterest(vismaCustomer) == ToVirtualOverdueInterest(dalverenAccount);

			if (equal)
			{
				try
				{
					// The customer value is cast to int to compare with the nullable company
					// value, where a missing value counts as 0. An OverflowException from the cast
					// is rethrown with a message naming the field.
					if ((int)vismaCustomer.Turnover != dalverenCompany.AnnualRevenue.GetValueOrDefault())
					{
						return false;
					}
				}
				catch (OverflowException)
				{
					throw new OverflowException("Turnover cannot be added as Annual revenue, because the value is too large.");
				}
				try
				{
					if ((int)vismaCustomer.NumberOfEmployees != dalverenCompany.Employees.GetValueOrDefault())
					{
						return false;
					}
				}
				catch (OverflowException)
				{
					throw new OverflowException("Number of employees cannot be added, because the value is too large.");
				}

				if (targetSystem == TransferParty.BelnoRa)
				{
					// If the employee number cannot be mapped to a user, the owner is not compared
					// at all. A zero employee number matches only an account with no owner.
					if (vismaCustomer.ResponsibleEmployeeNo != 0)
					{
						var user = MapEmployeeNoToUser(vismaCustomer.ResponsibleEmployeeNo, true);
						if (user != null)
						{
							if (user.GUID != (dalverenAccount.AccountOwnerUserGUID ?? ""))
							{
								return false;
							}
						}
					}
					else
					{
						if (!string.IsNullOrEmpty(dalverenAccount.AccountOwnerUserGUID))
						{
							return false;
						}
					}


					if (dalverenAccount.CurrencyCode != MapCurrencyNoToIsoCode(vismaCustomer.CurrencyNo))
					{
						return false;
					}

					if (dalverenAccount.LanguageGUID != MapLanguageNoToGuid(vismaCustomer.LanguageNo))
					{
						return false;
					}

					if (dalverenAccount.PaymentTerm !=
						MapPaymentTermNoToPaymentTermDays(vismaCustomer.PaymentTermNo))
					{
						return false;
					}

					// A null Dalveren operator is compared as an empty string against the operator
					// mapped from the BelnoRa number.
					var dalverenAutoInvoiceOperator = dalverenAccount.eInvoiceOperator
						?? string.Empty;
					var vismaOperator = MapAutoInvoiceOperatorNoToEInvoiceOperator(vismaCustomer.AutoInvoiceOperatorNo);
					if (dalverenAutoInvoiceOperator != vismaOperator)
					{
						return false;
					}
				}
				else
				{
					// This branch is the mirror of the BelnoRa branch: Dalveren values are mapped
					// to BelnoRa numbers and compared there. An owner GUID that maps to no
					// employee is skipped, just as an unmapped employee is skipped in the other
					// branch.
					if (!string.IsNullOrEmpty(dalverenAccount.AccountOwnerUserGUID))
					{
						var vismaEmployee = MapUserGuidToEmployee(dalverenAccount.AccountOwnerUserGUID, true, false);
						if (vismaEmployee != null && vismaEmployee.EmployeeNo != vismaCustomer.ResponsibleEmployeeNo)
						{
							return false;
						}
					}
					else
					{
						if (vismaCustomer.ResponsibleEmployeeNo != 0)
						{
							return false;
						}
					}

					if (vismaCustomer.CurrencyNo != 
						MapCurrencyIsoCodeToCurrencyNo(dalverenAccount.CurrencyCode))
					{
						return false;
					}

					if (vismaCustomer.LanguageNo !=
						MapLanguageGuidToLanguageNo(dalverenAccount.LanguageGUID))
					{
						return false;
					}

					if (vismaCustomer.PaymentTermNo !=
						MapPaymentTermDaysToPaymentTermNo(dalverenAccount.PaymentTerm))
					{
						return false;
					}

					if (vismaCustomer.AutoInvoiceOperatorNo !=
						MapEInvoiceOperatorToAutoInvoiceOperatorNo(dalverenAccount.eInvoiceOperator))
					{
						return false;
					}
				}

				// Account sets are compared only when they are being transferred, matching the
				// condition in MapAccountToCustomer. The lookup can throw when an account sits in
				// more than one main group.
				if (ShouldTransferAccountSet &&
					MapAccountGroupToAccountSetNo(dalverenAccount) != vismaCustomer.AccountSetNo)
				{
					return false;
				}
			}

			return equal;
		}

		/// <summary>
		/// The customer number is not set here; the caller controls it. AccountSetNo is left
		/// untouched unless account sets are transferred. InterestRate receives the defaulted
		/// account rate, and the trailing 0m covers a null default.
		/// </summary>
		private void MapAccountToCustomer(Account sourceAccount, Company sourceCompany, Customer target)
		{
			target.Guid = sourceAccount.GUID;
			target.Name = sourceAccount.Name;
			target.ResponsibleEmployeeNo = MapUserGuidToEmployeeNo(sourceAccount.AccountOwnerUserGUID, true, false);
			target.CurrencyNo = MapCurrencyIsoCodeToCurrencyNo(sourceAccount.CurrencyCode);
			target.LanguageNo = MapLanguageGuidToLanguageNo(sourceAccount.LanguageGUID);
			target.PaymentTermNo = MapPaymentTermDaysToPaymentTermNo(sourceAccount.PaymentTerm);
			if (ShouldTransferAccountSet)
			{
				target.AccountSetNo = MapAccountGroupToAccountSetNo(sourceAccount);
			}
			target.Inactive = !sourceAccount.IsActive;
			target.AutoInvoiceOperatorNo = MapEInvoiceOperatorToAutoInvoiceOperatorNo(
				sourceAccount.eInvoiceOperator);
			target.EanLocationCode = sourceAccount.eInvoiceAddress;
			target.InterestRate = ToVirtualOverdueInterest(sourceAccount) ?? 0m;
			target.Turnover = sourceCompany.AnnualRevenue.GetValueOrDefault();
			target.EMailAddress = sourceCompany.Email;
			target.NumberOfEmployees = sourceCompany.Employees.GetValueOrDefault();
			target.BusinessNo = sourceCompany.VatNumber;
			target.Website = sourceCompany.Website;
		}

		/// <summary>
		/// Company fields are derived from the customer, and the company's name and language follow
		/// the values just written to the account. A zero turnover or employee count becomes null,
		/// so the two systems' "not set" values line up.
		/// </summary>
		private void MapCustomerToAccount(Customer source, Account targetAccount, Company targetCompany)
		{
			targetAccount.Number = source.CustomerNo;
			targetAccount.Name = source.Name;
			targetAccount.AccountOwnerUserGUID = MapEmployeeNoToGuid(source.ResponsibleEmployeeNo, true);
			targetAccount.CurrencyCode = MapCurrencyNoToIsoCode(source.CurrencyNo);
			targetAccount.CurrencyGUID = null;
			targetAccount.LanguageCode = MapLanguageNoToIetfTag(source.LanguageNo);
			targetAccount.LanguageGUID = MapLanguageNoToGuid(source.LanguageNo);
			targetAccount.PaymentTerm = MapPaymentTermNoToPaymentTermDays(source.PaymentTermNo);
			targetAccount.IsActive = !source.Inactive;
			targetAccount.eInvoiceOperator = MapAutoInvoiceOperatorNoToEInvoiceOperator(source.AutoInvoiceOperatorNo);
			targetAccount.eInvoiceAddress = source.EanLocationCode;
			// Example: customer rate 0 and account rate null both resolve to the default, so
			// OverdueInterest stays null instead of being set to the default number.
			if (ToVirtualOverdueInterest(source) != ToVirtualOverdueInterest(targetAccount))
			{
				// Update is needed only when the rate is changed.
				// Otherwise the existing value would be overwritten in Dalveren.
				targetAccount.OverdueInterest = ToVirtualOverdueInterest(source);
			}

			try
			{
				// The cast to int? can overflow; the exception is rethrown with a message naming
				// the field.
				targetCompany.AnnualRevenue = source.Turnover != 0 ? (int?)source.Turnover : null;
			}
			catch (OverflowException)
			{
				throw new OverflowException("Turnover cannot be added as Annual revenue, because the value is too large.");
			}
			targetCompany.Email = source.EMailAddress;
			try
			{
				targetCompany.Employees= source.NumberOfEmployees != 0 ? (int ?)source.NumberOfEmployees : null;
			}
			catch (OverflowException)
			{
				throw new OverflowException("Number of employees cannot be added, because the value is too large.");
			}
			targetCompany.LanguageGUID = targetAccount.LanguageGUID;
			targetCompany.Name = targetAccount.Name;
			targetCompany.VatNumber = source.BusinessNo;
			targetCompany.Website = source.Website;
		}

		/// <summary>
		/// Zero is treated as "not set" on the customer side and replaced by the default rate, so
		/// it compares equal to a null account rate.
		/// </summary>
		private decimal? ToVirtualOverdueInterest(Customer customer)
		{
			if (customer.InterestRate == 0)
			{
				return DefaultOverdueInterestRate;
			}
			return customer.InterestRate;
		}

		private decimal? ToVirtualOverdueInterest(Account account)
		{
			var interestRate = account.OverdueInterest;
			return interestRate ?? DefaultOverdueInterestRate;
		}

		/// <summary>
		/// Checks the customer's billing fields against one Dalveren address. The four billing
		/// lines are joined the same way MapCustomerToBillingAddress writes them, so a round trip
		/// compares equal. The country is compared in the direction of the target system, as in the
		/// account comparison.
		/// </summary>
		private bool ContentEquals(Customer vismaCustomer, Address dalverenAddress, TransferParty targetSystem)
		{
			var equal = vismaCustomer.BillingAddressGuid == dalverenAddress.GUID &&
						MapBillingAddressLines(vismaCustomer).Trim() == (dalverenAddress.Addressline?.Trim() ?? "") &&
						(vismaCustomer.BillingPostalCode?.Trim() ?? "") == (dalverenAddress.PostalCode?.Trim() ?? "") &&
						(vismaCustomer.BillingCity?.Trim() ?? "") == (dalverenAddress.City?.Trim() ?? "") &&
						(vismaCustomer.BillingPhone?.Trim() ?? "") == (dalverenAddress.Phone?.Trim() ?? "") &&
						(vismaCustomer.BillingFax?.Trim() ?? "") == (dalverenAddress.Fax?.Trim() ?? "");

			if (equal)
			{
				if (targetSystem == TransferParty.BelnoRa)
				{
					if (dalverenAddress.CountryGUID != MapCountryNoToGuid(vismaCustomer.BillingCountryNo))
					{
						return false;
					}
				}
				else
				{
					if (vismaCustomer.BillingCountryNo != MapCountryGuidToCountryNo(dalverenAddress.CountryGUID))
					{
						return false;
					}
				}
			}

			return equal;
		}

		/// <summary>
		/// Copies the address GUID too, so later comparisons can link the billing address to this
		/// address.
		/// </summary>
		private void MapBillingAddressToCustomer(Address source, Customer target)
		{
			target.BillingAddressGuid = source.GUID;
			MapBillingAddressLines(source.Addressline, target);
			target.BillingPostalCode = source.PostalCode;
			target.BillingCity = source.City;
			target.BillingCountryNo = MapCountryGuidToCountryNo(source.CountryGUID);
			target.BillingPhone = source.Phone;
			target.BillingFax = source.Fax;
		}

		/// <summary>
		/// Clears every billing field: empty strings for text and 0 for the country number.
		/// </summary>
		private void RemoveMapBillingAddressToCustomer(Customer target)
		{
			target.BillingAddressGuid = string.Empty;
			target.BillingAddressline1 = string.Empty;
			target.BillingAddressline2 = string.Empty;
			target.BillingAddressline3 = string.Empty;
			target.BillingAddressline4 = string.Empty;
			target.BillingPostalCode = string.Empty;
			target.BillingCity = string.Empty;
			target.BillingCountryNo = 0;
			target.BillingPhone = string.Empty;
			target.BillingFax = string.Empty;
		}

		/// <summary>
		/// Sets neither GUID nor CountryCode; the country is carried only by CountryGUID.
		/// </summary>
		private void MapCustomerToBillingAddress(Customer source, Address target)
		{
			target.Addressline = MapBillingAddressLines(source);
			target.PostalCode = source.BillingPostalCode;
			target.City = source.BillingCity;
			target.CountryGUID = MapCountryNoToGuid(source.BillingCountryNo);
			target.CountryCode = null;
			target.Phone = source.BillingPhone;
			target.Fax = source.BillingFax;
		}

		/// <summary>
		/// Joins the lines with '\n' and drops trailing empty lines, but keeps inner empty lines so
		/// positions survive. Example: "A", null, "C", null gives "A\n\nC". Splitting that again
		/// yields "A", "", "C", "".
		/// </summary>
		private string MapBillingAddressLines(Customer customer)
		{
			var result = customer.BillingAddressline1 ?? string.Empty;
			if (!string.IsNullOrEmpty(customer.BillingAddressline2) ||
				!string.IsNullOrEmpty(customer.BillingAddressline3) ||
				!string.IsNullOrEmpty(customer.BillingAddressline4))
			{
				result += Convert.ToString('\n') + customer.BillingAddressline2 ?? string.Empty;
			}
			if (!string.IsNullOrEmpty(customer.BillingAddressline3) ||
				!string.IsNullOrEmpty(customer.BillingAddressline4))
			{
				result += Convert.ToString('\n') + customer.BillingAddressline3 ?? string.Empty;
			}
			if (!string.IsNullOrEmpty(customer.BillingAddressline4))
			{
				result += Convert.ToString('\n') + customer.BillingAddressline4 ?? string.Empty;
			}

			return result;
		}

		/// <summary>
		/// Lines beyond the fourth are dropped. Null or empty input gives four empty lines, because
		/// splitting "" yields one empty element.
		/// </summary>
		private void MapBillingAddressLines(string addressline, Customer customer)
		{
			var lines = (addressline ?? string.Empty).Split(new[] { '\n' });
			customer.BillingAddressline1 = lines.Length >= 1 ? lines[0] : string.Empty;
			customer.BillingAddressline2 = lines.Length >= 2 ? lines[1] : string.Empty;
			customer.BillingAddressline3 = lines.Length >= 3 ? lines[2] : string.Empty;
			customer.BillingAddressline4 = lines.Length >= 4 ? lines[3] : string.Empty;
		}

		/// <summary>
		/// Returns null when no customer has this number. Otherwise it returns the linked account,
		/// creating it in Dalveren if needed.
		/// </summary>
		private Account TryEnsureAccountInDalveren3ByCustomerNo(long customerNo)
		{
			Account account = null;
			var customer = Visma.GetCustomerByCustomerNo(customerNo);
			if (customer != null)
			{
				account = TryEnsureAccountInDalveren3ByCustomer(customer);
			}
			return account;
		}

		/// <summary>
		/// Looks up the account by the customer's GUID, and transfers the customer as a new account
		/// when none is found.
		/// </summary>
		private Account TryEnsureAccountInDalveren3ByCustomer(Customer customer)
		{
			return Dalveren.GetAccountByGuid(customer.Guid)
				?? TransferCustomerToDalveren3(customer);
		}

		/// <summary>
		/// The cache and direct lookups are never mixed: the flag selects the source for both the
		/// customer lookup and the fallback account lookup. Returns null when neither system knows
		/// the GUID, or when the account cannot be transferred.
		/// </summary>
		private Customer TryEnsureCustomerInBelnoRaByGuid(string guid, bool useCache = false)
		{
			var customer = useCache
				? CachedAccountCustomers.GetVismaObjectByGuid(guid, true)
				: Visma.GetCustomerByGuid(guid);
			if (customer == null)
			{
				var account = useCache
					? CachedAccountCustomers.GetDalverenObjectByGuid(guid, true)
					: Dalveren.GetAccountByGuid(guid);
				if (account != null)
				{
					customer = TransferAccountToBelnoRa(account);
				}
			}
			return customer;
		}

		/// <summary>
		/// Looks up only and never creates. The GUID comes first, and the account number is used as
		/// a fallback, for example for customers whose GUID has not been filled in yet.
		/// </summary>
		private Customer MapAccountToCustomer(Account account)
		{
			var customer = Visma.GetCustomerByGuid(account.GUID);
			if (customer == null)
			{
				if (account.Number.HasValue)
				{
					customer = Visma.GetCustomerByCustomerNo(account.Number.Value);
				}
			}
			return customer;
		}

		/// <summary>
		/// Customer number 0 is treated as "no number", so no lookup by number is made for it.
		/// </summary>
		private Account MapCustomerToAccount(Customer customer)
		{
			var account = Dalveren.GetAccountByGuid(customer.Guid);
			if (account == null && customer.CustomerNo != 0)
			{
				account = Dalveren.GetAccountByNumber(customer.CustomerNo);
			}
			return account;
		}

		/// <summary>
		/// Returns 0 when no customer exists or can be created for the GUID. Note that this call
		/// may transfer an account to BelnoRa as a side effect.
		/// </summary>
		private long MapAccountGuidToCustomerNo(string guid, bool useCache = false)
		{
			var customer = TryEnsureCustomerInBelnoRaByGuid(guid, useCache);
			if (customer == null)
			{
				return 0;
			}
			return customer.CustomerNo;
		}

		/// <summary>
		/// Returns an empty string instead of null when no account exists or can be created for the
		/// number.
		/// </summary>
		private string MapCustomerNoToAccountGuid(long customerNo)
		{
			var account = TryEnsureAccountInDalveren3ByCustomerNo(customerNo);
			if (account == null)
			{
				return string.Empty;
			}
			return account.GUID;
		}

		/// <summary>
		/// Adds nothing when the account set has no group of the same name under the main account
		/// group.
		/// </summary>
		private void AddAccountGroupMember(Account account, Customer customer)
		{
			var accountGroupGuid = MapAccountSetNoToAccountGroupGuid(customer.AccountSetNo);
			if (!string.IsNullOrEmpty(accountGroupGuid))
			{
				var accountGroupGuids = new[] { accountGroupGuid };
				Dalveren.AddNewAccountGroupMembers(account.GUID, accountGroupGuids);
			}
		}

		/// <summary>
		/// Makes the target group the only member under the main group. Example: current groups A
		/// and B with target A removes only B; target C adds C and removes A and B. When the set
		/// maps to no group, all main groups are removed. An array left null means "nothing to add"
		/// or "nothing to remove".
		/// </summary>
		private void UpdateAccountGroupMember(Account account, Customer customer)
		{
			var mainGroupMembers = GetMainAccountGroupMembers(account);
			string[] accountGroupGuids = null;
			string[] removeAccountGroupGuids = null;

			var accountGroupGuid = MapAccountSetNoToAccountGroupGuid(customer.AccountSetNo);
			if (!string.IsNullOrEmpty(accountGroupGuid))
			{
				if (mainGroupMembers.Any(group => group.GUID == accountGroupGuid))
				{
					removeAccountGroupGuids = mainGroupMembers
						.Where(group => group.GUID != accountGroupGuid)
							.Select(group => group.GUID)
							.ToArray();
				}
				else
				{
					accountGroupGuids = new[] { accountGroupGuid };
					removeAccountGroupGuids = mainGroupMembers
						.Select(group => group.GUID)
						.ToArray();
				}
			}
			else
			{
				removeAccountGroupGuids = mainGroupMembers
						.Select(group => group.GUID)
						.ToArray();
			}

			Dalveren.AddNewAccountGroupMembers(account.GUID, accountGroupGuids);
			Dalveren.RemoveAccountGroupMembers(account.GUID, removeAccountGroupGuids);
		}

		/// <summary>
		/// Returns 0 when the account is in no group under the main account group.
		/// </summary>
		private long MapAccountGroupToAccountSetNo(Account account)
		{
			var accountGroup = GetAccountGroupForAccountSet(account);
			if (accountGroup != null)
			{
				return MapAccountGroupToAccountSetNo(accountGroup);
			}
			return 0;
		}

		private AccountGroup GetAccountGroupForAccountSet(Account account)
		{
			var mainAccountGroupMembers = GetMainAccountGroupMembers(account);

			// Zero groups return null and exactly one is returned. More than one throws, because
			// an account set cannot be chosen.
			if (mainAccountGroupMembers.Count() > 0)
			{
				if (mainAccountGroupMembers.Count() > 1)
				{
					throw new Dalveren3ToBelnoRaException(
						string.Format("The account '{1}' has more than one account group selected in '{0}' in Dalveren.",
						MainAccountGroupName, account.Name));
				}

				return mainAccountGroupMembers.ElementAt(0);
			}
			return null;
		}

		/// <summary>
		/// Only groups whose parent is the main account group count. The result is the filtered
		/// Where sequence, so callers enumerate the filter each time they use it.
		/// </summary>
		private IEnumerable<AccountGroup> GetMainAccountGroupMembers(Account account)
		{
			var mainAccountGroupGuid = MainAccountGroup.GUID;
			var accountGroups = Dalveren.GetAccountGroups(account.GUID, AccountGroupGetOptions.WithMembers);
			var mainAccountGroupMembers = accountGroups.Where(
				group => group.ParentGUID == mainAccountGroupGuid);
			return mainAccountGroupMembers;
		}

		/// <summary>
		/// Groups and sets are matched by name only, and a missing set is an error rather than 0.
		/// </summary>
		private long MapAccountGroupToAccountSetNo(AccountGroup accountGroup)
		{
			var accountSet = Visma.GetAccountSetByName(accountGroup.Name);
			if (accountSet == null)
			{
				throw new Dalveren3ToBelnoRaException(
					string.Format("Account set '{0}' could not be found from Visma Business.",
					accountGroup.Name));
			}
			return accountSet.No;
		}

		private string MapAccountSetNoToAccountGroupGuid(long accountSetNo)
		{
			var accountSet = Visma.GetAccountSetByNo(accountSetNo);
			if (accountSet != null)
			{
				// SingleOrDefault throws if two groups under the main group share the set's name.
				var accountGroup = AccountGroupsOfMainAccountGroup
					.SingleOrDefault(group => group.Name == accountSet.Name);
				if (accountGroup != null)
				{
					return accountGroup.GUID;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Dalveren changes are pulled into BelnoRa first, then BelnoRa changes are pushed to
		/// Dalveren.
		/// </summary>
		private void TransferAddresses(DateTime fromUtc)
		{
			TransferAddressesToBelnoRa(fromUtc);
			TransferAddressesToDalveren3(fromUtc);
		}

		private void TransferAddressesToDalveren3(DateTime fromUtc)
		{
			// The null customer number selects changed addresses from all customers.
			var addresses = Visma.GetAddressesChangedSince(null, fromUtc);
			foreach (var address in addresses)
			{
				try
				{
					// Each address is handled separately so that one failure is reported through
					// HandleException without stopping the rest.
					TransferAddressToDalveren3(address);
				}
				catch (Exception ex)
				{
					HandleException(ex, string.Format("Could not transfer address '{0}' to Dalveren",
						address.Addressline1));
				}
			}
		}

		private void TransferAddressesToDalveren3(long customerNo)
		{
			// Zero is rejected because it would turn the per-customer lookup into one without a
			// customer.
			if (customerNo == 0)
			{
				throw new ArgumentNullException(nameof(customerNo));
			}

			// The early date selects every address of the customer. There is no per-address catch
			// here, so the first failure stops the loop and reaches the caller.
			var since = new DateTime(1900, 1, 1);
			var addresses = Visma.GetAddressesChangedSince(customerNo, since);
			foreach (var address in addresses)
			{
				TransferAddressToDalveren3(address);
			}
		}

		/// <summary>
		/// The BelnoRa address's GUID links it to Dalveren: if no address has that GUID, a new one
		/// is added, otherwise it is updated only when the content differs.
		/// </summary>
		private Address TransferAddressToDalveren3(Entities.Address vismaAddress)
		{
			var dalverenAddress = Dalveren.GetAddressByGuid(vismaAddress.Guid);
			if (dalverenAddress == null)
			{
				dalverenAddress = AddNewAddressToDalveren3(vismaAddress);
			}
			else
			{
				if (!ContentEquals(vismaAddress, dalverenAddress, TransferParty.Dalveren3))
				{
					dalverenAddress = UpdateAddressInDalveren3(vismaAddress, dalverenAddress);
				}
			}
			return dalverenAddress;
		}

		/// <summary>
		/// Returns null, and writes nothing, when the address's customer or that customer's
		/// Dalveren account cannot be found. The new address is attached to the account's company.
		/// </summary>
		private Address AddNewAddressToDalveren3(Entities.Address vismaAddress)
		{
			var customer = Visma.GetCustomerByAssociateNo(vismaAddress.CustomerAssociateNo);
			if (customer != null)
			{
				var account = Dalveren.GetAccountByGuid(customer.Guid);
				if (account != null)
				{
					var dalverenAddress = new Address();
					dalverenAddress.CompanyGUID = account.CompanyGUID;
					CopyMembers(vismaAddress, dalverenAddress);

					LogAddingItem("address", dalverenAddress.Addressline, TransferParty.Dalveren3,
						EventID.DalverenAdd_Address);
					var newAddress = Dalveren.AddNewAddress(dalverenAddress);

					// Remember to update the guid of the address, so it is not added more than once accidentally.
					vismaAddress.Guid = newAddress.GUID;
					LogUpdatingItem("guid of address", dalverenAddress.Addressline, TransferParty.BelnoRa,
						EventID.BusinessUpdate_AddressGUID);
					Visma.UpdateAddress(vismaAddress);

					return newAddress;
				}
			}
			return null;
		}
		/// <summary>
		/// Copies the BelnoRa fields over the fetched Dalveren address and saves it, returning what
		/// the update call returns.
		/// </summary>
		private Address UpdateAddressInDalveren3(Entities.Address vismaAddress, Address dalverenAddress)
		{
			CopyMembers(vismaAddress, dalverenAddress);

			LogUpdatingItem("address", dalverenAddress.Addressline, TransferParty.Dalveren3,
				EventID.DalverenUpdate_Address);
			return Dalveren.UpdateAddress(dalverenAddress);
		}

		private void TransferAddressesToBelnoRa(DateTime fromUtc)
		{
			// Both billing and visiting addresses are requested for the accounts that changed.
			var addresses = Dalveren.GetAddressesChangedSince(null, fromUtc,
				AccountGetOptions.WithBillingAddress | AccountGetOptions.WithVisitingAddress);
			foreach (var address in addresses)
			{
				try
				{
					TransferAddressToBelnoRa(address);
				}
				catch (Exception ex)
				{
					// The error message uses the joined Addressline of the Dalveren address.
					HandleException(ex, string.Format("Could not transfer address '{0}' to Business",
						address.Addressline));
				}
			}
		}

		private void TransferAddressesToBelnoRa(string accountGuid)
		{
			// The GUID is required because every address of this account is transferred. Errors
			// are not caught per address here, so one failure stops the remaining addresses.
			if (string.IsNullOrEmpty(accountGuid))
			{
				throw new ArgumentNullException(nameof(accountGuid));
			}

			var addresses = Dalveren.GetAddressesByAccountGuid(accountGuid);
			foreach (var address in addresses)
			{
				TransferAddressToBelnoRa(address);
			}
		}
	}
}
