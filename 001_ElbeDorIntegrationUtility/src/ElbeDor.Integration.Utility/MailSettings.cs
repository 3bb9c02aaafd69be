namespace ElbeDor.Integration
{
    /// <summary>
    /// Holds the SMTP connection values and notification addresses used by ExceptionUtil and
    /// MailClient; the port is kept as text and parsed when sending.
    /// </summary>
    public class MailSettings
    {
        public string NotificationEmail { get; set; }
        public string NotificationEmailSender { get; set; }

        public string MailPort { get; set; }

        public string MailHost { get; set; }

        public string MailUsername { get; set; }

        public string MailPassword { get; set; }
    }
}
