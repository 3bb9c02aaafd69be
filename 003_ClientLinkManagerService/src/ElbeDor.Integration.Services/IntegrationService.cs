namespace ElbeDor.Integration.Services
{
    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.ServiceProcess;
    using System.Threading;
    using ElbeDor.Integration;

    /// <summary>
    /// The service that starts the integration by running Dalveren3ToBelnoRaImpl.TransferAll in regular intervals.
    /// </summary>
    public class IntegrationService : ServiceBase
    {
        /// <summary>The thread that will be doing the data transfer.</summary>
        private Thread _workerThread;

        /// <summary>
        /// Will be used to wake up the worker thread so that it exits without delay.
        /// The main thread will signal this event when the OnStop method is called.
        /// The worker thread will then terminate, instead of continuing to wait for its next interval to start the next transfer.
        /// The event is created in a non-signaled state so that the worker thread doesn't see it as initially signaled.
        /// </summary>
        private readonly AutoResetEvent _stopThreadEvent = new AutoResetEvent(false);

        /// <summary>Backing field for the time span between runs of the integration. For use by the TransferInterval property.</summary>
        private TimeSpan? _interval;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="IntegrationService"/> class.
        /// </summary>
        public IntegrationService() => this.InitializeComponent();

        /// <summary>Gets the interval the integration shall run at.</summary>
        private TimeSpan TransferInterval
        {
            get
            {
                if (!this._interval.HasValue)
                {
                    if (!int.TryParse(ConfigurationManager.AppSettings["Transfer Interval in Minutes"] ?? string.Empty, out var minutes))
                        minutes = 15;

                    // Make sure the interval is not too short
                    if (minutes < 5)
                        minutes = 5;

                    this._interval = new TimeSpan(0, minutes, 0);
                }
                return this._interval.Value;
            }
        }

        /// <summary>
        /// This method starts the transfer process.
        /// </summary>
        /// <param name="args">Arguments to the service.  Unused.</param>
        protected override void OnStart(string[] args)
        {
            // Just in case we're already running...
            this.OnStop();

            // Start the transfer process in a background thread.
            this._workerThread = new Thread(this.Run);
            this._workerThread.Start();
        }

        /// <summary>
        /// Shuts down the service by stopping the worker thread.
        /// </summary>
        protected override void OnStop()
        {
            if (this._workerThread != null)
            {
                // Tell the worker thread to terminate.
                this._stopThreadEvent.Set();

                // Wait for the thread to exit.  However, don't wait forever... just time out and
                // kill the thread if necessary.
                var timeout = DateTime.UtcNow + new TimeSpan(0, 1, 0); // 1 minute timeout
                while (this._workerThread.ThreadState != ThreadState.Stopped && DateTime.UtcNow < timeout)
                    Thread.Sleep(500);

                if (this._workerThread.ThreadState != ThreadState.Stopped)
                    this._workerThread.Abort();

                this._workerThread = null;
            }
        }

        /// <summary>
        /// Run the integration by calling Dalveren3ToBelnoRaImpl.TransferAll() in constant intervals.
        /// </summary>
        private void Run()
        {
            do
            {
                try
                {
                    // Transfer from Dalveren to BelnoRa
                    Dalveren3ToBelnoRaImpl.TransferAll();
                }
                catch (Exception exception)
                {
                    // Log exception and continue running (until next interval)
                    var message = $"Unexpected exception occurred in the Integration Service: {exception.Message}\n\n{exception.ToString()}";
                    ElbeDor.Integration.EventLog.Log(ElbeDor.Integration.EventLog.EventLogEntryType.Error, message, (int)EventID.IntegrationError, 0);
                }
            }
            while (this._stopThreadEvent.WaitOne(this.TransferInterval) == false);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed too.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
                this.components.Dispose();

            // Call base class
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() => this.ServiceName = "BelnoRaDalverenIntegrationService";
    }
}
