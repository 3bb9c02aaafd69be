/*
 * Wraps the Dalveren 3 web API as one typed method per remote operation, with every call going
 * through the private Post<T> helper. Each public method passes its own name through nameof as the
 * endpoint and an anonymous object built from its parameters as the body. Those method and
 * parameter names are therefore the wire contract, and renaming either changes the URL or the JSON
 * key the server receives. Post<T> appends the endpoint to the configured base URL, sends the JSON
 * with the key header, and turns the reply into T using the shared serializer settings. ReadText
 * decodes both success and error bodies. The only instance state is the base URL and key, set once
 * in the constructor and read-only afterwards, so no call depends on an earlier one.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using ElbeDor.Connector.Dalveren3.Dalveren3Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ElbeDor.Connector.Dalveren3
{
    /// <summary>
    /// Client of the Dalveren 3 web API: one HTTP POST to {Dalveren3ApiUrl}{method name} per method, the named
    /// arguments as a JSON object, the API key in the request header "ApiKey" and the result as JSON.
    /// </summary>
    public class Dalveren3Client
    {
        /// <summary>
        /// Used both to write arguments and to read replies. StringEnumConverter writes any enum
        /// value as its member name rather than its number and reads names back, so the server must
        /// use names too.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() }
        };

        private readonly string _apiUrl;
        private readonly string _apiKey;

        /// <summary>
        /// No request is made here. A missing Dalveren3ApiUrl leaves the URL null through the ?.
        /// operator, and the request address then becomes just the method name. WebRequest.Create
        /// rejects that as not an absolute URI on the first call.
        /// </summary>
        public Dalveren3Client(AppSettingsSection appSettings)
        {
            // The method name is appended with no separator, so the base must end in a slash. A
            // base ending in /api/ gives /api/GetCaseByGuid, while one ending in /api gives
            // /apiGetCaseByGuid.
            _apiUrl = appSettings.Settings["Dalveren3ApiUrl"]?.Value;
            _apiKey = appSettings.Settings["Dalveren3ApiKey"]?.Value;
        }

        #region Account, company and account group

        /// <summary>
        /// The anonymous member name becomes the key, so GetAccountByGuid("abc") posts
        /// {"guid":"abc"}.
        /// </summary>
        public Account GetAccountByGuid(string guid) => Post<Account>(nameof(GetAccountByGuid), new { guid });

        public Account GetAccountByCompanyGuid(string companyGuid) => Post<Account>(nameof(GetAccountByCompanyGuid), new { companyGuid });

        public Account GetAccountByName(string name) => Post<Account>(nameof(GetAccountByName), new { name });

        public Account GetAccountByNumber(long number) => Post<Account>(nameof(GetAccountByNumber), new { number });

        /// <summary>
        /// The DateTime is written as ISO 8601. A value with Kind Utc gets a trailing Z, and one
        /// with Kind Unspecified gets no offset, so callers should pass UTC values.
        /// </summary>
        public Account[] GetAccountsChangedSince(DateTime sinceUtc, AccountGetOptions options) => Post<Account[]>(nameof(GetAccountsChangedSince), new { sinceUtc, options });

        /// <summary>
        /// Posts two top-level keys, "account" and "company", in one body.
        /// </summary>
        public Account AddNewAccount(Account account, Company company) => Post<Account>(nameof(AddNewAccount), new { account, company });

        public Account UpdateAccount(Account account, Company company) => Post<Account>(nameof(UpdateAccount), new { account, company });

        public Company GetCompanyByGuid(string guid) => Post<Company>(nameof(GetCompanyByGuid), new { guid });

        public AccountGroup[] GetAccountGroups(AccountGroupGetOptions options) => Post<AccountGroup[]>(nameof(GetAccountGroups), new { options });

        /// <summary>
        /// Uses the same endpoint as the overload above. The server can tell the two apart only by
        /// the extra accountGuid key.
        /// </summary>
        public AccountGroup[] GetAccountGroups(string accountGuid, AccountGroupGetOptions options) => Post<AccountGroup[]>(nameof(GetAccountGroups), new { accountGuid, options });

        /// <summary>
        /// Posts to the endpoint, parses any reply as object and discards it. An error status still
        /// throws from Post&lt;T&gt;.
        /// </summary>
        public void AddNewAccountGroupMembers(string accountGuid, string[] accountGroupGuids) => Post<object>(nameof(AddNewAccountGroupMembers), new { accountGuid, accountGroupGuids });

        public void RemoveAccountGroupMembers(string accountGuid, string[] accountGroupGuids) => Post<object>(nameof(RemoveAccountGroupMembers), new { accountGuid, accountGroupGuids });

        #endregion

        #region Address and contact

        public Address GetAddressByGuid(string guid) => Post<Address>(nameof(GetAddressByGuid), new { guid });

        public Address[] GetAddressesByAccountGuid(string accountGuid) => Post<Address[]>(nameof(GetAddressesByAccountGuid), new { accountGuid });

        public Address[] GetAddressesChangedSince(string accountGuid, DateTime sinceUtc, AccountGetOptions options) => Post<Address[]>(nameof(GetAddressesChangedSince), new { accountGuid, sinceUtc, options });

        public Address GetFirstAccountsBillingAddress(string accountGuid) => Post<Address>(nameof(GetFirstAccountsBillingAddress), new { accountGuid });

        public Address AddNewAddress(Address address) => Post<Address>(nameof(AddNewAddress), new { address });

        public Address UpdateAddress(Address address) => Post<Address>(nameof(UpdateAddress), new { address });

        public Contact GetContactByGuid(string guid) => Post<Contact>(nameof(GetContactByGuid), new { guid });

        public Contact[] GetContactsByAccountGuid(string accountGuid) => Post<Contact[]>(nameof(GetContactsByAccountGuid), new { accountGuid });

        public Contact[] GetContactsChangedSince(string accountGuid, DateTime sinceUtc, AccountGetOptions options) => Post<Contact[]>(nameof(GetContactsChangedSince), new { accountGuid, sinceUtc, options });

        public Contact AddNewContact(Contact contact) => Post<Contact>(nameof(AddNewContact), new { contact });

        public Contact UpdateContact(Contact contact) => Post<Contact>(nameof(UpdateContact), new { contact });

        #endregion

        #region Business unit and user

        public BusinessUnit GetBusinessUnitByGuid(string guid) => Post<BusinessUnit>(nameof(GetBusinessUnitByGuid), new { guid });

        /// <summary>
        /// Uses the same endpoint as the one-argument overload. Only this overload sends a
        /// throwIfNotFound key.
        /// </summary>
        public BusinessUnit GetBusinessUnitByGuid(string guid, bool throwIfNotFound) => Post<BusinessUnit>(nameof(GetBusinessUnitByGuid), new { guid, throwIfNotFound });

        public BusinessUnit GetBusinessUnitByCode(string code) => Post<BusinessUnit>(nameof(GetBusinessUnitByCode), new { code });

        public BusinessUnit[] GetBusinessUnitsChangedSince(DateTime sinceUtc, BusinessUnitGetOptions options) => Post<BusinessUnit[]>(nameof(GetBusinessUnitsChangedSince), new { sinceUtc, options });

        public BusinessUnit AddNewBusinessUnit(BusinessUnit businessUnit) => Post<BusinessUnit>(nameof(AddNewBusinessUnit), new { businessUnit });

        public BusinessUnit UpdateBusinessUnit(BusinessUnit businessUnit) => Post<BusinessUnit>(nameof(UpdateBusinessUnit), new { businessUnit });

        public User GetUserByGuid(string guid) => Post<User>(nameof(GetUserByGuid), new { guid });

        public User GetUserByCode(string code) => Post<User>(nameof(GetUserByCode), new { code });

        public User[] GetUsersChangedSince(DateTime sinceUtc, UserGetOptions options) => Post<User[]>(nameof(GetUsersChangedSince), new { sinceUtc, options });

        public User AddNewUser(User user) => Post<User>(nameof(AddNewUser), new { user });

        public User UpdateUser(User user) => Post<User>(nameof(UpdateUser), new { user });

        /// <summary>
        /// The reply body is parsed as a JSON boolean, for example true.
        /// </summary>
        public bool EnableUser(string userGuid) => Post<bool>(nameof(EnableUser), new { userGuid });

        public bool DisableUser(string userGuid) => Post<bool>(nameof(DisableUser), new { userGuid });

        #endregion

        #region Case and sales process

        public Case GetCaseByGuid(string guid) => Post<Case>(nameof(GetCaseByGuid), new { guid });

        /// <summary>
        /// A null number posts {"caseNumber":null}.
        /// </summary>
        public Case GetCaseByNumber(long? caseNumber) => Post<Case>(nameof(GetCaseByNumber), new { caseNumber });

        public Case[] GetCasesChangedSince(DateTime sinceUtc, CaseGetOptions options) => Post<Case[]>(nameof(GetCasesChangedSince), new { sinceUtc, options });

        /// <summary>
        /// The @ only escapes the keyword in C#, so the JSON key is "case".
        /// </summary>
        public Case AddNewCase(Case @case) => Post<Case>(nameof(AddNewCase), new { @case });

        public Case UpdateCase(Case @case) => Post<Case>(nameof(UpdateCase), new { @case });

        /// <summary>
        /// An empty anonymous object posts {} as the body.
        /// </summary>
        public SalesProcess[] GetSalesProcesses() => Post<SalesProcess[]>(nameof(GetSalesProcesses), new { });

        public SalesProcess GetSalesProcessByGuid(string guid) => Post<SalesProcess>(nameof(GetSalesProcessByGuid), new { guid });

        #endregion

        #region Product, travel expense, work type and product category

        public Product GetProductByGuid(string guid) => Post<Product>(nameof(GetProductByGuid), new { guid });

        public Product GetProductByCode(string code) => Post<Product>(nameof(GetProductByCode), new { code });

        public Product[] GetProductsChangedSince(DateTime sinceUtc, ProductGetOptions options) => Post<Product[]>(nameof(GetProductsChangedSince), new { sinceUtc, options });

        public Product AddNewProduct(Product product) => Post<Product>(nameof(AddNewProduct), new { product });

        public Product UpdateProduct(Product product) => Post<Product>(nameof(UpdateProduct), new { product });

        public TravelExpense GetTravelExpenseByGuid(string guid) => Post<TravelExpense>(nameof(GetTravelExpenseByGuid), new { guid });

        public TravelExpense GetTravelExpenseByCode(string code) => Post<TravelExpense>(nameof(GetTravelExpenseByCode), new { code });

        public TravelExpense[] GetTravelExpensesChangedSince(DateTime sinceUtc, ProductGetOptions options) => Post<TravelExpense[]>(nameof(GetTravelExpensesChangedSince), new { sinceUtc, options });

        public TravelExpense AddNewTravelExpense(TravelExpense travelExpense) => Post<TravelExpense>(nameof(AddNewTravelExpense), new { travelExpense });

        public TravelExpense UpdateTravelExpense(TravelExpense travelExpense) => Post<TravelExpense>(nameof(UpdateTravelExpense), new { travelExpense });

        public WorkType GetWorkTypeByGuid(string guid) => Post<WorkType>(nameof(GetWorkTypeByGuid), new { guid });

        public WorkType GetWorkTypeByHourGuid(string hourGuid) => Post<WorkType>(nameof(GetWorkTypeByHourGuid), new { hourGuid });

        public WorkType AddNewWorkType(WorkType workType) => Post<WorkType>(nameof(AddNewWorkType), new { workType });

        public WorkType UpdateWorkType(WorkType workType) => Post<WorkType>(nameof(UpdateWorkType), new { workType });

        public ProductCategory GetProductCategoryByGuid(string guid) => Post<ProductCategory>(nameof(GetProductCategoryByGuid), new { guid });

        public ProductCategory GetProductCategoryByCode(string code) => Post<ProductCategory>(nameof(GetProductCategoryByCode), new { code });

        public ProductCategory[] GetProductCategoriesChangedSince(DateTime sinceUtc, ProductCategoryGetOptions options) => Post<ProductCategory[]>(nameof(GetProductCategoriesChangedSince), new { sinceUtc, options });

        public ProductCategory AddNewProductCategory(ProductCategory productCategory) => Post<ProductCategory>(nameof(AddNewProductCategory), new { productCategory });

        public ProductCategory UpdateProductCategory(ProductCategory productCategory) => Post<ProductCategory>(nameof(UpdateProductCategory), new { productCategory });

        #endregion

        #region Item

        public Item GetItemByGuid(string guid) => Post<Item>(nameof(GetItemByGuid), new { guid });

        public Item[] GetItemsByCaseGuid(string caseGuid) => Post<Item[]>(nameof(GetItemsByCaseGuid), new { caseGuid });

        public Item AddNewItem(Item item) => Post<Item>(nameof(AddNewItem), new { item });

        #endregion

        #region Invoice

        public Invoice GetInvoiceByGuid(string guid) => Post<Invoice>(nameof(GetInvoiceByGuid), new { guid });

        public Invoice GetInvoiceByNumber(int number) => Post<Invoice>(nameof(GetInvoiceByNumber), new { number });

        public Invoice[] GetInvoicesByStatus(string status, InvoiceGetOptions options) => Post<Invoice[]>(nameof(GetInvoicesByStatus), new { status, options });

        /// <summary>
        /// The reply must be a JSON string. Newtonsoft decodes it from base64 into bytes.
        /// </summary>
        public byte[] GetInvoicePdf(string invoiceGuid) => Post<byte[]>(nameof(GetInvoicePdf), new { invoiceGuid });

        public void SetInvoiceNumber(string invoiceGuid, int invoiceNumber, string referenceNumber, string status) => Post<object>(nameof(SetInvoiceNumber), new { invoiceGuid, invoiceNumber, referenceNumber, status });

        public void SetInvoiceStatus(string invoiceGuid, string status) => Post<object>(nameof(SetInvoiceStatus), new { invoiceGuid, status });

        /// <summary>
        /// A null timeUtc is sent as an explicit null.
        /// </summary>
        public void AddNewInvoiceLogEntry(string invoiceGuid, InvoiceLogEntryContext context, string message, string source, DateTime? timeUtc) => Post<object>(nameof(AddNewInvoiceLogEntry), new { invoiceGuid, context, message, source, timeUtc });

        #endregion

        #region Hour entry

        public HourEntry GetHourEntryByGuid(string guid) => Post<HourEntry>(nameof(GetHourEntryByGuid), new { guid });

        public ReimbursedHourEntry GetReimbursedHourEntryByGuid(string guid) => Post<ReimbursedHourEntry>(nameof(GetReimbursedHourEntryByGuid), new { guid });

        /// <summary>
        /// A null endDate is sent as an explicit null, leaving the upper bound to the server.
        /// </summary>
        public HourEntry[] GetHourEntriesByDate(DateTime startDate, DateTime? endDate) => Post<HourEntry[]>(nameof(GetHourEntriesByDate), new { startDate, endDate });

        public ReimbursedHourEntry[] GetReimbursedHourEntriesByDate(DateTime startDate, DateTime? endDate, string userGuid) => Post<ReimbursedHourEntry[]>(nameof(GetReimbursedHourEntriesByDate), new { startDate, endDate, userGuid });

        public HourEntry[] GetHourEntriesChangedSince(DateTime sinceUtc) => Post<HourEntry[]>(nameof(GetHourEntriesChangedSince), new { sinceUtc });

        public ReimbursedHourEntry[] GetReimbursedHourEntriesChangedSince(DateTime sinceUtc) => Post<ReimbursedHourEntry[]>(nameof(GetReimbursedHourEntriesChangedSince), new { sinceUtc });

        public OverTime GetOverTimeByGuid(string guid) => Post<OverTime>(nameof(GetOverTimeByGuid), new { guid });

        #endregion

        #region Currency, country and language

        public Currency[] GetCurrencies() => Post<Currency[]>(nameof(GetCurrencies), new { });

        public Currency GetCurrencyByGuid(string guid) => Post<Currency>(nameof(GetCurrencyByGuid), new { guid });

        public Country GetCountryByGuid(string guid) => Post<Country>(nameof(GetCountryByGuid), new { guid });

        public Country GetCountryByIsoCode2(string isoCode2) => Post<Country>(nameof(GetCountryByIsoCode2), new { isoCode2 });

        public Language GetLanguageByGuid(string guid) => Post<Language>(nameof(GetLanguageByGuid), new { guid });

        public Language GetLanguageByIetfTag(string ietfTag) => Post<Language>(nameof(GetLanguageByIetfTag), new { ietfTag });

        #endregion

        /// <summary>
        /// Calls API method <paramref name="method"/> with the named arguments <paramref name="arguments"/>.
        /// A refused call raises a <see cref="Dalveren3ClientException"/> with the server's reason as its message.
        /// </summary>
        private T Post<T>(string method, object arguments)
        {
            // Plain string concatenation of the base URL and the method name. See the constructor
            // note on the trailing slash.
            var request = (HttpWebRequest)WebRequest.Create(_apiUrl + method);
            request.Method = "POST";
            // Declares UTF-8, which matches how the body bytes are produced below.
            request.ContentType = "application/json; charset=utf-8";
            // Sent as a header on every call, never in the body.
            request.Headers["ApiKey"] = _apiKey;
            // Encoding.UTF8.GetBytes emits no byte-order mark, so the body starts directly with
            // the JSON.
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(arguments, JsonSettings));
            // The body is written and the stream closed before GetResponse. A failure while
            // opening this stream, such as a refused connection, happens outside the try and
            // propagates unchanged.
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            try
            {
                // For a 4xx or 5xx status, GetResponse raises a WebException instead of returning.
                // The catch below handles that case.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // The whole body is read before the response is disposed, then parsed with the
                    // same settings used for the request.
                    return JsonConvert.DeserializeObject<T>(ReadText(response), JsonSettings);
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                // The filter only admits WebExceptions that carry an HTTP response. Timeouts and
                // name-resolution failures have no response and propagate as they are. Disposing
                // the error response releases its connection.
                using (response)
                {
                    // For example, a 404 whose body reads "not found" becomes an exception with
                    // that message and status 404, with the original error kept as the inner
                    // exception.
                    throw new Dalveren3ClientException(ReadText(response), (int)response.StatusCode, e);
                }
            }
        }

        /// <summary>
        /// Always decodes as UTF-8, whatever charset the response declares. Disposing the reader
        /// also closes the response stream.
        /// </summary>
        private static string ReadText(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
