/*
 * Sends one MailMessage over SMTP using the host, port and credentials in MailSettings, and
 * chooses SSL by port. It throws before sending when the port is not an integer or the host is
 * empty, and the using declaration disposes the client when the method ends.
 */
namespace ElbeDor.Integration {
	using System;
	using System.Net;
	using System.Net.Mail;

	public static class MailClient {
		public static void Send(MailMessage mail, MailSettings mailSettings) {
			int port;
			if (!int.TryParse(mailSettings.MailPort, out port)) {
				throw new Exception("smtp port could not be parsed from dalveren configuration");
			}

			using var client = new SmtpClient(mailSettings.MailHost, port);

			client.UseDefaultCredentials = false;
			client.Credentials = new NetworkCredential(mailSettings.MailUsername, mailSettings.MailPassword);

			if (string.IsNullOrEmpty(client.Host)) {
				throw new Exception("smtp host is missing from dalveren configuration");
			}
			switch (client.DeliveryMethod) {
				case SmtpDeliveryMethod.Network:
					// Port 25 sends unencrypted; any other port, for example 587, turns SSL on.
					if (client.Port == 25) {
						client.EnableSsl = false;
					} else {
						if (client.Credentials == null) {
							throw new InvalidOperationException("smtp credentials are missing from dalveren configuration");
						}
						client.EnableSsl = true;
					}
					break;
				default:
					throw new NotImplementedException(client.DeliveryMethod + " is not implemented yet!");
			}
			// The timeout is in milliseconds, so a send that stalls for more than 15 seconds
			// fails.
			client.Timeout = 15000;
			client.Send(mail);
		}
	}
}
