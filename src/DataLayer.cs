using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Xml.Linq;
using Dapper;
using Npgsql;
using Telrino.Common.Data;
using Telrino.Common.ExceptionManagement;
using Telrino.Common.Utilities;

namespace Telrino.OnTime.DataLayer.Exceptions {
	public class SqlTransactionException : Exception {
		public SqlTransactionException() : base("The SQL transaction could not be begun.") {
		}
	}
}

namespace Telrino.OnTime.DataLayer {
	public static class DataTools {
		public static string GetConnectionString() {
			return ConfigurationManager.ConnectionStrings["OnTime"].ConnectionString;
		}

		/// <summary>
		/// The hosted account this service runs for (appSettings HostedAccountName), or null.
		/// </summary>
		public static string GetHostedAccountName() {
			return ConfigurationManager.AppSettings["HostedAccountName"];
		}

		/// <summary>
		/// Runs in this thread's open transaction, if any.
		/// </summary>
		internal static List<T> Query<T>(string sql, object param = null) {
			var transaction = TransactionHelper.Current;
			if (transaction != null) {
				return transaction.Connection.Query<T>(sql, param, transaction.Transaction).AsList();
			}
			using (var connection = new NpgsqlConnection(GetConnectionString())) {
				return connection.Query<T>(sql, param).AsList();
			}
		}
	}

	public static class ServiceHelper {
		/// <summary>
		/// Loads the settings once; false, with the error published, when that fails.
		/// </summary>
		public static bool InitService() {
			try {
				GlobalSettings.Get();
				return true;
			}
			catch (Exception ex) {
				ExceptionManager.Publish(ex);
				return false;
			}
		}
	}

	public class SmtpSettings {
		public string SmtpServer { get; set; }
		public int SmtpPort { get; set; }
		public string FromAddress { get; set; }
		public int EmailQueueMaxSendAttempts { get; set; }
	}

	public class GlobalSettings {
		private static readonly object Sync = new object();
		private static GlobalSettings _cached;
		private static DateTime _loaded;
		public static int CacheTimeout { get; set; }
		public string DefaultCultureInfo { get; set; }
		public SmtpSettings SmtpSettings { get; set; }

		public static GlobalSettings Get() {
			lock (Sync) {
				if (_cached == null || (TimeUtils.NowCs - _loaded).TotalMilliseconds >= CacheTimeout) {
					_cached = DataTools.Query<GlobalSettings>("SELECT * FROM Settings").Single();
					_cached.SmtpSettings = DataTools.Query<SmtpSettings>("SELECT * FROM Settings").Single();
					_loaded = TimeUtils.NowCs;
				}
				return _cached;
			}
		}
	}

	public class EmailAccount {
		public int EmailAccountId { get; set; }
		public string Pop3Server { get; set; }
		public int Pop3Port { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public DateTime? LockDateTime { get; set; }
	}

	public class EmailAccounts {
		/// <summary>
		/// Locks one account not checked in the last interval (seconds): the lock time is the check
		/// time, so each is checked about once an interval and a lock left by a check that threw lapses.
		/// </summary>
		public EmailAccount GetMailAccountAndLockIt(int interval) {
			return DataTools.Query<EmailAccount>(@"UPDATE EmailAccount SET LockDateTime = @now, LastCheckDateTime = @now
				WHERE EmailAccountId = (SELECT EmailAccountId FROM EmailAccount
				WHERE LastCheckDateTime IS NULL OR LastCheckDateTime < @cutoff
				ORDER BY EmailAccountId LIMIT 1) RETURNING *",
				new { now = TimeUtils.NowCs, cutoff = TimeUtils.NowCs.AddSeconds(-interval) }).SingleOrDefault();
		}

		public void UnlockMailAccount(EmailAccount account) {
			DataTools.Query<int>("UPDATE EmailAccount SET LockDateTime = NULL WHERE EmailAccountId = @EmailAccountId", account);
			account.LockDateTime = null;
		}
	}

	public class EmailQueue {
		public int EmailId { get; set; }
		public string MessageXml { get; set; }
		public bool SendAttachments { get; set; }
		public int NumAttempts { get; set; }
	}

	public class EmailQueueHandler {
		private DateTime? _passStart;

		/// <summary>
		/// Locks the next row under the attempt limit not tried yet in this pass; null ends the pass.
		/// </summary>
		public EmailQueue GetEmailQueueItem(int maxSendAttempts) {
			var passStart = _passStart ?? TimeUtils.NowCs;
			var item = DataTools.Query<EmailQueue>(@"UPDATE EmailQueue SET Locked = true, LastAttemptDateTime = @now
				WHERE EmailId = (SELECT EmailId FROM EmailQueue WHERE NOT Locked AND NumAttempts < @maxSendAttempts
				AND (LastAttemptDateTime IS NULL OR LastAttemptDateTime < @passStart) ORDER BY EmailId LIMIT 1) RETURNING *",
				new { now = TimeUtils.NowCs, maxSendAttempts, passStart }).SingleOrDefault();
			_passStart = item == null ? (DateTime?)null : passStart;
			return item;
		}

		/// <summary>
		/// Deletes the row, and with deleteAttachments the attachment files its message names.
		/// </summary>
		public void Delete(int emailId, bool deleteAttachments) {
			var xml = DataTools.Query<string>("DELETE FROM EmailQueue WHERE EmailId = @emailId RETURNING MessageXml", new { emailId }).SingleOrDefault();
			if (deleteAttachments && xml != null) {
				foreach (var attachment in XElement.Parse(xml).Elements("Attachment")) {
					File.Delete(attachment.Value);
				}
			}
		}

		public void UpdateResource(EmailQueue item) {
			DataTools.Query<int>("UPDATE EmailQueue SET NumAttempts = @NumAttempts, Locked = false WHERE EmailId = @EmailId", item);
		}
	}

	/// <summary>
	/// A queued message is XML: Message with From, To, Subject, Body and an Attachment element
	/// holding the path of each attached file.
	/// </summary>
	public class Mail {
		private readonly SmtpSettings _settings;

		private Mail(SmtpSettings settings) {
			_settings = settings;
		}

		public static Mail CreateInstance() {
			return new Mail(GlobalSettings.Get().SmtpSettings);
		}

		public static string SerializeMessage(string from, string to, string subject, string body) {
			return new XElement("Message", new XElement("From", from), new XElement("To", to), new XElement("Subject", subject), new XElement("Body", body)).ToString();
		}

		public static MailMessage DeserializeMessage(EmailQueue item) {
			var xml = XElement.Parse(item.MessageXml);
			var message = new MailMessage((string)xml.Element("From"), (string)xml.Element("To"), (string)xml.Element("Subject"), (string)xml.Element("Body"));
			foreach (var attachment in xml.Elements("Attachment")) {
				message.Attachments.Add(new Attachment(attachment.Value));
			}
			return message;
		}

		/// <summary>
		/// False when the send failed; the failure is published on the last attempt only.
		/// </summary>
		public bool SendEmail(MailMessage message, bool lastAttempt, bool sendAttachments) {
			using (message)
			using (var client = new SmtpClient(_settings.SmtpServer, _settings.SmtpPort)) {
				if (!sendAttachments) {
					foreach (var attachment in message.Attachments) {
						attachment.Dispose();
					}
					message.Attachments.Clear();
				}
				try {
					client.Send(message);
					return true;
				}
				catch (SmtpException ex) {
					if (lastAttempt) {
						ExceptionManager.Publish(ex);
					}
					return false;
				}
			}
		}
	}
}
