/*
 * Holds two notification workers. The queued worker takes a batch of queue items and fires each
 * one not yet run inside a transaction scope, passing it the results collected so far. It then
 * either unlocks unfired items, if a stop cancelled the batch, or deletes items that were both
 * fired and run. The scheduled worker checks one scheduled notification, queues it if its schedule
 * has triggered, then stamps its refresh time and unlocks it. All of this happens inside one SQL
 * transaction, which is rolled back on any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Telrino.Common.Data;
using Telrino.Common.ExceptionManagement;
using Telrino.Common.Utilities;
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.DataLayer.Exceptions;
using Telrino.OnTime.DataLayer.Notifications;

namespace Telrino.OnTime.Services {
	public sealed class QueuedNotificationWorker : QueueProcessor<List<NotificationQueueItem>> {
		private readonly NotificationQueueItems _notificationQueueItems = new NotificationQueueItems();
		/// <summary>
		/// Stop cancels this source. A cancelled source stays cancelled, so ResetVolatileData
		/// replaces it with a fresh one.
		/// </summary>
		private CancellationTokenSource cancellationSource = new CancellationTokenSource();

		public QueuedNotificationWorker(int sleepInterval, bool initializeToStopped = true) : base(sleepInterval, initializeToStopped) {
		}

		protected override void ResetVolatileData() {
			cancellationSource = new CancellationTokenSource();
		}

		protected override List<NotificationQueueItem> GetWorkItem() {
			return _notificationQueueItems.GetNextNotificationQueueItem();
		}

		protected override void ProcessItem(List<NotificationQueueItem> items) {
			if (items == null || items.Count == 0) return;
			// Sets the configured default culture on the processing thread so notification text is
			// formatted in that culture. An empty setting keeps the thread's current culture.
			var culture = GlobalSettings.Get().DefaultCultureInfo;
			if (!string.IsNullOrWhiteSpace(culture)) {
				var cultureInfo = CultureInfo.GetCultureInfo(culture);
				Thread.CurrentThread.CurrentCulture = cultureInfo;
				Thread.CurrentThread.CurrentUICulture = cultureInfo;
			}
			var results = new Notification.Results();
			foreach (var item in items) {
				// Results from items fired in an earlier pass join the shared list, which each
				// later FireNotification call receives.
				if (item.WasFired) {
					results.AddRange(item.NotificationResults);
				}
				if (!item.WasRun) {
					// A stop mid-batch leaves the remaining items untouched for the cleanup below.
					if (cancellationSource.IsCancellationRequested)
						break;
					try {
						using (var scope = TransactionManager.Transaction()) {
							item.FireNotification(results, cancellationSource.Token);
						}
						results.AddRange(item.NotificationResults);
						item.WasFired = true;
					}
					catch (Exception ex) {
						// The failure is recorded, and finally still marks the item run (unless
						// cancelled) and unlocks it.
						item.WasFired = false;
						var info = new Dictionary<string, string> { { "NotificationQueueItemId", item.NotificationQueueItemId.ToString(CultureInfo.InvariantCulture) } };
						var accountName = DataTools.GetHostedAccountName();
						if (!string.IsNullOrEmpty(accountName))
							info.Add("AccountName", accountName);
						ExceptionManager.Publish(ex, info);
					}
					finally {
						item.IsLocked = false;
						// If cancellation arrived, WasRun stays false even when firing succeeded,
						// so the deletion loop below skips the item.
						item.WasRun = !cancellationSource.IsCancellationRequested;
						_notificationQueueItems.UpdateResource(item);
					}
				}
			}
			// Example: with three items where a stop arrives after the first finishes, the loop
			// breaks on the second. This branch then unlocks items two and three, which are
			// neither run nor fired.
			if (cancellationSource.IsCancellationRequested && (items.Any() && items.All(i => i.WasFired && i.WasRun) == false)) {
				foreach (var item in items.Where(i => !i.WasRun && !i.WasFired)) {
					item.IsLocked = false;
					_notificationQueueItems.UpdateResource(item);
				}
			}
			else {
				// Items that failed to fire end with WasRun true and WasFired false. They are not
				// deleted and stay stored, unlocked.
				foreach (var item in items.Where(i => i.WasFired && i.WasRun)) {
					_notificationQueueItems.Delete(item.NotificationQueueItemId);
				}
			}
		}

		protected override void UnlockItemWithoutProcessing(List<NotificationQueueItem> items) {
			// All three flags are cleared so every item is treated as fresh on the next pick.
			foreach (var notificationQueueItem in items) {
				notificationQueueItem.IsLocked = false;
				notificationQueueItem.WasFired = false;
				notificationQueueItem.WasRun = false;
				_notificationQueueItems.UpdateResource(notificationQueueItem);
			}
		}

		public override void Stop() {
			// Cancelling before base.Stop lets a batch in progress see the request at its next
			// check.
			cancellationSource.Cancel();
			base.Stop();
		}
	}

	internal sealed class ScheduledNotificationWorker : QueueProcessor<Notification> {
		private readonly Notifications _notifications = new Notifications();

		public ScheduledNotificationWorker(int sleepInterval, bool initializeToStopped = true) : base(sleepInterval, initializeToStopped) {
		}

		protected override void ResetVolatileData() {
		}

		protected override Notification GetWorkItem() {
			return _notifications.GetNextScheduledNotification();
		}

		protected override void ProcessItem(Notification item) {
			if (item == null)
				return;

			TransactionHelper transaction = null;
			try {
				// If no transaction can be opened, the SqlTransactionException is raised and
				// handled by the first catch.
				if (!SqlHelper.BeginTransaction(DataTools.GetConnectionString(), out transaction)) {
					throw new SqlTransactionException();
				}
				if (item.IsTriggeredForSchedule()) {
					NotificationProcessing.QueueScheduledNotification(item);
				}
				// The refresh time and unlock are written whether or not the schedule triggered,
				// in the same transaction as the queuing.
				item.LastRefreshDateTime = TimeUtils.NowCs;
				item.Locked = false;
				_notifications.UpdateResource(item);
				SqlHelper.CommitTransaction(transaction);
			}
			catch (SqlTransactionException stex) {
				ExceptionManager.Publish(stex);
				SqlHelper.RollbackTransaction(transaction);
			}
			catch (Exception ex) {
				// Any other error is published with the notification id, and all work in the
				// transaction is rolled back.
				var info = new Dictionary<string, string> { { "NotificationId", item.NotificationId.ToString(CultureInfo.InvariantCulture) } };
				ExceptionManager.Publish(ex, info);
				SqlHelper.RollbackTransaction(transaction);
			}
		}

		protected override void UnlockItemWithoutProcessing(Notification item) {
			// Clears only the lock. LastRefreshDateTime is left as it was.
			item.Locked = false;
			_notifications.UpdateResource(item);
		}
	}
}
