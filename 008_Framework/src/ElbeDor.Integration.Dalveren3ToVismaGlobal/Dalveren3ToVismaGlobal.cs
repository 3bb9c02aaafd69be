/*
 * Keeps a Dalveren 3 API and a Global client in step for business units, users, product
 * categories, products, accounts, cases, ledger costs and invoices. TransferAll builds one
 * instance per .config file and calls Transfer, which tests both connections and then runs every
 * entity step in a fixed order. Each step reads its last-transfer UTC time from an .info.xml file
 * beside the config and stores a new time only when the step returns normally. Per-entity master
 * settings decide which side's edits overwrite the other and which side is read first. Lookups
 * share last-used fields and lazily built caches.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Connector.Dalveren3.Dalveren3Api;
using ElbeDor.Connector.VismaGlobal;
using ElbeDor.Connector.VismaGlobal.Entities;
using ElbeDor.Integration.Configuration.Client;
using Dalveren3Api = ElbeDor.Connector.Dalveren3.Dalveren3Api;
using Entities = ElbeDor.Connector.VismaGlobal.Entities;

namespace ElbeDor.Integration
{
    /// <summary>
    /// Dalveren 3 to Visma Global transferrer class.
    /// </summary>
    public class Dalveren3ToVismaGlobal
    {
        #region Defines
		/// <summary>
		/// Compared against the master settings by GetMaster, and passed as the source label of the
		/// payment notes that TransferPaidInvoicesToDalveren3 adds to invoices.
		/// </summary>
		public const string VismaGlobalAsSource = "Visma Global";
        #endregion // Defines

        #region Private members
        /// <summary>
        /// The config file of this integration. Its FilePath, with a trailing .config removed, is
        /// the base name for both the .pending.xml store and the .info.xml file of transfer times.
        /// </summary>
        private AppSettingsFile _appSettings;
		private readonly Dalveren3Client _dalveren;
		private readonly VismaGlobalClient _visma;
        /// <summary>
        /// Filled on the first read of CurrentCulture and then reused, so the currency symbol
        /// changes made for payment notes never touch the culture of the running thread.
        /// </summary>
        private CultureInfo _currentCulture;
		private string _infoFilePath;
		/// <summary>
		/// The format has second precision and no zone suffix. A stored value therefore parses back
		/// with an unspecified DateTimeKind, and the sub-second part of DateTime.UtcNow is dropped:
		/// a capture at 12:00:05.900 is saved as 12:00:05.
		/// </summary>
		private const string LastTransferTimeFormat = "yyyy-MM-ddTHH:mm:ss"; // Will be used as UTC time (in specs is written that we will use UTC datetime in entities).
		/// <summary>
		/// Stays null until UseLogFile first reads Configuration.LogFilePath. The answer is then
		/// kept for the life of the instance, so later configuration changes are not seen.
		/// </summary>
		private bool? _useLogFile;
		private LogFile _oldLogFile;
		/// <summary>
		/// Contacts found by name while building customer orders. MapContactNameToContactNo only
		/// ever appends to this list, and GetContactFromCacheByContactName scans it from the start.
		/// </summary>
		private readonly ICollection<Entities.Contact> _cachedVismaGlobalContacts = new List<Entities.Contact>();
		/// <summary>
		/// Terms of payment found by number of days. MapPaymentTermDaysToTermsOfPayCustNo appends
		/// to it only when asked to use the cache, and the list is scanned in insertion order.
		/// </summary>
		private readonly ICollection<TermsOfPayCustomer> _cachedVismaGlobalTermsOfPayCustomers = new List<TermsOfPayCustomer>();
		/// <summary>
		/// Unit types found for an article and unit name. MapMeasurementUnitNameToUnitTypeNo
		/// appends to this list, and the cached entries are searched per article by name or by ISO
		/// code.
		/// </summary>
		private readonly ICollection<UnitType> _cachedVismaGlobalUnitTypes = new List<UnitType>();
		//
		// Variables used by invoice transferring:
		private CacheForInvoice<Account, Customer> _cachedAccountCustomers;
		/// <summary>
		/// Company lookup by GUID, used by GetOrAddCustomerByAccountGUID when it runs in cached
		/// mode. Like the other cache fields below, it is built on first use by its property.
		/// </summary>
		private CacheForInvoice<Company> _cachedDalverenCompanies;
		/// <summary>
		/// A memo with a single entry for GetDalverenCountryByVismaCountryNo. It holds the last
		/// country number that resolved, and the country object beside it holds the matching
		/// result.
		/// </summary>
		private int? _lastSearchedDalverenCountryCountryNo;
		private Dalveren3Api.Country _lastDalverenCountrySearchedByCountryNo;
		/// <summary>
		/// The last account and the last customer touched by the lookup helpers. Each helper reuses
		/// them when its key matches, so several addresses of one company in a row need no repeated
		/// API calls.
		/// </summary>
		private Account _lastUsedDalverenAccount;
		private Customer _lastUsedVismaCustomer;
		/// <summary>
		/// Department lookups keyed by business unit GUID. Its property builds it with only a
		/// Dalveren delegate, so the Global side holds only what GetVismaDepartmentByGUID stores
		/// into it.
		/// </summary>
		private CacheForInvoice<BusinessUnit, Department> _cachedBusinessUnitDepartments;
		private CacheForInvoice<Case, Project> _cachedCaseProjects;
		private CacheForInvoice<Entities.Country> _cachedVismaGlobalCountries;
		private CacheForInvoice<Entities.Currency> _cachedVismaGlobalCurrencies;
		private CacheForInvoice<Entities.Language> _cachedVismaGlobalLanguages;
		/// <summary>
		/// Two separate article caches share the same lookup by article number. One holds the
		/// configured default articles; the other holds articles that hours map to through their
		/// work type codes.
		/// </summary>
		private CacheForInvoice<Article> _cachedVismaGlobalDefaultArticles;
		private CacheForInvoice<Article> _cachedHoursAsVismaGlobalArticles;
		private CacheForInvoice<Product, Article> _cachedProductArticles;
		private CacheForInvoice<TravelExpense, Article> _cachedTravelExpenseArticles;
		private CacheForInvoice<User, Employee> _cachedUserEmployees;
		/// <summary>
		/// Keeps the GUIDs of invoices whose sent number and status could not be written back.
		/// TransferPendingSentInvoicesToDalveren3 retries them on the next run.
		/// </summary>
		private readonly IPendingSentInvoiceService _pendingSentInvoiceService;
		/// <summary>
		/// Built once in the constructor from the configuration. HandleException passes it when it
		/// mails an error report.
		/// </summary>
		private readonly MailSettings _mailSettings;
		#endregion // Private members

		#region Public properties
		/// <summary>
		/// Dalveren 3 to VismaGlobal Mapping Configuration.
		/// </summary>
		private Integrations.Configurations.VismaGlobal.Configuration Configuration { get; set; }

		/// <summary>
		/// Filled lazily with a clone of the thread's culture. Only the clone's number format is
		/// changed, by TransferPaidInvoicesToDalveren3, when it formats payment amounts.
		/// </summary>
		public CultureInfo CurrentCulture
		{
			get
			{
				if (_currentCulture == null)
				{
					_currentCulture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
				}
				return _currentCulture;
			}
		}
		#endregion // Public properties

		#region Private properties
		private AppSettingsFile AppSettings
		{
			get { return _appSettings; }
		}
		private Dalveren3Client Dalveren
		{
			get { return _dalveren; }
		}
		private VismaGlobalClient Visma
		{
			get { return _visma; }
		}
		/// <summary>
		/// Matches only the exact, case-sensitive strings "Dalveren 3" and the value of
		/// VismaGlobalAsSource. Any other value, including null or a different casing, gives null
		/// so that the caller can fall back or throw.
		/// </summary>
		private TransferParty? GetMaster(string configValue)
		{
			if (configValue == "Dalveren 3")
			{
				return TransferParty.Dalveren3;
			}
			if (configValue == VismaGlobalAsSource)
			{
				return TransferParty.VismaGlobal;
			}
			return null;
		}
		/// <summary>
		/// Read on every access, not cached. An unset or unrecognised Master setting throws here,
		/// and the exception is reported by whichever transfer step first needed a master.
		/// </summary>
		private TransferParty Master
		{
			get
			{
				var master = GetMaster(Configuration.Master);
				if (master != null)
				{
					return master.Value;
				}
				throw new Dalveren3ToVismaGlobalException(
					"Please, add value for Master with value 'Dalveren 3' or 'Visma Global' to configuration.");
			}
		}
		/// <summary>
		/// Decides which side wins for accounts, contacts and addresses. When AccountMaster is
		/// unset or unrecognised it falls back to Master, so in that case an invalid Master setting
		/// throws from here too.
		/// </summary>
		private TransferParty AccountMaster
		{
			get
			{
				var master = GetMaster(Configuration.AccountMaster);
				if (master != null)
				{
					return master.Value;
				}
				return Master;
			}
		}
		/// <summary>
		/// Decides which side wins for business units and departments, with the same fallback to
		/// Master.
		/// </summary>
		private TransferParty BusinessUnitMaster
		{
			get
			{
				var master = GetMaster(Configuration.BusinessUnitMaster);
				if (master != null)
				{
					return master.Value;
				}
				return Master;
			}
		}
		/// <summary>
		/// Decides which side wins for cases and projects. It also supplies the second argument of
		/// Visma.AddProject and Visma.UpdateProject.
		/// </summary>
		private TransferParty CaseMaster
		{
			get
			{
				var master = GetMaster(Configuration.CaseMaster);
				if (master != null)
				{
					return master.Value;
				}
				return Master;
			}
		}
		/// <summary>
		/// Covers both products and product categories, since the category steps have no master
		/// setting of their own.
		/// </summary>
		private TransferParty ProductMaster
		{
			get
			{
				var master = GetMaster(Configuration.ProductMaster);
				if (master != null)
				{
					return master.Value;
				}
				return Master;
			}
		}
		/// <summary>
		/// Decides which side wins for users and employees, and whether user activation is mirrored
		/// from the employee's state.
		/// </summary>
		private TransferParty UserMaster
		{
			get
			{
				var master = GetMaster(Configuration.UserMaster);
				if (master != null)
				{
					return master.Value;
				}
				return Master;
			}
		}
		#endregion // Private properties

		#region Public methods
		/// <summary>
		/// Constructor for Dalveren 3 to VisamGlobal transferrer class.
		/// </summary>
		public Dalveren3ToVismaGlobal(Integrations.Configurations.VismaGlobal.Configuration configuration, AppSettingsFile appSettings)
        {
            // Configuration has to be assigned before anything reads a master property or the log
            // settings, because those properties read it on each access.
            Configuration = configuration;
            _appSettings = appSettings;

            _dalveren = new Dalveren3Client(appSettings.AppSettings);
            _visma = new VismaGlobalClient(configuration);

			// A trailing .config of any case is removed, 7 characters. For example
			// C:\cfg\site1.config becomes C:\cfg\site1.pending.xml, while a path without that
			// ending simply gets .pending.xml appended.
			var containerFolder = AppSettings.FilePath;
			if (containerFolder.EndsWith(".config", StringComparison.OrdinalIgnoreCase))
			{
				containerFolder = containerFolder.Remove(containerFolder.Length - 7);
			}
			var repository = new ValueRepository(containerFolder + ".pending.xml");
			_pendingSentInvoiceService = new PendingSentInvoiceService(repository);

			//
			// Initializes _mailSettings where contains mail settings for use in the integration services to report errors.
			_mailSettings = new MailSettings
			{
				MailHost = configuration.MailHost,
				MailPort = configuration.MailPort,
				MailPassword = configuration.MailPassword,
				MailUsername = configuration.MailUsername,
				NotificationEmail = configuration.NotificationEmail,
				NotificationEmailSender = configuration.NotificationEmailSender,
			};
		}

		/// <summary>
		/// Static method that transfers data for each config files.
		/// </summary>
		public static void TransferAll()
		{
			// The ConfigFolder app setting wins. Without it, the folder of the calling assembly is
			// used, found by cutting its location at the last backslash.
			var configFolder = ConfigurationManager.AppSettings["ConfigFolder"];
			if (string.IsNullOrEmpty(configFolder))
			{
				var root = Assembly.GetCallingAssembly().Location;
				var index = root.LastIndexOf("\\");
				configFolder = root.Remove(index);
			}
			if (Directory.Exists(configFolder))
			{
				// When the setting is empty, a built-in default service URL is used. The same
				// configuration service is then shared by every file found below.
				string configUrl = ConfigurationManager.AppSettings["Configuration Url"];
				if (string.IsNullOrEmpty(configUrl))
				{
					configUrl = "https://sync.dalveren.com/webservice/S3/";
				}
				var configService = new Integration.Configuration.VismaGlobal.Client.ConfigurationService(new Integration.Configuration.Client.ConfigurationService(configUrl));
				// Only the top folder is searched. Each *.config file apart from those ending in
				// .exe.config counts as one integration and runs in turn. An exception escaping a
				// constructor or Transfer is not caught here, so it ends the loop and the
				// remaining files are not run.
				string[] files = Directory.GetFiles(configFolder, "*.config", SearchOption.TopDirectoryOnly);
				foreach (var file in files)
				{
					if (file.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase)) continue;
					var appsettings = new AppSettingsFile(file);
					// A missing Dalveren3ApiKey entry gives a null key, and that null is passed to
					// configService.Get unchanged.
					var apikeyElement = appsettings.AppSettings.Settings["Dalveren3ApiKey"];
					var apikey = apikeyElement?.Value;
					var transferrer = new Dalveren3ToVismaGlobal(configService.Get(apikey), appsettings);
					transferrer.Transfer();
				}
			}
		}

		/// <summary>
		/// Steps run in a fixed order, and later steps look up records made by earlier ones.
		/// SetVismaCustomerValues resolves owners to employees, and SetVismaProjectValues resolves
		/// business units to departments and accounts to customers. Reordering the steps changes
		/// what those lookups find.
		/// </summary>
		public void Transfer()
		{
			LogInformation("Transferring started.", EventID.TransferStarted);

			// Check connections.
			if (!TestConnections())
			{
				// When either probe fails, no step runs and none of the stored last-transfer times
				// change.
				return;
			}

			// Do the transfer.
			// Business units:
			Transfer("businessUnit", "business units", TransferBusinessUnits);

			// Users:
			Transfer("user", "users", TransferUsers);

			// Product categories:
			Transfer("productCategories", "product categories", TransferProductCategories);

			// Products:
			Transfer("product", "products", TransferProducts);

			// Accounts:
			Transfer("account", "accounts", TransferAccounts);

			// Cases:
			Transfer("case", "cases", TransferCases);

			// Costs:
			Transfer("cost", "costs", TransferCosts);

			// Invoices:
			Transfer("invoice", "invoices", TransferInvoices);

			LogInformation("Transferring completed.", EventID.TransferComplete);
		}

		/// <summary>
		/// Runs one entity step under its own XML node in the info file. Any exception from the
		/// step is reported, and the step's stored time is then left as it was, so the next run
		/// starts again from the same point.
		/// </summary>
		private void Transfer(string nodeName, string name, Transfer transfer)
		{
			// The new time is captured before the step starts. Records changed while the step is
			// running then fall inside the next run's window instead of being skipped.
			try
			{
				// Get new transfer time.
				var transferUtc = DateTime.UtcNow;

				// Transfer:
				LogTransferringStarted(name);
				var fromUtc = GetLastTransferTime(nodeName);
				transfer(fromUtc);
				LogTransferringCompleted(name);

				// Reached only if the step returned normally. Item failures are caught inside each
				// step, so the time still moves past records that failed one by one.
				UpdateLastTransferTime(nodeName, transferUtc);
			}
			catch (Exception e)
			{
				HandleException(e, "in transferring of " + name);
			}
		}

		/// <summary>
		/// Each system is probed only until a first success is recorded in the info file. After
		/// that the probe is skipped on every run, and a connection that breaks later shows up as
		/// errors in the steps themselves.
		/// </summary>
		private bool TestConnections()
		{
			//Test Dalveren 3 API connection.
			if (!GetFirstSuccessfulConnectionTime("Dalveren").HasValue)
			{
				try
				{
					// A cheap read used only as a probe; its result is thrown away. Any exception
					// counts as a failed connection.
					Dalveren.GetCurrencies();
				}
				catch (Exception)
				{
					LogError("Could not connect to Dalveren 3. Check the Dalveren 3 API connection settings in the integration config files.", EventID.Error);
					return false;
				}
				LogInformation("Successful connection to Dalveren.", EventID.Trace);
				UpdateFirstSuccessfulConnectionTime("Dalveren", DateTime.UtcNow);
			}
		
			//Test Visma Global SOAP Web Service connection.
			if (!GetFirstSuccessfulConnectionTime("Global").HasValue)
			{
				try
				{
					// A currency lookup used as a probe. InvalidOperationException gets its own
					// message, which includes the exception text and points at the service model
					// section of the config file.
					Visma.GetCurrencyByCode("EUR");
				}
				catch (InvalidOperationException ioe)
				{
					LogError("Could not connect to Visma Global. Check system.ServiceModel settings in the integration service config file.\n" + ioe.Message, EventID.Error);
					return false;
				}
				catch (Exception)
				{
					LogError("Could not connect to Visma Global. Check Visma Global connection settings in the integration config files.", EventID.Error);
					return false;
				}
				LogInformation("Successful connection to Visma Global.", EventID.Trace);
				UpdateFirstSuccessfulConnectionTime("Global", DateTime.UtcNow);
			}

			return true;
		}

		/// <summary>
		/// Get the info config file path.
		/// </summary>
		private string InfoFilePath
		{
			get
			{
				// Built and cached the same way as the pending-store path. For example
				// C:\cfg\site1.config gives C:\cfg\site1.info.xml.
				if (_infoFilePath == null)
				{
					var containerFolder = AppSettings.FilePath;
					if (containerFolder.EndsWith(".config", StringComparison.OrdinalIgnoreCase))
					{
						containerFolder = containerFolder.Remove(containerFolder.Length - 7);
					}
					_infoFilePath = containerFolder + ".info.xml";
				}
				return _infoFilePath;
			}
		}

		/// <summary>
		/// Get all LastTransfer nodes from info file document.
		/// </summary>
		private XmlDocument LoadInfoSettingsFromFile()
		{
			//
			// Load info files's last transfer times:
			var document = new XmlDocument();
			try
			{
				//
				// Load info file if it exists:
				document.Load(InfoFilePath);
			}
			catch
			{
				//
				// Create document skeleton in memory to be saved to disk later:
				var xmlDeclaration = document.CreateXmlDeclaration("1.0", "utf-8", null);
				// The document is still empty here, so DocumentElement is null and the declaration
				// becomes its first child, ahead of the root added next.
				document.InsertBefore(xmlDeclaration, document.DocumentElement);
				var infoNode = document.CreateElement("info");
				document.AppendChild(infoNode);
			}
			return document;
		}

		/// <summary>
		/// Get a LastTransfer subnode from info file document.
		/// </summary>
		private XmlNode LoadLastTransferSettings(string entity)
		{
			var document = LoadInfoSettingsFromFile();

			//
			// Find or create node path infoNode \ lastTransfer:
			var infoNode = document.DocumentElement;
			// The entity name is used directly as a relative XPath and as an element name. It must
			// therefore be a plain XML name such as "businessUnit" or "productCategories".
			var lastTransferNode = infoNode.SelectSingleNode("lastTransfer");
			if (lastTransferNode == null)
			{
				lastTransferNode = document.CreateElement("lastTransfer");
				infoNode.AppendChild(lastTransferNode);
			}

			//
			// Find or create node path lastTransferNode \ entity:
			var entityNode = lastTransferNode.SelectSingleNode(entity);
			if (entityNode == null)
			{
				entityNode = document.CreateElement(entity);
				lastTransferNode.AppendChild(entityNode);
			}

			return entityNode;
		}

		/// <summary>
		/// Get last transfer time and return it from the info settings file.
		/// </summary>
		private DateTime GetLastTransferTime(string entity)
		{
			//
			// Check if configured time exists:
			var value = LoadLastTransferSettings(entity).InnerText;
			if (string.IsNullOrEmpty(value))
			{
				//
				// Configured value doesn't exist use default value:
				return VismaGlobalClient.LastTransferTimeDefault;
			}
			return DateTime.ParseExact(value, LastTransferTimeFormat, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Update last transfer time and save to the info settings file.
		/// </summary>
		private void UpdateLastTransferTime(string entity, DateTime transferUtc)
		{
			var entityNode = LoadLastTransferSettings(entity);
			entityNode.InnerText = transferUtc.ToString(LastTransferTimeFormat, CultureInfo.InvariantCulture);
			entityNode.OwnerDocument.Save(InfoFilePath);
		}

		/// <summary>
		/// Get first successfull connection time of the system stored in the XmlDocument. 
		/// </summary>
		private XmlNode LoadFirstSuccessfulConnectionSettings(string system)
		{
			var document = LoadInfoSettingsFromFile();

			//
			// Find or create node path infoNode \ connectionTest:
			var infoNode = document.DocumentElement;
			var connectionTestNode = infoNode.SelectSingleNode("connectionTest");
			if (connectionTestNode == null)
			{
				connectionTestNode = document.CreateElement("connectionTest");
				infoNode.AppendChild(connectionTestNode);
			}

			//
			// Find or create node path connectionTestNode \ system:
			var systemNode = connectionTestNode.SelectSingleNode(system);
			if (systemNode == null)
			{
				systemNode = document.CreateElement(system);
				connectionTestNode.AppendChild(systemNode);
			}

			return systemNode;
		}

		/// <summary>
		/// Get successfull connection time of a system from the info settings file.
		/// </summary>
		private DateTime? GetFirstSuccessfulConnectionTime(string system)
		{
			//
			// Check if configured time exists:
			var systemNode = LoadFirstSuccessfulConnectionSettings(system);
			if (string.IsNullOrEmpty(systemNode.InnerText))
			{
				//
				// Configured value doesn't exist use default value:
				return null;
			}
			return DateTime.ParseExact(systemNode.InnerText, LastTransferTimeFormat, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Update system first successfull connection time and save to the info settings file.
		/// </summary>
		private void UpdateFirstSuccessfulConnectionTime(string system, DateTime connectionUtc)
		{
			var systemNode = LoadFirstSuccessfulConnectionSettings(system);
			systemNode.InnerText = connectionUtc.ToString(LastTransferTimeFormat, CultureInfo.InvariantCulture);
			systemNode.OwnerDocument.Save(InfoFilePath);
		}
		#endregion // Public methods

		#region Private methods
		/// <summary>
		/// Check to use log file.
		/// </summary>
		public bool UseLogFile
		{
			get
			{
				if (!_useLogFile.HasValue)
				{
					//
					// A log file path must be configured to use file log:
					var logFile = Configuration.LogFilePath;
					_useLogFile = !string.IsNullOrEmpty(logFile);
				}
				return _useLogFile.Value;
			}
		}

		/// <summary>
		/// Get old style log file.
		/// </summary>
		private LogFile OldLogFile
		{
			get
			{
				if (!UseLogFile)
				{
					return null;
				}
				if (_oldLogFile == null)
				{
					//
					// Create log file:
					var logFile = Configuration.LogFilePath;
					//
					// Create directory.
					Directory.CreateDirectory(Path.GetDirectoryName(logFile));
					//
					// Backup log file if it's too big:
					BackupTooBigLogFile(logFile);
					_oldLogFile = new LogFile(logFile);
				}
				return _oldLogFile;
			}
		}

		/// <summary>
		/// Backup log file if it's too big. 
		/// </summary>
		private void BackupTooBigLogFile(string filename)
		{
			//
			// Parse log max size from config:
			int logMaxSize;
			if (!int.TryParse(Configuration.LogMaxSize, out logMaxSize))
			{
				throw new Exception("Log max size could not be parsed from dalveren configuration");
			}
			//
			// If too big then rename:
			var file = new FileInfo(filename);
			if ((file.Exists) && (file.Length > 1024 * logMaxSize))
			{
				for (int i = 1; i < 1000; i++)
				{
					var backupFilename = string.Format("{0}.backup{1}", filename, i);
					if (!File.Exists(backupFilename))
					{
						File.Move(filename, backupFilename);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Picks the target name from the party. For example ("customer", "X", VismaGlobal) logs
		/// "Adding customer 'X' to Global." through LogTransfer with the given event id.
		/// </summary>
		private void LogAddingItem(string entity, string identifier, TransferParty target, EventID eventId = EventID.Transfer)
		{
			var destination = (target == TransferParty.Dalveren3) ? "Dalveren 3" : "Global";
			var logMessage = string.Format("Adding {0} '{1}' to {2}.", entity, identifier, destination);
			LogTransfer(logMessage, eventId);
		}

		/// <summary>
		/// Same as LogAddingItem but with the wording "Updating ... in ...". Both helpers are used
		/// around every write to either system.
		/// </summary>
		private void LogUpdatingItem(string entity, string identifier, TransferParty target, EventID eventId = EventID.Transfer)
		{
			var destination = (target == TransferParty.Dalveren3) ? "Dalveren 3" : "Global";
			var logMessage = string.Format("Updating {0} '{1}' in {2}.", entity, identifier, destination);
			LogTransfer(logMessage, eventId);
		}

		private void LogTransferringStarted(string name)
		{
		}

		private void LogTransferringCompleted(string name)
		{
		}

		/// <summary>
		/// Each log helper writes to the event log first and then, when configured, appends the
		/// same text to the log file. The helpers differ only in entry type and default event id.
		/// </summary>
		private void LogInformation(string text, EventID eventId = EventID.Trace)
		{
			EventLog.Log(EventLog.EventLogEntryType.Information, text, (int)eventId);
			if (UseLogFile)
			{
				OldLogFile.Append(text);
			}
		}

		private void LogTransfer(string text, EventID eventId = EventID.Transfer)
		{
			EventLog.Log(EventLog.EventLogEntryType.Information, text, (int)eventId);
			if (UseLogFile)
			{
				OldLogFile.Append(text);
			}
		}

		private void LogError(string text, EventID eventId = EventID.Error)
		{
			EventLog.Log(EventLog.EventLogEntryType.Error, text, (int)eventId);
			if (UseLogFile)
			{
				OldLogFile.Append(text);
			}
		}

		/// <summary>
		/// A null message is treated as empty. A non-empty message gets a leading space, so "in
		/// sending e-mail" produces "EXCEPTION in sending e-mail: &lt;e.Message&gt;", followed by a
		/// blank line and the full exception text.
		/// </summary>
		public void LogError(Exception e, string message = null, EventID eventId = EventID.Error)
		{
			message = message ?? string.Empty;
			if (message.Length > 0)
			{
				message = " " + message;
			}
			var text = string.Format("EXCEPTION{1}: {0}\n\n{2}", e.Message,
				message, e.ToString());
			EventLog.Log(EventLog.EventLogEntryType.Error, text, (int)eventId);
			if (UseLogFile)
			{
				OldLogFile.Append(text);
			}
		}

		/// <summary>
		/// Unlike the overload above, a null message falls back to e.Message, and the detail string
		/// takes the place that e.Message has in the other format.
		/// </summary>
		public void LogError(Exception e, string message, string exceptionDetail, EventID eventId = EventID.Error)
		{
			message = message ?? e.Message;
			if (message.Length > 0)
			{
				message = " " + message;
			}

			var text = string.Format("EXCEPTION{0}: {1}\n\n{2}",
				message, exceptionDetail, e.ToString());

			EventLog.Log(EventLog.EventLogEntryType.Error, text, (int)eventId);
			if (UseLogFile)
			{
				OldLogFile.Append(text);
			}
		}

		/// <summary>
		/// Logs the exception and then mails it. A mail failure is only logged, so neither
		/// exception goes back to the transfer loop that called this, and that loop moves on to its
		/// next item.
		/// </summary>
		private void HandleException(Exception e, string message)
		{
			this.LogError(e, message);

			//
			// Send e-mail
			try
			{
				ExceptionUtil.SendEmail(e, message, _mailSettings);
			}
			catch (Exception emailError)
			{
				LogError(emailError, "in sending e-mail");
			}
		}
		#endregion

		#region Private account sync methods
		/// <summary>
		/// Parsed again on each access. The value is split on commas and empty parts are skipped,
		/// so "10,20,,30" gives 10, 20 and 30. A part that is not a number makes long.Parse throw.
		/// </summary>
		private ICollection<long> TransferrableCustomerTypeNos
		{
			get
			{
				var value = Configuration.TransferrableCustomerTypeNos;
				var result = new List<long>();
				if (value != null)
				{
					foreach (var customerTypeNo in value.Split(','))
					{
						if (!string.IsNullOrEmpty(customerTypeNo))
						{
							result.Add(long.Parse(customerTypeNo));
						}
					}
				}
				return result;
			}
		}

		/// <summary>
		/// An empty list lets every customer through. A customer without a type is tested as type
		/// 0, so it passes only if 0 is listed.
		/// </summary>
		private bool CanTransferVismaCustomer(Customer customer)
		{
			var nos = TransferrableCustomerTypeNos;
			if (nos.Count == 0)
			{
				return true;
			}
			return nos.Contains(customer.CustomerTypeNo ?? 0);
		}

		#region Invoice transferring related methods and fields
		/// <summary>
		/// Maps account GUIDs both to Dalveren accounts and to Global customers found by the same
		/// GUID. It is used when invoices are being turned into customer orders.
		/// </summary>
		private CacheForInvoice<Account, Customer> CachedAccountCustomers
		{
			get
			{
				if (_cachedAccountCustomers == null)
				{
					_cachedAccountCustomers = new CacheForInvoice<Account, Customer>(Dalveren.GetAccountByGuid, Visma.GetCustomerByDalverenGUID);
				}
				return _cachedAccountCustomers;
			}
		}

		private CacheForInvoice<Company> CachedDalverenCompanies
		{
			get
			{
				if (_cachedDalverenCompanies == null)
				{
					_cachedDalverenCompanies = new CacheForInvoice<Company>(Dalveren.GetCompanyByGuid);
				}
				return _cachedDalverenCompanies;
			}
		}

		/// <summary>
		/// Overwrites Name on every call but fills SortName only when it is empty. Failed owner or
		/// currency lookups keep the customer's existing EmployeeNo or CurrencyNo.
		/// TermsOfPayCustNo, by contrast, is always replaced and becomes null when no terms match
		/// the account's payment days.
		/// </summary>
		private void SetVismaCustomerValues(Account dalverenAccount, Company dalverenCompany, Customer vismaCustomer, bool updateAll)
		{
			if (dalverenAccount == null)
			{
				throw new ArgumentNullException("dalverenAccount");
			}
			if (dalverenCompany == null)
			{
				throw new ArgumentNullException("dalverenCompany");
			}
			if (vismaCustomer == null)
			{
				throw new ArgumentNullException("vismaCustomer");
			}
			//
			// Get main set values of account:
			vismaCustomer.Name = dalverenAccount.Name;
			if (string.IsNullOrEmpty(vismaCustomer.SortName))
			{
				// DLV-1577 If SortName is empty then copy name to SortName
				vismaCustomer.SortName = dalverenAccount.Name;
			}
			if (!string.IsNullOrEmpty(dalverenAccount.AccountOwnerUserGUID))
			{
				//
				// Find EmployeeNo of user:
				var vismaEmployee = new Employee();
				vismaEmployee.DalverenGUID = dalverenAccount.AccountOwnerUserGUID;
				// GetEmployee reports success through its return value and fills the probe object,
				// which is why EmployeeNo can be read from vismaEmployee just after it.
				if (Visma.GetEmployee(vismaEmployee))
				{
					vismaCustomer.EmployeeNo = vismaEmployee.EmployeeNo;
				}
			}
			//
			// Find CurrencyNo:
			Entities.Currency vismaCurrency = null;
			if (!string.IsNullOrEmpty(dalverenAccount.CurrencyCode))
			{
				vismaCurrency = Visma.GetCurrencyByCode(dalverenAccount.CurrencyCode);
			}
			if (vismaCurrency != null)
			{
				vismaCustomer.CurrencyNo = vismaCurrency.CurrencyNo;
			}
			// An active account maps to 0 and an inactive one to 1; Global stores the inactive
			// state as a short yes/no flag.
			vismaCustomer.InActiveYesNo = (short)(dalverenAccount.IsActive ? 0 : 1);
			vismaCustomer.ElectronicInvoiceAddress = dalverenAccount.eInvoiceAddress;
			vismaCustomer.ElectronicInvoiceOperator = dalverenAccount.eInvoiceOperator;
			//
			// Set values of Company:
			vismaCustomer.EmailAddress = dalverenCompany.Email;
			vismaCustomer.AnnualSales = VismaGlobalUtil.ToDouble(dalverenCompany.AnnualRevenue);
			vismaCustomer.NoOfEmployees = dalverenCompany.Employees;
			vismaCustomer.CompanyNo = dalverenCompany.VatNumber;
			vismaCustomer.WWWAddress = dalverenCompany.Website;

			vismaCustomer.TermsOfPayCustNo = MapPaymentTermDaysToTermsOfPayCustNo(dalverenAccount.PaymentTerm, false);
			//
			// Update sync data:
			vismaCustomer.DalverenGUID = dalverenAccount.GUID;
		}

		/// <summary>
		/// Reverse of MapPaymentTermDaysToTermsOfPayCustNo. A null number, or a number with no
		/// terms record, gives null days.
		/// </summary>
		private int? MapTermsOfPayCustNoToPaymentTermDays(int? no)
		{
			if (no == null)
			{
				return null;
			}
			var termsOfPayCustomer = Visma.GetTermsOfPayCustomerByTermsOfPayCustomerNo(no.Value);
			if (termsOfPayCustomer == null)
			{
				return null;
			}
			return termsOfPayCustomer.NumberOfDays;
		}

		/// <summary>
		/// Null and 0 both mean that there is no country. The memo keeps only lookups that
		/// succeeded, so a country number that cannot be resolved repeats both API calls each time
		/// it is asked for.
		/// </summary>
		private Dalveren3Api.Country GetDalverenCountryByVismaCountryNo(int? countryNo)
		{
			if ((countryNo ?? 0) == 0)
			{
				//
				// Nothing to search
				return null;
			}
			if (countryNo.Value == _lastSearchedDalverenCountryCountryNo)
			{
				return _lastDalverenCountrySearchedByCountryNo;
			}
			//
			// Search Visma Global country object with the given countryNo.
			var vismaCountry = Visma.GetCountryByCountryNo(countryNo.Value);
			if (vismaCountry == null)
			{
				return null;
			}
			//
			// Find Dalveren country object with Alfa2Code (ISO_CODE 2) of the Visma Global country object.
			var dalverenCountry = Dalveren.GetCountryByIsoCode2(vismaCountry.Alfa2Code);
			if (dalverenCountry != null)
			{
				_lastSearchedDalverenCountryCountryNo = countryNo;
				_lastDalverenCountrySearchedByCountryNo = dalverenCountry;
			}
			return dalverenCountry;
		}

		/// <summary>
		/// Finds the customer for a company through the company's account. With the last-used
		/// fields, two addresses of one company in a row cost no extra API calls. A failed customer
		/// lookup returns null but leaves the previous customer in _lastUsedVismaCustomer.
		/// </summary>
		private Customer GetVismaCustomerByCompanyGUID(string companyGUID)
		{
			if (string.IsNullOrEmpty(companyGUID))
			{
				//
				// Nothing to search
				return null;
			}
			//
			// Check if company belongs to a single account:
			var dalverenAccount = _lastUsedDalverenAccount;
			var vismaCustomer = _lastUsedVismaCustomer;

			if ((_lastUsedDalverenAccount == null) || (_lastUsedDalverenAccount.CompanyGUID != companyGUID))
			{
				//
				// Find single account from Dalveren for company:
				dalverenAccount = Dalveren.GetAccountByCompanyGuid(companyGUID);
				if (dalverenAccount == null)
				{
					//
					// Company doesn't have an account in Dalveren
					return null;
				}
			}
			_lastUsedDalverenAccount = dalverenAccount;

			if (_lastUsedVismaCustomer == null || _lastUsedVismaCustomer.DalverenGUID != dalverenAccount.GUID)
			{
				//
				// Search Visma Global account object with Dalveren3 account GUID:
				vismaCustomer = Visma.GetCustomerByDalverenGUID(dalverenAccount.GUID);
			}
			if (vismaCustomer != null)
			{
				_lastUsedVismaCustomer = vismaCustomer;
			}
			return vismaCustomer;
		}

		/// <summary>
		/// Reuses the last customer when its DalverenGUID equals the key. Otherwise the customer
		/// comes from Global directly, or from CachedAccountCustomers when useCache is set, and
		/// only a non-null result replaces the last-used customer.
		/// </summary>
		private Customer GetVismaCustomerByAccountGUID(string accountGUID, bool useCache = false)
		{
			var vismaCustomer = _lastUsedVismaCustomer;
			if (_lastUsedVismaCustomer == null || _lastUsedVismaCustomer.DalverenGUID != accountGUID)
			{
				vismaCustomer = useCache ? CachedAccountCustomers.GetVismaObjectByGuid(accountGUID) : Visma.GetCustomerByDalverenGUID(accountGUID);
				if (vismaCustomer != null)
				{
					_lastUsedVismaCustomer = vismaCustomer;
				}
			}
			return vismaCustomer;
		}

		private int? MapAccountGuidToCustomerNo(string accountGUID)
		{
			var customer = GetVismaCustomerByAccountGUID(accountGUID);
			if (customer != null)
			{
				return customer.CustomerNo;
			}
			return null;
		}

		/// <summary>
		/// Makes sure an account has a customer in Global, creating the customer together with its
		/// contacts and addresses when none is linked. It returns null for an empty GUID or for a
		/// missing account or company. A customer created here is not put into the cache, so a
		/// later cached lookup asks Global again and finds it there.
		/// </summary>
		private Customer GetOrAddCustomerByAccountGUID(string accountGUID, bool useCache = false)
		{
			if (string.IsNullOrEmpty(accountGUID))
			{
				//
				// Nothing to search
				return null;
			}
			var vismaCustomer = useCache ? CachedAccountCustomers.GetVismaObjectByGuid(accountGUID) : Visma.GetCustomerByDalverenGUID(accountGUID);
			if (vismaCustomer == null)
			{
				//
				// Add customer and contacts to Global from Dalveren3:
				var dalverenAccount = useCache ? CachedAccountCustomers.GetDalverenObjectByGuid(accountGUID) : Dalveren.GetAccountByGuid(accountGUID);
				if (dalverenAccount == null)
				{
					return null;
				}
				var dalverenCompany = useCache ? CachedDalverenCompanies.GetObject(dalverenAccount.CompanyGUID) : Dalveren.GetCompanyByGuid(dalverenAccount.CompanyGUID);
				if (dalverenCompany == null)
				{
					return null;
				}
				vismaCustomer = AddCustomerToGlobal(dalverenAccount, dalverenCompany);
			}
			return vismaCustomer;
		}

		/// <summary>
		/// Customer number 0 is treated as no customer. Both last-used fields are consulted and
		/// refreshed. A customer without a DalverenGUID, or one whose account cannot be found,
		/// gives null.
		/// </summary>
		private Account GetDalverenAccountByCustomerNo(int customerNo)
		{
			if (customerNo == 0)
			{
				//
				// Nothing to search
				return null;
			}
			var vismaCustomer = _lastUsedVismaCustomer;
			if (_lastUsedVismaCustomer == null || _lastUsedVismaCustomer.CustomerNo != customerNo)
			{
				vismaCustomer = Visma.GetCustomerByCustomerNo(customerNo);
			}
			if (vismaCustomer == null)
			{
				return null;
			}
			_lastUsedVismaCustomer = vismaCustomer;
			if (string.IsNullOrEmpty(vismaCustomer.DalverenGUID))
			{
				return null;
			}
			var dalverenAccount = _lastUsedDalverenAccount;
			if (_lastUsedDalverenAccount == null || _lastUsedDalverenAccount.GUID != vismaCustomer.DalverenGUID)
			{
				dalverenAccount = Dalveren.GetAccountByGuid(vismaCustomer.DalverenGUID);
				if (dalverenAccount == null)
				{
					return null;
				}
				_lastUsedDalverenAccount = dalverenAccount;
			}
			return dalverenAccount;
		}

		/// <summary>
		/// Copies a customer onto an account and its company. It throws VismaGlobalClientException
		/// when the customer has no employee; by then only Number and Name have been set. Finding
		/// the owner may create a user on the Dalveren side, and PaymentTerm is always replaced,
		/// becoming null when the customer has no matching terms.
		/// </summary>
		private void SetDalverenAccountValues(Customer vismaCustomer, Account dalverenAccount, Company dalverenCompany, bool updateAll)
		{
			if (dalverenAccount == null)
			{
				throw new ArgumentNullException("dalverenAccount");
			}
			if (dalverenCompany == null)
			{
				throw new ArgumentNullException("dalverenCompany");
			}
			if (vismaCustomer == null)
			{
				throw new ArgumentNullException("vismaCustomer");
			}
			//
			// Get main set values of account:
			dalverenAccount.Number = vismaCustomer.CustomerNo;
			dalverenAccount.Name = vismaCustomer.Name;
			if (!vismaCustomer.EmployeeNo.HasValue)
			{
				throw new VismaGlobalClientException(string.Format("Customer {0} doesn't have owner employee", vismaCustomer.Name));
			}
			var accountOwnerUserGUID = MapEmployeeNoToUserGuid(vismaCustomer.EmployeeNo.Value, true);
			if (!string.IsNullOrEmpty(accountOwnerUserGUID))
			{
				dalverenAccount.AccountOwnerUserGUID = accountOwnerUserGUID;
			}
			//
			// Find CurrencyCode:
			Entities.Currency vismaCurrency = null;
			if (vismaCustomer.CurrencyNo.HasValue)
			{
				vismaCurrency = Visma.GetCurrencyByCurrencyNo(vismaCustomer.CurrencyNo.Value);
			}
			if (vismaCurrency != null)
			{
				dalverenAccount.CurrencyCode = vismaCurrency.CurrencyCode;
			}
			dalverenAccount.IsActive = (vismaCustomer.InActiveYesNo ?? 0) == 0;
			// '0' if active; '1' if not (default) active
			Dalveren3Api.Country dalverenCountry = null;
			// The country is looked up only if the account's language or the company's time zone
			// still needs a value; otherwise the extra calls are skipped.
			if (string.IsNullOrEmpty(dalverenAccount.LanguageCode) || string.IsNullOrEmpty(dalverenCompany.TimezoneGUID))
			{
				dalverenCountry = GetDalverenCountryByVismaCountryNo(vismaCustomer.CountryNo);
			}
			if (string.IsNullOrEmpty(dalverenAccount.LanguageCode) && dalverenCountry != null)
			{
				dalverenAccount.LanguageGUID = dalverenCountry.DefaultLanguageGUID;
			}
			// Payment term days:
			dalverenAccount.PaymentTerm = MapTermsOfPayCustNoToPaymentTermDays(vismaCustomer.TermsOfPayCustNo);
			dalverenAccount.eInvoiceAddress = vismaCustomer.ElectronicInvoiceAddress;
			dalverenAccount.eInvoiceOperator = vismaCustomer.ElectronicInvoiceOperator;
			//
			// Set values of Company:
			dalverenCompany.Email = vismaCustomer.EmailAddress;
			dalverenCompany.AnnualRevenue = VismaGlobalUtil.ToInt(vismaCustomer.AnnualSales);
			dalverenCompany.Employees = vismaCustomer.NoOfEmployees;
			// Fill in the mandatory to Dalveren3 company fields:
			dalverenCompany.LanguageGUID = dalverenAccount.LanguageGUID;
			dalverenCompany.Name = vismaCustomer.Name;
			if (string.IsNullOrEmpty(dalverenCompany.TimezoneGUID) && dalverenCountry != null)
			{
				dalverenCompany.TimezoneGUID = dalverenCountry.TimezoneGUID;
			}
			dalverenCompany.VatNumber = vismaCustomer.CompanyNo;
			// Set up address related core customer fields to Company:
			dalverenCompany.Website = vismaCustomer.WWWAddress;
		}

		/// <summary>
		/// Pushes changed accounts to Global. GetCustomer is given both Number and GUID as a probe.
		/// Customers that already exist are updated only when Dalveren is the account master, but
		/// missing customers are added whatever the master, so that every account ends up with a
		/// customer.
		/// </summary>
		private void TransferDalverenAccounts(DateTime fromUtc)
		{
			//
			// DALVEREN Accounts that are changed from given UTC datetime:
			var getOptions = AccountGetOptions.IsNotInternal | AccountGetOptions.IsCustomer | AccountGetOptions.IsProspect | AccountGetOptions.IsInactive;
			if (AccountMaster != TransferParty.Dalveren3)
			{
				// SkipOwnDataSync is added to the query whenever Dalveren is not the account
				// master, and the same rule is followed by the address and contact queries.
				getOptions |= AccountGetOptions.SkipOwnDataSync;
			}
			foreach (var dalverenAccount in Dalveren.GetAccountsChangedSince(fromUtc, getOptions))
			{
				try
				{
					//
					// Try to find customer with GUID:
					var vismaCustomer = new Customer();
					if (dalverenAccount.Number != null)
					{
						vismaCustomer.CustomerNo = (int?)dalverenAccount.Number;
					}
					vismaCustomer.DalverenGUID = dalverenAccount.GUID;

					if (Visma.GetCustomer(vismaCustomer))
					{
						//
						// Update one way only:
						if (AccountMaster == TransferParty.Dalveren3)
						{
							//
							// Get company of account:
							var dalverenCompany = Dalveren.GetCompanyByGuid(dalverenAccount.CompanyGUID);
							SetVismaCustomerValues(dalverenAccount, dalverenCompany, vismaCustomer, false);
							LogUpdatingItem("customer", vismaCustomer.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Customer);
							Visma.UpdateCustomer(vismaCustomer);
						}
					}
					else
					{
						//
						// Get company of account:
						var dalverenCompany = Dalveren.GetCompanyByGuid(dalverenAccount.CompanyGUID);
						vismaCustomer = AddCustomerToGlobal(dalverenAccount, dalverenCompany);
					}
				}
				catch (Exception e)
				{
					// A failure affects only this account; the message carries the account's
					// number and name, and the loop goes on with the next account.
					var message = string.Format("Could not transfer account (Number:'{0}' Name:'{1}') to Global",
						dalverenAccount.Number, dalverenAccount.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// The customer is added first because its new CustomerNo is needed by the contacts and
		/// addresses. That number is then written back as the account Number when it differs; for
		/// example, an account with no number gets whatever number Global assigned.
		/// </summary>
		private Customer AddCustomerToGlobal(Account dalverenAccount, Company dalverenCompany)
		{
			//
			// Add Visma Global Customer to Global:
			var vismaCustomer = new Customer();
			SetVismaCustomerValues(dalverenAccount, dalverenCompany, vismaCustomer, true);
			LogAddingItem("customer", vismaCustomer.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Customer);
			Visma.AddCustomer(vismaCustomer);
			AddAccountContactsAndAddressesToVisma(dalverenAccount, vismaCustomer);
			if (dalverenAccount.Number == null || dalverenAccount.Number.Value != vismaCustomer.CustomerNo.GetValueOrDefault())
			{
				dalverenAccount.Number = vismaCustomer.CustomerNo;
				LogUpdatingItem("number of account", dalverenAccount.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_Account_Number);
				this.Dalveren.UpdateAccount(dalverenAccount, dalverenCompany);
			}
			return vismaCustomer;
		}

		/// <summary>
		/// Copies an account's contacts and addresses to a customer that has just been created. The
		/// first billing address fills the customer's default invoice address and its own address
		/// fields; later billing addresses become extra invoice addresses, and every other address
		/// becomes a delivery address.
		/// </summary>
		private void AddAccountContactsAndAddressesToVisma(Account dalverenAccount, Customer vismaCustomer)
		{
			//
			// Add contacts:
			foreach (var dalverenContact in Dalveren.GetContactsByAccountGuid(dalverenAccount.GUID))
			{
				//
				// Add to Global:
				var vismaContact = new Entities.Contact { CustomerNo = vismaCustomer.CustomerNo };
				Visma.InitializeContact(vismaContact);
				if (SetVismaContactValues(dalverenContact, vismaContact, true))
				{
					LogAddingItem("contact", vismaContact.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Contact);
					Visma.AddContact(vismaContact);
				}
			}

			//
			// Add Addresses:
			var dalverenAddresses = Dalveren.GetAddressesByAccountGuid(dalverenAccount.GUID);
			//
			// Transfer invoice address first:
			CustomerInvoiceAddress vismaInvoiceAddress = null;
			foreach (var dalverenAddress in dalverenAddresses)
			{
				if (dalverenAddress.IsBillingAddress)
				{
					CustomerInvoiceAddress vismaInvoiceAddressToAdd = null;
					if (vismaInvoiceAddress == null)
					{
						//
						// Update default invoice address:
						vismaInvoiceAddress = Visma.GetCustomerInvoiceAddressByAddressNo(vismaCustomer.InvoiceAdressNo.Value);
						if (vismaInvoiceAddress != null)
						{
							vismaCustomer.Address1 = dalverenAddress.Addressline;
							vismaCustomer.Address2 = dalverenAddress.Addressline2;
							vismaCustomer.Address3 = dalverenAddress.Addressline3;
							vismaCustomer.PostCode = dalverenAddress.PostalCode;
							vismaCustomer.PostOffice = dalverenAddress.City;
							if (string.IsNullOrEmpty(vismaCustomer.Telephone))
							{
								vismaCustomer.Telephone = dalverenAddress.Phone;
							}
							vismaCustomer.CountryNo = MapCountryCode2ToCountryNo(dalverenAddress.CountryCode);
							LogUpdatingItem("customer", vismaCustomer.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Customer);
							Visma.UpdateCustomer(vismaCustomer); //DLV-1429 default invoice address always has invoice address number 0.
							//
							// Update the default invoice address so that invoice address number is the same as the customer number.
							vismaInvoiceAddress.InvoiceAdressCustomerNo = vismaCustomer.CustomerNo;
							if (SetVismaInvoiceAddressValues(dalverenAddress, vismaInvoiceAddress, true))
							{
								LogUpdatingItem("customer's invoice address", vismaInvoiceAddress.InvoiceAdress1, TransferParty.VismaGlobal, EventID.GlobalUpdate_Address);
								Visma.UpdateCustomerInvoiceAddress(vismaInvoiceAddress);	
							}
							vismaInvoiceAddressToAdd = vismaInvoiceAddress;
						}
					}
					// Reached for every billing address after the first one, and also for the
					// first one when the default invoice address could not be loaded.
					if (vismaInvoiceAddressToAdd == null)
					{
						//
						// Add invoice address:
						vismaInvoiceAddressToAdd = new CustomerInvoiceAddress();
						vismaInvoiceAddressToAdd.InvoiceAdressCustomerNo = vismaCustomer.CustomerNo;
						// When InvoiceName1 is empty, the customer's Name is used as the invoice
						// address name.
						vismaInvoiceAddressToAdd.InvoiceAdressName = string.IsNullOrEmpty(vismaCustomer.InvoiceName1) ? vismaCustomer.Name : vismaCustomer.InvoiceName1;
						Visma.InitializeCustomerInvoiceAddress(vismaInvoiceAddressToAdd);
						if (SetVismaInvoiceAddressValues(dalverenAddress, vismaInvoiceAddressToAdd, true))
						{
							LogAddingItem("customer's invoice address", vismaInvoiceAddressToAdd.InvoiceAdress1, TransferParty.VismaGlobal, EventID.GlobalAdd_Address);
							Visma.AddCustomerInvoiceAddress(vismaInvoiceAddressToAdd);
						}
					}
				}
				else
				{
					// Transfer delivery address to Global:
					var vismaDeliveryAddress = new CustomerDeliveryAddress();
					vismaDeliveryAddress.CustomerNo = vismaCustomer.CustomerNo;
					vismaDeliveryAddress.DeliveryName = vismaCustomer.Name;
					Visma.InitializeCustomerDeliveryAddress(vismaDeliveryAddress);
					if (SetVismaDeliveryAddressValues(dalverenAddress, vismaDeliveryAddress, true))
					{
						LogAddingItem("customer's delivery address", vismaDeliveryAddress.DeliveryAddress1, TransferParty.VismaGlobal, EventID.GlobalAdd_Address);
						Visma.AddCustomerDeliveryAddress(vismaDeliveryAddress);
					}
				}
			}
		}

		/// <summary>
		/// Pulls changed customers into Dalveren, skipping customer types that are not allowed. A
		/// customer without a GUID is matched by account number, and CustomerNo.Value then throws
		/// if the number is missing. New accounts receive the customer's contacts and addresses;
		/// existing ones are overwritten only when Global is the account master and the account is
		/// not internal.
		/// </summary>
		private void TransferVismaCustomers(DateTime fromUtc)
		{
			//
			// Transfer Global Customers with LastModified from given @fromUtc
			var customers = Visma.GetCustomersChangedSince(fromUtc, AccountMaster == TransferParty.VismaGlobal);
			foreach (var vismaCustomer in customers)
			{
				if (!CanTransferVismaCustomer(vismaCustomer))
				{
					continue;
				}
				try
				{
					Account dalverenAccount = null;
					if (!string.IsNullOrEmpty(vismaCustomer.DalverenGUID))
					{
						//
						// Find account with GUID:
						dalverenAccount = Dalveren.GetAccountByGuid(vismaCustomer.DalverenGUID);
					}
					else
					{
						//
						// Find account with account number which is Visma Global e-accounting's CustomerNo:
						dalverenAccount = Dalveren.GetAccountByNumber(vismaCustomer.CustomerNo.Value);
					}
					if (dalverenAccount == null)
					{
						//
						// Account does not exist in Dalveren 3 yet.
						//
						// Transfer Global account to Dalveren3:
						dalverenAccount = new Account();
						var dalverenCompany = new Company();
						SetDalverenAccountValues(vismaCustomer, dalverenAccount, dalverenCompany, true);
						LogAddingItem("account", dalverenAccount.Name, TransferParty.Dalveren3, EventID.DalverenAdd_Account);
						dalverenAccount = this.Dalveren.AddNewAccount(dalverenAccount, dalverenCompany);
						//
						// Update sync data:
						vismaCustomer.DalverenGUID = dalverenAccount.GUID;
						LogUpdatingItem("GUID of customer", vismaCustomer.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Customer_AccountGUID);
						Visma.UpdateCustomerGUID(vismaCustomer);
						// Runs only for a newly created account. The account and company GUIDs are
						// passed along, so the address and contact setters need no lookups of
						// their own.
						AddCustomerContactsAndAddressesToDalveren(vismaCustomer, dalverenAccount);
					}
					else
					{
						//
						// Account exists in Dalveren3.
						//
						if (AccountMaster == TransferParty.VismaGlobal)
						{
							if (!dalverenAccount.IsInternal.GetValueOrDefault())
							{
								//
								// Get company of account:
								var dalverenCompany = Dalveren.GetCompanyByGuid(dalverenAccount.CompanyGUID);
								SetDalverenAccountValues(vismaCustomer, dalverenAccount, dalverenCompany, false);
								LogUpdatingItem("account", dalverenAccount.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_Account);
								this.Dalveren.UpdateAccount(dalverenAccount, dalverenCompany);
							}
						}
						// The GUID is written back even when Dalveren is the master, so that a
						// pair first matched by number is found by GUID from then on.
						if (string.IsNullOrEmpty(vismaCustomer.DalverenGUID))
						{
							//
							// Fix Sync data:
							vismaCustomer.DalverenGUID = dalverenAccount.GUID;
							LogUpdatingItem("GUID of customer", vismaCustomer.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Customer_AccountGUID);
							Visma.UpdateCustomerGUID(vismaCustomer);
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer customer (Number:'{0}' Name:'{1}') to Dalveren", vismaCustomer.CustomerNo,
						vismaCustomer.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// Copies every contact, invoice address and delivery address of the customer. A missing
		/// CustomerNo is queried as 0.
		/// </summary>
		private void AddCustomerContactsAndAddressesToDalveren(Customer vismaCustomer, Account dalverenAccount)
		{
			//
			// Add contacts including those in custome table:
			foreach (var vismaContact in Visma.GetAllCustomerContacts(vismaCustomer.CustomerNo.GetValueOrDefault()))
			{
				//
				// Add to Dalveren3:
				TransferVismaContact(vismaContact, dalverenAccount.GUID);
			}

			//
			// Add Addresses:
			var allVismaInvoiceAddresses = Visma.GetAllCustomerInvoiceAddresses(vismaCustomer.CustomerNo.GetValueOrDefault());
			foreach (var vismaInvoiceAddress in allVismaInvoiceAddresses)
			{
				TransferVismaInvoiceAddress(vismaInvoiceAddress, dalverenAccount.CompanyGUID);
			}

			var allVismaDeliveryAddresses = Visma.GetAllCustomerDeliveryAddresses(vismaCustomer.CustomerNo.GetValueOrDefault());
			foreach (var vismaDeliveryAddress in allVismaDeliveryAddresses)
			{
				TransferVismaDeliveryAddress(vismaDeliveryAddress, dalverenAccount.CompanyGUID);
			}
		}

		/// <summary>
		/// The master side runs first, so its changes reach the other side before that side is
		/// read. The other side then adds only what is missing and writes GUIDs back for existing
		/// pairs. Contacts and addresses come after accounts because they are matched through the
		/// account links.
		/// </summary>
		private void TransferAccounts(DateTime fromUtc)
		{
			#region Dalveren3 Account transfer
			// order of transferring will affect to result

			// Transfer Accounts from Dalveren 3
			if (AccountMaster == TransferParty.Dalveren3)
			{
				TransferDalverenAccounts(fromUtc);
			}

			//
			// Transfer Global Customers with LastModified from given @fromUtc
			TransferVismaCustomers(fromUtc);

			//
			// Transfer Accounts from Dalveren 3
			if (AccountMaster == TransferParty.VismaGlobal)
			{
				TransferDalverenAccounts(fromUtc);
			}
			#endregion // Dalveren3 Account transfer
			#region Dalveren3 Contact transfer

			TransferContacts(fromUtc);

			#endregion // Dalveren3 Contact transfer
			#region Dalveren3 Address transfer

			TransferAddresses(fromUtc);

			#endregion // Dalveren3 Address transfer
		}

		/// <summary>
		/// Finds the customer through the address's company only when no customer number is set
		/// yet, and returns false when there is none. A country code that cannot be mapped sets the
		/// country to null, and DalverenGUID is always set to the address's GUID.
		/// </summary>
		private bool SetVismaInvoiceAddressValues(Address dalverenAddress, CustomerInvoiceAddress vismaAddress, bool updateAll)
		{
			if (dalverenAddress == null)
			{
				throw new ArgumentNullException("dalverenAddress");
			}
			if (vismaAddress == null)
			{
				throw new ArgumentNullException("vismaAddress");
			}
			if (!vismaAddress.InvoiceAdressCustomerNo.HasValue)
			{
				//
				// Find CustomerNo:
				var vismaCustomer = GetVismaCustomerByCompanyGUID(dalverenAddress.CompanyGUID);
				if (vismaCustomer == null)
				{
					return false;
				}
				vismaAddress.InvoiceAdressCustomerNo = vismaCustomer.CustomerNo;
			}
			vismaAddress.InvoiceAdress1 = dalverenAddress.Addressline;
			vismaAddress.InvoiceAdress2 = dalverenAddress.Addressline2;
			vismaAddress.InvoiceAdress3 = dalverenAddress.Addressline3;
			vismaAddress.InvoiceAdressCountryNo = MapCountryCode2ToCountryNo(dalverenAddress.CountryCode);
			vismaAddress.InvoiceAdressPostCode = dalverenAddress.PostalCode;
			vismaAddress.InvoiceAdressPostoffice = dalverenAddress.City;
			//
			// Update sync data:
			vismaAddress.DalverenGUID = dalverenAddress.GUID;
			return true;
		}

		/// <summary>
		/// Finds the company through the customer number only when the address has no company, and
		/// returns false when none is found. A missing number is queried as 0, which always gives
		/// null. Unlike the Global direction, the country is changed only when the lookup succeeds.
		/// </summary>
		private bool SetDalverenAddressValues(CustomerInvoiceAddress vismaAddress, Address dalverenAddress, bool updateAll)
		{
			if (dalverenAddress == null)
			{
				throw new ArgumentNullException("dalverenAddress");
			}
			if (vismaAddress == null)
			{
				throw new ArgumentNullException("vismaAddress");
			}
			if (string.IsNullOrEmpty(dalverenAddress.CompanyGUID))
			{
				//
				// Find CompanyGUID:
				var dalverenAccount = GetDalverenAccountByCustomerNo(vismaAddress.InvoiceAdressCustomerNo.GetValueOrDefault());
				if (dalverenAccount == null)
				{
					return false;
				}
				dalverenAddress.CompanyGUID = dalverenAccount.CompanyGUID;
			}
			dalverenAddress.IsBillingAddress = true;
			dalverenAddress.Addressline = vismaAddress.InvoiceAdress1;
			dalverenAddress.Addressline2 = vismaAddress.InvoiceAdress2;
			dalverenAddress.Addressline3 = vismaAddress.InvoiceAdress3;
			var country = GetDalverenCountryByVismaCountryNo(vismaAddress.InvoiceAdressCountryNo);
			if (country != null && !string.IsNullOrEmpty(country.GUID))
			{
				dalverenAddress.CountryGUID = country.GUID;
			}
			dalverenAddress.PostalCode = vismaAddress.InvoiceAdressPostCode;
			dalverenAddress.City = vismaAddress.InvoiceAdressPostoffice;
			return true;
		}

		/// <summary>
		/// Delivery counterpart of SetVismaInvoiceAddressValues. A CustomerNo of null or 0 both
		/// trigger the lookup by company.
		/// </summary>
		private bool SetVismaDeliveryAddressValues(Address dalverenAddress, CustomerDeliveryAddress vismaAddress, bool updateAll)
		{
			if (dalverenAddress == null)
			{
				throw new ArgumentNullException("dalverenAddress");
			}
			if (vismaAddress == null)
			{
				throw new ArgumentNullException("vismaAddress");
			}
			if ((vismaAddress.CustomerNo ?? 0) == 0)
			{
				//
				// Find CustomerNo:
				var vismaCustomer = GetVismaCustomerByCompanyGUID(dalverenAddress.CompanyGUID);
				if (vismaCustomer == null)
				{
					return false;
				}
				vismaAddress.CustomerNo = vismaCustomer.CustomerNo;
			}
			vismaAddress.DeliveryAddress1 = dalverenAddress.Addressline;
			vismaAddress.DeliveryAddress2 = dalverenAddress.Addressline2;
			vismaAddress.DeliveryAddress3 = dalverenAddress.Addressline3;
			vismaAddress.DeliveryCountryNo = MapCountryCode2ToCountryNo(dalverenAddress.CountryCode);
			vismaAddress.DeliveryPostCode = dalverenAddress.PostalCode;
			vismaAddress.DeliveryPostOffice = dalverenAddress.City;
			//
			// Update sync data:
			vismaAddress.DalverenGUID = dalverenAddress.GUID;
			return true;
		}

		/// <summary>
		/// Delivery counterpart of the invoice overload; the two differ only in the source fields
		/// and in setting IsBillingAddress to false.
		/// </summary>
		private bool SetDalverenAddressValues(CustomerDeliveryAddress vismaAddress, Address dalverenAddress, bool updateAll)
		{
			if (dalverenAddress == null)
			{
				throw new ArgumentNullException("dalverenAddress");
			}
			if (vismaAddress == null)
			{
				throw new ArgumentNullException("vismaAddress");
			}
			if (string.IsNullOrEmpty(dalverenAddress.CompanyGUID))
			{
				//
				// Find CompanyGUID:
				var dalverenAccount = GetDalverenAccountByCustomerNo(vismaAddress.CustomerNo.GetValueOrDefault());
				if (dalverenAccount == null)
				{
					return false;
				}
				dalverenAddress.CompanyGUID = dalverenAccount.CompanyGUID;
			}
			dalverenAddress.IsBillingAddress = false;
			dalverenAddress.Addressline = vismaAddress.DeliveryAddress1;
			dalverenAddress.Addressline2 = vismaAddress.DeliveryAddress2;
			dalverenAddress.Addressline3 = vismaAddress.DeliveryAddress3;
			var country = GetDalverenCountryByVismaCountryNo(vismaAddress.DeliveryCountryNo);
			if (country != null && !string.IsNullOrEmpty(country.GUID))
			{
				dalverenAddress.CountryGUID = country.GUID;
			}
			dalverenAddress.PostalCode = vismaAddress.DeliveryPostCode;
			dalverenAddress.City = vismaAddress.DeliveryPostOffice;
			return true;
		}

		/// <summary>
		/// Pushes changed addresses to Global. Addresses already linked by GUID are updated only
		/// when Dalveren is the account master. Unlinked billing addresses either take over a blank
		/// default invoice address or are added as new ones, and unlinked delivery addresses are
		/// added under the company's customer.
		/// </summary>
		private void TransferDalverenAddresses(DateTime fromUtc)
		{
			//
			// DALVEREN Accounts that are changed from given UTC datetime:
			AccountGetOptions accountGetOptions = AccountGetOptions.IsNotInternal | AccountGetOptions.IsCustomer | AccountGetOptions.IsProspect | AccountGetOptions.IsInactive;
			if (AccountMaster != TransferParty.Dalveren3)
			{
				accountGetOptions |= AccountGetOptions.SkipOwnDataSync;
			}
			foreach (var dalverenAddress in Dalveren.GetAddressesChangedSince(null, fromUtc, accountGetOptions))
			{
				try
				{
					if (dalverenAddress.IsBillingAddress)
					{
						//
						// Find by GUID:
						var vismaInvoiceAddress = new CustomerInvoiceAddress();
						vismaInvoiceAddress.DalverenGUID = dalverenAddress.GUID;
						if (Visma.GetCustomerInvoiceAddress(vismaInvoiceAddress))
						{
							if (AccountMaster == TransferParty.Dalveren3)
							{
								if (SetVismaInvoiceAddressValues(dalverenAddress, vismaInvoiceAddress, false))
								{
									LogUpdatingItem("customer's invoice address", vismaInvoiceAddress.InvoiceAdress1, TransferParty.VismaGlobal, EventID.GlobalUpdate_Address);
									Visma.UpdateCustomerInvoiceAddress(vismaInvoiceAddress);
								}
							}
						}
						else
						{
							// Find customer by CompanyId:
							var vismaCustomer = GetVismaCustomerByCompanyGUID(dalverenAddress.CompanyGUID);

							// No customer means that the company has no linked account yet, and
							// the billing address is then skipped without an error.
							if (vismaCustomer != null)
							{
								var defaultVismaInvoiceAddress = Visma.GetDefaultCustomerInvoiceAddressByCustomerNo(vismaCustomer.CustomerNo.GetValueOrDefault());

								//DLV-1436 If default invoiceaddress exists then, update it with values from Dalveren3
								if(defaultVismaInvoiceAddress != null 
									&& string.IsNullOrEmpty(defaultVismaInvoiceAddress.DalverenGUID)
									&& string.IsNullOrEmpty(defaultVismaInvoiceAddress.InvoiceAdress1)
									&& string.IsNullOrEmpty(defaultVismaInvoiceAddress.InvoiceAdress2)
									&& string.IsNullOrEmpty(defaultVismaInvoiceAddress.InvoiceAdress3)
									&& string.IsNullOrEmpty(defaultVismaInvoiceAddress.InvoiceAdressContactName)
									&& string.IsNullOrEmpty(defaultVismaInvoiceAddress.InvoiceAdressEmail)
									&& string.IsNullOrEmpty(defaultVismaInvoiceAddress.InvoiceAdressPostCode)
									&& string.IsNullOrEmpty(defaultVismaInvoiceAddress.InvoiceAdressPostoffice))
								{
									// The default is taken over only when it is unlinked and every
									// checked field is empty. Its name is not checked, so a
									// default holding only InvoiceAdressName still counts as
									// blank. The customer's own address fields are overwritten
									// with this address as well.
									vismaInvoiceAddress = defaultVismaInvoiceAddress;
									vismaCustomer.Address1 = dalverenAddress.Addressline;
									vismaCustomer.Address2 = dalverenAddress.Addressline2;													
									vismaCustomer.Address3 = dalverenAddress.Addressline3;
									vismaCustomer.PostCode = dalverenAddress.PostalCode;								
									vismaCustomer.PostOffice = dalverenAddress.City;
									if (string.IsNullOrEmpty(vismaCustomer.Telephone))
									{
										vismaCustomer.Telephone = dalverenAddress.Phone;
									}
									vismaCustomer.CountryNo = MapCountryCode2ToCountryNo(dalverenAddress.CountryCode);
								
									// The customer is saved first, and only then its invoice
									// address, which is the same object as
									// defaultVismaInvoiceAddress.
									Visma.UpdateCustomer(vismaCustomer);// DLV-1429 default invoice address always has invoice address number 0.
									
									if (SetVismaInvoiceAddressValues(dalverenAddress, vismaInvoiceAddress, true))
									{
										LogUpdatingItem("customer's invoice address", vismaCustomer.Name + ": " + defaultVismaInvoiceAddress.InvoiceAdress1, TransferParty.VismaGlobal, EventID.GlobalUpdate_Address);
										Visma.UpdateCustomerInvoiceAddress(defaultVismaInvoiceAddress);
									}
								}
								else
								{
									//
									// Add Visma Global invoice address:
									vismaInvoiceAddress.InvoiceAdressCustomerNo = vismaCustomer.CustomerNo;
									vismaInvoiceAddress.InvoiceAdressName = string.IsNullOrEmpty(vismaCustomer.InvoiceName1) ? vismaCustomer.Name : vismaCustomer.InvoiceName1;
									
									if (SetVismaInvoiceAddressValues(dalverenAddress, vismaInvoiceAddress, true))
									{
										LogAddingItem("customer's invoice address", vismaCustomer.Name + ": " + vismaInvoiceAddress.InvoiceAdress1, TransferParty.VismaGlobal, EventID.GlobalAdd_Address);
										Visma.AddCustomerInvoiceAddress(vismaInvoiceAddress);
									}
								}
							}
						}
					}
					else
					{
						var vismaDeliveryAddress = new CustomerDeliveryAddress();
						vismaDeliveryAddress.DalverenGUID = dalverenAddress.GUID;
						if (Visma.GetCustomerDeliveryAddress(vismaDeliveryAddress))
						{
							if (AccountMaster == TransferParty.Dalveren3)
							{
								if (SetVismaDeliveryAddressValues(dalverenAddress, vismaDeliveryAddress, false))
								{
									LogUpdatingItem("customer's delivery address", vismaDeliveryAddress.DeliveryAddress1, TransferParty.VismaGlobal, EventID.GlobalUpdate_Address);
									Visma.UpdateCustomerDeliveryAddress(vismaDeliveryAddress);
								}
							}
						}
						else
						{
							//
							// Add Visma Global delivery address:
							var vismaCustomer = GetVismaCustomerByCompanyGUID(dalverenAddress.CompanyGUID);
							if (vismaCustomer == null)
							{
								// Skipping here is quiet: a delivery address of a company without
								// a customer is neither logged nor reported.
								continue;
							}
							vismaDeliveryAddress.CustomerNo = vismaCustomer.CustomerNo;
							vismaDeliveryAddress.DeliveryName = vismaCustomer.Name;
							if (SetVismaDeliveryAddressValues(dalverenAddress, vismaDeliveryAddress, true))
							{
								LogAddingItem("customer's delivery address", vismaCustomer.Name + ": " + vismaDeliveryAddress.DeliveryAddress1, TransferParty.VismaGlobal, EventID.GlobalAdd_Address);
								Visma.AddCustomerDeliveryAddress(vismaDeliveryAddress);
							}
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer address ('{0}') to Global", dalverenAddress.Addressline);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// Each changed invoice address is handled with no company GUID, so the company is found
		/// through the address's customer number.
		/// </summary>
		private void TransferVismaInvoiceAddresses(DateTime fromUtc)
		{
			//
			// Transfer Global CustomerInvoiceAddress with LastModified from given @fromUtc
			var vismaInvoiceAddresses = Visma.GetCustomerInvoiceAddressesChangedSince(fromUtc, AccountMaster == TransferParty.VismaGlobal);
			foreach (var vismaAddress in vismaInvoiceAddresses)
			{
				try
				{
					TransferVismaInvoiceAddress(vismaAddress, null);
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer invoice address ('{0}') to Dalveren", vismaAddress.InvoiceAdress1);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// An address without a GUID, or one whose GUID no longer resolves, is created on the
		/// Dalveren side and its new GUID is written back to Global. A linked address is updated
		/// only when Global is the account master.
		/// </summary>
		private void TransferVismaInvoiceAddress(CustomerInvoiceAddress vismaAddress, string dalverenCompanyGuid)
		{
			Address dalverenAddress = null;
			if (!string.IsNullOrEmpty(vismaAddress.DalverenGUID))
			{
				//
				// Find address with GUID:
				dalverenAddress = Dalveren.GetAddressByGuid(vismaAddress.DalverenGUID);
			}
			if (dalverenAddress == null)
			{
				//
				// Add Address to Dalveren3:
				dalverenAddress = new Address
				{
					CompanyGUID = dalverenCompanyGuid
				};
				if (SetDalverenAddressValues(vismaAddress, dalverenAddress, true))
				{
					LogAddingItem("address", dalverenAddress.Addressline, TransferParty.Dalveren3, EventID.DalverenAdd_Address);
					dalverenAddress = Dalveren.AddNewAddress(dalverenAddress);
					vismaAddress.DalverenGUID = dalverenAddress.GUID;
					LogUpdatingItem("GUID of customer's invoice address", vismaAddress.InvoiceAdress1, TransferParty.VismaGlobal, EventID.GlobalUpdate_AddressGUID);
					Visma.UpdateCustomerInvoiceAddressGUID(vismaAddress);
				}
			}
			else
			{
				if (AccountMaster == TransferParty.VismaGlobal)
				{
					//
					// Update Address in Dalveren3:
					if (SetDalverenAddressValues(vismaAddress, dalverenAddress, false))
					{
						LogUpdatingItem("address", dalverenAddress.Addressline, TransferParty.Dalveren3, EventID.DalverenUpdate_Address);
						Dalveren.UpdateAddress(dalverenAddress);
					}
				}
				if (string.IsNullOrEmpty(vismaAddress.DalverenGUID))
				{
					//
					// Fix sync data:
					vismaAddress.DalverenGUID = dalverenAddress.GUID;
					LogUpdatingItem("GUID of customer's invoice address", vismaAddress.InvoiceAdress1, TransferParty.VismaGlobal, EventID.GlobalUpdate_AddressGUID);
					Visma.UpdateCustomerInvoiceAddressGUID(vismaAddress);
				}
			}
		}

		/// <summary>
		/// Delivery counterpart of TransferVismaInvoiceAddresses, with the same handling of
		/// failures for each item.
		/// </summary>
		private void TransferVismaDeliveryAddresses(DateTime fromUtc)
		{
			//
			// Transfer Global CustomerDeliveryAddress with LastModified from given @fromUtc
			var vismaDeliveryAddresses = Visma.GetCustomerDeliveryAddressesChangedSince(fromUtc, AccountMaster == TransferParty.VismaGlobal);
			foreach (var vismaAddress in vismaDeliveryAddresses)
			{
				try
				{
					TransferVismaDeliveryAddress(vismaAddress, null);
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer delivery address ('{0}') to Dalveren", vismaAddress.DeliveryAddress1);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// Follows the same add-or-update rules as TransferVismaInvoiceAddress, applied to delivery
		/// addresses.
		/// </summary>
		private void TransferVismaDeliveryAddress(CustomerDeliveryAddress vismaAddress, string dalverenCompanyGuid)
		{
			Address dalverenAddress = null;
			if (!string.IsNullOrEmpty(vismaAddress.DalverenGUID))
			{
				//
				// Find address with GUID:
				dalverenAddress = Dalveren.GetAddressByGuid(vismaAddress.DalverenGUID);
			}
			if (dalverenAddress == null)
			{
				//
				// Add Address to Dalveren3:
				dalverenAddress = new Address
				{
					CompanyGUID = dalverenCompanyGuid
				};
				if (SetDalverenAddressValues(vismaAddress, dalverenAddress, true))
				{
					LogAddingItem("address", dalverenAddress.Addressline, TransferParty.Dalveren3, EventID.DalverenAdd_Address);
					dalverenAddress = Dalveren.AddNewAddress(dalverenAddress);
					vismaAddress.DalverenGUID = dalverenAddress.GUID;
					LogUpdatingItem("GUID of customer's delivery address", vismaAddress.DeliveryAddress1, TransferParty.VismaGlobal, EventID.GlobalUpdate_AddressGUID);
					Visma.UpdateCustomerDeliveryAddressGUID(vismaAddress);
				}
			}
			else
			{
				if (AccountMaster == TransferParty.VismaGlobal)
				{
					//
					// Update Address in Dalveren3:
					if (SetDalverenAddressValues(vismaAddress, dalverenAddress, false))
					{
						LogUpdatingItem("address", dalverenAddress.Addressline, TransferParty.Dalveren3, EventID.DalverenUpdate_Address);
						Dalveren.UpdateAddress(dalverenAddress);
					}
				}
				if (string.IsNullOrEmpty(vismaAddress.DalverenGUID))
				{
					//
					// Fix sync data:
					vismaAddress.DalverenGUID = dalverenAddress.GUID;
					LogUpdatingItem("GUID of customer's delivery address", vismaAddress.DeliveryAddress1, TransferParty.VismaGlobal, EventID.GlobalUpdate_AddressGUID);
					Visma.UpdateCustomerDeliveryAddressGUID(vismaAddress);
				}
			}
		}

		/// <summary>
		/// Same rule as for accounts, master side first. Within the Global side, delivery addresses
		/// are handled before invoice addresses.
		/// </summary>
		private void TransferAddresses(DateTime fromUtc)
		{
			#region Dalveren3 Address transfer

			// order of transferring will affect to result
			if (AccountMaster == TransferParty.Dalveren3)
			{
				//
				// Transfer Addresses from Dalveren 3
				TransferDalverenAddresses(fromUtc);

				//
				// Transfer Addresses from Visma Global
				TransferVismaDeliveryAddresses(fromUtc);
				TransferVismaInvoiceAddresses(fromUtc);
			}
			else
			{
				//
				// Transfer Addresses from Visma Global
				TransferVismaDeliveryAddresses(fromUtc);
				TransferVismaInvoiceAddresses(fromUtc);

				//
				// Transfer Addresses from Dalveren 3
				TransferDalverenAddresses(fromUtc);
			}
			
			#endregion // Dalveren3 Address transfer
		}
		#endregion

		#endregion // Private account sync methods

		#region Private business unit sync methods
		#region Invoice transferring related methods and fields
		/// <summary>
		/// Built with only a Dalveren delegate, so GetVismaObjectByGuid returns nothing until
		/// GetVismaDepartmentByGUID has stored a found department with AddObject.
		/// </summary>
		private CacheForInvoice<BusinessUnit, Department> CachedBusinessUnitDepartments
		{
			get
			{
				if (_cachedBusinessUnitDepartments == null)
				{
					_cachedBusinessUnitDepartments = new CacheForInvoice<BusinessUnit, Department>(Dalveren.GetBusinessUnitByGuid);
				}
				return _cachedBusinessUnitDepartments;
			}
		}

		/// <summary>
		/// Returns the department's linked GUID when it has one. Otherwise, when adding is allowed,
		/// it looks for a business unit whose Code is the department number (department 40 is
		/// looked up by Code "40"), creates one if none exists, and writes the GUID back to the
		/// department.
		/// </summary>
		private string MapDepartmentNoToBusinessUnitGuid(int departmentNo, bool addBusinessUnit)
		{
			//
			// Load department from Visma Global:
			var vismaDepartment = Visma.GetDepartmentByNo(departmentNo);
			if (vismaDepartment == null)
			{
				return null;
			}
			if (!string.IsNullOrEmpty(vismaDepartment.DalverenGUID))
			{
				return vismaDepartment.DalverenGUID;
			}
			if (addBusinessUnit)
			{
				//
				// Try to find BusinessUnit with Code:
				var dalverenBusinessUnit = Dalveren.GetBusinessUnitByCode(departmentNo.ToString());
				if (dalverenBusinessUnit == null)
				{
					dalverenBusinessUnit = CreateBusinessUnit(vismaDepartment);
					LogAddingItem("business unit", dalverenBusinessUnit.Name, TransferParty.Dalveren3, EventID.DalverenAdd_BusinessUnit);
					dalverenBusinessUnit = Dalveren.AddNewBusinessUnit(dalverenBusinessUnit);
				}
				if (dalverenBusinessUnit != null)
				{
					//
					// Fix Sync data:
					vismaDepartment.DalverenGUID = dalverenBusinessUnit.GUID;
					LogUpdatingItem("GUID of department", vismaDepartment.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Department_BusinessUnitGUID);
					Visma.UpdateDepartmentGUID(vismaDepartment);
					return dalverenBusinessUnit.GUID;
				}
			}
			return null;
		}

		private int? MapBusinessUnitGuidToDepartmentNo(string dalverenBusinessUnitGUID, bool addDepartment, bool useCache = false)
		{
			var vismaDepartment = GetVismaDepartmentByGUID(dalverenBusinessUnitGUID, addDepartment, useCache);
			if (vismaDepartment != null)
			{
				return vismaDepartment.DepNo;
			}
			return null;
		}

		/// <summary>
		/// Tries the cache, then a GUID probe against Global, caching a department that is found.
		/// When adding is allowed, a department is created from the business unit; that new
		/// department is not cached, so a later cached lookup asks Global again.
		/// </summary>
		private Department GetVismaDepartmentByGUID(string dalverenBusinessUnitGUID, bool addDepartment, bool useCache = false)
		{
			if (string.IsNullOrEmpty(dalverenBusinessUnitGUID))
			{
				return null;
			}
			Department vismaDepartment;
			if (useCache)
			{
				vismaDepartment = CachedBusinessUnitDepartments.GetVismaObjectByGuid(dalverenBusinessUnitGUID);
				if (vismaDepartment != null)
				{
					return vismaDepartment;
				}
			}
			vismaDepartment = new Department();
			vismaDepartment.DalverenGUID = dalverenBusinessUnitGUID;
			if (Visma.GetDepartment(vismaDepartment))
			{
				if (useCache)
				{
					CachedBusinessUnitDepartments.AddObject(dalverenBusinessUnitGUID, vismaDepartment);
				}
				return vismaDepartment;
			}
			if (addDepartment)
			{
				//
				// Search BusinessUnit from Dalveren with GUID:
				var dalverenBusinessUnit = useCache ? CachedBusinessUnitDepartments.GetDalverenObjectByGuid(dalverenBusinessUnitGUID) : Dalveren.GetBusinessUnitByGuid(dalverenBusinessUnitGUID, false);
				if (dalverenBusinessUnit != null)
				{
					SetDepartmentValues(dalverenBusinessUnit, vismaDepartment, true);
					LogAddingItem("department", vismaDepartment.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Department);
					Visma.AddDepartment(vismaDepartment);
					return vismaDepartment;
				}
			}
			return null;
		}

		private void SetDepartmentValues(BusinessUnit dalverenBusinessUnit, Department department, bool updateAll)
		{
			if (dalverenBusinessUnit == null)
			{
				throw new ArgumentNullException("dalverenBusinessUnit");
			}
			if (department == null)
			{
				throw new ArgumentNullException("department");
			}
			// Copies the business unit's name, active state and GUID; the department number is
			// left for Global to assign when the department is added.
			department.Name = dalverenBusinessUnit.Name;
			department.InActiveYesNo = (short?)(dalverenBusinessUnit.IsActive ? 0 : 1);
			//
			// Update sync data:
			department.DalverenGUID = dalverenBusinessUnit.GUID;
		}

		private void SetBusinessUnitValues(Department department, BusinessUnit dalverenBusinessUnit, bool updateAll)
		{
			if (dalverenBusinessUnit == null)
			{
				throw new ArgumentNullException("dalverenBusinessUnit");
			}
			if (department == null)
			{
				throw new ArgumentNullException("department");
			}
			// A department without a number gives an empty Code.
			dalverenBusinessUnit.Code = department.DepNo.ToString();
			dalverenBusinessUnit.Name = department.Name;
			dalverenBusinessUnit.IsActive = (department.InActiveYesNo ?? 0) == 0;
		}

		private BusinessUnit CreateBusinessUnit(Department vismaDepartment)
		{
			var dalverenBusinessUnit = new BusinessUnit();
			SetBusinessUnitValues(vismaDepartment, dalverenBusinessUnit, true);
			return dalverenBusinessUnit;
		}

		/// <summary>
		/// Pushes changed business units to Global. A numeric Code is used as the department number
		/// in the probe: Code "40" probes department 40 together with the GUID, while a code that
		/// is not numeric probes by GUID only. After adding, a Code that differs from the assigned
		/// DepNo is overwritten with it.
		/// </summary>
		private void TransferDalverenBusinessUnits(DateTime fromUtc)
		{
			//
			// Transfer DALVEREN BusinessUnits:
			var getOptions = BusinessUnitGetOptions.IsInactive | BusinessUnitGetOptions.MappedToDepartment;
			if (BusinessUnitMaster != TransferParty.Dalveren3)
			{
				getOptions |= BusinessUnitGetOptions.SkipOwnDataSync;
			}
			foreach (var dalverenBusinessUnit in Dalveren.GetBusinessUnitsChangedSince(fromUtc, getOptions))
			{
				try
				{
					var vismaDepartment = new Department();
					if (!string.IsNullOrEmpty(dalverenBusinessUnit.Code))
					{
						var depNo = 0;
						if (int.TryParse(dalverenBusinessUnit.Code, out depNo))
						{
							vismaDepartment.DepNo = depNo;
						}
					}
					vismaDepartment.DalverenGUID = dalverenBusinessUnit.GUID;
					if (Visma.GetDepartment(vismaDepartment))
					{
						//
						// Update one way only:
						if (BusinessUnitMaster == TransferParty.Dalveren3)
						{
							SetDepartmentValues(dalverenBusinessUnit, vismaDepartment, true);
							LogUpdatingItem("department", vismaDepartment.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Department);
							Visma.UpdateDepartment(vismaDepartment);
						}
					}
					else
					{
						//
						// Add Department:
						SetDepartmentValues(dalverenBusinessUnit, vismaDepartment, true);
						LogAddingItem("department", vismaDepartment.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Department);
						Visma.AddDepartment(vismaDepartment);
						if (string.IsNullOrEmpty(dalverenBusinessUnit.Code) || dalverenBusinessUnit.Code != vismaDepartment.DepNo.ToString())
						{
							//
							// Fix business unit's Code:
							dalverenBusinessUnit.Code = vismaDepartment.DepNo.ToString();
							LogUpdatingItem("code of business unit", dalverenBusinessUnit.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_BusinessUnit_Code);
							this.Dalveren.UpdateBusinessUnit(dalverenBusinessUnit);
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer business unit (Code:'{0}' Name:'{1}') to Global", dalverenBusinessUnit.Code,
						dalverenBusinessUnit.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// Pulls changed departments into Dalveren, matching by GUID or, when there is none, by the
		/// department number as Code. New business units get their GUID written back, and existing
		/// ones are overwritten only when Global is the business unit master.
		/// </summary>
		private void TransferVismaDepartments(DateTime fromUtc)
		{
			//
			// Transfer Global Departments with LastModified from given @fromUtc
			var vismaDepartments = Visma.GetDepartmentsChangedSince(fromUtc, BusinessUnitMaster == TransferParty.VismaGlobal);
			foreach (var vismaDepartment in vismaDepartments)
			{
				try
				{
					BusinessUnit dalverenBusinessUnit = null;
					if (!string.IsNullOrEmpty(vismaDepartment.DalverenGUID))
					{
						dalverenBusinessUnit = Dalveren.GetBusinessUnitByGuid(vismaDepartment.DalverenGUID);
					}
					else
					{
						dalverenBusinessUnit = Dalveren.GetBusinessUnitByCode(vismaDepartment.DepNo.ToString());
					}
					if (dalverenBusinessUnit == null)
					{
						//
						// Transfer Global Department to DALVEREN BusinessUnit:
						dalverenBusinessUnit = CreateBusinessUnit(vismaDepartment);

						LogAddingItem("business unit", dalverenBusinessUnit.Name, TransferParty.Dalveren3, EventID.DalverenAdd_BusinessUnit);
						dalverenBusinessUnit = this.Dalveren.AddNewBusinessUnit(dalverenBusinessUnit);
						//
						// Sync data:
						vismaDepartment.DalverenGUID = dalverenBusinessUnit.GUID;
						LogUpdatingItem("GUID of department", vismaDepartment.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Department_BusinessUnitGUID);
						Visma.UpdateDepartmentGUID(vismaDepartment);
					}
					else
					{
						if (BusinessUnitMaster == TransferParty.VismaGlobal)
						{
							SetBusinessUnitValues(vismaDepartment, dalverenBusinessUnit, false);
							LogUpdatingItem("business unit", dalverenBusinessUnit.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_BusinessUnit);
							this.Dalveren.UpdateBusinessUnit(dalverenBusinessUnit);
						}
						if (string.IsNullOrEmpty(vismaDepartment.DalverenGUID))
						{
							vismaDepartment.DalverenGUID = dalverenBusinessUnit.GUID;
							LogUpdatingItem("GUID of department", vismaDepartment.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Department_BusinessUnitGUID);
							Visma.UpdateDepartmentGUID(vismaDepartment);
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer department (Number:'{0}' Name:'{1}') to Dalveren", vismaDepartment.DepNo, vismaDepartment.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// The master side runs first, then the other side, as for the other entities.
		/// </summary>
		private void TransferBusinessUnits(DateTime fromUtc)
		{
			#region Dalveren3 BusinessUnit transfer
			// order of transferring will affect to result

			// Transfer BusinessUnits from Dalveren 3
			if (BusinessUnitMaster == TransferParty.Dalveren3)
			{
				TransferDalverenBusinessUnits(fromUtc);
			}
			//
			// Transfer Global Departments with LastModified from given @fromUtc
			TransferVismaDepartments(fromUtc);

			//
			// Transfer BusinessUnits from Dalveren 3
			if (BusinessUnitMaster == TransferParty.VismaGlobal)
			{
				TransferDalverenBusinessUnits(fromUtc);
			}
			#endregion // Dalveren3 BusinessUnit transfer
		}
		#endregion
		#endregion // Private business unit sync methods

		#region Private project sync methods
		/// <summary>
		/// Same parsing as the customer type list: comma-separated numbers, empty parts skipped,
		/// and anything else throws.
		/// </summary>
		private ICollection<long> TransferrableProjectTypeNos
		{
			get
			{
				var value = Configuration.TransferrableProjectTypeNos;
				var result = new List<long>();
				if (value != null)
				{
					foreach (var projectTypeNo in value.Split(','))
					{
						if (!string.IsNullOrEmpty(projectTypeNo))
						{
							result.Add(long.Parse(projectTypeNo));
						}
					}
				}
				return result;
			}
		}

		/// <summary>
		/// An empty list lets every project through. A project without a type is tested as 0.
		/// </summary>
		private bool CanTransferVismaProject(Project project)
		{
			var nos = TransferrableProjectTypeNos;
			if (nos.Count == 0)
			{
				return true;
			}
			return nos.Contains(project.ProjectType ?? 0);
		}

		#region Invoice transferring related methods and fields
		private CacheForInvoice<Case, Project> CachedCaseProjects
		{
			get
			{
				if (_cachedCaseProjects == null)
				{
					_cachedCaseProjects = new CacheForInvoice<Case, Project>(Dalveren.GetCaseByGuid);
				}
				return _cachedCaseProjects;
			}
		}
		#endregion

		/// <summary>
		/// A missing value, or one that is not a number, gives null, which turns off mapping
		/// between internal cases and the project category. Unlike the type lists, a bad value does
		/// not throw.
		/// </summary>
		private int? CaseIsInternalProjectCategoryNo
		{
			get
			{
				var value = Configuration.CaseIsInternalProjectCategoryNo;
				if (value == null) return null;
				int result;
				if (int.TryParse(value, out result))
				{
					return result;
				}
				return null;
			}
		}

		private string CaseSalesStatusName
		{
			get
			{
				return Configuration.Dalveren3CaseSalesStatus ?? string.Empty;
			}
		}

		/// <summary>
		/// Gives a project number for a case GUID. With addProject set it may create the project on
		/// the Global side first.
		/// </summary>
		private int? MapCaseGuidToProjectNo(string dalverenCaseGUID, bool addProject, bool useCache = false)
		{
			var vismaProject = GetVismaProjectByGUID(dalverenCaseGUID, addProject, useCache);
			if (vismaProject != null)
			{
				return vismaProject.ProjectNo;
			}
			return null;
		}

		/// <summary>
		/// Tries the cache, then a GUID probe against Global. When adding is allowed, it builds the
		/// project from the case and adds it. A project added here is not cached, but it is
		/// returned directly.
		/// </summary>
		private Project GetVismaProjectByGUID(string dalverenCaseGUID, bool addProject, bool useCache = false)
		{
			if (string.IsNullOrEmpty(dalverenCaseGUID))
			{
				return null;
			}
			Project vismaProject;
			if (useCache)
			{
				vismaProject = CachedCaseProjects.GetVismaObjectByGuid(dalverenCaseGUID);
				if (vismaProject != null)
				{
					return vismaProject;
				}
			}
			vismaProject = new Project();
			vismaProject.DalverenGUID = dalverenCaseGUID;
			if (Visma.GetProject(vismaProject))
			{
				if (useCache)
				{
					CachedCaseProjects.AddObject(dalverenCaseGUID, vismaProject);
				}
				return vismaProject;
			}
			if (addProject)
			{
				//
				// Search Case from Dalveren with GUID:
				var dalverenCase = useCache ? CachedCaseProjects.GetDalverenObjectByGuid(dalverenCaseGUID) : Dalveren.GetCaseByGuid(dalverenCaseGUID);
				if (dalverenCase != null)
				{
					SetVismaProjectValues(dalverenCase, vismaProject);
					LogAddingItem("project", vismaProject.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Project);
					Visma.AddProject(vismaProject, CaseMaster == TransferParty.VismaGlobal);
					return vismaProject;
				}
			}
			return null;
		}

		/// <summary>
		/// Copies a case onto a project. It returns false only when no customer can be found or
		/// created for the case's account. On the way it may create a customer, a department or the
		/// customer's contacts on the Global side. ProjectNo is set from CaseNumber before the
		/// customer check.
		/// </summary>
		private bool SetVismaProjectValues(Case dalverenCase, Project vismaProject)
		{
			if (dalverenCase == null)
			{
				throw new ArgumentNullException("dalverenCase");
			}
			if (vismaProject == null)
			{
				throw new ArgumentNullException("vismaProject");
			}
			vismaProject.ProjectNo = (int?)dalverenCase.CaseNumber;
			//
			// Find CustomerNo:
			var vismaCustomer = GetOrAddCustomerByAccountGUID(dalverenCase.AccountGUID);
			if (vismaCustomer == null)
			{
				return false;
			}
			vismaProject.CustomerNo = vismaCustomer.CustomerNo;
			vismaProject.Name = dalverenCase.Name;
			vismaProject.IncomeEstimate = (double?)dalverenCase.ExpectedValue;
			vismaProject.InActiveYesNo = (short?)(dalverenCase.IsClosed ? 1 : 0);
			vismaProject.DalverenGUID = dalverenCase.GUID;

			if (dalverenCase.IsInternal)
			{
				if (CaseIsInternalProjectCategoryNo.HasValue)
				{
					vismaProject.ProjectCategoryNo = CaseIsInternalProjectCategoryNo;
				}
			}
			var contact = Visma.GetContactByDalverenGUID(dalverenCase.ContactGUID);
			if (contact != null)
			{
				vismaProject.ContactNo = contact.ContactNo;
			}

			var pmEmployeeNoSet = false;
			if (!string.IsNullOrEmpty(dalverenCase.CaseOwnerUserGUID))
			{
				var vismaEmployee = new Employee();
				vismaEmployee.DalverenGUID = dalverenCase.CaseOwnerUserGUID;
				if (Visma.GetEmployee(vismaEmployee))
				{
					vismaProject.PMEmployeeNo = vismaEmployee.EmployeeNo;
					pmEmployeeNoSet = true;
				}
			}
			int caseOwnerUserCode;
			// The case owner's user code is the fallback. For example, if the owner GUID has no
			// employee but CaseOwnerUserCode is "15" and employee 15 exists, the project manager
			// becomes employee 15.
			if (!pmEmployeeNoSet && int.TryParse(dalverenCase.CaseOwnerUserCode, out caseOwnerUserCode) &&
				Visma.GetEmployeeByNo(caseOwnerUserCode) != null)
			{
				vismaProject.PMEmployeeNo = caseOwnerUserCode;
				pmEmployeeNoSet = true;
			}
			if (!string.IsNullOrEmpty(dalverenCase.BusinessUnitGUID))
			{
				var vismaDepartment = GetVismaDepartmentByGUID(dalverenCase.BusinessUnitGUID, true);
				if (vismaDepartment != null)
				{
					vismaProject.DepNo = vismaDepartment.DepNo;
				}
			}
			return true;
		}

		/// <summary>
		/// Copies a project onto a case and returns false when the case cannot be complete. That
		/// happens for a project without a customer, a customer that is unlinked, a project manager
		/// who is missing or unlinked, a department that is missing or unlinked, or no account for
		/// the currency. Fields set before such a check stay changed on the case object.
		/// </summary>
		private bool SetDalverenCaseValues(Project vismaProject, Case dalverenCase, bool updateAll)
		{
			if (dalverenCase == null)
			{
				throw new ArgumentNullException("dalverenCase");
			}
			if (vismaProject == null)
			{
				throw new ArgumentNullException("vismaProject");
			}
			// Only a case that is new and has no sales process gets one: the configured status
			// name first, compared ignoring case, and otherwise the first process marked as won.
			if (string.IsNullOrEmpty(dalverenCase.GUID) && string.IsNullOrEmpty(dalverenCase.SalesProcessGUID))
			{
				var salesProcesses = Dalveren.GetSalesProcesses();
				var salesStatusName = CaseSalesStatusName;
				if (salesStatusName.Length > 0)
				{
					foreach (var salesProcess in salesProcesses)
					{
						if (string.Equals(salesProcess.Name, salesStatusName, StringComparison.OrdinalIgnoreCase))
						{
							dalverenCase.SalesProcessGUID = salesProcess.GUID;
							break;
						}
					}
				}
				if (string.IsNullOrEmpty(dalverenCase.SalesProcessGUID))
				{
					foreach (var salesProcess in salesProcesses)
					{
						if (salesProcess.IsWon)
						{
							dalverenCase.SalesProcessGUID = salesProcess.GUID;
							break;
						}
					}
				}
			}
			dalverenCase.CaseNumber = vismaProject.ProjectNo;
			if (vismaProject.CustomerNo == 0 || vismaProject.CustomerNo == null)
			{
				//
				// Invalid project
				return false;
			}
			var vismaCustomer = Visma.GetCustomerByCustomerNo((int)vismaProject.CustomerNo);
			if (vismaCustomer == null || string.IsNullOrEmpty(vismaCustomer.DalverenGUID))
			{
				return false;
			}
			dalverenCase.AccountGUID = vismaCustomer.DalverenGUID;
			dalverenCase.Name = vismaProject.Name;
			dalverenCase.InternalName = vismaProject.Name;
			dalverenCase.ExpectedValue = (decimal?)vismaProject.IncomeEstimate;

			// The case takes the project's stored GUID, and the defaults for new cases below apply
			// whenever that GUID is empty.
			dalverenCase.GUID = vismaProject.DalverenGUID;
			dalverenCase.StartDate = vismaProject.StartTime.GetValueOrDefault();
			dalverenCase.IsClosed = ((vismaProject.InActiveYesNo ?? 0) == 0) ? false : true;
			if (string.IsNullOrEmpty(dalverenCase.GUID))
			{
				dalverenCase.UseDefaultProductsInWorkTimeEntry = true;
				dalverenCase.UseDefaultWorkTypes = true;
				dalverenCase.IsMileageBillable = true;
				dalverenCase.IsOtherTravelExpensesBillable = true;
				dalverenCase.IsDailyAllowanceBillable = true;
			}
			Entities.Currency vismaCurrency = null;
			// The customer's currency code wins. Only when there is none, and the case has no
			// currency yet, is the currency of the linked account used.
			if ((vismaCustomer.CurrencyNo ?? 0) != 0)
			{
				//
				// Use Customer's currency for the case:
				vismaCurrency = Visma.GetCurrencyByCurrencyNo((int)vismaCustomer.CurrencyNo);
			}
			if (vismaCurrency != null)
			{
				dalverenCase.CurrencyShortform = vismaCurrency.CurrencyCode;
			}
			else if (string.IsNullOrEmpty(dalverenCase.CurrencyGUID))
			{
				//
				// Use customer's currecny when creating the project:
				var account = Dalveren.GetAccountByGuid(vismaCustomer.DalverenGUID);
				if (account == null)
				{
					return false;
				}
				dalverenCase.CurrencyGUID = account.CurrencyGUID;
			}
			// The case is marked internal only when the project's category equals the configured
			// one; in every other case it is cleared.
			if ((vismaProject.ProjectCategoryNo != null) && CaseIsInternalProjectCategoryNo != null && (vismaProject.ProjectCategoryNo == CaseIsInternalProjectCategoryNo.Value))
			{
				dalverenCase.IsInternal = true;
			}
			else
			{
				dalverenCase.IsInternal = false;
			}
			if (vismaProject.ContactNo != null)
			{
				//
				// Get contact:
				var vismaContact = Visma.GetContactByContactNo((int)vismaProject.ContactNo);
				if (vismaContact != null)
				{
					//
					// Set DalverenGUID in Case:
					dalverenCase.ContactGUID = vismaContact.DalverenGUID;
				}
			}
			//
			// Get employee:
			if ((vismaProject.PMEmployeeNo ?? 0) == 0)
			{
				return false;
			}
			var vismaEmployee = Visma.GetEmployeeByNo((int)vismaProject.PMEmployeeNo);
			if (vismaEmployee == null || string.IsNullOrEmpty(vismaEmployee.DalverenGUID))
			{
				return false;
			}
			dalverenCase.CaseOwnerUserGUID = vismaEmployee.DalverenGUID;
			//
			// Get department / business unit:
			var businessUniutPropertySet = false;
			// The project's own department comes first, then the project manager's department.
			// Either one must be linked to a business unit, or the case is not written.
			if ((vismaProject.DepNo ?? 0) != 0)
			{
				var vismaDepartment = Visma.GetDepartmentByNo((int)vismaProject.DepNo);
				if(vismaDepartment == null)
				{
					return false;
				}
				if(string.IsNullOrEmpty(vismaDepartment.DalverenGUID))
				{
					//If BusinessUnit is in correctly named then it should be ignored andempty.							
					return false;					
				}
				dalverenCase.BusinessUnitGUID = vismaDepartment.DalverenGUID;
				businessUniutPropertySet = true;
			}
			if (!businessUniutPropertySet)
			{
				//
				// Use employee's department for the case:
				if ((vismaEmployee.DepNo ?? 0) == 0)
				{
					return false;
				}
				var vismaDepartment = Visma.GetDepartmentByNo((int)vismaEmployee.DepNo);
				if(vismaDepartment == null)
				{
					return false;
				}
				if(string.IsNullOrEmpty(vismaDepartment.DalverenGUID))
				{
					//If BusinessUnit is in correctly named then it should be ignored and empty.
					return false;	
				}
				dalverenCase.BusinessUnitGUID = vismaDepartment.DalverenGUID;
				businessUniutPropertySet = true;
			}
			return true;
		}

		/// <summary>
		/// Runs two queries, one for open and closed cases and one for open sales cases. A case
		/// returned by both is handled in each pass.
		/// </summary>
		private void TransferDalverenCases(DateTime fromUtc)
		{
			//
			// Transfer HistoryStatusOnly:
			var getOptions = CaseGetOptions.IsOpen | CaseGetOptions.IsClosed;
			if (CaseMaster != TransferParty.Dalveren3)
			{
				getOptions |= CaseGetOptions.SkipOwnDataSync;
			}
			var cases = Dalveren.GetCasesChangedSince(fromUtc, getOptions);
			foreach (var dalverenCase in cases)
			{
				TransferDalverenCase(dalverenCase);
			}

			//
			// Transfer Sales:
			getOptions = CaseGetOptions.IsOpen | CaseGetOptions.SalesOnly;
			if (CaseMaster != TransferParty.Dalveren3)
			{
				getOptions |= CaseGetOptions.SkipOwnDataSync;
			}
			cases = Dalveren.GetCasesChangedSince(fromUtc, getOptions);
			foreach (var dalverenCase in cases)
			{
				TransferDalverenCase(dalverenCase);
			}
		}

		/// <summary>
		/// Cases without a number are skipped. Existing projects are updated only when Dalveren is
		/// the case master, and closed cases are never added. When Global is the master and gives a
		/// new project a different number, the case is renumbered to it unless another case already
		/// has that number; for example, case 500 becomes 812.
		/// </summary>
		private void TransferDalverenCase(Case dalverenCase)
		{
			try
			{
				if (dalverenCase.CaseNumber == null)
				{
					//
					// Is template case perhaps, or internal sales that does not require a casenumber
					return;
				}
				//
				// Find Case by CaseNumber:
				var vismaProject = new Project();
				vismaProject.ProjectNo = (int?)dalverenCase.CaseNumber;
				vismaProject.DalverenGUID = dalverenCase.GUID;
				if (Visma.GetProject(vismaProject))
				{
					//
					// Update one way only:
					if (CaseMaster == TransferParty.Dalveren3 && SetVismaProjectValues(dalverenCase, vismaProject))
					{
						LogUpdatingItem("project", vismaProject.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Project);
						Visma.UpdateProject(vismaProject, CaseMaster == TransferParty.VismaGlobal);
					}
				}
				else if(!dalverenCase.IsClosed && SetVismaProjectValues(dalverenCase, vismaProject))
				{
					LogAddingItem("project", vismaProject.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Project);
					Visma.AddProject(vismaProject, CaseMaster == TransferParty.VismaGlobal);
					if (CaseMaster == TransferParty.VismaGlobal)
					{
						if (dalverenCase.CaseNumber.Value != vismaProject.ProjectNo.GetValueOrDefault())
						{
							if (Dalveren.GetCaseByNumber(vismaProject.ProjectNo) != null)
							{
								// The project already exists in Global at this point. The
								// exception only stops the case from being renumbered and reports
								// the clash through HandleException.
								throw new ApplicationException("Project number generated by Global conflicts with and existing Case number in Dalveren. Ensure that Dalveren Case numbering and Global Project numbering use different ranges. ProjectNo: " + vismaProject.ProjectNo);
							}
							dalverenCase.CaseNumber = vismaProject.ProjectNo;
							LogUpdatingItem("number of case", dalverenCase.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_Case_Number);
							this.Dalveren.UpdateCase(dalverenCase);
						}
					}
				}
			}
			catch (Exception e)
			{
				var message = string.Format("Could not transfer case (Number:'{0}' Name:'{1}') to Global", dalverenCase.CaseNumber,
					dalverenCase.Name);
				HandleException(e, message);
			}
		}

		/// <summary>
		/// Pulls changed projects into Dalveren, skipping project types that are not allowed, and
		/// matches them by GUID or else by number. Cases that SetDalverenCaseValues rejects are
		/// skipped without a log line.
		/// </summary>
		private void TransferVismaProjects(DateTime fromUtc)
		{
			//
			// Transfer Global Project with LastModified from given @fromUtc
			var projects = Visma.GetProjectsChangedSince(fromUtc, CaseMaster == TransferParty.VismaGlobal);
			foreach (var vismaProject in projects)
			{
				if (!CanTransferVismaProject(vismaProject))
				{
					continue;
				}
				try
				{
					Case dalverenCase = null;
					if (!string.IsNullOrEmpty(vismaProject.DalverenGUID))
					{
						dalverenCase = Dalveren.GetCaseByGuid(vismaProject.DalverenGUID);
					}
					else
					{
						dalverenCase = this.Dalveren.GetCaseByNumber(vismaProject.ProjectNo);
					}
					if (dalverenCase == null)
					{
						//
						// Transfer Global Project to Dalveren Case:
						dalverenCase = new Case();
						if (SetDalverenCaseValues(vismaProject, dalverenCase, true))
						{
							LogAddingItem("case", dalverenCase.Name, TransferParty.Dalveren3, EventID.DalverenAdd_Case);
							dalverenCase = this.Dalveren.AddNewCase(dalverenCase);
							//
							// Sync data:
							vismaProject.DalverenGUID = dalverenCase.GUID;
							LogUpdatingItem("GUID of project", vismaProject.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Project_CaseGUID);
							Visma.UpdateProjectGUID(vismaProject);
						}
					}
					else
					{
						if (CaseMaster == TransferParty.VismaGlobal)
						{
							if (SetDalverenCaseValues(vismaProject, dalverenCase, false))
							{
								LogUpdatingItem("case", dalverenCase.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_Case);
								this.Dalveren.UpdateCase(dalverenCase);
							}
						}
						if (string.IsNullOrEmpty(vismaProject.DalverenGUID))
						{
							vismaProject.DalverenGUID = dalverenCase.GUID;
							LogUpdatingItem("GUID of project", vismaProject.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Project_CaseGUID);
							Visma.UpdateProjectGUID(vismaProject);
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer project (Number:'{0}' Name:'{1}') to Dalveren", vismaProject.ProjectNo,
						vismaProject.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// The master side runs first, as for the other entities.
		/// </summary>
		private void TransferCases(DateTime fromUtc)
		{
			#region Dalveren3 Case transfer
			// order of transferring will affect to result

			// Transfer Cases from Dalveren 3
			if (CaseMaster == TransferParty.Dalveren3)
			{
				TransferDalverenCases(fromUtc);
			}

			//
			// Transfer Global Case with LastModified from given @fromUtc
			TransferVismaProjects(fromUtc);

			//
			// Transfer Cases from Dalveren 3
			if (CaseMaster == TransferParty.VismaGlobal)
			{
				TransferDalverenCases(fromUtc);
			}

			#endregion // Dalveren3 Case transfer
		}
		#endregion // Private project sync methods

		#region Private contact sync methods
		/// <summary>
		/// Matches by customer number and by contact name ignoring case, and returns the first
		/// entry found.
		/// </summary>
		private Entities.Contact GetContactFromCacheByContactName(int customerNo, string contactName)
		{
			foreach (var vismaContact in _cachedVismaGlobalContacts)
			{
				if ((vismaContact.CustomerNo != null) && (vismaContact.CustomerNo.Value == customerNo) && (string.Equals(vismaContact.Name, contactName, StringComparison.OrdinalIgnoreCase)))
				{
					return vismaContact;
				}
			}
			return null;
		}

		/// <summary>
		/// With useCache set, a contact found through the API is added to the list so that later
		/// rows of the same invoice find it locally. A miss is not remembered and is asked again
		/// next time.
		/// </summary>
		private int? MapContactNameToContactNo(int customerNo, string contactName, bool useCache = false)
		{
			Entities.Contact vismaContact;
			if (useCache)
			{
				vismaContact = GetContactFromCacheByContactName(customerNo, contactName);
				if (vismaContact != null)
				{
					return vismaContact.ContactNo;
				}
			}
			vismaContact = Visma.GetContactByContactName(customerNo, contactName);
			if (vismaContact != null)
			{
				if (useCache)
				{
					_cachedVismaGlobalContacts.Add(vismaContact);
				}
				return vismaContact.ContactNo;	
			}
			return null;
		}

		/// <summary>
		/// Fills a Global contact from a Dalveren contact. It returns false only when no customer
		/// can be found for the contact's account. Address lines and country are copied only when
		/// the contact has an address. For each communication type only the first non-empty value
		/// counts, so of two Email entries the first wins; Phone maps to InternalTelephone.
		/// </summary>
		private bool SetVismaContactValues(Dalveren3Api.Contact dalverenContact, Entities.Contact vismaContact, bool updateAll)
		{
			if (dalverenContact == null)
			{
				throw new ArgumentNullException("dalverenContact");
			}
			if (vismaContact == null)
			{
				throw new ArgumentNullException("vismaContact");
			}
			if ((vismaContact.CustomerNo ?? 0) == 0)
			{
				if (string.IsNullOrEmpty(dalverenContact.AccountGUID))
				{
					return false;
				}
				var vismaCustomer = Visma.GetCustomerByDalverenGUID(dalverenContact.AccountGUID);
				if (vismaCustomer == null)
				{
					return false;
				}
				vismaContact.CustomerNo = vismaCustomer.CustomerNo;
			}

			Address dalverenAddress = null;
			if (!string.IsNullOrEmpty(dalverenContact.AddressGUID))
			{
				dalverenAddress = Dalveren.GetAddressByGuid(dalverenContact.AddressGUID);
				if (dalverenAddress != null)
				{
					vismaContact.Address1 = dalverenAddress.Addressline;
					vismaContact.Address2 = dalverenAddress.Addressline2;
					vismaContact.Address3 = dalverenAddress.Addressline3;
					vismaContact.CountryNo = MapCountryCode2ToCountryNo(dalverenAddress.CountryCode);
				}
			}
			if (dalverenContact.CommunicationMethods != null)
			{
				var emailSet = false;
				var mobileTelephoneSet = false;
				var phoneSet = false;
				var faxSet = false;
				foreach (var communicationMethod in dalverenContact.CommunicationMethods)
				{
					if (!string.IsNullOrEmpty(communicationMethod.Value))
					{
						if (!emailSet && string.Compare(communicationMethod.Type, "Email", StringComparison.OrdinalIgnoreCase) == 0)
						{
							vismaContact.EmailAddress = communicationMethod.Value;
							emailSet = true;
						}
						else if (!mobileTelephoneSet && string.Compare(communicationMethod.Type, "Mobile", StringComparison.OrdinalIgnoreCase) == 0)
						{
							vismaContact.MobileTelephone = communicationMethod.Value;
							mobileTelephoneSet = true;
						}
						else if (!phoneSet && string.Compare(communicationMethod.Type, "Phone", StringComparison.OrdinalIgnoreCase) == 0)
						{
							vismaContact.InternalTelephone = communicationMethod.Value;
							phoneSet = true;
						}
						else if (!faxSet && string.Compare(communicationMethod.Type, "Fax", StringComparison.OrdinalIgnoreCase) == 0)
						{
							vismaContact.Telefax = communicationMethod.Value;
							faxSet = true;
						}
					}
				}
			}
			// The name is joined with a single space, so an empty first name leaves a leading
			// space before the last name.
			vismaContact.Name = dalverenContact.FirstName + " " + dalverenContact.LastName;
			vismaContact.InActiveYesNo = (short)(dalverenContact.IsActive ? 0 : 1);
			vismaContact.Titel = dalverenContact.JobTitle;
			//
			// Update sync data:
			vismaContact.DalverenGUID = dalverenContact.GUID;
			return true;
		}

		/// <summary>
		/// Entries whose Type is exactly equal (the comparison is case-sensitive) are replaced, and
		/// the new one is added at the end. For example [Email:a, Phone:b] plus Phone:c gives
		/// [Email:a, Phone:c]. An empty value leaves the existing entries as they are.
		/// </summary>
		private void AddCommunicationMethod(Dalveren3Api.Contact dalverenContact, string type, string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				var communicationMethod = new Dalveren3Api.Contact.CommunicationMethod();
				communicationMethod.Type = type;
				communicationMethod.Value = value;
				var items = new List<Dalveren3Api.Contact.CommunicationMethod>(dalverenContact.CommunicationMethods ?? new Dalveren3Api.Contact.CommunicationMethod[0]);
				items.RemoveAll(item => item.Type == type);
				items.Add(communicationMethod);
				dalverenContact.CommunicationMethods = items.ToArray();
			}
		}

		/// <summary>
		/// Fills a Dalveren contact from a Global contact. It returns false when no linked account
		/// can be found through the customer. The full name is split at its first space: "Alpha
		/// Beta Gamma" gives first name "Alpha" and last name "Beta Gamma", a single word "Beta"
		/// gives "?" and "Beta", and an empty name gives "?" and "?".
		/// </summary>
		private bool SetDalverenContactValues(Entities.Contact vismaContact, Dalveren3Api.Contact dalverenContact, bool updateAll)
		{
			if (dalverenContact == null)
			{
				throw new ArgumentNullException("dalverenContact");
			}
			if (vismaContact == null)
			{
				throw new ArgumentNullException("vismaContact");
			}
			if (string.IsNullOrEmpty(dalverenContact.AccountGUID))
			{
				if ((vismaContact.CustomerNo ?? 0) == 0)
				{
					return false;
				}
				var vismaCustomer = Visma.GetCustomerByCustomerNo(vismaContact.CustomerNo.Value);
				if (vismaCustomer == null || string.IsNullOrEmpty(vismaCustomer.DalverenGUID))
				{
					return false;
				}
				dalverenContact.AccountGUID = vismaCustomer.DalverenGUID;
			}
			AddCommunicationMethod(dalverenContact, "Email", vismaContact.EmailAddress);
			AddCommunicationMethod(dalverenContact, "Mobile", vismaContact.MobileTelephone);
			AddCommunicationMethod(dalverenContact, "Phone", vismaContact.InternalTelephone);
			AddCommunicationMethod(dalverenContact, "Fax", vismaContact.Telefax);
			var fullName = vismaContact.Name.Trim();
			if (string.IsNullOrEmpty(fullName))
			{
				dalverenContact.FirstName = "?";
				dalverenContact.LastName = "?";
			}
			else
			{
				var pos = fullName.IndexOf(' ');
				if (pos < 0)
				{
					dalverenContact.FirstName = "?";
					dalverenContact.LastName = fullName;
				}
				else
				{
					dalverenContact.FirstName = fullName.Substring(0, pos);
					dalverenContact.LastName = fullName.Substring(pos + 1);
				}
			}
			dalverenContact.IsActive = (vismaContact.InActiveYesNo ?? 0) == 0;
			dalverenContact.JobTitle = vismaContact.Titel;
			Dalveren3Api.Country dalverenCountry = null;
			// Language and time zone are filled only when they are empty, taking the defaults of
			// the contact's country.
			if (string.IsNullOrEmpty(dalverenContact.LanguageGUID) || string.IsNullOrEmpty(dalverenContact.TimeZoneGUID))
			{
				dalverenCountry = GetDalverenCountryByVismaCountryNo(vismaContact.CountryNo);
			}
			if (dalverenCountry != null)
			{
				if (string.IsNullOrEmpty(dalverenContact.LanguageGUID))
				{
					dalverenContact.LanguageGUID = dalverenCountry.DefaultLanguageGUID;
				}
				if (string.IsNullOrEmpty(dalverenContact.TimeZoneGUID))
				{
					dalverenContact.TimeZoneGUID = dalverenCountry.TimezoneGUID;
				}
			}
			return true;
		}

		/// <summary>
		/// Pushes changed contacts to Global. Contacts already linked by GUID are updated only when
		/// Dalveren is the account master, and missing ones are added when their account has a
		/// customer.
		/// </summary>
		private void TransferDalverenContacts(DateTime fromUtc)
		{
			//
			// DALVEREN Accounts that are changed from given UTC datetime:
			var getOptions = AccountGetOptions.IsNotInternal | AccountGetOptions.IsCustomer | AccountGetOptions.IsProspect | AccountGetOptions.IsInactive;
			if (AccountMaster != TransferParty.Dalveren3)
			{
				getOptions |= AccountGetOptions.SkipOwnDataSync;
			}
			foreach (var dalverenContact in Dalveren.GetContactsChangedSince(null, fromUtc, getOptions))
			{
				try
				{
					//
					// Try to find customer with GUID:
					var vismaContact = new Entities.Contact();
					vismaContact.DalverenGUID = dalverenContact.GUID;
					if (Visma.GetContact(vismaContact))
					{
						//
						// Update one way only:
						if (AccountMaster == TransferParty.Dalveren3)
						{
							if (SetVismaContactValues(dalverenContact, vismaContact, false))
							{
								LogUpdatingItem("contact", vismaContact.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Contact);
								Visma.UpdateContact(vismaContact);
							}
						}
					}
					else
					{
						//
						// Contact does not exist in Global yet.
						//
						// Transfer Dalveren3 contact to Global:
						if (SetVismaContactValues(dalverenContact, vismaContact, true))
						{
							LogAddingItem("contact", vismaContact.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Contact);
							Visma.AddContact(vismaContact);
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer contact (Name:'{0} {1}') to Global", dalverenContact.FirstName, dalverenContact.LastName);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// Each changed Global contact is handled with no account GUID, so the account is found
		/// through the contact's customer.
		/// </summary>
		private void TransferVismaContacts(DateTime fromUtc)
		{
			//
			// Transfer Global Contacts with LastModified from given @fromUtc
			var contacts = Visma.GetContactsChangedSince(fromUtc, AccountMaster == TransferParty.VismaGlobal);
			foreach (var vismaContact in contacts)
			{
				try
				{
					TransferVismaContact(vismaContact, null);
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer contact (Number:'{0}' Name:'{1}') to Dalveren",
						vismaContact.ContactNo, vismaContact.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// A contact without a GUID, or whose GUID no longer resolves, is created on the Dalveren
		/// side and its new GUID is written back. A linked contact is updated only when Global is
		/// the account master.
		/// </summary>
		private void TransferVismaContact(Entities.Contact vismaContact, string dalverenAccountGuid)
		{
			Dalveren3Api.Contact dalverenContact = null;
			if (!string.IsNullOrEmpty(vismaContact.DalverenGUID))
			{
				//
				// Find contact with GUID:
				dalverenContact = Dalveren.GetContactByGuid(vismaContact.DalverenGUID);
			}
			if (dalverenContact == null)
			{
				//
				// Contact does not exist in DALVEREN yet.
				//
				// Transfer Global contact to DALVEREN:
				dalverenContact = new Dalveren3Api.Contact { AccountGUID = dalverenAccountGuid };
				if (SetDalverenContactValues(vismaContact, dalverenContact, true))
				{
					LogAddingItem("contact", dalverenContact.FirstName + " " + dalverenContact.LastName, TransferParty.Dalveren3, EventID.DalverenAdd_Contact);
					dalverenContact = Dalveren.AddNewContact(dalverenContact);
					vismaContact.DalverenGUID = dalverenContact.GUID;
					LogUpdatingItem("GUID of contact", vismaContact.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_ContactGUID);
					Visma.UpdateContactGUID(vismaContact);
				}
			}
			else
			{
				if (AccountMaster == TransferParty.VismaGlobal)
				{
					//
					// Update one way only:
					if (SetDalverenContactValues(vismaContact, dalverenContact, false))
					{
						LogUpdatingItem("contact", dalverenContact.FirstName + " " + dalverenContact.LastName, TransferParty.Dalveren3, EventID.DalverenUpdate_Contact);
						Dalveren.UpdateContact(dalverenContact);
					}
				}
				if (string.IsNullOrEmpty(vismaContact.DalverenGUID))
				{
					//
					// Fix sync data:
					vismaContact.DalverenGUID = dalverenContact.GUID;
					LogUpdatingItem("GUID of contact", vismaContact.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_ContactGUID);
					Visma.UpdateContactGUID(vismaContact);
				}
			}
		}

		/// <summary>
		/// The master side runs first, then the other side.
		/// </summary>
		private void TransferContacts(DateTime fromUtc)
		{
			#region Dalveren3 Contact transfer
			// order of transferring will affect to result

			//
			// Transfer contacts from Dalveren 3
			if (AccountMaster == TransferParty.Dalveren3)
			{
				TransferDalverenContacts(fromUtc);
			}

			//
			// Transfer contacts from Visma Global
			TransferVismaContacts(fromUtc);

			//
			// Transfer contacts from Dalveren 3
			if (AccountMaster == TransferParty.VismaGlobal)
			{
				TransferDalverenContacts(fromUtc);
			}
			#endregion // Dalveren3 Contact transfer
		}
		#endregion // Private contact sync methods

		#region Private cost sync methods
		/// <summary>
		/// A missing or unparseable value gives 100, so the full amount is used. decimal.TryParse
		/// here uses the current culture, so whether "12.5" or "12,5" is accepted depends on that
		/// culture.
		/// </summary>
		public decimal CostSalesValuePercentage
		{
			get
			{
				var value = Configuration.CostSalesValuePercentage;
				decimal result;
				if (value != null && decimal.TryParse(value, out result))
				{
					return result;
				}
				return 100m;
			}
		}

		public string CostTransferProductCode
		{
			get
			{
				return Configuration.CostTransferProductCode;
			}
		}

		/// <summary>
		/// Voucher types and ledger account numbers are parsed again on each access, and
		/// TransferVismaGLAccountTransactions reads both once for every transaction.
		/// </summary>
		public ICollection<long> CostTransferVoucherTypesNos
		{
			get
			{
				return ParseValues(Configuration.CostTransferVoucherTypes);
			}
		}

		public ICollection<long> CostTransferGLAccountNos
		{
			get
			{
				return ParseValues(Configuration.CostTransferGLAccountNos);
			}
		}

		/// <summary>
		/// Accepts single numbers and inclusive ranges separated by commas, with spaces allowed
		/// around both. For example "1, 5-7 ,10" gives 1, 5, 6, 7 and 10. A reversed range such as
		/// "9-3" adds nothing, and null gives an empty list. A part that is not a number throws.
		/// </summary>
		private List<long> ParseValues(string input)
		{
			var result = new List<long>();
			if (input == null)
			{
				input = string.Empty;
			}
			foreach (var part in input.Split(','))
			{
				var trimmed = part.Trim();
				if (!string.IsNullOrEmpty(trimmed))
				{
					var pos = trimmed.IndexOf('-');
					if (pos == -1)
					{
						result.Add(long.Parse(trimmed));
					}
					else
					{
						var start = long.Parse(trimmed.Remove(pos).TrimEnd()); // Remove trailing white space after start value.
						var end = long.Parse(trimmed.Substring(pos + 1).TrimStart()); // Remove leading white space before end value.
						for (var i = start; i <= end; i++)
						{
							result.Add(i);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Costs move in one direction only, from ledger transactions on the Global side to items
		/// on the Dalveren side.
		/// </summary>
		private void TransferCosts(DateTime fromUtc)
		{
			//
			// Transfer Global GLAccountTransactions with LastModified from given @fromUtc
			TransferVismaGLAccountTransactions(fromUtc);
		}

		/// <summary>
		/// A transaction is taken only if its voucher type and ledger account are both listed and
		/// it has a project. An empty list therefore lets nothing through, unlike the Transferrable
		/// lists. Items that already exist are never updated, and the GUID of a new item is written
		/// back to the transaction.
		/// </summary>
		private void TransferVismaGLAccountTransactions(DateTime fromUtc)
		{
			var vismaGLAccountTrasactions = Visma.GetGLAccountTransactionsChangedSince(fromUtc);
			foreach (var vismaGLAccountTransaction in vismaGLAccountTrasactions)
			{
				try
				{
					if (!CostTransferVoucherTypesNos.Contains(vismaGLAccountTransaction.VoucherTypeNo ?? 0) ||
						!CostTransferGLAccountNos.Contains(vismaGLAccountTransaction.GLAccountNo ?? 0) ||
						vismaGLAccountTransaction.ProjectNo.GetValueOrDefault() == 0)
					{
						continue;
					}

					Item dalverenItem = null;
					if (!string.IsNullOrEmpty(vismaGLAccountTransaction.DalverenGUID))
					{
						dalverenItem = Dalveren.GetItemByGuid(vismaGLAccountTransaction.DalverenGUID);
					}
					if (dalverenItem == null)
					{
						dalverenItem = new Item();
						if (SetDalverenItemValues(vismaGLAccountTransaction, dalverenItem, CostTransferProductCode))
						{
							LogAddingItem("item", dalverenItem.Name, TransferParty.Dalveren3, EventID.DalverenAdd_Item);
							dalverenItem = Dalveren.AddNewItem(dalverenItem);

							vismaGLAccountTransaction.DalverenGUID = dalverenItem.GUID;
							LogUpdatingItem("GUID of cost", vismaGLAccountTransaction.VoucherDate.ToString() + " " + vismaGLAccountTransaction.Description, TransferParty.VismaGlobal, EventID.GlobalUpdate_Cost_ItemGUID);
							Visma.UpdateGLAccountTransactionGUID(vismaGLAccountTransaction);
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer cost (VoucherDate:'{0}' Description:'{1}') to Dalveren", vismaGLAccountTransaction.VoucherDate, vismaGLAccountTransaction.Description);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// Builds an item for the project's case. It returns false when the project is missing or
		/// unlinked, and throws when the case or its currency cannot be loaded. A negative amount
		/// becomes quantity -1 with a positive cost. For example, amount -250 at rate 1.1 with 80
		/// percent gives cost 250, price 220 and base price 200.
		/// </summary>
		private bool SetDalverenItemValues(GLAccountTransaction vismaGLAccountTransaction, Item dalverenItem, string productCode)
		{
			if (dalverenItem == null)
			{
				throw new ArgumentNullException("dalverenItem");
			}
			if (vismaGLAccountTransaction == null)
			{
				throw new ArgumentNullException("vismaGLAccountTransaction");
			}

			if (vismaGLAccountTransaction.ProjectNo == null)
			{
				return false;
			}

			Project vismaProject = Visma.GetProjectByNo(vismaGLAccountTransaction.ProjectNo.Value);

			if (vismaProject == null)
			{
				return false;
			}

			if (string.IsNullOrEmpty(vismaProject.DalverenGUID))
			{
				return false;
			}

			dalverenItem.CaseGUID = vismaProject.DalverenGUID;

			var dalverenCase = Dalveren.GetCaseByGuid(vismaProject.DalverenGUID);
			if (dalverenCase == null)
			{
				throw new Dalveren3ToVismaGlobalException("Could not load case from Dalveren by Guid: " + vismaProject.DalverenGUID);
			}

			var currency = Dalveren.GetCurrencyByGuid(dalverenCase.CurrencyGUID);
			if (currency == null)
			{
				throw new Dalveren3ToVismaGlobalException("Could not load currency from Dalveren by Guid: " + dalverenCase.CurrencyGUID);
			}

			var salesValuePercentage = CostSalesValuePercentage / 100m;
			var value = (decimal)vismaGLAccountTransaction.Amount.GetValueOrDefault();
			if (value < 0)
			{
				dalverenItem.Quantity = -1;
				value = -value;
			}
			else
			{
				dalverenItem.Quantity = 1;
			}
			dalverenItem.Name = vismaGLAccountTransaction.Description;
			dalverenItem.Description = vismaGLAccountTransaction.Description;
			dalverenItem.EventDate = vismaGLAccountTransaction.VoucherDate;
			dalverenItem.UnitCost = value;
			dalverenItem.UnitPrice = value * currency.Rate * salesValuePercentage;
			// The item is billable only when the computed price is not zero, so a percentage of 0
			// makes every cost non-billable.
			dalverenItem.IsBillable = dalverenItem.UnitPrice.Value != 0;
			dalverenItem.UnitPriceInBaseCurrency = value * salesValuePercentage;
			dalverenItem.VAT = (decimal)vismaGLAccountTransaction.OutputVatPer;
			//dalverenItem.VatGUID ignored, leaving null for default vat.
			// Override if item has a product code:
			try
			{
				// Any failure here, including a product that is missing or a code that is empty,
				// is swallowed, and the item keeps the transaction's description as its name.
				var product = Dalveren.GetProductByCode(productCode);
				dalverenItem.ProductType = product.Type;
				dalverenItem.Name = product.Name;
				dalverenItem.ProductCode = product.Code;
			}
			catch (Exception) { }
			return true;
		}
		#endregion // Private cost sync methods

		#region Private invoice sync methods

		/// <summary>
		/// Keyed by country name; a name that finds no country is asked for again each time.
		/// </summary>
		private CacheForInvoice<Entities.Country> CachedVismaGlobalCountries
		{
			get
			{
				if (_cachedVismaGlobalCountries == null)
				{
					_cachedVismaGlobalCountries = new CacheForInvoice<Entities.Country>(Visma.GetCountryByName);
				}
				return _cachedVismaGlobalCountries;
			}
		}

		private int? MapCountryNameToCountryNo(string countryName, bool useCache = false)
		{
			var value = useCache ? CachedVismaGlobalCountries.GetObject(countryName) : Visma.GetCountryByName(countryName);
			if (value == null)
			{
				return null;
			}
			return value.CountryNo;
		}

		/// <summary>
		/// Not cached: every address or contact with a country code calls Global, and a code that
		/// cannot be mapped gives null.
		/// </summary>
		private int? MapCountryCode2ToCountryNo(string countryCode2)
		{
			Entities.Country vismaCountry = Visma.GetCountryByCode2(countryCode2);
			if (vismaCountry == null)
			{
				return null;
			}

			return vismaCountry.CountryNo;
		}

		private CacheForInvoice<Entities.Currency> CachedVismaGlobalCurrencies
		{
			get
			{
				if (_cachedVismaGlobalCurrencies == null)
				{
					_cachedVismaGlobalCurrencies = new CacheForInvoice<Entities.Currency>(Visma.GetCurrencyByCode);
				}
				return _cachedVismaGlobalCurrencies;
			}
		}

		/// <summary>
		/// With useCache set, currency lookups go through a dictionary keyed by code; a code with
		/// no match is asked for again each time.
		/// </summary>
		private int? MapCurrencyIsoCodeToCurrencyNo(string currencyShortForm, bool useCache = false)
		{
			var value = useCache ? CachedVismaGlobalCurrencies.GetObject(currencyShortForm) : Visma.GetCurrencyByCode(currencyShortForm);
			if (value == null)
			{
				return null;
			}
			return value.CurrencyNo;
		}

		/// <summary>
		/// Reads the configuration flag on each access, and SetVismaCustomerOrderLineValues reads
		/// it up to twice for every invoice row.
		/// </summary>
		private bool ShouldUseBusinessUnitOfCaseOnOrderLine
		{
			get
			{
				return ConfigurationUtil.GetConfigurationValueAsBoolean(Configuration.Dalveren3InvoiceRowBusinessUnitFromCase);
			}
		}

		private bool ShouldTransferInvoiceAttachment
		{
			get
			{
				return ConfigurationUtil.GetConfigurationValueAsBoolean(Configuration.TransferInvoiceAttachments);
			}
		}

		/// <summary>
		/// Fills an order header from an invoice. It returns with nothing set when the account has
		/// no customer. Department, project and employee are resolved through the caches, and the
		/// department and project may be created. NameContactNoInvoice is set from YourReference
		/// and then replaced by the receiver contact name when there is one.
		/// </summary>
		private void SetVismaCustomerOrderValues(Invoice dalverenInvoice, CustomerOrder vismaCustomerOrder, bool updateAll)
		{
			if (dalverenInvoice == null)
			{
				throw new ArgumentNullException("dalverenInvoice");
			}
			if (vismaCustomerOrder == null)
			{
				throw new ArgumentNullException("vismaCustomerOrder");
			}
			var vismaCustomer = GetVismaCustomerByAccountGUID(dalverenInvoice.AccountGUID, true);
			if (vismaCustomer == null)
			{
				return;
			}
			vismaCustomerOrder.CustomerNo = vismaCustomer.CustomerNo;
			vismaCustomerOrder.DepNo = MapBusinessUnitGuidToDepartmentNo(dalverenInvoice.BusinessUnitGUID, true, true);
			vismaCustomerOrder.LanguageNo = MapLanguageIsoCodeToLanguageNo(dalverenInvoice.LanguageCode, true);
			vismaCustomerOrder.CurrencyNo = MapCurrencyIsoCodeToCurrencyNo(dalverenInvoice.CurrencyShortform, true);

			var caseOfInvoice = CachedCaseProjects.GetDalverenObjectByGuid(dalverenInvoice.MainCaseGUID);
			if (caseOfInvoice != null)
			{
				vismaCustomerOrder.EmployeeNo = MapUserGuidToEmployeeNo(caseOfInvoice.CaseOwnerUserGUID, false, true); //Case owner is the pm
			}
			else
			{
				vismaCustomerOrder.EmployeeNo = null;
			}

			vismaCustomerOrder.OrderDate = dalverenInvoice.Date;
			vismaCustomerOrder.DeliveryDate = dalverenInvoice.Date;
			vismaCustomerOrder.TermsOfPayCustNo = MapPaymentTermDaysToTermsOfPayCustNo(dalverenInvoice.PaymentTerm, true);
			vismaCustomerOrder.OurRef = dalverenInvoice.OurReference;
			vismaCustomerOrder.NameContactNoInvoice = dalverenInvoice.YourReference;

			#region Invoice Addresses:
			//
			// Transfer addresses:
			vismaCustomerOrder.CustomerName = dalverenInvoice.ReceiverCustomerName;
			if (string.IsNullOrEmpty(dalverenInvoice.ReceiverContactName))
			{
				vismaCustomerOrder.NameContactNoInvoice = dalverenInvoice.YourReference;
			}
			else
			{
				vismaCustomerOrder.NameContactNoInvoice = dalverenInvoice.ReceiverContactName;
				vismaCustomerOrder.ContactNoInvoice = MapContactNameToContactNo(vismaCustomer.CustomerNo.Value, dalverenInvoice.ReceiverContactName, true);
			}
			// The receiver address is split on '\n' only, and only the first three lines are kept.
			// For "Street 1\r\nFloor 2" the first line keeps its trailing '\r'.
			var lines = (dalverenInvoice.ReceiverAddressline ?? string.Empty).Split('\n');
			vismaCustomerOrder.InvoiceAddress1 = lines.Length > 0 ? lines[0] : string.Empty;
			vismaCustomerOrder.InvoiceAddress2 = lines.Length > 1 ? lines[1] : string.Empty;
			vismaCustomerOrder.InvoiceAddress3 = lines.Length > 2 ? lines[2] : string.Empty;
			vismaCustomerOrder.InvoicePostCode = dalverenInvoice.ReceiverPostalCode;
			vismaCustomerOrder.InvoicePostOffice = dalverenInvoice.ReceiverCity;
			// The buyer's country code is used; when it is empty, the seller's code is used
			// instead.
			var countryCode = dalverenInvoice.BuyerOrganization.buyerPostalAddressDetails.countryCode;
			if(string.IsNullOrEmpty(countryCode))
			{
				countryCode = dalverenInvoice.SellerOrganization.sellerPostalAddressDetails.countryCode;
			}
			vismaCustomerOrder.InvoiceCountryNo = MapCountryCode2ToCountryNo(countryCode);
			#endregion

			vismaCustomerOrder.CustomerPurchaseNo = dalverenInvoice.OrderNumber;
			vismaCustomerOrder.ProjectNo = MapCaseGuidToProjectNo(dalverenInvoice.MainCaseGUID, true, true);
			// The VAT code is set to 0 only for tax-free invoices; otherwise it is left as it
			// already was.
			if (dalverenInvoice.InvoiceConfig.IsTaxFree)
			{
				vismaCustomerOrder.VATCode = 0;
			}
			vismaCustomerOrder.FreeText1 = dalverenInvoice.Notes;
			vismaCustomerOrder.FreeText2 = dalverenInvoice.NotesBeforeInvoiceRows;
			vismaCustomerOrder.FreeText3 = dalverenInvoice.NotesAfterInvoiceRows;
			vismaCustomerOrder.DalverenGUID = dalverenInvoice.GUID;
		}

		/// <summary>
		/// The article is chosen in this order: exactly one product, then travel expenses (one is
		/// mapped, several use the default travel article), then exactly one item's product, then
		/// the first hour's work type, and otherwise the default article. A default article that is
		/// missing throws, which fails the whole invoice.
		/// </summary>
		private void SetVismaCustomerOrderLineValues(InvoiceRow dalverenInvoiceRow, CustomerOrderLine vismaCustomerOrderLine)
		{
			vismaCustomerOrderLine.DalverenGUID = dalverenInvoiceRow.GUID;
			if ((dalverenInvoiceRow.ProductGUIDs != null) && dalverenInvoiceRow.ProductGUIDs.Length == 1)
			{
				vismaCustomerOrderLine.ArticleNo = MapProductGuidToArticleNo(dalverenInvoiceRow.ProductGUIDs[0], true, true);
			}
			else if ((dalverenInvoiceRow.TravelExpenseGUIDs != null) && (dalverenInvoiceRow.TravelExpenseGUIDs.Length > 0))
			{
				if (dalverenInvoiceRow.TravelExpenseGUIDs.Length == 1)
				{
					vismaCustomerOrderLine.ArticleNo = MapTravelExpenseGuidToArticleNo(dalverenInvoiceRow.TravelExpenseGUIDs[0], true, true);
				}
				else
				{
					vismaCustomerOrderLine.ArticleNo = GetArticleNoBySettingsKey(Configuration.VismaGlobalDefaultTravelExpenseArticleNo, "VismaGlobalDefaultTravelExpenseArticleNo", true);
				}
			}
			else if ((dalverenInvoiceRow.ItemGUIDs != null) && (dalverenInvoiceRow.ItemGUIDs.Length == 1))
			{
				var item = Dalveren.GetItemByGuid(dalverenInvoiceRow.ItemGUIDs[0]);
				var productGuid = item != null ? item.ProductGUID : null;
				vismaCustomerOrderLine.ArticleNo = MapProductGuidToArticleNo(productGuid, true, true);
			}
			else if ((dalverenInvoiceRow.HourGUIDs != null) && (dalverenInvoiceRow.HourGUIDs.Length > 0))
			{
				vismaCustomerOrderLine.ArticleNo = MapHourGuidToArticleNo(dalverenInvoiceRow.HourGUIDs[0], Configuration.VismaGlobalHourArticleNo, "VismaGlobalHourArticleNo", true, true);
			}
			else
			{
				vismaCustomerOrderLine.ArticleNo = GetArticleNoBySettingsKey(Configuration.VismaGlobalDefaultArticleNo,
					"VismaGlobalDefaultArticleNo", true);
			}

			if (!string.IsNullOrEmpty(dalverenInvoiceRow.MainCaseGUID))
			{
				vismaCustomerOrderLine.ProjectNo = MapCaseGuidToProjectNo(dalverenInvoiceRow.MainCaseGUID, true, true); // MainCaseGUID is empty with free articles.
			}

			var employee = GetVismaEmployeeByGUID(dalverenInvoiceRow.MainUserGUID, true, true);
			if (employee != null)
			{
				vismaCustomerOrderLine.EmployeeNo = employee.EmployeeNo;
				// By default the line takes its department from the employee. With the case
				// setting on, the case's business unit is used instead, and DepNo stays unset when
				// that department cannot be found.
				if (!ShouldUseBusinessUnitOfCaseOnOrderLine)
				{
					vismaCustomerOrderLine.DepNo = employee.DepNo; 
				}
			}
			if (ShouldUseBusinessUnitOfCaseOnOrderLine)
			{
				var caseOfInvoiceRow = CachedCaseProjects.GetDalverenObjectByGuid(dalverenInvoiceRow.MainCaseGUID);
				if (caseOfInvoiceRow != null)
				{
					var department = GetVismaDepartmentByGUID(caseOfInvoiceRow.BusinessUnitGUID, false, true);
					if (department != null)
					{
						vismaCustomerOrderLine.DepNo = department.DepNo;
					}
				}
			}
			vismaCustomerOrderLine.Name = dalverenInvoiceRow.articleName;
			vismaCustomerOrderLine.Quantity = VismaGlobalUtil.ToDouble(dalverenInvoiceRow.deliveredQuantity);
			vismaCustomerOrderLine.NetPrice = VismaGlobalUtil.ToDouble(dalverenInvoiceRow.rowUnitPrice);
			// It is a credit invoice
			if ((vismaCustomerOrderLine.NetPrice != null) && (vismaCustomerOrderLine.NetPrice < 0))
			{
				// For example, a price of -100 with quantity 2 becomes a price of 100 with
				// quantity -2, so credit rows are carried by a negative quantity.
				vismaCustomerOrderLine.NetPrice = -vismaCustomerOrderLine.NetPrice;
				vismaCustomerOrderLine.Quantity = -vismaCustomerOrderLine.Quantity;
			}
			if (dalverenInvoiceRow.deliveredQuantity != 0)
			{
				// The unit cost is the row cost divided by the delivered quantity from the invoice
				// row, before any sign change. For example, a cost of 300 on quantity 3 gives 100.
				vismaCustomerOrderLine.PurchasePrice = VismaGlobalUtil.ToDouble(dalverenInvoiceRow.rowCostAmount / dalverenInvoiceRow.deliveredQuantity);
			}
			else
			{
				// If the quantity is 0, the purchase price can't be divided by the quantity (NaN-error).
				vismaCustomerOrderLine.PurchasePrice = VismaGlobalUtil.ToDouble(dalverenInvoiceRow.rowCostAmount);
			}
			vismaCustomerOrderLine.UnitTypeNo = MapMeasurementUnitNameToUnitTypeNo(vismaCustomerOrderLine.ArticleNo, dalverenInvoiceRow.quantityUnitCode, true);
		}

		/// <summary>
		/// Selects invoices by status, not by time. An invoice keeps being picked up until its
		/// status is changed at the end, so a failed invoice is retried on every run. Because an
		/// existing order is found by its GUID and updated, a retry changes that order instead of
		/// adding a second one.
		/// </summary>
		private void TransferDalverenInvoices(string fromStatus, string toStatus)
		{
			var getOptions = InvoiceGetOptions.None;
			foreach (var dalverenInvoice in Dalveren.GetInvoicesByStatus(fromStatus, getOptions))
			{
				CustomerOrder vismaCustomerOrder = null;
				try
				{
					vismaCustomerOrder = Visma.GetCustomerOrderByDalverenGUID(dalverenInvoice.GUID);
					if (vismaCustomerOrder == null)
					{
						GetOrAddCustomerByAccountGUID(dalverenInvoice.AccountGUID, true);
						vismaCustomerOrder = new CustomerOrder();
						SetVismaCustomerOrderValues(dalverenInvoice, vismaCustomerOrder, true);
						LogAddingItem("customer order for", vismaCustomerOrder.CustomerNo.ToString(), TransferParty.VismaGlobal, EventID.GlobalAdd_Order);
						//Actual saving of order is done after adding lines, else order is left without any elements.
					}
					else
					{
						SetVismaCustomerOrderValues(dalverenInvoice, vismaCustomerOrder, false);
						LogUpdatingItem("customer order of", vismaCustomerOrder.CustomerNo.ToString(), TransferParty.VismaGlobal, EventID.GlobalUpdate_Order);
						//Actual saving of order is done after adding lines, else order is left without any elements.
					}
					//
					// Items
					var vismaCustomerOrderLines = new List<CustomerOrderLine>(dalverenInvoice.InvoiceRows.Length);
					foreach (var dalverenInvoiceRow in dalverenInvoice.InvoiceRows)
					{
						var vismaCustomerOrderLine = new CustomerOrderLine();
						// For a new order OrderNo is presumably still empty here; the header and
						// all lines are handed to SaveCustomerOrder together in one call.
						vismaCustomerOrderLine.OrderNo = vismaCustomerOrder.OrderNo;
						vismaCustomerOrderLine.GLSalesAccountNo = vismaCustomerOrder.GLAccountRec;
						SetVismaCustomerOrderLineValues(dalverenInvoiceRow, vismaCustomerOrderLine);
						LogAddingItem("customer order line", vismaCustomerOrderLine.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_OrderLine);
						vismaCustomerOrderLines.Add(vismaCustomerOrderLine);
					}
					Visma.SaveCustomerOrder(vismaCustomerOrder, vismaCustomerOrderLines);
					if (ShouldTransferInvoiceAttachment)
					{
						var pdf = Dalveren.GetInvoicePdf(dalverenInvoice.GUID);
						Visma.TransferInvoicePdfToOrderDocument(vismaCustomerOrder.OrderNo, ref pdf);
					}

					// If the integration dies between saving the order and setting the status, the invoice has been transfered but not marked as such in Dalveren 3.
					// This duplicate state would require manual intervention.
					Dalveren.SetInvoiceStatus(dalverenInvoice.GUID, toStatus);
				}
				catch (Exception e)
				{
					string info;
					if (dalverenInvoice.Number != null)
					{
						info = string.Format("Number:'{0}'", dalverenInvoice.Number);
					}
					else
					{
						//
						// Draft invoice
						if (vismaCustomerOrder != null)
						{
							info = string.Format("Customer:'{0}'", vismaCustomerOrder.CustomerName);
						}
						else
						{
							info = string.Format("Account:'{0}'", dalverenInvoice.AccountName);
						}
					}
					var message = string.Format("Could not transfer invoice ({0}) to Global", info);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// Retries every stored GUID. A result of -1 keeps the GUID for the next run. Results 0
		/// (nothing to do), 1 (already matching) and 100 (updated) remove it. A failure here is not
		/// added again, because the GUID is already stored.
		/// </summary>
		private void TransferPendingSentInvoicesToDalveren3(string sentStatus)
		{
			foreach (var dalverenInvoiceGuid in _pendingSentInvoiceService.GetAll())
			{
				var vismaCustomerOrderCopy = Visma.GetCustomerOrderCopyByDalverenGUID(dalverenInvoiceGuid);
				int status = TransferSentInvoiceToDalveren3(vismaCustomerOrderCopy, sentStatus, false);

				switch (status)
				{
					case -1: continue;
					case 0:
					case 1:
					case 100: break;
					default: throw new InvalidOperationException();
				}

				_pendingSentInvoiceService.Remove(dalverenInvoiceGuid);
			}
		}

		/// <summary>
		/// Takes order copies added since the step's last time. The result code is ignored, and a
		/// failure puts the GUID into the pending store for later retries.
		/// </summary>
		private void TransferSentInvoicesToDalveren3(DateTime fromUtc, string sentStatus)
		{
			var vismaCustomerOrderCopies = Visma.GetCustomerOrderCopiesAddedSince(fromUtc);
			foreach (var vismaCustomerOrderCopy in vismaCustomerOrderCopies)
			{
				TransferSentInvoiceToDalveren3(vismaCustomerOrderCopy, sentStatus, true);
			}
		}

		/// <summary>
		/// Writes the invoice number, reference and sent status back. The reference is Kid when it
		/// is present, and otherwise the invoice number as text. For example, with InvoiceNo 5001
		/// and no Kid the reference is "5001". When the invoice already has 5001 and "5001", the
		/// method returns 1 without any call.
		/// </summary>
		private int TransferSentInvoiceToDalveren3(CustomerOrderCopy vismaCustomerOrderCopy, string sentStatus, bool addToPendingWhenException)
		{
			if (vismaCustomerOrderCopy == null || vismaCustomerOrderCopy.InvoiceNo == null || vismaCustomerOrderCopy.InvoiceNo == 0)
			{
				return 0;
			}

			var dalverenInvoice = Dalveren.GetInvoiceByGuid(vismaCustomerOrderCopy.DalverenGUID);
			if (dalverenInvoice == null)
			{
				return 0;
			}

			string invoiceNumber = string.IsNullOrEmpty(vismaCustomerOrderCopy.Kid)
				? vismaCustomerOrderCopy.InvoiceNo.Value.ToString()
				: vismaCustomerOrderCopy.Kid;

			if (!(dalverenInvoice.Number == vismaCustomerOrderCopy.InvoiceNo.Value &&
				invoiceNumber == dalverenInvoice.ReferenceNumber))
			{
				LogUpdatingItem("invoice number and status", string.Format("{0} {1}", vismaCustomerOrderCopy.InvoiceNo, sentStatus), TransferParty.Dalveren3, EventID.DalverenUpdate_Invoice_NumberStatus);
				try
				{

					Dalveren.SetInvoiceNumber(vismaCustomerOrderCopy.DalverenGUID, vismaCustomerOrderCopy.InvoiceNo.Value, invoiceNumber, sentStatus);
				}
				catch (Exception e)
				{
					// Only the pass over new copies asks for this. The retry pass leaves the GUID
					// where it is, since the GUID is already stored.
					if (addToPendingWhenException)
					{
						_pendingSentInvoiceService.Add(dalverenInvoice.GUID);
					}

					var message = string.Format(
						"Could not update invoice number to {2}, reference number to {3} and/or status to {4} of an invoice (customer {0}, project {1}). Integration will try to update the invoice again when run next time. If the error keeps occuring for the same invoice, please contact support team.",
						dalverenInvoice.AccountName, (dalverenInvoice.InvoiceRows.FirstOrDefault() ?? new InvoiceRow()).MainCaseName ?? string.Empty, vismaCustomerOrderCopy.InvoiceNo, invoiceNumber, sentStatus);
					HandleException(e, message);
					return -1;
				}
				return 100;
			}

			return 1;
		}

		/// <summary>
		/// For each payment transaction with a voucher number, the invoice matched by that number
		/// is marked paid. An unlinked match skips the whole transaction. With a voucher type, a
		/// note with date and amount is added, found by contra entry number and then by voucher
		/// number.
		/// </summary>
		private void TransferPaidInvoicesToDalveren3(DateTime fromUtc, string paidStatus)
		{
			//
			// Transfer invoice payment info from Visma Global to note entries in Dalveren 3
			var debLTransactions = Visma.GetPaymentsInvoicedSince(fromUtc);
			foreach (var debLTransaction in debLTransactions)
			{
				CustomerOrderCopy vismaCustomerOrderCopy = null;
				if ((debLTransaction.VoucherNo ?? 0) != 0)
				{
					vismaCustomerOrderCopy = Visma.GetCustomerOrderCopyByInvoiceNo(debLTransaction.VoucherNo.Value);
					if ((vismaCustomerOrderCopy == null) || string.IsNullOrEmpty(vismaCustomerOrderCopy.DalverenGUID))
					{
						continue;
					}
					LogUpdatingItem("invoice status", vismaCustomerOrderCopy.InvoiceNo.ToString() + " " + paidStatus, TransferParty.Dalveren3, EventID.DalverenUpdate_Invoice_Status);
					Dalveren.SetInvoiceStatus(vismaCustomerOrderCopy.DalverenGUID, paidStatus);
				}
				if ((debLTransaction.VoucherTypeNo ?? 0) != 0)
				{
					if (vismaCustomerOrderCopy == null && debLTransaction.ContraEntryNo != null)
					{
						vismaCustomerOrderCopy = Visma.GetCustomerOrderCopyByInvoiceNo(debLTransaction.ContraEntryNo.Value);
					}
					if (vismaCustomerOrderCopy == null && debLTransaction.VoucherNo != null)
					{
						vismaCustomerOrderCopy = Visma.GetCustomerOrderCopyByInvoiceNo(debLTransaction.VoucherNo.Value);
					}
					if ((vismaCustomerOrderCopy != null) && (!string.IsNullOrEmpty(vismaCustomerOrderCopy.DalverenGUID)))
					{
						var currency = Visma.GetCurrencyByCurrencyNo(debLTransaction.CurrencyNo.GetValueOrDefault());
						var currencySymbol = (currency == null) ? "?" : currency.CurrencyCode;
						// The currency code takes the place of the culture's symbol, so "{1:c}"
						// shows the transaction's currency code in the culture's number format,
						// and "?" when the currency is unknown.
						CurrentCulture.NumberFormat.CurrencySymbol = currencySymbol;
						var payment_sum = string.Format(CurrentCulture, "{0:d} {1:c}", debLTransaction.EntryDate, debLTransaction.Amount);
						LogUpdatingItem("invoice payment", payment_sum, TransferParty.Dalveren3, EventID.DalverenAdd_InvoiceLogEntry);
						Dalveren.AddNewInvoiceLogEntry(vismaCustomerOrderCopy.DalverenGUID, InvoiceLogEntryContext.Note, payment_sum, VismaGlobalAsSource, debLTransaction.Created.Value.ToUniversalTime());
					}
				}
			}
		}

		/// <summary>
		/// All four statuses must be configured. A missing one throws before any invoice is moved,
		/// and Transfer then keeps the step's last time. Orders are pushed first, then pending and
		/// new sent states are written back, and finally payments.
		/// </summary>
		private void TransferInvoices(DateTime fromUtc)
		{
			#region Dalveren3 Invoice transfer
			// order of transferring will affect to result
			//
			// Transfer invoices from Dalveren 3
			var fromStatus = Configuration.Dalveren3InvoiceStatusTransfer;
			if (string.IsNullOrEmpty(fromStatus))
			{
				throw new Dalveren3ToVismaGlobalException(
					"Please, add value for Dalveren3InvoiceStatusTransfer to configuration.");
			}
			var toStatus = Configuration.Dalveren3InvoiceStatusTransferred;
			if (string.IsNullOrEmpty(toStatus))
			{
				throw new Dalveren3ToVismaGlobalException(
					"Please, add value for Dalveren3InvoiceStatusTransferred to configuration.");
			}
			var sentStatus = Configuration.Dalveren3InvoiceStatusSent;
			if (string.IsNullOrEmpty(sentStatus))
			{
				throw new Dalveren3ToVismaGlobalException(
					"Please, add value for Dalveren3InvoiceStatusSent to configuration.");
			}
			var paidStatus = Configuration.Dalveren3InvoiceStatusPaid;
			if (string.IsNullOrEmpty(paidStatus))
			{
				throw new Dalveren3ToVismaGlobalException(
					"Please, add value for Dalveren3InvoiceStatusPaid to configuration.");
			}

			TransferDalverenInvoices(fromStatus, toStatus);

			TransferPendingSentInvoicesToDalveren3(sentStatus);

			TransferSentInvoicesToDalveren3(fromUtc, sentStatus);

			TransferPaidInvoicesToDalveren3(fromUtc, paidStatus);

			#endregion // Dalveren3 Invoice transfer
		}

		private CacheForInvoice<Entities.Language> CachedVismaGlobalLanguages
		{
			get
			{
				if (_cachedVismaGlobalLanguages == null)
				{
					_cachedVismaGlobalLanguages = new CacheForInvoice<Entities.Language>(Visma.GetLanguageByLanguageCode);
				}
				return _cachedVismaGlobalLanguages;
			}
		}

		/// <summary>
		/// A null or empty code gives null without an API call when the cache is used, because the
		/// cache returns default for empty keys.
		/// </summary>
		private int? MapLanguageIsoCodeToLanguageNo(string languageCode, bool useCache = false)
		{
			var value = useCache ? CachedVismaGlobalLanguages.GetObject(languageCode) : Visma.GetLanguageByLanguageCode(languageCode);
			if (value == null)
			{
				return null;
			}
			return value.LanguageNo;
		}
		#endregion // Private invoice sync methods

		#region Private product sync methods
		/// <summary>
		/// Same parsing rules as the other Transferrable lists.
		/// </summary>
		private ICollection<long> TransferrableArticleTypeNos
		{
			get
			{
				var value = Configuration.TransferrableArticleTypeNos;
				var result = new List<long>();
				if (value != null)
				{
					foreach (var articleTypeNo in value.Split(','))
					{
						if (!string.IsNullOrEmpty(articleTypeNo))
						{
							result.Add(long.Parse(articleTypeNo));
						}
					}
				}
				return result;
			}
		}

		/// <summary>
		/// An empty list lets every article through. An article without a type is tested as 0.
		/// </summary>
		private bool CanTransferVismaArticle(Article article)
		{
			var nos = TransferrableArticleTypeNos;
			if (nos.Count == 0)
			{
				return true;
			}
			return nos.Contains(article.ArtTypeNo ?? 0);
		}

		#region Invoice transferring related methods and fields
		private CacheForInvoice<Article> CachedVismaGlobalDefaultArticles
		{
			get
			{
				if (_cachedVismaGlobalDefaultArticles == null)
				{
					_cachedVismaGlobalDefaultArticles = new CacheForInvoice<Article>(Visma.GetArticleByArticleNo);
				}
				return _cachedVismaGlobalDefaultArticles;
			}
		}

		private CacheForInvoice<Article> CachedHoursAsVismaGlobalArticles
		{
			get
			{
				if (_cachedHoursAsVismaGlobalArticles == null)
				{
					_cachedHoursAsVismaGlobalArticles = new CacheForInvoice<Article>(Visma.GetArticleByArticleNo);
				}
				return _cachedHoursAsVismaGlobalArticles;
			}
		}

		private CacheForInvoice<Product, Article> CachedProductArticles
		{
			get
			{
				if (_cachedProductArticles == null)
				{
					_cachedProductArticles = new CacheForInvoice<Product, Article>(Dalveren.GetProductByGuid);
				}
				return _cachedProductArticles;
			}
		}

		private CacheForInvoice<TravelExpense, Article> CachedTravelExpenseArticles
		{
			get
			{
				if (_cachedTravelExpenseArticles == null)
				{
					_cachedTravelExpenseArticles = new CacheForInvoice<TravelExpense, Article>(Dalveren.GetTravelExpenseByGuid);
				}
				return _cachedTravelExpenseArticles;
			}
		}

		/// <summary>
		/// The product's article is preferred, and the configured default article is used when none
		/// can be found or created.
		/// </summary>
		private string MapProductGuidToArticleNo(string productGUID, bool useCacheForDefaultArticle = false, bool useCacheForProducts = false)
		{
			var vismaArticle = TryEnsureArticleInVismaGlobalByGuid(productGUID, useCacheForProducts);
			if (vismaArticle != null)
			{
				return vismaArticle.ArticleNo;
			}
			return GetArticleNoBySettingsKey(Configuration.VismaGlobalDefaultArticleNo, "VismaGlobalDefaultArticleNo", useCacheForDefaultArticle);
		}

		private string MapTravelExpenseGuidToArticleNo(string productGUID, bool useCacheForDefaultArticle = false, bool useCacheForTravelExpenses = false)
		{
			var vismaArticle = TryEnsureArticleInVismaGlobalByTravelExpenseGuid(productGUID, useCacheForTravelExpenses);
			if (vismaArticle != null)
			{
				return vismaArticle.ArticleNo;
			}
			return GetArticleNoBySettingsKey(Configuration.VismaGlobalDefaultTravelExpenseArticleNo, "VismaGlobalDefaultTravelExpenseArticleNo", useCacheForDefaultArticle);
		}

		/// <summary>
		/// The hour's work type Code is treated as an article number. When that article does not
		/// exist, the default from the settings key is used, and an empty key gives an empty string
		/// instead of throwing.
		/// </summary>
		private string MapHourGuidToArticleNo(string guid, string defaultArticleNo, string defaultSettingsKey, bool useCacheForDefaultArticle = false, bool useCacheForHours = false)
		{
			var workType = Dalveren.GetWorkTypeByHourGuid(guid);
			if ((workType != null) && !string.IsNullOrEmpty(workType.Code))
			{
				var article = useCacheForHours ? CachedHoursAsVismaGlobalArticles.GetObject(workType.Code) : Visma.GetArticleByArticleNo(workType.Code);
				if (article != null)
				{
					return article.ArticleNo;
				}
			}
			if (string.IsNullOrEmpty(defaultSettingsKey))
			{
				return string.Empty;
			}
			return GetArticleNoBySettingsKey(defaultArticleNo, defaultSettingsKey, useCacheForDefaultArticle);
		}

		/// <summary>
		/// Throws with the settings key in the message when no article number is configured, or
		/// when Global has no article with that number.
		/// </summary>
		private string GetArticleNoBySettingsKey(string articleNo, string key, bool useCacheForDefaultArticle = false)
		{
			articleNo = TryGetArticleNoBySettingsKey(articleNo, key);
			if (string.IsNullOrEmpty(articleNo))
			{
				throw new Dalveren3ToVismaGlobalException(string.Format(
					"Please, add value for {0} with correct value to configuration.",
					key));
			}
			var vismaArticle = useCacheForDefaultArticle ? CachedVismaGlobalDefaultArticles.GetObject(articleNo) : Visma.GetArticleByArticleNo(articleNo);
			if (vismaArticle == null)
			{
				throw new Dalveren3ToVismaGlobalException(string.Format(
					"Please, set {0} with correct value to configuration. Article {1} does not exist in Visma Global.",
					key, articleNo));
			}
			return vismaArticle.ArticleNo;
		}

		/// <summary>
		/// Each of the two known keys has a second setting as fallback. For example, an empty
		/// VismaGlobalDefaultArticleNo falls back to VismaGlobalDefaultProductNo. For other keys
		/// the value is returned as given.
		/// </summary>
		private string TryGetArticleNoBySettingsKey(string articleNo, string key)
		{
			if (string.IsNullOrEmpty(articleNo))
			{
				if (key.Equals("VismaGlobalDefaultArticleNo", StringComparison.OrdinalIgnoreCase))
				{
					articleNo = Configuration.VismaGlobalDefaultProductNo;
				}
				else if (key.Equals("VismaGlobalDefaultTravelExpenseArticleNo", StringComparison.OrdinalIgnoreCase))
				{
					articleNo = Configuration.VismaGlobalDefaultTravelExpenseProductNo;
				}
			}
			return articleNo;
		}

		/// <summary>
		/// Tries the cache, then a GUID probe against Global, then the product's Code as article
		/// number with the GUID cleared. An article found by code is reused without linking it. If
		/// nothing is found the article is created, and null is returned only for a missing product
		/// or an empty code.
		/// </summary>
		private Article TryEnsureArticleInVismaGlobalByGuid(string guid, bool useCacheForProducts = false)
		{
			Article vismaArticle;
			if (useCacheForProducts)
			{
				vismaArticle = CachedProductArticles.GetVismaObjectByGuid(guid);
				if (vismaArticle != null)
				{
					return vismaArticle;
				}
			}
			vismaArticle = new Article();
			vismaArticle.DalverenGUID = guid;
			if (!Visma.GetArticle(vismaArticle))
			{
				//
				// Search Product from Dalveren with GUID
				var dalverenProduct = useCacheForProducts ? CachedProductArticles.GetDalverenObjectByGuid(guid) : Dalveren.GetProductByGuid(guid);
				if ((dalverenProduct != null) && !string.IsNullOrEmpty(dalverenProduct.Code))
				{
					vismaArticle.DalverenGUID = null;
					vismaArticle.ArticleNo = dalverenProduct.Code;
					if (!Visma.GetArticle(vismaArticle))
					{
						vismaArticle.ArticleNo = dalverenProduct.Code;
						SetVismaArticleValues(dalverenProduct, vismaArticle, true);
						LogAddingItem("article", vismaArticle.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Article);
						Visma.AddArticle(vismaArticle);
						// The product's Code is overwritten only when Global stored the article
						// under a different number from the code it was given.
						if (string.IsNullOrEmpty(dalverenProduct.Code) || dalverenProduct.Code != vismaArticle.ArticleNo.ToString())
						{
							//
							// Fix product's Code:
							dalverenProduct.Code = vismaArticle.ArticleNo;
							LogUpdatingItem("code of product", dalverenProduct.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_Product_Code);
							Dalveren.UpdateProduct(dalverenProduct);
						}
					}
				}
				else
				{
					return null;
				}
			}
			if (useCacheForProducts)
			{
				CachedProductArticles.AddObject(guid, vismaArticle);
			}
			return vismaArticle;
		}

		/// <summary>
		/// Follows the same steps as TryEnsureArticleInVismaGlobalByGuid, but the source is a
		/// travel expense.
		/// </summary>
		private Article TryEnsureArticleInVismaGlobalByTravelExpenseGuid(string guid, bool useCacheForTravelExpenses = false)
		{
			Article vismaArticle;
			if (useCacheForTravelExpenses)
			{
				vismaArticle = CachedTravelExpenseArticles.GetVismaObjectByGuid(guid);
				if (vismaArticle != null)
				{
					return vismaArticle;
				}
			}
			vismaArticle = new Article();
			vismaArticle.DalverenGUID = guid;
			if (!Visma.GetArticle(vismaArticle))
			{
				//
				// Search TravelExpense from Dalveren with GUID
				var dalverenProduct = useCacheForTravelExpenses ? CachedTravelExpenseArticles.GetDalverenObjectByGuid(guid) : Dalveren.GetTravelExpenseByGuid(guid);
				if ((dalverenProduct != null) && !string.IsNullOrEmpty(dalverenProduct.Code))
				{
					vismaArticle.DalverenGUID = null;
					vismaArticle.ArticleNo = dalverenProduct.Code;
					if (!Visma.GetArticle(vismaArticle))
					{
						vismaArticle.ArticleNo = dalverenProduct.Code;
						SetVismaArticleValues(dalverenProduct, vismaArticle, true);
						LogAddingItem("article", vismaArticle.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Article);
						Visma.AddArticle(vismaArticle);
						if (string.IsNullOrEmpty(dalverenProduct.Code) || dalverenProduct.Code != vismaArticle.ArticleNo.ToString())
						{
							//
							// Fix product's Code:
							dalverenProduct.Code = vismaArticle.ArticleNo;
							LogUpdatingItem("code of travel expense", dalverenProduct.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_TravelExpense_Code);
							Dalveren.UpdateTravelExpense(dalverenProduct);
						}
					}
				}
				else
				{
					return null;
				}
			}
			if (useCacheForTravelExpenses)
			{
				CachedTravelExpenseArticles.AddObject(guid, vismaArticle);
			}
			return vismaArticle;
		}
		#endregion

		/// <summary>
		/// Copies code, name, prices, active state and GUID. The article type is set only when the
		/// product category has a linked type, and the unit goes into UnitToSet because Unit cannot
		/// be written.
		/// </summary>
		private void SetVismaArticleValues(Product dalverenProduct, Article vismaArticle, bool updateAll)
		{
			if (dalverenProduct == null)
			{
				throw new ArgumentNullException("dalverenProduct");
			}
			if (vismaArticle == null)
			{
				throw new ArgumentNullException("vismaArticle");
			}
			vismaArticle.ArticleNo = dalverenProduct.Code;
			vismaArticle.Name = dalverenProduct.Name;
			var vismaArtType = Visma.GetArtTypeByDalverenGUID(dalverenProduct.ProductCategoryGUID);
			if (vismaArtType != null)
			{
				vismaArticle.ArtTypeNo = vismaArtType.ArtTypeNo;
			}
			vismaArticle.InActiveYesNo = (short?)(dalverenProduct.IsActive ? 0 : 1);
			vismaArticle.Price1 = VismaGlobalUtil.ToDouble(dalverenProduct.UnitPrice);
			vismaArticle.PurchasePrice = VismaGlobalUtil.ToDouble(dalverenProduct.UnitCost);
			//
			// Update sync data:
			vismaArticle.DalverenGUID = dalverenProduct.GUID;
			//vismaArticle.Unit is readonly. Update the unit only if you want to create a new article!
			vismaArticle.UnitToSet = dalverenProduct.MeasurementUnit;
		}

		/// <summary>
		/// Unlike the product overload, the article type is looked up by the travel expense's own
		/// GUID, and ArticleNo is left to the caller.
		/// </summary>
		private void SetVismaArticleValues(TravelExpense dalverenProduct, Article vismaArticle, bool updateAll)
		{
			if (dalverenProduct == null)
			{
				throw new ArgumentNullException("dalverenProduct");
			}
			if (vismaArticle == null)
			{
				throw new ArgumentNullException("vismaArticle");
			}
			vismaArticle.Name = dalverenProduct.Name;
			var vismaArtType = Visma.GetArtTypeByDalverenGUID(dalverenProduct.GUID);
			if (vismaArtType != null)
			{
				vismaArticle.ArtTypeNo = vismaArtType.ArtTypeNo;
			}
			vismaArticle.InActiveYesNo = (short?)(dalverenProduct.IsActive ? 0 : 1);
			vismaArticle.Price1 = VismaGlobalUtil.ToDouble(dalverenProduct.UnitPrice);
			vismaArticle.PurchasePrice = VismaGlobalUtil.ToDouble(dalverenProduct.UnitCost);
			//
			// Update sync data:
			vismaArticle.DalverenGUID = dalverenProduct.GUID;
			//vismaArticle.Unit is readonly. Update the unit only if you want to create a new article!
			vismaArticle.UnitToSet = dalverenProduct.MeasurementUnit;
		}

		/// <summary>
		/// MeasurementUnit is set only when the article has exactly one unit type, cleared when it
		/// has none, and left as it was when it has several. A type that is not linked sets
		/// ProductCategoryGUID to null.
		/// </summary>
		private void SetDalverenProductValues(Article vismaArticle, Product dalverenProduct, bool updateAll)
		{
			if (dalverenProduct == null)
			{
				throw new ArgumentNullException("dalverenProduct");
			}
			if (vismaArticle == null)
			{
				throw new ArgumentNullException("Article");
			}
			dalverenProduct.Code = vismaArticle.ArticleNo;
			dalverenProduct.Name = vismaArticle.Name;
			dalverenProduct.UnitPrice = VismaGlobalUtil.ToDecimal(vismaArticle.Price1);
			dalverenProduct.UnitCost = VismaGlobalUtil.ToDecimal(vismaArticle.PurchasePrice);

			if (vismaArticle.UnitTypes.Count == 1)
			{
				dalverenProduct.MeasurementUnit = vismaArticle.UnitTypes[0].Name;
			}
			else if(vismaArticle.UnitTypes.Count == 0)
			{
				dalverenProduct.MeasurementUnit = null;
			}
			
			dalverenProduct.IsActive = (vismaArticle.InActiveYesNo ?? 0) == 0;
			if (vismaArticle.ArtTypeNo != null)
			{
				dalverenProduct.ProductCategoryGUID = MapArtTypeNoToProductCategoryGuid((int)vismaArticle.ArtTypeNo);
			}
			dalverenProduct.VAT = VismaGlobalUtil.ToDecimal(vismaArticle.Vat);
		}

		private Product CreateProduct(Article vismaArticle)
		{
			//
			// Add the actual Dalveren3 Product
			var dalverenProduct = new Product();
			SetDalverenProductValues(vismaArticle, dalverenProduct, true);
			dalverenProduct.Code = vismaArticle.ArticleNo;
			return dalverenProduct;
		}

		/// <summary>
		/// Pushes changed products to Global, probing by GUID and by Code. Existing articles are
		/// updated only when Dalveren is the product master. A product without a Code never creates
		/// an article here.
		/// </summary>
		private void TransferDalverenProducts(DateTime fromUtc)
		{
			//
			// Transfer Products:
			var getOptions = ProductGetOptions.IsInactive | ProductGetOptions.MappedToArticle;
			if (ProductMaster != TransferParty.Dalveren3)
			{
				getOptions |= ProductGetOptions.SkipOwnDataSync;
			}
			foreach (var dalverenProduct in Dalveren.GetProductsChangedSince(fromUtc, getOptions))
			{

				try
				{
					var vismaArticle = new Article();
					vismaArticle.DalverenGUID = dalverenProduct.GUID;
					vismaArticle.ArticleNo = dalverenProduct.Code;
					if (Visma.GetArticle(vismaArticle))
					{
						//
						// Update one way only:
						if (ProductMaster == TransferParty.Dalveren3)
						{
							SetVismaArticleValues(dalverenProduct, vismaArticle, false);
							LogUpdatingItem("article", vismaArticle.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Article);
							Visma.UpdateArticle(vismaArticle);
						}
					}
					else if (!string.IsNullOrEmpty(dalverenProduct.Code))
					{
						//
						// Add Article
						SetVismaArticleValues(dalverenProduct, vismaArticle, true);
						LogAddingItem("article", vismaArticle.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Article);
						Visma.AddArticle(vismaArticle);
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer product (Code:'{0}' Name:'{1}') to Global",
						dalverenProduct.Code, dalverenProduct.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// Pulls changed articles into Dalveren, skipping article types that are not allowed, and
		/// matches them by GUID or else by article number as Code. New products get their GUID
		/// written back, and existing ones are overwritten only when Global is the product master.
		/// </summary>
		private void TransferVismaArticles(DateTime fromUtc)
		{
			//
			// Transfer Global Articles with LastModified from given @fromUtc
			var articles = Visma.GetArticlesChangedSince(fromUtc, ProductMaster == TransferParty.VismaGlobal);
			foreach (var vismaArticle in articles)
			{
				if (!CanTransferVismaArticle(vismaArticle))
				{
					continue;
				}
				try
				{
					Product dalverenProduct = null;
					if (!string.IsNullOrEmpty(vismaArticle.DalverenGUID))
					{
						dalverenProduct = Dalveren.GetProductByGuid(vismaArticle.DalverenGUID);
					}
					else
					{
						// Find the product by code, which is the article number of Visma Global.
						dalverenProduct = Dalveren.GetProductByCode(vismaArticle.ArticleNo.ToString());
					}
					if (dalverenProduct == null)
					{
						//
						// Transfer Global Article to Dalveren Product:
						dalverenProduct = CreateProduct(vismaArticle);
						LogAddingItem("product", dalverenProduct.Name, TransferParty.Dalveren3, EventID.DalverenAdd_Product);
						dalverenProduct = Dalveren.AddNewProduct(dalverenProduct);
						//
						// Sync data:
						vismaArticle.DalverenGUID = dalverenProduct.GUID;
						LogUpdatingItem("GUID of article", vismaArticle.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Article_ProductGUID);
						Visma.UpdateArticleGUID(vismaArticle);
					}
					else
					{
						if (ProductMaster == TransferParty.VismaGlobal)
						{
							SetDalverenProductValues(vismaArticle, dalverenProduct, false);
							LogUpdatingItem("product", dalverenProduct.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_Product);
							Dalveren.UpdateProduct(dalverenProduct);
						}
						if (string.IsNullOrEmpty(vismaArticle.DalverenGUID))
						{
							vismaArticle.DalverenGUID = dalverenProduct.GUID;
							LogUpdatingItem("GUID of article", vismaArticle.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Article_ProductGUID);
							Visma.UpdateArticleGUID(vismaArticle);
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer article (Number:'{0}' Name:'{1}') to Dalveren",
						vismaArticle.ProductNo, vismaArticle.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// The master side runs first, then the other side.
		/// </summary>
		private void TransferProducts(DateTime fromUtc)
		{
			#region Dalveren3 Product transfer
			// order of transferring will affect to result

			// Transfer products from Dalveren 3
			if (ProductMaster == TransferParty.Dalveren3)
			{
				TransferDalverenProducts(fromUtc);
			}

			//
			// Transfer articles from Visma Global
			TransferVismaArticles(fromUtc);

			//
			// Transfer products from Dalveren 3
			if (ProductMaster == TransferParty.VismaGlobal)
			{
				TransferDalverenProducts(fromUtc);
			}
			#endregion // Dalveren3 Product transfer
		}
		#endregion // Private product sync methods

		#region Private product category sync methods

		/// <summary>
		/// Returns null both when the art type does not exist and when it has no GUID.
		/// SetDalverenProductValues then clears the product's category.
		/// </summary>
		private string MapArtTypeNoToProductCategoryGuid(int artTypeNo)
		{
			//
			// Load art type from Visma Global:
			var vismaArtType = Visma.GetArtTypeByNo(artTypeNo);
			if (vismaArtType == null)
			{
				return null;
			}
			if (!string.IsNullOrEmpty(vismaArtType.DalverenGUID))
			{
				return vismaArtType.DalverenGUID;
			}
			return null; // Adding of ProductCategory never happens!
		}

		private void SetVismaArtTypeValues(ProductCategory dalverenProductCategory, ArtType vismaArtType, bool updateAll)
		{
			if (dalverenProductCategory == null)
			{
				throw new ArgumentNullException("dalverenProductCategory");
			}
			if (vismaArtType == null)
			{
				throw new ArgumentNullException("vismaArtType");
			}
			vismaArtType.Name = dalverenProductCategory.Name;
			//
			// Update sync data:
			vismaArtType.DalverenGUID = dalverenProductCategory.GUID;
		}

		private ArtType CreateVismaArtType(ProductCategory dalverenProductCategory)
		{
			//
			// Add the actual Global Art type
			var vismaArtType = new ArtType();
			SetVismaArtTypeValues(dalverenProductCategory, vismaArtType, true);
			return vismaArtType;
		}

		/// <summary>
		/// The category's Code is the art type number, and it is always marked active, whatever its
		/// state on the Global side.
		/// </summary>
		private void SetDalverenProductCategoryValues(ArtType vismaArtType, ProductCategory dalverenProductCategory, bool updateAll)
		{
			if (dalverenProductCategory == null)
			{
				throw new ArgumentNullException("dalverenProductCategory");
			}
			if (vismaArtType == null)
			{
				throw new ArgumentNullException("artType");
			}
			dalverenProductCategory.Name = vismaArtType.Name;
			dalverenProductCategory.Code = vismaArtType.ArtTypeNo.ToString();
			dalverenProductCategory.IsActive = true;
		}

		private ProductCategory CreateProductCategory(ArtType vismaArtType)
		{
			//
			// Add the actual Dalveren product category
			var dalverenProductCategory = new ProductCategory();
			SetDalverenProductCategoryValues(vismaArtType, dalverenProductCategory, true);
			return dalverenProductCategory;
		}

		/// <summary>
		/// Uses ProductMaster, since categories have no master of their own. A numeric Code is used
		/// as the art type number in the probe, and after adding, the Code is overwritten with the
		/// assigned number when it differs.
		/// </summary>
		private void TransferDalverenProductCategories(DateTime fromUtc)
		{
			//
			// Transfer Product categories:
			var getOptions = ProductCategoryGetOptions.IsInactive | ProductCategoryGetOptions.MappedToArtType;
			if (ProductMaster != TransferParty.Dalveren3)
			{
				getOptions |= ProductCategoryGetOptions.SkipOwnDataSync;
			}
			foreach (var dalverenProductCategory in Dalveren.GetProductCategoriesChangedSince(fromUtc, getOptions))
			{

				try
				{
					var vismaArtType = new ArtType();
					if (!string.IsNullOrEmpty(dalverenProductCategory.Code))
					{
						var artTypeNo = 0;
						if (int.TryParse(dalverenProductCategory.Code, out artTypeNo))
						{
							vismaArtType.ArtTypeNo = artTypeNo;
						}
					}
					vismaArtType.DalverenGUID = dalverenProductCategory.GUID;
					if (Visma.GetArtType(vismaArtType))
					{
						//
						// Update one way only:
						if (ProductMaster == TransferParty.Dalveren3)
						{				
							SetVismaArtTypeValues(dalverenProductCategory, vismaArtType, false);
							LogUpdatingItem("article type", vismaArtType.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_ArtType);
							Visma.UpdateArtType(vismaArtType);
						}
					}
					else
					{
						//
						// Update product category and add Av_artikkeltype:
						SetVismaArtTypeValues(dalverenProductCategory, vismaArtType, true);
						LogAddingItem("article type", vismaArtType.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_ArtType);
						Visma.AddArtType(vismaArtType);
						if (dalverenProductCategory.Code == null || dalverenProductCategory.Code != vismaArtType.ArtTypeNo.ToString())
						{
							dalverenProductCategory.Code = vismaArtType.ArtTypeNo.ToString();
							LogUpdatingItem("code of product category", dalverenProductCategory.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_ProductCategory_Code);
							Dalveren.UpdateProductCategory(dalverenProductCategory);
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer product category (Code:'{0}' Name:'{1}') to Global", dalverenProductCategory.Code,
						dalverenProductCategory.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// Matches by GUID or else by the art type number as Code. New categories get their GUID
		/// written back, and existing ones are overwritten only when Global is the product master.
		/// </summary>
		private void TransferVismaArtTypes(DateTime fromUtc)
		{
			//
			// Transfer ArtTypes with LastModified from given @fromUtc
			var artTypes = Visma.GetArtTypesChangedSince(fromUtc, ProductMaster == TransferParty.VismaGlobal);
			foreach (var vismaArtType in artTypes)
			{
				try
				{
					ProductCategory dalverenProductCategory = null;
					if (!string.IsNullOrEmpty(vismaArtType.DalverenGUID))
					{
						dalverenProductCategory = Dalveren.GetProductCategoryByGuid(vismaArtType.DalverenGUID);
					}
					else
					{
						dalverenProductCategory = Dalveren.GetProductCategoryByCode(vismaArtType.ArtTypeNo.ToString());
					}
					if (dalverenProductCategory == null)
					{
						//
						// Transfer Global ArtType to Dalveren ProductCategory:
						dalverenProductCategory = CreateProductCategory(vismaArtType);
						LogAddingItem("product category", dalverenProductCategory.Name, TransferParty.Dalveren3, EventID.DalverenAdd_ProdudctCategory);
						dalverenProductCategory = Dalveren.AddNewProductCategory(dalverenProductCategory);
						//
						// Sync data:
						vismaArtType.DalverenGUID = dalverenProductCategory.GUID;
						LogUpdatingItem("GUID of article type", vismaArtType.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_ArtType_ProductCategoryGUID);
						Visma.UpdateArtTypeGUID(vismaArtType);
					}
					else
					{
						if (ProductMaster == TransferParty.VismaGlobal)
						{
							SetDalverenProductCategoryValues(vismaArtType, dalverenProductCategory, false);
							LogUpdatingItem("product category", dalverenProductCategory.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_ProductCategory);
							Dalveren.UpdateProductCategory(dalverenProductCategory);
						}
						if (string.IsNullOrEmpty(vismaArtType.DalverenGUID))
						{
							vismaArtType.DalverenGUID = dalverenProductCategory.GUID;
							LogUpdatingItem("GUID of article type", vismaArtType.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_ArtType_ProductCategoryGUID);
							Visma.UpdateArtTypeGUID(vismaArtType);
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer article type (Number:'{0}' Name:'{1}') to Dalveren", vismaArtType.ArtTypeNo,
						vismaArtType.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// The master side runs first, then the other side.
		/// </summary>
		private void TransferProductCategories(DateTime fromUtc)
		{
			#region Dalveren3 ProductCategory transfer
			// order of transferring will affect to result
			if (ProductMaster == TransferParty.Dalveren3)
			{
				//
				// Transfer ProductCategories from Dalveren 3
				TransferDalverenProductCategories(fromUtc);

				//
				// Transfer Article types from Visma Global
				TransferVismaArtTypes(fromUtc);
			}
			else
			{
				//
				// Transfer Article types from Visma Global
				TransferVismaArtTypes(fromUtc);

				//
				// Transfer ProductCategories from Dalveren 3
				TransferDalverenProductCategories(fromUtc);
			}
			#endregion // Dalveren3 ProductCategory transfer
		}
		#endregion // Private product category sync methods

		#region Private unit type sync methods

		/// <summary>
		/// Returns the first cached terms record whose day count matches.
		/// </summary>
		private TermsOfPayCustomer GetTermsOfPayCustomerFromCacheByNumberOfDays(int days)
		{
			foreach (var vismaTerms in _cachedVismaGlobalTermsOfPayCustomers)
			{
				if ((vismaTerms.NumberOfDays != null) && (vismaTerms.NumberOfDays.Value == days))
				{
					return vismaTerms;
				}
			}
			return null;
		}

		/// <remarks>
		/// Visma Global has LastModify for terms of pay but Visma Global as of 7.11.2012 SOAP SDK has no update method for it so transfer only one way.
		/// DLV-1383 ... but still seveal returned instead of just on retrieved by number.
		/// </remarks>
		private int? MapPaymentTermDaysToTermsOfPayCustNo(int? numberOfDays, bool useCache = false)
		{
			// A null day count gives null. With useCache set, a term found through the API is
			// appended to the list, and a day count with no match is asked for again each time.
			if (numberOfDays == null)
			{
				return null;
			}
			TermsOfPayCustomer vismaTerms = null;
			if (useCache)
			{
				vismaTerms = GetTermsOfPayCustomerFromCacheByNumberOfDays(numberOfDays.Value);
				if (vismaTerms != null)
				{
					return vismaTerms.TermsOfPayCustNo;
				}
			}
			//DLV-1383 don't enumerate here (see remarks). Code never enumerates in client anyway.
			vismaTerms = Visma.GetTermsOfPayCustomerByNumberOfDays(numberOfDays.Value);
			if (vismaTerms != null)
			{
				if (useCache)
				{
					_cachedVismaGlobalTermsOfPayCustomers.Add(vismaTerms);
				}
				return vismaTerms.TermsOfPayCustNo;
			}
			return null;
		}

		/// <summary>
		/// Matches within one article, comparing the article number and then either the unit name
		/// or the ISO code, all ignoring case.
		/// </summary>
		private UnitType GetUnitTypeFromCacheByUnitName(string articleNo, string unitName)
		{
			foreach (var vismaUnitType in _cachedVismaGlobalUnitTypes)
			{
				if (String.Equals(vismaUnitType.ArticleNo, articleNo, StringComparison.OrdinalIgnoreCase))
				{
					if(string.Equals(vismaUnitType.Name, unitName, StringComparison.OrdinalIgnoreCase) || string.Equals(vismaUnitType.ISOCode, unitName, StringComparison.OrdinalIgnoreCase))
					{
						return vismaUnitType;
					}
				}
			}
			return null;
		}

		private int? MapUnitTypeIsoCodeToUnitTypeNo(string articleNo, string unitTypeCode)
		{
			var value = Visma.GetUnitTypeByUnitTypeCode(articleNo, unitTypeCode);
			if (value == null)
			{
				return null;
			}
			return value.UnitTypeNo;
		}

		/// <remarks>
		/// Visma Global Unit types (or Articles unit type) has LastModify but as of 7.11.2012 SOAP SDK has no update method for it so transfer only one way.
		/// Still seveal returned instead of just on retrieved by number. 
		/// Code never enumerates in client anyway so it is not realized problem like the case DLV-1383 where it enumerates.
		/// </remarks>
		private int? MapMeasurementUnitNameToUnitTypeNo(string articleNo, string measurementUnit, bool useCache = false)
		{
			// A cached unit whose ISO code equals the given text is also a hit, even though the
			// API query below searches by unit name.
			UnitType vismaUnitType;
			if (useCache)
			{
				vismaUnitType = GetUnitTypeFromCacheByUnitName(articleNo, measurementUnit);
				if (vismaUnitType != null)
				{
					return vismaUnitType.UnitTypeNo;
				}
			}
			vismaUnitType = Visma.GetUnitTypeByUnitName(articleNo, measurementUnit);
			if (vismaUnitType != null)
			{
				if (useCache)
				{
					_cachedVismaGlobalUnitTypes.Add(vismaUnitType);
				}
				return vismaUnitType.UnitTypeNo;
			}
			return null;
		}
		#endregion // Private unit type sync methods

		#region Private employee sync methods
		/// <summary>
		/// Same parsing rules as the other Transferrable lists, applied to the employee category
		/// setting.
		/// </summary>
		private ICollection<long> TransferrableEmployeeCategoryNos
		{
			get
			{
				var value = Configuration.TransferrableEmployeeCatNos;
				var result = new List<long>();
				if (value != null)
				{
					foreach (var employeeCatNo in value.Split(','))
					{
						if (!string.IsNullOrEmpty(employeeCatNo))
						{
							result.Add(long.Parse(employeeCatNo));
						}
					}
				}
				return result;
			}
		}

		/// <summary>
		/// An empty list lets every employee through. An employee without a category is tested as
		/// 0.
		/// </summary>
		private bool CanTransferVismaEmployee(Employee employee)
		{
			var nos = TransferrableEmployeeCategoryNos;
			if (nos.Count == 0)
			{
				return true;
			}
			return nos.Contains(employee.EmployeeCatNo ?? 0);
		}

		#region Invoice transferring related methods and fields
		private CacheForInvoice<User, Employee> CachedUserEmployees
		{
			get
			{
				if (_cachedUserEmployees == null)
				{
					_cachedUserEmployees = new CacheForInvoice<User, Employee>(Dalveren.GetUserByGuid);
				}
				return _cachedUserEmployees;
			}
		}

		/// <summary>
		/// Tries the cache, then a GUID probe against Global, caching an employee that is found.
		/// When adding is allowed, the employee is created from the user; that new employee is not
		/// cached.
		/// </summary>
		private Employee GetVismaEmployeeByGUID(string dalverenUserGUID, bool addEmployee, bool useCache = false)
		{
			if (string.IsNullOrEmpty(dalverenUserGUID))
			{
				return null;
			}
			Employee vismaEmployee;
			if (useCache)
			{
				vismaEmployee = CachedUserEmployees.GetVismaObjectByGuid(dalverenUserGUID);
				if (vismaEmployee != null)
				{
					return vismaEmployee;
				}
			}
			vismaEmployee = new Employee();
			vismaEmployee.DalverenGUID = dalverenUserGUID;
			if (Visma.GetEmployee(vismaEmployee))
			{
				if (useCache)
				{
					CachedUserEmployees.AddObject(dalverenUserGUID, vismaEmployee);
				}
				return vismaEmployee;
			}
			if (addEmployee)
			{
				//
				// Search User from Dalveren with GUID:
				var dalverenUser = useCache ? CachedUserEmployees.GetDalverenObjectByGuid(dalverenUserGUID) : Dalveren.GetUserByGuid(dalverenUserGUID);
				if (dalverenUser != null)
				{
					SetVismaEmployeeValues(dalverenUser, vismaEmployee, true);
					LogAddingItem("employee", vismaEmployee.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Employee);
					Visma.AddEmployee(vismaEmployee);
					return vismaEmployee;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the employee's linked GUID when it has one. Otherwise, when adding is allowed,
		/// it looks for a user whose Code is the employee number, creates one if none exists, and
		/// writes the GUID back to the employee.
		/// </summary>
		private string MapEmployeeNoToUserGuid(int employeeNo, bool addUser)
		{
			//
			// Load employee from Visma Global:
			var vismaEmployee = Visma.GetEmployeeByNo(employeeNo);
			if (vismaEmployee == null)
			{
				return null;
			}
			if (!string.IsNullOrEmpty(vismaEmployee.DalverenGUID))
			{
				return vismaEmployee.DalverenGUID;
			}
			if (addUser)
			{
				//
				// Try to find User with Code:
				var dalverenUser = Dalveren.GetUserByCode(employeeNo.ToString());
				if (dalverenUser == null)
				{
					dalverenUser = CreateUser(vismaEmployee);
					LogAddingItem("user", dalverenUser.FirstName + " " + dalverenUser.LastName, TransferParty.Dalveren3, EventID.DalverenAdd_User);
					dalverenUser = Dalveren.AddNewUser(dalverenUser);
				}
				if (dalverenUser != null)
				{
					//
					// Fix Sync data:
					vismaEmployee.DalverenGUID = dalverenUser.GUID;
					LogUpdatingItem("GUID of employee", vismaEmployee.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Employee_UserGUID);
					Visma.UpdateEmployeeGUID(vismaEmployee);
					return dalverenUser.GUID;
				}
			}
			return null;
		}

		private int? MapUserGuidToEmployeeNo(string dalverenUserGUID, bool addEmployee, bool useCache = false)
		{
			var vismaEmployee = GetVismaEmployeeByGUID(dalverenUserGUID, addEmployee, useCache);
			if (vismaEmployee != null)
			{
				return vismaEmployee.EmployeeNo;
			}
			return null;
		}

		/// <summary>
		/// Builds the full name from first and last name. The department is resolved and may be
		/// created; the superior is set only if that employee already exists. The country is copied
		/// only when the code maps to a country.
		/// </summary>
		private void SetVismaEmployeeValues(User dalverenUser, Employee vismaEmployee, bool updateAll)
		{
			if (dalverenUser == null)
			{
				throw new ArgumentNullException("dalverenUser");
			}
			if (vismaEmployee == null)
			{
				throw new ArgumentNullException("vismaEmployee");
			}
			vismaEmployee.Name = dalverenUser.FirstName + " " + dalverenUser.LastName;
			vismaEmployee.NickName = dalverenUser.FirstName;
			vismaEmployee.FamilyName = dalverenUser.LastName;
			vismaEmployee.IsActive = dalverenUser.IsActive;
			vismaEmployee.Titel = dalverenUser.Title;
			vismaEmployee.DepNo = MapBusinessUnitGuidToDepartmentNo(dalverenUser.BusinessUnitGUID, true);
			vismaEmployee.InternalTelephone = dalverenUser.Phone;
			//DALVEREN Users's country object with isocode_2 of corresponding accountry object in Visma Global.
			var vismaEmployeeCountry = Visma.GetCountryByCode2(dalverenUser.CountryCode);
			if (vismaEmployeeCountry != null)
			{
				vismaEmployee.CountryNo = vismaEmployeeCountry.CountryNo;
			}
			vismaEmployee.PostOffice = dalverenUser.PostOffice;
			vismaEmployee.PostCode = dalverenUser.PostalCode;
			vismaEmployee.Address1 = dalverenUser.Addressline;
			vismaEmployee.InternalEmailAddress = dalverenUser.Email;
			//AV_AnsattData DLV-1423
			var superiorEmployee = GetVismaEmployeeByGUID(dalverenUser.SuperiorUserGUID, false);
			if (superiorEmployee != null)
			{
				vismaEmployee.SuperiorNo = superiorEmployee.EmployeeNo;
			}
			//
			// Update sync data:
			vismaEmployee.DalverenGUID = dalverenUser.GUID;
		}

		private Employee CreateVismaEmployee(User dalverenUser)
		{
			//
			// Add the actual Global User
			var vismaEmployee = new Employee();
			SetVismaEmployeeValues(dalverenUser, vismaEmployee, true);
			return vismaEmployee;
		}

		/// <summary>
		/// Nickname and family name are used when both are present. Otherwise Name is split at its
		/// first space, so "Alpha Beta Gamma" gives "Alpha" and "Beta Gamma", and a single-word
		/// name keeps FamilyName or "?" as the last name. Phone and email fall back to the mobile
		/// number and the private address.
		/// </summary>
		private void SetDalverenUserValues(Employee vismaEmployee, User dalverenUser, bool updateAll)
		{
			if (dalverenUser == null)
			{
				throw new ArgumentNullException("dalverenUser");
			}
			if (vismaEmployee == null)
			{
				throw new ArgumentNullException("Employee");
			}
			if (!string.IsNullOrEmpty(vismaEmployee.NickName) && !string.IsNullOrEmpty(vismaEmployee.FamilyName))
			{
				// Prefer to use Nickname as first name to allow composed names to be rejoined from Dalveren to Global. DLV-1290
				dalverenUser.FirstName = vismaEmployee.NickName;
				dalverenUser.LastName = vismaEmployee.FamilyName;
			}
			else if (!string.IsNullOrEmpty(vismaEmployee.Name) && vismaEmployee.Name.Trim().Contains(" "))
			{
				var nameParts = vismaEmployee.Name.Split(new[]{' '}, 2, StringSplitOptions.RemoveEmptyEntries);
				dalverenUser.FirstName = nameParts[0].Trim();
				dalverenUser.LastName = nameParts[1].Trim();
			}
			else
			{
				// This is quite unlikely to happen in Global but DALVEREN3 does not support childs with names that are null or empty
				dalverenUser.FirstName = vismaEmployee.Name; // Dalveren doesn't support childs with names that are null or empty:
				dalverenUser.LastName = string.IsNullOrEmpty(vismaEmployee.FamilyName) ? "?" : vismaEmployee.FamilyName;
			}
			dalverenUser.IsActive = vismaEmployee.IsActive;
			dalverenUser.Title = vismaEmployee.Titel;
			var businessUnitGuid = (vismaEmployee.DepNo ?? 0) != 0 ? MapDepartmentNoToBusinessUnitGuid(vismaEmployee.DepNo.Value, true) : null;
			if (!string.IsNullOrEmpty(businessUnitGuid))
			{
				dalverenUser.BusinessUnitGUID = businessUnitGuid;
			}
			if (!string.IsNullOrEmpty(vismaEmployee.InternalTelephone))
			{
				dalverenUser.Phone = vismaEmployee.InternalTelephone;
			}
			else
			{
				dalverenUser.Phone = vismaEmployee.MobileTelephone;
			}
			//DALVEREN Users's country object with isocode_2 of corresponding accountry object in Visma Global.
			if (vismaEmployee.CountryNo != null)
			{
				var vismaEmployeeCountry = Visma.GetCountryByCountryNo((int)vismaEmployee.CountryNo);
				if (vismaEmployeeCountry != null)
				{
					dalverenUser.CountryCode = vismaEmployeeCountry.Alfa2Code;
				}
			}
			dalverenUser.PostOffice = vismaEmployee.PostOffice;
			dalverenUser.PostalCode = vismaEmployee.PostCode;
			dalverenUser.Addressline = vismaEmployee.Address1;
			if (!string.IsNullOrEmpty(vismaEmployee.InternalEmailAddress))
			{
				dalverenUser.Email = vismaEmployee.InternalEmailAddress;
			}
			else
			{
				dalverenUser.Email = vismaEmployee.PrivateEmailAddress;
			}
			if (vismaEmployee.SuperiorNo != null)
			{
				//
				// Get employee:
				var vismaSuperior = new Employee();
				vismaSuperior.EmployeeNo = vismaEmployee.SuperiorNo;
				// The superior is set only when it already has a linked user; an unlinked superior
				// leaves SuperiorUserGUID unchanged.
				if (Visma.GetEmployee(vismaSuperior) && !string.IsNullOrEmpty(vismaSuperior.DalverenGUID))
				{
					dalverenUser.SuperiorUserGUID = vismaSuperior.DalverenGUID;
				}
			}
			dalverenUser.Code = vismaEmployee.EmployeeNo.ToString(); // Always set the code
		}

		private User CreateUser(Employee vismaEmployee)
		{
			//
			// Add the actual Dalveren User
			var dalverenUser = new User();
			SetDalverenUserValues(vismaEmployee, dalverenUser, true);
			return dalverenUser;
		}

		/// <summary>
		/// Pushes changed users to Global. A numeric Code is used as the employee number in the
		/// probe. Existing employees are updated only when Dalveren is the user master, and
		/// inactive users are never added. After adding, the user's Code is overwritten with the
		/// assigned employee number when it differs.
		/// </summary>
		private void TransferDalverenUsers(DateTime fromUtc)
		{
			//
			// Transfer Users:
			var getOptions = UserGetOptions.IsInactive | UserGetOptions.MappedToEmployee;
			if (UserMaster != TransferParty.Dalveren3)
			{
				getOptions |= UserGetOptions.SkipOwnDataSync;
			}
			foreach (var dalverenUser in Dalveren.GetUsersChangedSince(fromUtc, getOptions))
			{

				try
				{
					var vismaEmployee = new Employee();
					if (!string.IsNullOrEmpty(dalverenUser.Code))
					{
						int employeeNo;
						if (int.TryParse(dalverenUser.Code, out employeeNo))
						{
							vismaEmployee.EmployeeNo = employeeNo;
						}
					}
					vismaEmployee.DalverenGUID = dalverenUser.GUID;
					if (Visma.GetEmployee(vismaEmployee))
					{
						//
						// Update one way only:
						if (UserMaster == TransferParty.Dalveren3)
						{
							SetVismaEmployeeValues(dalverenUser, vismaEmployee, false);
							LogUpdatingItem("employee", vismaEmployee.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Employee);
							Visma.UpdateEmployee(vismaEmployee);
						}
					}
					else
					{
						//
						// Add Employee:
						if (!dalverenUser.IsActive)
						{
							// Users in Dalveren that are inactive are not added to Global.
							continue;
						}
						SetVismaEmployeeValues(dalverenUser, vismaEmployee, true);
						LogAddingItem("employee", vismaEmployee.Name, TransferParty.VismaGlobal, EventID.GlobalAdd_Employee);
						Visma.AddEmployee(vismaEmployee);
						if (dalverenUser.Code == null || dalverenUser.Code != vismaEmployee.EmployeeNo.ToString())
						{
							dalverenUser.Code = vismaEmployee.EmployeeNo.ToString();
							LogUpdatingItem("code of user", dalverenUser.FirstName + " " + dalverenUser.LastName, TransferParty.Dalveren3, EventID.DalverenUpdate_User_Code);
							Dalveren.UpdateUser(dalverenUser);
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer user (Code:'{0}' Name:'{1} {2}') to Global", dalverenUser.Code,
						dalverenUser.FirstName, dalverenUser.LastName);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// Pulls changed employees into Dalveren, skipping employee categories that are not
		/// allowed. When Global is the user master it also mirrors the active state through
		/// DisableUser and EnableUser. If a user cannot be enabled, the employee is marked inactive
		/// so that the two sides agree.
		/// </summary>
		private void TransferVismaEmployees(DateTime fromUtc)
		{
			//
			// Transfer Global Employees with LastModified from given @fromUtc
			var vismaEmployees = Visma.GetEmployeesChangedSince(fromUtc, UserMaster == TransferParty.VismaGlobal);
			foreach (var vismaEmployee in vismaEmployees)
			{
				if (!CanTransferVismaEmployee(vismaEmployee))
				{
					continue;
				}
				try
				{
					User dalverenUser = null;
					if (!string.IsNullOrEmpty(vismaEmployee.DalverenGUID))
					{
						dalverenUser = Dalveren.GetUserByGuid(vismaEmployee.DalverenGUID);
					}
					else
					{
						dalverenUser = Dalveren.GetUserByCode(vismaEmployee.EmployeeNo.ToString());
					}
					if (dalverenUser == null)
					{
						//
						// Transfer Global User to Dalveren User:
						dalverenUser = CreateUser(vismaEmployee);
						LogAddingItem("user", dalverenUser.FirstName + " " + dalverenUser.LastName, TransferParty.Dalveren3, EventID.DalverenAdd_User);
						dalverenUser = Dalveren.AddNewUser(dalverenUser);
						//
						// Sync data:
						vismaEmployee.DalverenGUID = dalverenUser.GUID;
						LogUpdatingItem("GUID of employee", vismaEmployee.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Employee_UserGUID);
						Visma.UpdateEmployeeGUID(vismaEmployee);
						// If the created user comes back inactive while the employee is active,
						// the employee is made inactive to match.
						if (!dalverenUser.IsActive && vismaEmployee.IsActive)
						{
							// Check for errors and inconsistencies
							vismaEmployee.IsActive = false;
							LogUpdatingItem("employee as inactive", vismaEmployee.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Employee);
							Visma.UpdateEmployee(vismaEmployee);
						}
					}
					else
					{
						if (UserMaster == TransferParty.VismaGlobal)
						{
							SetDalverenUserValues(vismaEmployee, dalverenUser, false);
							LogUpdatingItem("user", dalverenUser.FirstName + " " + dalverenUser.LastName, TransferParty.Dalveren3, EventID.DalverenUpdate_User);
							dalverenUser = Dalveren.UpdateUser(dalverenUser);
						}
						if (string.IsNullOrEmpty(vismaEmployee.DalverenGUID))
						{
							vismaEmployee.DalverenGUID = dalverenUser.GUID;
							LogUpdatingItem("GUID of employee", vismaEmployee.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Employee_UserGUID);
							Visma.UpdateEmployeeGUID(vismaEmployee);
						}
						//DLV-1388
						if (UserMaster == TransferParty.VismaGlobal)
						{
							if (!vismaEmployee.IsActive && dalverenUser.IsActive)
							{
								LogUpdatingItem("user as inactive", dalverenUser.FirstName + " " + dalverenUser.LastName, TransferParty.Dalveren3, EventID.DalverenUpdate_User_Disable);
								if (Dalveren.DisableUser(dalverenUser.GUID))
								{
									dalverenUser.IsActive = false;
								}
							}
							else if (vismaEmployee.IsActive && !dalverenUser.IsActive)
							{
								LogUpdatingItem("user as active", dalverenUser.FirstName + " " + dalverenUser.LastName, TransferParty.Dalveren3, EventID.DalverenUpdate_User_Enable);
								if (Dalveren.EnableUser(dalverenUser.GUID))
								{
									dalverenUser.IsActive = true;
								}
								else
								{
									vismaEmployee.IsActive = false;
									LogUpdatingItem("employee as inactive because user could not be activated", vismaEmployee.Name, TransferParty.VismaGlobal, EventID.GlobalUpdate_Employee);
									Visma.UpdateEmployee(vismaEmployee);
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					var message = string.Format("Could not transfer employee (Number:'{0}' Name:'{1}') to Dalveren",
						vismaEmployee.EmployeeNo, vismaEmployee.Name);
					HandleException(e, message);
					continue;
				}
			}
		}

		/// <summary>
		/// The master side runs first, then the other side.
		/// </summary>
		private void TransferUsers(DateTime fromUtc)
		{
			#region Dalveren3 Employee transfer
			// order of transferring will affect to result

			// Transfer Employees from Dalveren 3
			if (UserMaster == TransferParty.Dalveren3)
			{
				TransferDalverenUsers(fromUtc);
			}

			//
			// Transfer Global Employees with LastModified from given @fromUtc
			TransferVismaEmployees(fromUtc);

			//
			// Transfer Employees from Dalveren 3
			if (UserMaster == TransferParty.VismaGlobal)
			{
				TransferDalverenUsers(fromUtc);
			}
			#endregion // Dalveren3 Employee transfer
		}
		#endregion // Private employee sync methods
		#endregion // Private methods

        #region Inner classes
		/// <summary>
		/// Cache for objects fetched by a single key, reducing the number of web service queries.
		/// </summary>
		public class CacheForInvoice<T>
		{
			/// <summary>
			/// Uses the default string comparer, so keys are ordinal and case-sensitive. Lookups
			/// that return null are never stored, so a key with no match calls the API each time.
			/// </summary>
			private readonly Dictionary<string, T> _cache;
			private readonly DelegateMethod _getFromApi;

			public CacheForInvoice(DelegateMethod @delegate)
			{
				_getFromApi = @delegate;
				_cache = new Dictionary<string, T>();
			}

			/// <summary>
			/// With no delegate, GetObject returns only what AddObject has stored.
			/// </summary>
			public CacheForInvoice()
				: this(null)
			{ }

			/// <summary>
			/// Null or empty keys give default without any call. Otherwise a stored entry is
			/// returned, or the delegate result, which is stored only when it is not null.
			/// </summary>
			public T GetObject(string param)
			{
				if (string.IsNullOrEmpty(param))
				{
					return default(T);
				}
				if (_cache.ContainsKey(param))
				{
					return _cache[param];
				}
				var result = _getFromApi != null ? _getFromApi(param) : default(T);
				if (result != null)
				{
					_cache[param] = result;
				}
				return result;
			}

			/// <summary>
			/// Overwrites any existing entry and can store null, which GetObject then returns as a
			/// hit.
			/// </summary>
			public void AddObject(string key, T obj)
			{
				if (string.IsNullOrEmpty(key))
				{
					return;
				}
				_cache[key] = obj;
			}

			#region Delegate
			/// <summary>
			/// Delegate method
			/// </summary>
			public delegate T DelegateMethod(string param);
			#endregion
		}

		/// <summary>
		/// Cache objects to be reused in the same context, reducing the number of Visma Global SOAP Web Service queries.
		/// </summary>
		public class CacheForInvoice<T1, T2>
		{
			/// <summary>
			/// The two sides are held in separate dictionaries, both keyed by the same GUID
			/// strings.
			/// </summary>
			private readonly Dictionary<string, T1> _dalverenCache;
			private readonly Dictionary<string, T2> _vismaGlobalCache;
			private readonly DalverenDelegate _getFromDalveren;
			private readonly VismaGlobalDelegate _getFromVismaGlobal;

			public CacheForInvoice(DalverenDelegate dalverenDelegate, VismaGlobalDelegate vismaGlobalDelegate)
			{
				_getFromDalveren = dalverenDelegate;
				_getFromVismaGlobal = vismaGlobalDelegate;
				_dalverenCache = new Dictionary<string, T1>();
				_vismaGlobalCache = new Dictionary<string, T2>();
			}

			public CacheForInvoice(DalverenDelegate dalverenDelegate)
				: this(dalverenDelegate, null)
			{ }

			/// <summary>
			/// The Dalveren delegate is called without a null check, so this overload needs a cache
			/// built with one, as every cache property in this class does. With addIfNotExist
			/// false, the result is returned but not stored.
			/// </summary>
			public T1 GetDalverenObjectByGuid(string guid, bool addIfNotExist = true)
			{
				if (string.IsNullOrEmpty(guid))
				{
					return default(T1);
				}
				if (_dalverenCache.ContainsKey(guid))
				{
					return _dalverenCache[guid];
				}
				var result = _getFromDalveren(guid);
				if ((result != null) && addIfNotExist)
				{
					_dalverenCache[guid] = result;
				}
				return result;
			}

			/// <summary>
			/// With no Global delegate, this returns only objects stored by AddObject.
			/// </summary>
			public T2 GetVismaObjectByGuid(string guid)
			{
				if (string.IsNullOrEmpty(guid))
				{
					return default(T2);
				}
				if (_vismaGlobalCache.ContainsKey(guid))
				{
					return _vismaGlobalCache[guid];
				}
				var result = _getFromVismaGlobal != null ? _getFromVismaGlobal(guid) : default(T2);
				if (result != null)
				{
					_vismaGlobalCache[guid] = result;
				}
				return result;
			}

			/// <summary>
			/// Which overload is picked depends on the static type of obj, so a Dalveren object
			/// always lands in the Dalveren dictionary.
			/// </summary>
			public void AddObject(string key, T1 obj)
			{
				if (string.IsNullOrEmpty(key))
				{
					return;
				}
				_dalverenCache[key] = obj;
			}

			public void AddObject(string key, T2 obj)
			{
				if (string.IsNullOrEmpty(key))
				{
					return;
				}
				_vismaGlobalCache[key] = obj;
			}

			/// <summary>
			/// Returns the dictionary's live value collection, which shows objects added later.
			/// </summary>
			public ICollection<T1> GetAllDalverenObjects()
			{
				return _dalverenCache.Values;
			}

			public ICollection<T2> GetAllVismaGlobalObjects()
			{
				return _vismaGlobalCache.Values;
			}

			#region Delegates
			/// <summary>
			/// Delegate method
			/// </summary>
			public delegate T1 DalverenDelegate(string guid);

			/// <summary>
			/// Delegate method.
			/// </summary>
			public delegate T2 VismaGlobalDelegate(string guid);
			#endregion
		}
		#endregion // Inner classes
	}
}
