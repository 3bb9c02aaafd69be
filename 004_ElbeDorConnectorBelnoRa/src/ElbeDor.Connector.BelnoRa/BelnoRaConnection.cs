/*
 * Opens a session with the Visma business services. The constructor reads site, user name,
 * password and company number from the configuration and applies license credentials to a
 * GenericServiceClient. It then creates one RequestBuilder with a single Context that carries the
 * site, user and company. Callers add table operations through UseTable, which works within that
 * Context, and send everything with Dispatch. Dispose closes the service client once.
 */
using System;
using Visma.BusinessModel;
using Visma.BusinessServices.Client;
using Visma.BusinessServices.Generic;
using Visma.BusinessServices.Wrapper;
using ElbeDor.Integrations.Configurations.BelnoRa;

namespace ElbeDor.Connector.BelnoRa
{
    /// <summary>
    /// Handles connection to BelnoRa.
    /// Does queries and data operations.
    /// </summary>
    class BelnoRaConnection : IDisposable
    {
        #region Consts

        private readonly static Guid _solutionGuid = new Guid("00000000-0000-0000-0000-000000000000");

        #endregion

        #region Connection

        private GenericServiceClient _serviceClient;
        private RequestBuilder _request;
        private Context _context;

        #endregion

        #region Connect

        /// <summary>
        /// Creates connection.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public BelnoRaConnection(Configuration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            Configuration = configuration;

            // Site, UserName and Password are read left to right here and CompanyNumber on the
            // next line. When several settings are missing, the first one in that order is
            // reported, and each check throws before any client is created.
            VismaLicenseCredentials credentials = new VismaLicenseCredentials(_solutionGuid, Site, UserName, Password);
            int companyNumber = CompanyNumber;
            ServiceClient = new GenericServiceClient();
            credentials.Apply(ServiceClient.ClientCredentials);

            Request = new RequestBuilder();
            Context = Request.AddContext();
            // SiteId and UserName are taken from the credentials object, not from the
            // configuration directly.
            Context.SiteId = credentials.SiteId;
            Context.UserName = credentials.UserName;
            Context.CompanyNo = companyNumber;
        }

        #endregion

        #region Current Configuration

        private Configuration Configuration { get; set; }

        /// <summary>
        /// Parses BelnoRaCompany with int.TryParse: "12" gives 12, while an empty value or "12a"
        /// throws BelnoRaConnectorException.
        /// </summary>
        private int CompanyNumber
        {
            get
            {
                string companyNumberText = Configuration.BelnoRaCompany;
                if (string.IsNullOrEmpty(companyNumberText))
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaCompany to configuration.");
                int companyNumber;
                if (!int.TryParse(companyNumberText, out companyNumber))
                    throw new BelnoRaConnectorException("BelnoRaCompany must be an ineteger. Change value in configuration.");
                return companyNumber;
            }
        }

        private string Site
        {
            get
            {
                string site = Configuration.BelnoRaSite;
                if (string.IsNullOrEmpty(site))
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaSite to configuration.");
                return site;
            }
        }

        private string UserName
        {
            get
            {
                string username = Configuration.BelnoRaUserName;
                if (string.IsNullOrEmpty(username))
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaUserName to configuration.");
                return username;
            }
        }

        /// <summary>
        /// Unlike the other settings, only null is rejected here, so an empty password is passed
        /// through.
        /// </summary>
        private string Password
        {
            get
            {
                string password = Configuration.BelnoRaPassword;
                if (password == null)
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaPassword to configuration.");
                return password;
            }
        }

        #endregion

        #region Connection

        public GenericServiceClient ServiceClient
        {
            get { return _serviceClient; }
            private set
            {
                _serviceClient = value;
            }
        }

        public RequestBuilder Request
        {
            get { return _request; }
            private set
            {
                _request = value;
            }
        }

        public Context Context
        {
            get { return _context; }
            private set
            {
                _context = value;
            }
        }

        /// <summary>
        /// Casts the table value to long and opens it in the shared Context, so every table used
        /// goes into the same request.
        /// </summary>
        public TableHandler UseTable(T table)
        {
            return Context.UseTable((long)table);
        }

        /// <summary>
        /// Sends the built request through the service client and returns the reader for its
        /// responses.
        /// </summary>
        public ResponseReader Dispatch()
        {
            return Request.Dispatch(ServiceClient);
        }

        #endregion

        #region Dispose

        bool _disposed;

        /// <summary>
        /// The _disposed flag makes repeated calls harmless. The service client is closed only on
        /// the explicit Dispose path, since during finalization other managed objects may already
        /// have been finalized.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    ServiceClient.Close();
                }

                _disposed = true;
            }
        }

        ~BelnoRaConnection()
        {
            Dispose(false);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or 
        /// resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so it is suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
