/*
 * Integration tests that run the service and its workers against the configured database plus an
 * SMTP server on port 2525 and a POP3 server on port 1110 on the local host. Each test starts from
 * emptied tables and maildir, starts a worker, polls the database or captured error text until an
 * end state appears, then stops the worker and checks what is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.ServiceProcess;
using System.Threading;
using Telrino.Common.Data;
using Telrino.Common.Utilities;
using Telrino.Common.Utilities.ExtensionMethods;
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.DataLayer.Notifications;
using Xunit;

namespace Telrino.OnTime.Services.Tests {
	// Runs against the stand-ins that stubs/start brings up.
	public class JobTests {
		private const string Maildir = "/tmp/ontime-stubs/mail/ontime";
		private readonly StringWriter _errors = new StringWriter();

		public JobTests() {
			Sql<int>("UPDATE Settings SET SmtpServer = '127.0.0.1', SmtpPort = 2525");
			// Reloaded now, so a service built in the test caches these settings.
			GlobalSettings.CacheTimeout = 0;
			GlobalSettings.Get();
			// Settings is not truncated because GlobalSettings.Get expects exactly one row there.
			Sql<int>("TRUNCATE EmailQueue, IncomingEmail, EmailAccount, Notification, NotificationQueueItem");
			foreach (var file in Messages()) {
				File.Delete(file);
			}
			// Console.Error is captured because ExceptionManager.Publish writes there, letting a
			// test wait for a published error.
			Console.SetError(_errors);
		}

		[Fact]
		public void ServiceSendsTheEmailQueueToTheSmtpServer() {
			AddEmail(Mail.SerializeMessage("from@test", "to@test", "Queued subject", "Queued body"));
			var service = new OnTimeService();
			service.Start(null);
			Wait(() => Sql<int>("SELECT 1 FROM EmailQueue").Count == 0);
			service.Stop();
			var text = File.ReadAllText(Messages().Single());
			Assert.Contains("To: to@test", text);
			Assert.Contains("Subject: Queued subject", text);
			Assert.Contains("Queued body", text);
		}

		[Fact]
		public void InstallerRegistersTheServiceNameWithTheResourceTexts() {
			var installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
			var rm = Utils.GetResourceManager();
			Assert.Equal(new OnTimeService().ServiceName, installer.ServiceName);
			Assert.Equal(rm.GetString("ServiceName") + " " + typeof(OnTimeService).Assembly.GetAssemblyVersionMajMin(), installer.DisplayName);
			Assert.Equal(rm.GetString("ServiceDescription"), installer.Description);
			Assert.NotNull(installer.Description);
		}

		[Fact]
		public void ScheduledWorkerQueuesOnlyNotificationsWhoseTimeHasCome() {
			var now = TimeUtils.NowCs;
			// Due a minute ago against a refresh an hour ago, so the due time follows the refresh
			// and it triggers; the second row's due time, an hour ago, precedes its refresh a
			// minute ago.
			var due = AddNotification(now.AddMinutes(-1).TimeOfDay, now.AddHours(-1), "due@test");
			AddNotification(now.AddHours(-1).TimeOfDay, now.AddMinutes(-1), "later@test");
			// The wait expects both rows refreshed and unlocked, while only the due one reaches
			// NotificationQueueItem.
			Run(new ScheduledNotificationWorker(1), () => Sql<int>("SELECT 1 FROM Notification WHERE LastRefreshDateTime > @now AND NOT Locked", new { now }).Count == 2);
			Assert.Equal(new[] { due }, Sql<int>("SELECT NotificationId FROM NotificationQueueItem"));
		}

		[Fact]
		public void ScheduleLaterTodayTriggersWhenYesterdaysTimeCameSinceTheLastRefresh() {
			var now = TimeUtils.NowCs;
			// Later today: the last time it came was yesterday.
			var notification = new Notification { ScheduleTime = now.AddMinutes(5).TimeOfDay, LastRefreshDateTime = now.AddHours(-2) };
			// The due time shifts to yesterday, 23 h 55 min ago: before a refresh 2 h ago, but
			// after one a day ago.
			Assert.False(notification.IsTriggeredForSchedule());
			notification.LastRefreshDateTime = now.AddDays(-1);
			Assert.True(notification.IsTriggeredForSchedule());
		}

		[Fact]
		public void RollbackKeepsNoneOfTheQueueing() {
			var id = AddNotification(TimeSpan.Zero, TimeUtils.NowCs, "due@test");
			Assert.True(SqlHelper.BeginTransaction(DataTools.GetConnectionString(), out var transaction));
			// Query finds this thread's open transaction, so the insert joins it; the rollback
			// clears Current, so the next Sql call uses its own connection.
			NotificationProcessing.QueueScheduledNotification(new Notification { NotificationId = id });
			SqlHelper.RollbackTransaction(transaction);
			Assert.Empty(Sql<int>("SELECT 1 FROM NotificationQueueItem"));
		}

		[Fact]
		public void QueuedWorkerEmailsEachRecipientOnceAcrossTheBatch() {
			var now = TimeUtils.NowCs;
			foreach (var id in new[] { AddNotification(now.TimeOfDay, now, "a@test", "b@test"), AddNotification(now.TimeOfDay, now, "b@test", "c@test") }) {
				Sql<int>("INSERT INTO NotificationQueueItem (NotificationId) VALUES (@id)", new { id });
			}
			Run(new QueuedNotificationWorker(1), () => Sql<int>("SELECT 1 FROM NotificationQueueItem").Count == 0);
			// b@test is expected once though both notifications name it; xpath pulls the To
			// address out of each queued message.
			Assert.Equal(new[] { "a@test", "b@test", "c@test" }, Sql<string>("SELECT (xpath('//To/text()', MessageXml::xml))[1]::text FROM EmailQueue ORDER BY 1"));
		}

		[Fact]
		public void EmailQueueWorkerCountsOneFailedSendAPassAndStopsMalformedXmlAtTheLimit() {
			// Port 1 makes each send fail; CacheTimeout is still 0, so the next GlobalSettings.Get
			// reads this port.
			Sql<int>("UPDATE Settings SET SmtpPort = 1");
			var malformed = AddEmail("<Message>");
			var unsent = AddEmail(Mail.SerializeMessage("from@test", "to@test", "Unsent", "Unsent"));
			Func<int, int> attempts = id => Sql<int>("SELECT NumAttempts FROM EmailQueue WHERE EmailId = @id", new { id }).Single();
			Run(new EmailQueueWorker(3), () => attempts(unsent) == 2);
			// Read again after Stop, so no third attempt was counted while stopping; the
			// unparseable row is expected to end exactly at the configured attempt limit.
			Assert.Equal(2, attempts(unsent));
			Assert.Equal(GlobalSettings.Get().SmtpSettings.EmailQueueMaxSendAttempts, attempts(malformed));
		}

		[Fact]
		public void AccountWorkerMovesEachPop3MessageIntoARow() {
			Send("one@test", "First", "Body one");
			Send("two@test", "Second", "Body two");
			AddAccount("secret");
			Run(new EmailAccountWorker(Utils.GetResourceManager(), 60), () => Sql<int>("SELECT 1 FROM EmailAccount WHERE LastCheckDateTime IS NOT NULL AND LockDateTime IS NULL").Count == 1);
			// The trim drops line breaks around the text body as POP3 returns it.
			Assert.Equal(new[] { "one@test First Body one", "two@test Second Body two" },
				Sql<string>("SELECT Sender || ' ' || Subject || ' ' || trim(Body, E'\r\n') FROM IncomingEmail ORDER BY Subject"));
			// An empty maildir shows the session ended with QUIT, applying the deletions.
			Assert.Empty(Messages());
		}

		[Fact]
		public void AccountWithAWrongPasswordPublishesTheErrorAndKeepsTheMessages() {
			Send("one@test", "First", "Body one");
			AddAccount("wrong");
			// A wrong password makes Authenticate throw before any message is read, so the wait
			// watches the captured error text.
			Run(new EmailAccountWorker(Utils.GetResourceManager(), 60), () => _errors.ToString().Contains("AuthenticationException"));
			Assert.Single(Messages());
			Assert.Empty(Sql<int>("SELECT 1 FROM IncomingEmail"));
		}

		private static List<T> Sql<T>(string sql, object param = null) {
			return DataTools.Query<T>(sql, param);
		}

		private static IEnumerable<string> Messages() {
			return Directory.GetFiles(Maildir + "/new").Concat(Directory.GetFiles(Maildir + "/cur"));
		}

		private static int AddNotification(TimeSpan scheduleTime, DateTime lastRefresh, params string[] recipients) {
			return Sql<int>(@"INSERT INTO Notification (ScheduleTime, LastRefreshDateTime, Recipients, Subject, Body)
				VALUES (@scheduleTime, @lastRefresh, @recipients, 'Subject', 'Body') RETURNING NotificationId", new { scheduleTime, lastRefresh, recipients }).Single();
		}

		private static int AddEmail(string xml) {
			return Sql<int>("INSERT INTO EmailQueue (MessageXml) VALUES (@xml) RETURNING EmailId", new { xml }).Single();
		}

		private static void AddAccount(string password) {
			Sql<int>("INSERT INTO EmailAccount (Pop3Server, Pop3Port, UserName, Password) VALUES ('127.0.0.1', 1110, 'ontime', @password)", new { password });
		}

		private static void Send(string from, string subject, string body) {
			using (var client = new SmtpClient("127.0.0.1", 2525)) {
				client.Send(from, "ontime@test", subject, body);
			}
		}

		private static void Run(IQueueProcessor worker, Func<bool> done) {
			worker.Start();
			try {
				Wait(done);
			}
			finally {
				// Stop in finally ends the worker thread even when the wait times out.
				worker.Stop();
			}
		}

		private static void Wait(Func<bool> done) {
			// Polls every 200 ms for up to 30 seconds; the failed assertion ends the test.
			for (var end = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(200)) {
				Assert.True(DateTime.Now < end, "timed out");
			}
		}
	}
}
