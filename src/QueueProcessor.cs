/*
 * Gives each processor one background worker thread that fetches and handles items until stopped,
 * with subclasses supplying the fetch, the handling and the release of an item left unhandled;
 * Start and Stop may be repeated.
 */
using System;
using System.Threading;
using Telrino.Common.ExceptionManagement;

namespace Telrino.OnTime.Services {
	public interface IQueueProcessor {
		void Start();
		void Stop();
	}

	/// <summary>
	/// Runs one worker on its own thread: takes items while they come, then sleeps _sleepInterval
	/// seconds or until Stop.
	/// </summary>
	public abstract class QueueProcessor<T> : IQueueProcessor, IDisposable {
		protected int _sleepInterval;
		private readonly AutoResetEvent _wake = new AutoResetEvent(false);
		private readonly object _sync = new object();
		private volatile bool _stopping;
		private Thread _thread;

		protected QueueProcessor(int sleepInterval, bool initializeToStopped) {
			_sleepInterval = sleepInterval;
			if (!initializeToStopped) {
				// ResetVolatileData runs here before the subclass constructor body has run.
				Start();
			}
		}

		protected abstract void ResetVolatileData();
		protected abstract T GetWorkItem();
		protected abstract void ProcessItem(T item);
		protected abstract void UnlockItemWithoutProcessing(T item);

		public virtual void Start() {
			lock (_sync) {
				// A second Start while a thread exists does nothing.
				if (_thread != null) {
					return;
				}
				ResetVolatileData();
				_stopping = false;
				_thread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
				_thread.Start();
			}
		}

		public virtual void Stop() {
			Thread thread;
			lock (_sync) {
				thread = _thread;
				_thread = null;
				_stopping = true;
				// Setting the event cuts the current sleep short; Join then waits for the item in
				// hand to finish.
				_wake.Set();
			}
			thread?.Join();
		}

		private void Run() {
			while (!_stopping) {
				try {
					var item = GetWorkItem();
					if (item != null) {
						// An item fetched while a stop was pending is released, not processed;
						// after any item the loop fetches again at once, with no sleep.
						if (_stopping) {
							UnlockItemWithoutProcessing(item);
						}
						else {
							ProcessItem(item);
						}
						continue;
					}
				}
				catch (Exception ex) {
					ExceptionManager.Publish(ex);
				}
				_wake.WaitOne(TimeSpan.FromSeconds(_sleepInterval));
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				Stop();
			}
		}
	}
}
