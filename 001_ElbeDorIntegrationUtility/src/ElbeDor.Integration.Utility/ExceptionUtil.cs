/*
 * Builds a notification email that describes an exception and its chain of inner exceptions, then
 * hands it to MailClient to send. The two shorter overloads pass null for context and subject and
 * forward to the full one. Nothing is sent unless both the recipient and the sender address in the
 * settings are non-empty.
 */
namespace ElbeDor.Integration {
	using System;
	using System.Text;
	using System.Net.Mail;

	public static class ExceptionUtil {
		public static void SendEmail(Exception e, string message, MailSettings mailSettings) {
			SendEmail(e, null, message, mailSettings);
		}

		public static void SendEmail(Exception e, string context, string message, MailSettings mailSettings) {
			SendEmail(e, context, null, message, mailSettings);
		}

		public static void SendEmail(Exception e, string context, string subject, string message, MailSettings mailSettings) {
			if (!string.IsNullOrEmpty(mailSettings.NotificationEmail) && !string.IsNullOrEmpty(mailSettings.NotificationEmailSender)) {
				// With no subject given, the loop ends on the innermost exception, so its message
				// becomes the subject; for a wrapper around an IOException, the IOException's text
				// is used.
				if (string.IsNullOrEmpty(subject)) {
					var ee = e;
					while (ee != null) {
						subject = ee.Message;
						ee = ee.InnerException;
					}
				}
				// Line breaks are flattened to spaces because a mail subject header cannot hold
				// them.
				subject = (subject ?? string.Empty).Replace(Environment.NewLine, " ").Replace('\r', ' ').Replace('\n', ' ');
				if (string.IsNullOrEmpty(context)) {
					subject = string.Format("Exception: {0}", subject);
				} else {
					subject = string.Format("{1} - Exception: {0}", subject, context);
				}

				var msg = new StringBuilder();
				if (!string.IsNullOrEmpty(message)) {
					msg.AppendLine(message);
				}
				if (e != null) {
					var ee = e;
					while (ee != null) {
						// Each level writes its type name and quoted message, then its stack
						// trace; "-->" comes before the next inner level.
						msg.AppendFormat("{1} \"{2}\"{0}", Environment.NewLine, ee.GetType().ToString(), ee.Message);
						var stackTrace = ee.StackTrace;
						if (!string.IsNullOrEmpty(stackTrace)) {
							msg.AppendLine(stackTrace);
						}
						ee = ee.InnerException;
						if (ee != null) {
							msg.Append("-->");
						}
					}
				} else {
					msg.AppendLine("Unknown Exception");
				}

				var mail = new MailMessage {
					From = new MailAddress(mailSettings.NotificationEmailSender)
				};
				mail.To.Add(mailSettings.NotificationEmail);
				mail.Subject = subject;
				mail.Body = msg.ToString();

				MailClient.Send(mail, mailSettings);
			}
		}
	}
}
