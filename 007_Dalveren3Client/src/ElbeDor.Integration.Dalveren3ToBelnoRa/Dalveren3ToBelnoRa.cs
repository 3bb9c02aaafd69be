/*
 * Synchronises data between a Dalveren 3 API client (the Dalveren property) and a BelnoRa client
 * (the Visma property), and both must be assigned before any transfer or cached lookup runs.
 * Transfer() stores the company properties, probes both connections and then runs each entity
 * routine in a fixed order. Each routine goes through a helper that reads its last-run time from
 * an XML info file beside the settings file, invokes the routine, and writes the new time back
 * only when the routine completes. Lazily built caches pair Dalveren entities with BelnoRa
 * entities for the routines to share. Every log message goes to the event log and, when a log file
 * path is configured, to a size-rotated file. The account section sends changed Dalveren accounts
 * to BelnoRa and changed BelnoRa customers to Dalveren, creating or updating accounts and billing
 * addresses and writing the new address GUID back to the customer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Connector.Dalveren3.Dalveren3Api;
using ElbeDor.Connector.BelnoRa;
using ElbeDor.Connector.BelnoRa.Entities;
using Account = ElbeDor.Connector.Dalveren3.Dalveren3Api.Account;
using Contact = ElbeDor.Connector.Dalveren3.Dalveren3Api.Contact;
using Product = ElbeDor.Connector.BelnoRa.Entities.Product;
using R_Contact = ElbeDor.Connector.Dalveren3.Dalveren3Api.Contact;
using Address = ElbeDor.Connector.Dalveren3.Dalveren3Api.Address;
using R_Product = ElbeDor.Connector.Dalveren3.Dalveren3Api.Product;
using User = ElbeDor.Connector.Dalveren3.Dalveren3Api.User;
using V_Contact = ElbeDor.Connector.BelnoRa.Entities.Contact;
using V_Product = ElbeDor.Connector.BelnoRa.Entities.Product;

namespace ElbeDor.Integration
{
    public partial class Dalveren3ToBelnoRa
    {
        /// <summary>
        /// Persists its values in "&lt;settings path without .config&gt;.pending.xml", built in the
        /// constructor.
        /// </summary>
        private readonly IPendingSentInvoiceService _pendingSentInvoiceService;
        private readonly MailSettings _mailSettings;
        /// <summary>
        /// Set at the start of Transfer(); LogError(Exception, ...) reuses it and fetches company
        /// properties from Visma only while it is still null.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.CompanyProperties _companyProperties;

        /// <summary>
        /// Backing field that stays null until the matching Cached... property first runs, so code
        /// should read the property rather than this field.
        /// </summary>
        private Dalveren3ToBelnoRa.CacheForInvoice<Account, ElbeDor.Connector.BelnoRa.Entities.Customer> _cachedAccountCustomers;
        private Dalveren3ToBelnoRa.CacheForInvoice<ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit, ElbeDor.Connector.BelnoRa.Entities.Department> _cachedBusinessUnitDepartments;
        private Dalveren3ToBelnoRa.CacheForInvoice<ElbeDor.Connector.Dalveren3.Dalveren3Api.Case, ElbeDor.Connector.BelnoRa.Entities.Project> _cachedCaseProjects;
        private Dalveren3ToBelnoRa.CacheForInvoice<V_Contact> _cachedVBContacts;
        private bool? _shouldTransferInvoiceRowBusinessUnitFromUser;
        private ICollection<LanguageMap> _languageMap;
        private Dalveren3ToBelnoRa.CacheForInvoice<V_Product> _cachedDefaultVBProducts;
        private Dalveren3ToBelnoRa.CacheForInvoice<V_Product> _cachedHoursAsVBProducts;
        private Dalveren3ToBelnoRa.CacheForInvoice<R_Product, V_Product> _cachedProductProducts;
        private Dalveren3ToBelnoRa.CacheForInvoice<ElbeDor.Connector.Dalveren3.Dalveren3Api.TravelExpense, V_Product> _cachedTravelExpenseProducts;
        private Dalveren3ToBelnoRa.CacheForInvoice<User, ElbeDor.Connector.BelnoRa.Entities.Employee> _cachedUserEmployees;

        /// <summary>
        /// These dictionaries and lists are created once per instance and keep their entries for
        /// its whole lifetime.
        /// </summary>
        private readonly Dictionary<string, List<ElbeDor.Connector.Dalveren3.Dalveren3Api.Item>> _itemsForCaseCache = new Dictionary<string, List<ElbeDor.Connector.Dalveren3.Dalveren3Api.Item>>();
        private readonly ICollection<Dalveren3ToBelnoRa.CountryMap> _countryCache = new List<Dalveren3ToBelnoRa.CountryMap>();
        private readonly ICollection<ElbeDor.Connector.BelnoRa.Entities.Currency> _currencyCache = new List<ElbeDor.Connector.BelnoRa.Entities.Currency>();
        private readonly ICollection<ElbeDor.Connector.BelnoRa.Entities.MeasurementUnit> _measurementUnitCache = new List<ElbeDor.Connector.BelnoRa.Entities.MeasurementUnit>();
        private readonly Dictionary<int, ElbeDor.Connector.BelnoRa.Entities.PeriodKey> _periodKeyMappingCache = new Dictionary<int, ElbeDor.Connector.BelnoRa.Entities.PeriodKey>();
        private readonly ICollection<ElbeDor.Connector.BelnoRa.Entities.PaymentTerm> _paymentTermCache = new List<ElbeDor.Connector.BelnoRa.Entities.PaymentTerm>();
        private readonly Dictionary<string, ElbeDor.Connector.Dalveren3.Dalveren3Api.Invoice> _InvoicesForHoursCache = new Dictionary<string, ElbeDor.Connector.Dalveren3.Dalveren3Api.Invoice>();
        private readonly Dictionary<string, ElbeDor.Connector.BelnoRa.Entities.Order> _OrdersForHoursCache = new Dictionary<string, ElbeDor.Connector.BelnoRa.Entities.Order>();

        /// <summary>
        /// Derives the pending-values file from the settings path, e.g. "App.exe.config" becomes
        /// "App.exe.pending.xml".
        /// </summary>
        public Dalveren3ToBelnoRa(AppSettingsFile appSettings, ElbeDor.Integrations.Configurations.BelnoRa.Configuration configuration)
        {
            AppSettings = appSettings;
            
            var path = AppSettings.FilePath;
            // The suffix check ignores case, so ".CONFIG" is also stripped; a path without the
            // suffix is used unchanged, e.g. "settings.xml" gives "settings.xml.pending.xml".
            if (path.EndsWith(".config", StringComparison.InvariantCultureIgnoreCase))
            {
                path = path.Remove(path.Length - ".config".Length);
            }

            var valueRepository = new ValueRepository(path + ".pending.xml");
            _pendingSentInvoiceService = new PendingSentInvoiceService(valueRepository);

            Configuration = configuration;

            // The mail values are copied once here, so later changes to the configuration object's
            // mail properties do not reach _mailSettings.
            _mailSettings = new MailSettings
            {
                MailHost = configuration.MailHost,
                MailPort = configuration.MailPort,
                MailPassword = configuration.MailPassword,
                MailUsername = configuration.MailUsername,
                NotificationEmail = configuration.NotificationEmail,
                NotificationEmailSender = configuration.NotificationEmailSender
            };
        }

        /// <summary>
        /// The lazy cache properties bind methods of this instance when they are first read, so it
        /// must be assigned before then.
        /// </summary>
        public Dalveren3Client Dalveren { get; set; }
        public IBelnoRaClient Visma { get; set; }

        AppSettingsFile AppSettings { get; set; }
        ElbeDor.Integrations.Configurations.BelnoRa.Configuration Configuration { get; set; }

        /// <summary>
        /// Builds the cache on first access from Dalveren.GetAccountByGuid and
        /// Visma.GetCustomerByGuid; the method groups capture the client instances present at that
        /// moment, so replacing Dalveren or Visma later does not affect an existing cache.
        /// </summary>
        private Dalveren3ToBelnoRa.CacheForInvoice<Account, ElbeDor.Connector.BelnoRa.Entities.Customer> CachedAccountCustomers
        {
            get
            {
                if (_cachedAccountCustomers == null)
                {
                    _cachedAccountCustomers = new Dalveren3ToBelnoRa.CacheForInvoice<Account, ElbeDor.Connector.BelnoRa.Entities.Customer>(Dalveren.GetAccountByGuid, Visma.GetCustomerByGuid);
                }
                return _cachedAccountCustomers;
            }
        }

        private Dalveren3ToBelnoRa.CacheForInvoice<ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit, ElbeDor.Connector.BelnoRa.Entities.Department> CachedBusinessUnitDepartments
        {
            get
            {
                if (_cachedBusinessUnitDepartments == null)
                {
                    _cachedBusinessUnitDepartments = new Dalveren3ToBelnoRa.CacheForInvoice<ElbeDor.Connector.Dalveren3.Dalveren3Api.BusinessUnit, ElbeDor.Connector.BelnoRa.Entities.Department>(Dalveren.GetBusinessUnitByGuid, Visma.GetDepartmentByGuid);
                }
                return _cachedBusinessUnitDepartments;
            }
        }

        private Dalveren3ToBelnoRa.CacheForInvoice<ElbeDor.Connector.Dalveren3.Dalveren3Api.Case, ElbeDor.Connector.BelnoRa.Entities.Project> CachedCaseProjects
        {
            get
            {
                if (_cachedCaseProjects == null)
                {
                    _cachedCaseProjects = new Dalveren3ToBelnoRa.CacheForInvoice<ElbeDor.Connector.Dalveren3.Dalveren3Api.Case, ElbeDor.Connector.BelnoRa.Entities.Project>(Dalveren.GetCaseByGuid, Visma.GetProjectByGuid);
                }
                return _cachedCaseProjects;
            }
        }

        /// <summary>
        /// Single-type variant of the cache whose only lookup is Visma.GetContactByName.
        /// </summary>
        private Dalveren3ToBelnoRa.CacheForInvoice<V_Contact> CachedVBContacts
        {
            get
            {
                if (_cachedVBContacts == null)
                {
                    _cachedVBContacts = new Dalveren3ToBelnoRa.CacheForInvoice<V_Contact>(Visma.GetContactByName);
                }
                return _cachedVBContacts;
            }
        }

        /// <summary>
        /// Built on the same Visma.GetProductByNo lookup as CachedHoursAsVBProducts, but the two
        /// are separate instances and do not share entries.
        /// </summary>
        private Dalveren3ToBelnoRa.CacheForInvoice<V_Product> CachedDefaultVBProducts
        {
            get
            {
                if (_cachedDefaultVBProducts == null)
                {
                    _cachedDefaultVBProducts = new Dalveren3ToBelnoRa.CacheForInvoice<V_Product>(Visma.GetProductByNo);
                }
                return _cachedDefaultVBProducts;
            }
        }

        private Dalveren3ToBelnoRa.CacheForInvoice<V_Product> CachedHoursAsVBProducts
        {
            get
            {
                if (_cachedHoursAsVBProducts == null)
                {
                    _cachedHoursAsVBProducts = new Dalveren3ToBelnoRa.CacheForInvoice<V_Product>(Visma.GetProductByNo);
                }
                return _cachedHoursAsVBProducts;
            }
        }

        private Dalveren3ToBelnoRa.CacheForInvoice<R_Product, V_Product> CachedProductProducts
        {
            get
            {
                if (_cachedProductProducts == null)
                {
                    _cachedProductProducts = new Dalveren3ToBelnoRa.CacheForInvoice<R_Product, V_Product>(Dalveren.GetProductByGuid, Visma.GetProductByGuid);
                }
                return _cachedProductProducts;
            }
        }

        private Dalveren3ToBelnoRa.CacheForInvoice<ElbeDor.Connector.Dalveren3.Dalveren3Api.TravelExpense, V_Product> CachedTravelExpenseProducts
        {
            get
            {
                if (_cachedTravelExpenseProducts == null)
                {
                    _cachedTravelExpenseProducts = new Dalveren3ToBelnoRa.CacheForInvoice<ElbeDor.Connector.Dalveren3.Dalveren3Api.TravelExpense, V_Product>(Dalveren.GetTravelExpenseByGuid, Visma.GetProductByGuid);
                }
                return _cachedTravelExpenseProducts;
            }
        }

        private Dalveren3ToBelnoRa.CacheForInvoice<User, ElbeDor.Connector.BelnoRa.Entities.Employee> CachedUserEmployees
        {
            get
            {
                if (_cachedUserEmployees == null)
                {
                    _cachedUserEmployees = new Dalveren3ToBelnoRa.CacheForInvoice<User, ElbeDor.Connector.BelnoRa.Entities.Employee>(Dalveren.GetUserByGuid, Visma.GetEmployeeByGuid);
                }
                return _cachedUserEmployees;
            }
        }

        #region Special entity operation

        /// <summary>
        /// Holds operators fetched by either code or number; both lookups below scan it linearly.
        /// </summary>
        readonly ICollection<AutoInvoiceOperator> _autoInvoiceOperatorCache = new List<AutoInvoiceOperator>();
        /// <summary>
        /// Compares codes ordinally and ignoring case, returns the first match and returns null
        /// when none matches.
        /// </summary>
        private AutoInvoiceOperator GetAutoInvoiceOperatorFromCacheByCode(string code)
        {
            foreach (var aio in _autoInvoiceOperatorCache)
            {
                if (string.Equals(aio.Code, code, StringComparison.OrdinalIgnoreCase))
                    return aio;
            }
            return null;
        }

        private AutoInvoiceOperator GetAutoInvoiceOperatorFromCacheByNo(long no)
        {
            foreach (var aio in _autoInvoiceOperatorCache)
            {
                if (aio.No == no)
                    return aio;
            }
            return null;
        }

        /// <summary>
        /// Returns 0 when the BelnoRa client reports no operator support or the code is null or
        /// empty. Otherwise it checks the cache and then Visma, and throws when Visma also has no
        /// match. A found operator is cached, so a code such as "ABC" reaches Visma only on its
        /// first use.
        /// </summary>
        private long MapEInvoiceOperatorToAutoInvoiceOperatorNo(string code)
        {
            if(!Visma.IsAutoInvoiceOperatorSupported)
            {
                return 0;
            }

            if (string.IsNullOrEmpty(code))
                return 0;
            var aio = GetAutoInvoiceOperatorFromCacheByCode(code);
            if (aio == null)
            {
                aio = Visma.GetAutoInvoiceOperatorByCode(code);
                if (aio == null)
                    throw new Dalveren3ToBelnoRaException($"Auto invoice operator with code {code} could not be found from Business.");
                _autoInvoiceOperatorCache.Add(aio);
            }
            return aio.No;
        }
        /// <summary>
        /// Inverse of the mapping above: 0 or missing support gives an empty string, a number
        /// absent from both the cache and Visma throws, and a null operator code is returned as an
        /// empty string.
        /// </summary>
        private string MapAutoInvoiceOperatorNoToEInvoiceOperator(long no)
        {
            if(!Visma.IsAutoInvoiceOperatorSupported)
            {
                return string.Empty;
            }

            if (no == 0)
                return string.Empty;
            var aio = GetAutoInvoiceOperatorFromCacheByNo(no);
            if (aio == null)
            {
                aio = Visma.GetAutoInvoiceOperatorByNo(no);
                if (aio == null)
                    throw new Dalveren3ToBelnoRaException($"Auto invoice operator with number {no} could not be found from Business.");
                _autoInvoiceOperatorCache.Add(aio);
            }
            return aio.Code ?? string.Empty;
        }

        #endregion

        #region Transfer routines [Dalveren <-> Business]

        /// <summary>
        /// The match is exact and case-sensitive, so "dalveren 3" or "BelnoRa " with a trailing
        /// space yields null.
        /// </summary>
        TransferParty? GetMaster(string configValue)
        {
            if (configValue == "Dalveren 3")
                return TransferParty.Dalveren3;
            if (configValue == "BelnoRa")
                return TransferParty.BelnoRa;
            return null;
        }

        /// <summary>
        /// Re-read from configuration on every access and throws when the value is neither
        /// recognised name.
        /// </summary>
        TransferParty Master
        {
            get
            {
                TransferParty? master = GetMaster(Configuration.Master);
                if (master != null)
                    return master.Value;
                throw new Dalveren3ToBelnoRaException("Please, add value for Master with value 'Dalveren 3' or 'BelnoRa' to configuration or to application configuration file.");
            }
        }

        /// <summary>
        /// Falls back to Master when the specific setting is unrecognised, e.g. an empty CaseMaster
        /// with Master "BelnoRa" gives BelnoRa; if Master is also unrecognised, the Master getter
        /// throws.
        /// </summary>
        TransferParty CaseMaster => GetMaster(Configuration.CaseMaster) ?? Master;
        TransferParty ProductMaster => GetMaster(Configuration.ProductMaster) ?? Master;

        /// <summary>
        /// Transfer.
        /// </summary>
        public void Transfer()
        {
            // Runs before the connection test, so a failure here propagates out of Transfer()
            // without the connection messages; the stored value is reused by exception logging.
            ElbeDor.Connector.BelnoRa.Entities.CompanyProperties cp = _companyProperties = Visma.GetCompanyProperties();
            LogInformation(string.Format("Transferring started, Company {0} ({1}).", cp.CompanyNo, cp.CompanyName), EventID.TransferStarted);

            // When a probe fails, no routine runs and no last-transfer time changes.
            if (!TestConnections())
                return;

            // Steps run in this fixed order, and each catches its own failure inside the helper,
            // so a failing step does not stop the ones after it.
            Transfer("businessUnit", "business units", TransferBusinessUnits);

            Transfer("user", "users", TransferUsers);

            // When an optional step is skipped, its stored time is left unchanged, so a later run
            // that enables it starts from its previous time.
            if (ShouldTransferProductCategories)
                Transfer("productCategory", "product categories", TransferProductCategories);

            Transfer("product", "products", TransferProducts);

            Transfer("account", "accounts", TransferAccounts);

            Transfer("case", "cases", TransferCases);

            Transfer("cost", "costs", TransferCosts);

            if (ShouldTransferApprovedWorkhours)
                Transfer("workhour", "workhours", TransferWorkhours);

            Transfer("invoice", "invoices", TransferInvoices);

            LogInformation(string.Format("Transferring completed, Company {0} ({1}).", cp.CompanyNo, cp.CompanyName), EventID.TransferComplete);
        }

        // Transfer.
        void Transfer(string nodeName, string name, Transfer transfer)
        {
            try
            {
                // Captured before the routine runs, so changes made while it is running fall
                // inside the next run's window rather than being skipped.
                DateTime now = DateTime.UtcNow;

                LogTransferringStarted(name);

                // Each node name keeps its own timestamp, e.g. "workhour" and "invoice" advance
                // independently.
                DateTime since = GetLastTransferTime(nodeName);

                transfer.Invoke(since);

                LogTransferringCompleted(name);

                // Reached only when the routine and the completed-log call both succeed; after an
                // exception the old time stays, so the next run covers the same period again.
                UpdateLastTransferTime(nodeName, now);
            }
            catch (Exception e)
            {
                // The exception is logged and e-mailed but not rethrown, which lets Transfer()
                // continue with the next entity.
                HandleException(e, "in transferring of " + name);
            }
        }

        /// <summary>
        /// Each system is probed only until a first success is recorded in the info file; after
        /// that the probe for it is skipped on every later run.
        /// </summary>
        private bool TestConnections()
        {
            if (GetFirstSuccessfulConnectionTime("Dalveren") == null)
            {
                try
                {
                    // The call serves only as a connectivity probe and its result is discarded.
                    Dalveren.GetCurrencies();
                }
                catch (Exception e)
                {
                    var msg = $"Could not connect to Dalveren 3. Check the Dalveren 3 API connection settings in the integration config files.\n\tError reason: {e.Message}";
                    LogError(msg, EventID.Error);
                    return false;
                }
                LogInformation("Successful connection to Dalveren.", EventID.Trace);
                UpdateFirstSuccessfulConnectionTime("Dalveren", DateTime.UtcNow);
            }

            if (GetFirstSuccessfulConnectionTime("Business") == null)
            {
                try
                {
                    // Any successful currency lookup counts as a working connection; the result
                    // itself is not used.
                    Visma.GetCurrencyByIsoCode("EUR");
                }
                catch (InvalidOperationException ioe)
                {
                    LogError("Could not connect to BelnoRa. Check system.ServiceModel settings in the integration service config file.\n" + ioe.Message, EventID.Error);
                    return false;
                }
                catch (Exception e)
                {
                    LogError("Could not connect to BelnoRa. Check BelnoRa connection settings in the integration config files.\n" + e.Message, EventID.Error);
                    return false;
                }

                LogInformation("Successful connection to BelnoRa.", EventID.Trace);
                UpdateFirstSuccessfulConnectionTime("Business", DateTime.UtcNow);
            }

            return true;
        }

        string _infoFilePath;

        /// <summary>
        /// Computed once and cached, e.g. "App.exe.config" gives "App.exe.info.xml".
        /// </summary>
        string InfoFilePath
        {
            get
            {
                if (_infoFilePath == null)
                {
                    string path = AppSettings.FilePath;

                    if (path.EndsWith(".config", StringComparison.InvariantCultureIgnoreCase))
                        path = path.Remove(path.Length - ".config".Length);

                    _infoFilePath = path + ".info.xml";
                }
                return _infoFilePath;
            }
        }

        /// <summary>
        /// Re-reads the file on every call, so no state is kept in memory between reads and writes.
        /// Any load failure, whether the file is missing or malformed, yields a fresh document with
        /// an empty "info" root, and the next save replaces the file with it.
        /// </summary>
        XmlDocument LoadInfoSettingsFromFile()
        {
            XmlDocument doc = new XmlDocument();

            try
            {
                doc.Load(InfoFilePath);
            }
            catch
            {
                XmlDeclaration xDeclaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                // DocumentElement is still null here, and InsertBefore with a null reference node
                // appends, so the declaration becomes the first child before the root is added.
                doc.InsertBefore(xDeclaration, doc.DocumentElement);

                var root = doc.CreateElement("info");
                doc.AppendChild(root);
            }

            return doc;
        }

        /// <summary>
        /// Seconds precision and no time zone marker; values are written from UtcNow, and
        /// ParseExact returns them with an unspecified kind.
        /// </summary>
        const string LastTransferTimeFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Returns the "info/lastTransfer/&lt;entity&gt;" node of a freshly loaded document;
        /// elements created here exist only in memory until a caller saves the owner document.
        /// </summary>
        XmlNode LoadLastTransferSettings(string entity)
        {
            XmlDocument doc = LoadInfoSettingsFromFile();

            XmlElement root = doc.DocumentElement;

            XmlNode lastTransfers = root.SelectSingleNode("lastTransfer");
            if (lastTransfers == null)
            {
                lastTransfers = doc.CreateElement("lastTransfer");
                root.AppendChild(lastTransfers);
            }

            XmlNode node = lastTransfers.SelectSingleNode(entity);
            if (node == null)
            {
                node = doc.CreateElement(entity);
                lastTransfers.AppendChild(node);
            }

            return node;
        }

        /// <summary>
        /// An empty or new node gives LastTransferTimeDefault; text that does not match the format
        /// makes ParseExact throw, and the helper's catch reports the failure.
        /// </summary>
        DateTime GetLastTransferTime(string entity)
        {
            string value = LoadLastTransferSettings(entity).InnerText;
            if (string.IsNullOrEmpty(value))
                return LastTransferTimeDefault;
            else
                return DateTime.ParseExact(value, LastTransferTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reloads the whole file, changes one node and saves the entire document, so other
        /// entities' times are kept.
        /// </summary>
        void UpdateLastTransferTime(string entity, DateTime transferUtc)
        {
            XmlNode node = LoadLastTransferSettings(entity);
            // Fractional seconds are dropped, so the stored time can be up to one second earlier
            // than the captured time, which makes consecutive windows overlap slightly.
            node.InnerText = transferUtc.ToString(LastTransferTimeFormat, CultureInfo.InvariantCulture);
            if (node.OwnerDocument != null)
                node.OwnerDocument.Save(InfoFilePath);
        }

        /// <summary>
        /// Same lazy-create pattern as LoadLastTransferSettings, under
        /// "info/connectionTest/&lt;system&gt;".
        /// </summary>
        XmlNode LoadFirstSuccessfulConnectionSettings(string system)
        {
            XmlDocument doc = LoadInfoSettingsFromFile();

            XmlElement root = doc.DocumentElement;

            XmlNode connectionTest = root.SelectSingleNode("connectionTest");
            if (connectionTest == null)
            {
                connectionTest = doc.CreateElement("connectionTest");
                root.AppendChild(connectionTest);
            }

            XmlNode node = connectionTest.SelectSingleNode(system);
            if (node == null)
            {
                node = doc.CreateElement(system);
                connectionTest.AppendChild(node);
            }

            return node;
        }

        /// <summary>
        /// Null means no successful probe is recorded yet, which makes TestConnections probe that
        /// system.
        /// </summary>
        DateTime? GetFirstSuccessfulConnectionTime(string system)
        {
            XmlNode node = LoadFirstSuccessfulConnectionSettings(system);
            if (string.IsNullOrEmpty(node.InnerText))
                return null;
            else
                return DateTime.ParseExact(node.InnerText, LastTransferTimeFormat, CultureInfo.InvariantCulture);
        }

        void UpdateFirstSuccessfulConnectionTime(string system, DateTime connectionUtc)
        {
            XmlNode node = LoadFirstSuccessfulConnectionSettings(system);
            node.InnerText = connectionUtc.ToString(LastTransferTimeFormat, CultureInfo.InvariantCulture);
            if (node.OwnerDocument != null)
                node.OwnerDocument.Save(InfoFilePath);
        }

        #endregion

        #region Logging

        /// <summary>
        /// Evaluated once, so a LogFilePath changed after the first log call does not switch file
        /// logging on or off.
        /// </summary>
        bool? _useLogFile;
        public bool UseLogFile
        {
            get
            {
                if (_useLogFile == null)
                {
                    string path = Configuration.LogFilePath;
                    _useLogFile = !string.IsNullOrEmpty(path);
                }
                return _useLogFile.Value;
            }
        }

        LogFile _oldLogFile;
        /// <summary>
        /// Returns null when file logging is off; on first use it creates the directory and rotates
        /// an oversized file before opening it.
        /// </summary>
        LogFile OldLogFile
        {
            get
            {
                if (!UseLogFile)
                    return null;

                if (_oldLogFile == null)
                {
                    string path = Configuration.LogFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    BackupTooBigLogFile(path);
                    _oldLogFile = new LogFile(path);
                }

                return _oldLogFile;
            }
        }

        private void BackupTooBigLogFile(string filename)
        {
            System.IO.FileInfo info = new System.IO.FileInfo(filename);

            int maxSizeKB;
            if (!int.TryParse(this.Configuration.LogMaxSize, out maxSizeKB))
                throw new Exception("Log max size could not be parsed from dalveren configuration");

            if (info.Exists && info.Length > 1024 * maxSizeKB)
            {
                for (int i = 1; i < 1000; ++i)
                {
                    string newName = string.Format("{0}.backup{1}", filename, i.ToString());
                    if (!System.IO.File.Exists(newName))
                    {
                        System.IO.File.Move(filename, newName);
                        break;
                    }
                }
            }
        }

        void LogAddingItem(string entity, string identifier, TransferParty target, EventID eventId = EventID.Transfer)
        {
            // Any target other than Dalveren3 is named BelnoRa in the message.
            string app = target == TransferParty.Dalveren3 ? "Dalveren 3" : "BelnoRa";

            string action = $"Adding {entity} '{identifier}' to {app}.";

            LogTransfer(action, eventId);
        }

        void LogUpdatingItem(string entity, string identifier, TransferParty target, EventID eventId = EventID.Transfer)
        {
            string app = target == TransferParty.Dalveren3 ? "Dalveren 3" : "BelnoRa";

            string action = $"Updating {entity} '{identifier}' in {app}.";

            LogTransfer(action, eventId);
        }

        /// <summary>
        /// Both progress hooks have empty bodies, so the per-entity start and finish of a transfer
        /// are not logged.
        /// </summary>
        void LogTransferringStarted(string name)
        {
        }

        void LogTransferringCompleted(string name)
        {
        }

        /// <summary>
        /// Each of these logging methods writes to the event log first and then appends the same
        /// text to the file when file logging is enabled.
        /// </summary>
        void LogInformation(string text, EventID eventId = EventID.Trace)
        {
            EventLog.Log(EventLog.EventLogEntryType.Information, text, (int)eventId, 0);
            if (UseLogFile)
                OldLogFile.Append(text);
        }

        void LogTransfer(string text, EventID eventId = EventID.Transfer)
        {
            EventLog.Log(EventLog.EventLogEntryType.Information, text, (int)eventId, 0);
            if (UseLogFile)
                OldLogFile.Append(text);
        }

        void LogError(string text, EventID eventId = EventID.Error)
        {
            EventLog.Log(EventLog.EventLogEntryType.Error, text, (int)eventId, 0);
            if (UseLogFile)
                OldLogFile.Append(text);
        }

        /// <summary>
        /// A non-empty message gets a leading space, so the result reads "EXCEPTION Company
        /// &lt;no&gt; (&lt;name&gt;):  in transferring of users: &lt;exception message&gt;"
        /// followed by a blank line and the full exception text.
        /// </summary>
        public void LogError(Exception e, string message = null, EventID eventId = EventID.Error)
        {
            if (message == null)
                message = string.Empty;
            if (message.Length > 0)
                message = " " + message;

            // Falls back to a live Visma call when Transfer() has not stored the company
            // properties yet.
            ElbeDor.Connector.BelnoRa.Entities.CompanyProperties cp = _companyProperties ?? Visma.GetCompanyProperties();
            string logText = string.Format("EXCEPTION Company {3} ({4}): {1}: {0}\n\n{2}", e.Message, message, e.ToString(), cp.CompanyNo, cp.CompanyName);

            EventLog.Log(EventLog.EventLogEntryType.Error, logText, (int)eventId, 0);
            if (UseLogFile)
                OldLogFile.Append(logText);
        }

        /// <summary>
        /// Logs first and then e-mails; a failure while sending is logged under "in sending e-mail"
        /// and not propagated.
        /// </summary>
        void HandleException(Exception e, string message)
        {
            LogError(e, message, EventID.Error);

            try
            {
                ExceptionUtil.SendEmail(e, string.Format("Company {0}", Configuration.BelnoRaCompany), message, _mailSettings);
            }
            catch (Exception ex)
            {
                LogError(ex, "in sending e-mail", EventID.Error);
            }
        }

        #endregion

        #region Account [Dalveren <-> Business]

        /// <summary>
        /// Read once; a missing setting becomes an empty string, which turns account set transfer
        /// off.
        /// </summary>
        string _mainAccountGroupName;
        string MainAccountGroupName
        {
            get
            {
                if (_mainAccountGroupName == null)
                {
                    _mainAccountGroupName = Configuration.Dalveren3MainAccountGroupNameForMappingToAccountSet ?? string.Empty;
                }
                return _mainAccountGroupName;
            }
        }

        bool ShouldTransferAccountSet
        {
            get
            {
                // Any non-empty configured group name enables account set handling for accounts in
                // both directions.
                return MainAccountGroupName.Length > 0; //wshould be transferring AccountSets
            }
        }

        IEnumerable<AccountGroup> _accountGroupsOfMain;

        /// <summary>
        /// On first access it fetches the root account groups and takes the single group with an
        /// empty ParentGUID whose Name matches exactly. SingleOrDefault throws when several groups
        /// match, and a missing group throws the explicit exception. In both cases the fields stay
        /// null and the next access tries again. The stored result is a deferred filter over the
        /// fetched array, selecting groups whose ParentGUID equals the main group's GUID.
        /// </summary>
        IEnumerable<AccountGroup> AccountGroupsOfMainAccountGroup
        {
            get
            {
                if (_accountGroupsOfMain == null)
                {
                    AccountGroup[] accountGroups = Dalveren.GetAccountGroups(AccountGroupGetOptions.RootAccounts);

                    var mainAccountGroup = accountGroups.SingleOrDefault(group => { return string.IsNullOrEmpty(group.ParentGUID) && group.Name == MainAccountGroupName; }); 
                    if (mainAccountGroup == null)
                        throw new Dalveren3ToBelnoRaException(string.Format("The account group {0} could not be found from Dalveren. It must be top level account group.", MainAccountGroupName));

                    _accountGroupsOfMain = accountGroups.Where(group => group.ParentGUID == mainAccountGroup.GUID);

                    _mainAccountGroup = mainAccountGroup;
                }
                return _accountGroupsOfMain;
            }
        }

        AccountGroup _mainAccountGroup;

        /// <summary>
        /// Relies on the other getter's side effect, which is why the unused local read comes
        /// first.
        /// </summary>
        AccountGroup MainAccountGroup
        {
            get
            {
                var ags = AccountGroupsOfMainAccountGroup; //ensure that _mainAccountGroup is set
                return _mainAccountGroup;
            }
        }

        /// <summary>
        /// Parsed on every access with the invariant culture and only a decimal point allowed, e.g.
        /// "7.5" gives 7.5, while "7,5", "-1" or " 7" give null.
        /// </summary>
        decimal? DefaultOverdueInterestRate
        {
            get
            {
                string str = Configuration.DefaultOverdueInterestRate ?? string.Empty;
                decimal result;
                if (!string.IsNullOrEmpty(str) && decimal.TryParse(str, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result))
                    return result;
                return null;
            }
        }

        /// <summary>
        /// Runs in this order, with all four steps sharing the same window start; each step has its
        /// own per-item error handling inside.
        /// </summary>
        void TransferAccounts(DateTime fromUtc)
        {
            TransferAccountsToBelnoRa(fromUtc);
            TransferCustomersToDalveren3(fromUtc);
            TransferAddresses(fromUtc);
            TransferContacts(fromUtc);
        }

        // Dalveren -> Business.
        void TransferAccountsToBelnoRa(DateTime fromUtc)
        {
            // Includes internal, active and inactive accounts; group membership data is requested
            // only when account sets are being transferred.
            AccountGetOptions options = AccountGetOptions.InternalAccounts | AccountGetOptions.ActiveAccounts | AccountGetOptions.InactiveAccounts;
            if (ShouldTransferAccountSet)
                options |= AccountGetOptions.WithAccountGroupMembers;

            // Each account is wrapped separately, so one failing account is reported and the loop
            // moves on to the next.
            foreach (var account in Dalveren.GetAccountsChangedSince(fromUtc, options))
            {
                try
                {
                    TransferAccountToBelnoRa(account);
                }
                catch (Exception e)
                {
                    HandleException(e, string.Format("Could not transfer account (Number:'{0}' Name:'{1}') to Business", account.Number, account.Name));
                }
            }
        }

        // Business -> Dalveren.
        void TransferCustomersToDalveren3(DateTime fromUtc)
        {
            // Same per-item isolation for customers changed in BelnoRa since the window start.
            foreach (var customer in Visma.GetCustomersChangedSince(fromUtc))
            {
                try
                {
                    TransferCustomerToDalveren3(customer);
                }
                catch (Exception e)
                {
                    HandleException(e, string.Format("Could not transfer customer (AssociateNo:'{0}' Name:'{1}') to Dalveren", customer.AssociateNo, customer.Name));
                }
            }
        }

        // Business -> Dalveren.
        Account TransferCustomerToDalveren3(Customer customer)
        {
            // Do not transfer retail customer.
            if (customer.CustomerNo == 0)
                return null;

            // Try to find a matching Guid.
            Account account = MapCustomerToAccount(customer);

            // GUID did not match.
            if (account == null)
            {
                // A new account receives its billing address, addresses and contacts inside
                // AddNewAccountToDalveren3, so the billing step below runs only for matched
                // accounts.
                account = AddNewAccountToDalveren3(customer);
            }
            else
            {
                // Check if the account and the customer are different.
                Company company = Dalveren.GetCompanyByGuid(account.CompanyGUID);
                // The account is updated only when its company is found and the content differs in
                // the Dalveren 3 direction; the billing address is still processed either way.
                if (company != null && !ContentEquals(customer, account, company, TransferParty.Dalveren3))
                    account = UpdateAccountInDalveren3(customer, account, company);

                // Set the billing address.
                TransferBillingAddressToDalveren3(customer, account);
            }
            return account;
        }

        // Business -> Dalveren.
        Account AddNewAccountToDalveren3(Customer customer)
        {
            // Do not transfer retail customer.
            if (customer.CustomerNo == 0)
                return null;

            // Dalveren account names must be unique, so an existing account with the same name
            // stops the add with an exception before anything is created.
            if (Dalveren.GetAccountByName(customer.Name) != null)
                throw new Dalveren3ToBelnoRaException(string.Format("Could not add customer '{0}' to Dalveren because an account with the same name '{1}' already exists. Accounts must have unique names in Dalveren.", customer.CustomerNo, customer.Name));

            // Create a new entity.
            Account account = new Account();
            Company company = new Company();

            // Mandatory.
            account.IsActive = true;
            // Fills the new account and its company from the customer; IsActive is set to true
            // beforehand, so the account is always created active.
            MapCustomerToAccount(customer, account, company);

            // Add the customer to Dalveren.
            LogAddingItem("account", account.Name, TransferParty.Dalveren3, EventID.DalverenAdd_Account);
            // The returned account replaces the local one because the following steps read its
            // CompanyGUID.
            account = Dalveren.AddNewAccount(account, company);

            // Account set should follow
            if (ShouldTransferAccountSet)
                AddAccountGroupMember(account, customer);

            // Inactivate the account in Dalveren.
            company = Dalveren.GetCompanyByGuid(account.CompanyGUID);
            // Inactive customers are created active and then deactivated by a second update that
            // uses the re-fetched company.
            if (customer.Inactive && account.IsActive)
            {
                account.IsActive = false;
                account = Dalveren.UpdateAccount(account, company);
            }

            // The customer returned from BelnoRa replaces the local one, so the address and
            // contact steps below use its current data.
            customer = UpdateCustomerInBelnoRa(account, company, customer);

            // For a new account this always adds a billing address, even when the customer has no
            // billing fields, and writes its GUID back to the customer.
            AddNewBillingAddressToDalveren3(customer, account);

            TransferAddressesToDalveren3(customer.AssociateNo);

            TransferContactsToDalveren3(customer.AssociateNo);

            return account;
        }

        // Business -> Dalveren.
        Account UpdateAccountInDalveren3(Customer customer, Account account, Company company)
        {
            // Names are compared ignoring case, so a case-only rename skips the conflict check; a
            // conflict is allowed when the other account's GUID equals the customer's Guid.
            if (customer.Name.ToLower() != account.Name.ToLower())
            {
                Account conflictingAccount = Dalveren.GetAccountByName(customer.Name);
                if (conflictingAccount != null && conflictingAccount.GUID != customer.Guid)
                    throw new Dalveren3ToBelnoRaException(string.Format("Could not update customer '{0}' in Dalveren because the customers new name '{1}' is already being used by another account. Accounts must have unique names in Dalveren.", customer.CustomerNo, customer.Name));
            }

            // A non-null result replaces the customer used for the mapping below.
            Customer retrievedCustomerWithGuid = UpdateMissingGuidOfCustomerInBelnoRa(customer, account);
            if (retrievedCustomerWithGuid != null)
            {
                customer = retrievedCustomerWithGuid;
            }

            // In Dalveren an account is a company; internal account is Dalveren's own account that cannot be changed by an integration.
            if (!(account.IsInternal ?? false))
            {
                // If the name has changed in Business, then it will be updated in Dalveren.
                MapCustomerToAccount(customer, account, company);
                // A null IsInternal counts as not internal; internal accounts skip the mapping,
                // the update and the group membership update here.
                LogUpdatingItem("account", account.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_Account);
                account = Dalveren.UpdateAccount(account, company);

                // Account set should follow
                if (ShouldTransferAccountSet)
                    UpdateAccountGroupMember(account, customer);
            }

            return account;
        }

        // Business -> Dalveren.
        Address TransferBillingAddressToDalveren3(Customer customer, Account account)
        {
            // Check if the customer has a billing address in Business.
            if (string.IsNullOrEmpty(customer.BillingAddressGuid) && hasBillingAddress(customer))
            {
                // Taken only when the customer has no address GUID but at least one billing field;
                // a customer with neither goes to the lookup below with its empty GUID.
                return AddNewBillingAddressToDalveren3(customer, account);
            }
            else
            {
                // Try to find the GUID of the billing address from Dalveren.
                Address address = Dalveren.GetAddressByGuid(customer.BillingAddressGuid);

                // Check if GUIDs have become invalid.
                if (address == null || !address.IsBillingAddress)
                {
                    RemoveMapBillingAddressToCustomer(customer);
                }
                else
                {
                    // Check if the billing address and the customer are different.
                    if (!ContentEquals(customer, address, TransferParty.Dalveren3))
                        address = UpdateBillingAddressInDalveren3(customer, address);
                }
                // Returns the address as found, or as updated, and may be null or a non-billing
                // address when the mapping was removed.
                return address;
            }
        }

        /// <summary>
        /// True when any billing field is set, where a country number above zero counts as set;
        /// e.g. a customer with only BillingPhone set returns true.
        /// </summary>
        private static bool hasBillingAddress(ElbeDor.Connector.BelnoRa.Entities.Customer customer)
        {
            return !(string.IsNullOrEmpty(customer.BillingAddressline1) &&
                    string.IsNullOrEmpty(customer.BillingAddressline2) &&
                    string.IsNullOrEmpty(customer.BillingAddressline3) &&
                    string.IsNullOrEmpty(customer.BillingAddressline4) &&
                    string.IsNullOrEmpty(customer.BillingCity) &&
                    string.IsNullOrEmpty(customer.BillingFax) &&
                    string.IsNullOrEmpty(customer.BillingPhone) &&
                    (customer.BillingCountryNo <= 0) &&
                    string.IsNullOrEmpty(customer.BillingPostalCode));
        }

        // Business -> Dalveren.
        Address AddNewBillingAddressToDalveren3(Customer customer, Account account)
        {
            // Builds the address from the customer, flags it as billing and attaches it to the
            // account's company.
            Address address = new Address();
            MapCustomerToBillingAddress(customer, address);
            address.IsBillingAddress = true;
            address.CompanyGUID = account.CompanyGUID;

            LogAddingItem("billing address of an account", account.Name, TransferParty.Dalveren3, EventID.DalverenAdd_AccountBillingAddress);
            Address addedAddress = Dalveren.AddNewAddress(address);

            // Writing the GUID back to BelnoRa makes later runs find the address by GUID; without
            // it, each run would take the add branch again and create another address.
            customer.BillingAddressGuid = addedAddress.GUID;
            LogUpdatingItem("guid of billing address", customer.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Customer_BillingAddressGUID);
            Visma.UpdateCustomer(customer);

            return addedAddress;
        }

        // Business -> Dalveren.
        Address UpdateBillingAddressInDalveren3(Customer customer, Address address)
        {
            // The mapping overwrites the existing address fields in place, and the billing flag is
            // forced back on.
            MapCustomerToBillingAddress(customer, address);
            address.IsBillingAddress = true;

            LogUpdatingItem("billing address of an account", customer.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_AccountBillingAddress);
            address = Dalveren.UpdateAddress(address);

            // The GUID is written back only when the customer has none, which avoids a BelnoRa
            // update when the link already exists.
            if (string.IsNullOrEmpty(customer.BillingAddressGuid))
            {
                customer.BillingAddressGuid = address.GUID;
                LogUpdatingItem("guid of billing address", customer.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Customer_BillingAddressGUID);
                Visma.UpdateCustomer(customer);
            }

            return address;
        }

        #endregion
    }

    /// <summary>
    /// Delegate to allow easing the calling of the transfer routines in <see cref="Dalveren3ToBelnoRa.Transfer()"/>.
    /// </summary>
    public delegate void Transfer(DateTime fromUtc);
}
