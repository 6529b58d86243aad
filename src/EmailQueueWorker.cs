/*
 * Sends queued emails one at a time. It fetches the next queue row below the maximum-attempt
 * limit, deserializes it into a MailMessage and sends it. On success the row is deleted. Every
 * other outcome, whether an unsuccessful send or an exception, increments NumAttempts and writes
 * the row back in the finally block. Exceptions are published together with the email id and the
 * database name.
 */
using Telrino.Common.ExceptionManagement;
using Telrino.OnTime.DataLayer;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Net.Mail;
using System.Xml;

namespace Telrino.OnTime.Services {
	internal sealed class EmailQueueWorker : QueueProcessor<EmailQueue> {
		private readonly EmailQueueHandler _queueHandler = new EmailQueueHandler();

		public EmailQueueWorker(int sleepInterval, bool initializeToStopped = true) : base(sleepInterval, initializeToStopped) {
		}

		protected override void ResetVolatileData() {
		}

		protected override EmailQueue GetWorkItem() {
			return _queueHandler.GetEmailQueueItem(GlobalSettings.Get().SmtpSettings.EmailQueueMaxSendAttempts);
		}

		protected override void ProcessItem(EmailQueue item) {
			if (item == null)
				return;

			var updateItem = true;

			try {
				var mail = Mail.CreateInstance();

				MailMessage message;
				try {
					message = Mail.DeserializeMessage(item);
				}
				catch (XmlException) {
					// Malformed XML can never succeed, so attempts jump to the limit minus one.
					// The finally increment then stores the limit itself: with a maximum of 5,
					// this sets 4 and saves 5.
					item.NumAttempts = GlobalSettings.Get().SmtpSettings.EmailQueueMaxSendAttempts - 1;
					throw;
				}

				// This is true on the final permitted try. With a maximum of 5, a row that already
				// has 4 attempts is sent with lastAttempt true.
				var lastAttempt = item.NumAttempts >= GlobalSettings.Get().SmtpSettings.EmailQueueMaxSendAttempts - 1;

				var successful = mail.SendEmail(message, lastAttempt, item.SendAttachments);
				if (!successful) {
					// Returning here still runs finally, so a failed send counts as an attempt.
					return;
				}
				_queueHandler.Delete(item.EmailId, true);
				// The row has been deleted, so finally must not write it back.
				updateItem = false;
			}
			catch (Exception ex) {
				var connectionInfo = new SqlConnectionStringBuilder(DataTools.GetConnectionString());

				// The "DataSource" entry holds the connection string's InitialCatalog, which is
				// the database name.
				var info = new Dictionary<string, string> {
					{"EmailId", item.EmailId.ToString(CultureInfo.InvariantCulture)},
					{"DataSource", connectionInfo.InitialCatalog}
				};
				ExceptionManager.Publish(ex, info);
			}
			finally {
				if (updateItem) {
					item.NumAttempts++;
					_queueHandler.UpdateResource(item);
				}
			}
		}

		protected override void UnlockItemWithoutProcessing(EmailQueue item) {
			// Writes the item back unchanged, with no attempt counted.
			_queueHandler.UpdateResource(item);
		}
	}
}
