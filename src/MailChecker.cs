/*
 * Copies every message of one POP3 account into an IncomingEmail row and then marks it for
 * deletion on the server, stopping early once Stopped is set.
 */
using System.Resources;
using MailKit.Net.Pop3;
using MailKit.Security;
using Telrino.Common.Utilities;
using Telrino.OnTime.DataLayer;

namespace Telrino.OnTime.MailChecker {
	public class MailChecker {
		public GlobalSettings GlobalSettings { get; set; }
		public bool Stopped { get; set; }

		public MailChecker(GlobalSettings globalSettings, ResourceManager rm) {
			GlobalSettings = globalSettings;
		}

		/// <summary>
		/// Each message becomes one row and is then deleted from the server; once Stopped is set
		/// no further message is taken.
		/// </summary>
		public void ProcessAccount(EmailAccount account) {
			using (var client = new Pop3Client()) {
				client.Connect(account.Pop3Server, account.Pop3Port, SecureSocketOptions.Auto);
				client.Authenticate(account.UserName, account.Password);
				// Stopped is read before each message, never partway through one.
				for (var i = 0; i < client.Count && !Stopped; i++) {
					var message = client.GetMessage(i);
					DataTools.Query<int>(@"INSERT INTO IncomingEmail (EmailAccountId, Sender, Subject, Body, ReceivedDateTime)
						VALUES (@EmailAccountId, @Sender, @Subject, @Body, @ReceivedDateTime)",
						new { account.EmailAccountId, Sender = message.From.ToString(), message.Subject, Body = message.TextBody, ReceivedDateTime = TimeUtils.NowCs });
					client.DeleteMessage(i);
				}
				// Under POP3, marked messages are removed only when the session ends with QUIT,
				// which Disconnect(true) sends; if anything throws earlier, the server keeps every
				// message.
				client.Disconnect(true);
			}
		}
	}
}
