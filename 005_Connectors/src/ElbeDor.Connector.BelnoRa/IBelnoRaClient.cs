/*
 * Contract for the client that reads and writes BelnoRa records. Add and Update methods take an
 * entity and return an entity of the same type. Get methods look up single records by number,
 * guid, code or name. ChangedSince methods return collections and take a UTC start time named
 * fromUtc. Department and project numbers are object-typed here as well, so the interface also
 * exposes object-typed values for those numbers.
 */
using System;
using System.Collections.Generic;
using ElbeDor.Connector.BelnoRa.Entities;

namespace ElbeDor.Connector.BelnoRa
{
	public interface IBelnoRaClient
	{
		Address AddAddress(Address address);
		Contact AddContact(Contact contact);
		Customer AddCustomer(Customer customer);
		Department AddDepartment(Department department);
		Employee AddEmployee(Employee employee);
		Order AddOrder(Order order);
		Product AddProduct(Product product);
		ProductCategory AddProductCategory(ProductCategory productCategory);
		Project AddProject(Project project);
		Workhour AddWorkhour(Workhour workhour);

		/// <summary>
		/// Typed object to match the object-typed department numbers on Department, Order,
		/// OrderLine and Project.
		/// </summary>
		object DepartmentNoNull
		{
			get;
		}

		/// <summary>
		/// Takes an int associate number, like Employee.AssociateNo, whereas
		/// GetEmployeeByAssociateNo takes a long.
		/// </summary>
		void DisableEmployee(int associateNo);
		ICollection<Employee> GetActiveEmployeeAssociates();

		Address GetAddressByAssociateNo(long no);
		Address GetAddressByGuid(string guid);
		/// <summary>
		/// The address and contact change queries take a nullable customer associate number in
		/// addition to the UTC start time.
		/// </summary>
		ICollection<Address> GetAddressesChangedSince(long? customerAssociateNo, DateTime fromUtc);
		ICollection<Employee> GetAllEmployeeAssociates();
		CompanyProperties GetCompanyProperties();
		Contact GetContactByAssociateNo(long no);
		Contact GetContactByGuid(string guid);
		Contact GetContactByName(string name);
		ICollection<Contact> GetContactsChangedSince(long? customerAssociateNo, DateTime fromUtc);

		Country GetCountryByIsoCode2(string isoCode2);
		Country GetCountryByName(string name);
		Country GetCountryByNo(long no);

		Currency GetCurrencyByIsoCode(string isoCode);
		Currency GetCurrencyByNo(long no);

		Customer GetCustomerByAssociateNo(long no);
		Customer GetCustomerByCustomerNo(long no);
		Customer GetCustomerByGuid(string guid);
		ICollection<Customer> GetCustomersByName(string name);

		ICollection<Customer> GetCustomersChangedSince(DateTime fromUtc);
		ICollection<CustomerTransaction> GetCustomerTransactionsChangedSince(DateTime fromUtc);

		/// <summary>
		/// Departments can be found by a string code, by guid, or by an object number that matches
		/// Department.No, which may be a string or a number.
		/// </summary>
		Department GetDepartmentByCode(string no);
		Department GetDepartmentByGuid(string guid);
		Department GetDepartmentByNo(object no);
		ICollection<Department> GetDepartmentsChangedSince(DateTime fromUtc);
		Employee GetEmployeeByAssociateNo(long associateNo);
		Employee GetEmployeeByEmployeeNo(long employeeNo);
		Employee GetEmployeeByGuid(string guid);
		Employee GetEmployeeByName(string employeeName);
		ICollection<Employee> GetEmployeesChangedSince(DateTime fromUtc);

		Language GetLanguageByNo(long no);

		MeasurementUnit GetMeasurementUnitByName(string name);
		MeasurementUnit GetMeasurementUnitByNo(long no);
		Order GetOrderByGuid(string guid);
		Order GetOrderByNo(long no);
		ICollection<Order> GetOrdersChangedSince(DateTime fromUtc);
		PaymentTerm GetPaymentTermByDays(int days);
		PaymentTerm GetPaymentTermByNo(long no);

		PeriodKey GetPeriodKeyByPeriodKeyNo(long periodKeyNo);
		Product GetProductByGuid(string productGuid);
		/// <summary>
		/// Takes a string, matching the string-typed Product.No.
		/// </summary>
		Product GetProductByNo(string productNo);
		ICollection<ProductCategory> GetProductCategoriesChangedSince(DateTime fromUtc);

		ProductCategory GetProductCategoryByNo(long no);
		ICollection<Product> GetProductsChangedSince(DateTime fromUtc);
		Project GetProjectByGuid(string guid);
		/// <summary>
		/// Takes a long, so a project whose No is a string has to be converted first, for example
		/// through Project.NoAsInt64, before it can be looked up here.
		/// </summary>
		Project GetProjectByNo(long no);
		ICollection<Project> GetProjectsChangedSince(DateTime fromUtc);
		/// <summary>
		/// toUtc may be null. The voucher query's type list is named allVoucherTypes, while the
		/// general ledger query's list is named for the types to exclude.
		/// </summary>
		ICollection<Voucher> GetVouchersChangedSince(DateTime fromUtc, DateTime? toUtc, ICollection<long> allVoucherTypes);
		ICollection<GeneralLedger> GetGeneralLedgersChangedSince(DateTime fromUtc, DateTime? toUtc, ICollection<long> excludeVoucherTypes);
		Workhour GetWorkhourByGuid(string guid);
		ICollection<Workhour> GetWorkhoursByOrderNo(long orderNo);

		/// <summary>
		/// Counterpart of DepartmentNoNull for the object-typed project numbers on Project, Order,
		/// OrderLine and Voucher.
		/// </summary>
		object ProjectNoNull
		{
			get;
		}

		Address UpdateAddress(Address address);
		Contact UpdateContact(Contact contact);
		Customer UpdateCustomer(Customer customer);
		Department UpdateDepartment(Department department);
		Employee UpdateEmployee(Employee employee);
		Product UpdateProduct(Product product);
		ProductCategory UpdateProductCategory(ProductCategory productCategory);
		Project UpdateProject(Project project);
		Workhour UpdateWorkhour(Workhour workhour);

		AutoInvoiceOperator GetAutoInvoiceOperatorByNo(long no);
		AutoInvoiceOperator GetAutoInvoiceOperatorByCode(string code);

		/// <summary>
		/// Callers can check this before using the two AutoInvoiceOperator lookups above.
		/// </summary>
		bool IsAutoInvoiceOperatorSupported { get; }

		ICollection<Text> GetTextsByTypeNo(long typeNo);

		AccountSet GetAccountSetByName(string name);
		AccountSet GetAccountSetByNo(long no);
	}
}
