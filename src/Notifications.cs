using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telrino.Common.Utilities;

namespace Telrino.OnTime.DataLayer.Notifications {
	public class Notification {
		public int NotificationId { get; set; }
		/// <summary>
		/// The time of day the notification is due.
		/// </summary>
		public TimeSpan ScheduleTime { get; set; }
		public DateTime LastRefreshDateTime { get; set; }
		public bool Locked { get; set; }
		public string[] Recipients { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }

		/// <summary>
		/// True when the time of day has come since the last refresh.
		/// </summary>
		public bool IsTriggeredForSchedule() {
			var now = TimeUtils.NowCs;
			var due = now.Date + ScheduleTime;
			if (due > now) {
				due = due.AddDays(-1);
			}
			return due > LastRefreshDateTime;
		}

		public class Results : HashSet<string> {
			public void AddRange(IEnumerable<string> recipients) {
				UnionWith(recipients);
			}
		}
	}

	public class Notifications {
		private DateTime? _passStart;

		/// <summary>
		/// Locks the next unlocked notification not refreshed yet in this pass; null ends the pass.
		/// </summary>
		public Notification GetNextScheduledNotification() {
			var passStart = _passStart ?? TimeUtils.NowCs;
			var notification = DataTools.Query<Notification>(@"UPDATE Notification SET Locked = true WHERE NotificationId = (SELECT NotificationId
				FROM Notification WHERE NOT Locked AND LastRefreshDateTime < @passStart ORDER BY NotificationId LIMIT 1) RETURNING *",
				new { passStart }).SingleOrDefault();
			_passStart = notification == null ? (DateTime?)null : passStart;
			return notification;
		}

		public void UpdateResource(Notification notification) {
			DataTools.Query<int>("UPDATE Notification SET LastRefreshDateTime = @LastRefreshDateTime, Locked = @Locked WHERE NotificationId = @NotificationId", notification);
		}
	}

	public static class NotificationProcessing {
		public static void QueueScheduledNotification(Notification notification) {
			DataTools.Query<int>("INSERT INTO NotificationQueueItem (NotificationId) VALUES (@NotificationId)", notification);
		}
	}

	public class NotificationQueueItem {
		public int NotificationQueueItemId { get; set; }
		public int NotificationId { get; set; }
		public bool IsLocked { get; set; }
		public bool WasFired { get; set; }
		public bool WasRun { get; set; }
		public string[] NotificationResults { get; set; }

		/// <summary>
		/// Queues one e-mail for each recipient of the notification that results does not hold
		/// yet, stopping between recipients once the token is cancelled.
		/// </summary>
		public void FireNotification(Notification.Results results, CancellationToken token) {
			var notification = DataTools.Query<Notification>("SELECT * FROM Notification WHERE NotificationId = @NotificationId", this).Single();
			var from = GlobalSettings.Get().SmtpSettings.FromAddress;
			var sent = new List<string>();
			foreach (var recipient in notification.Recipients.Except(results)) {
				if (token.IsCancellationRequested) {
					break;
				}
				var xml = Mail.SerializeMessage(from, recipient, notification.Subject, notification.Body);
				DataTools.Query<int>("INSERT INTO EmailQueue (MessageXml) VALUES (@xml)", new { xml });
				sent.Add(recipient);
			}
			NotificationResults = NotificationResults.Union(sent).ToArray();
		}
	}

	public class NotificationQueueItems {
		/// <summary>
		/// Locks the waiting items as one batch, with those fired in an interrupted batch; an item
		/// that ran and failed stays out. Null when there are none.
		/// </summary>
		public List<NotificationQueueItem> GetNextNotificationQueueItem() {
			var items = DataTools.Query<NotificationQueueItem>("UPDATE NotificationQueueItem SET IsLocked = true WHERE NOT IsLocked AND (WasFired OR NOT WasRun) RETURNING *")
				.OrderBy(i => i.NotificationQueueItemId).ToList();
			return items.Count == 0 ? null : items;
		}

		public void UpdateResource(NotificationQueueItem item) {
			DataTools.Query<int>(@"UPDATE NotificationQueueItem SET IsLocked = @IsLocked, WasFired = @WasFired, WasRun = @WasRun,
				NotificationResults = @NotificationResults WHERE NotificationQueueItemId = @NotificationQueueItemId", item);
		}

		public void Delete(int notificationQueueItemId) {
			DataTools.Query<int>("DELETE FROM NotificationQueueItem WHERE NotificationQueueItemId = @notificationQueueItemId", new { notificationQueueItemId });
		}
	}
}
