/*
 * Windows service that hosts four polling workers. The constructor forces TLS 1.2, sets the
 * settings cache timeout and builds the workers with their sleep intervals. OnStart starts each
 * worker in list order, OnStop stops each, and Dispose stops and then disposes them. The service
 * name is "EvviTo" plus the assembly's major.minor version, computed the same way as in the
 * installer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Resources;
using System.Reflection;
using System.ServiceProcess;
using Telrino.Common.Utilities;
using Telrino.Common.Utilities.ExtensionMethods;
using Telrino.OnTime.DataLayer;

namespace Telrino.OnTime.Services {
	public class OnTimeService : ServiceBase {
		/// <summary>
		/// Sleep intervals passed to each worker's base constructor.
		/// </summary>
		private const int ScheduledNotificationWorkerSleepInterval = 30;
		private const int FiredNotificationWorkerSleepInterval = 10;
		private const int EmailQueueWorkerSleepInterval = 30;
		private const int EmailAccountSleepInterval = 60;
		private readonly List<IQueueProcessor> _workers;

		private IContainer components;

		public OnTimeService() {
			InitializeComponent();
			// A process-wide setting for connections made through ServicePointManager.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			// 300000 ms is 5 minutes between reloads of cached global settings.
			GlobalSettings.CacheTimeout = 300000; // refresh every 5 mins

			var rm = Utils.GetResourceManager();

			// initializeToStopped defaults to true, so no worker runs until OnStart.
			_workers = new List<IQueueProcessor> {
				new ScheduledNotificationWorker(ScheduledNotificationWorkerSleepInterval), 
				new QueuedNotificationWorker(FiredNotificationWorkerSleepInterval), 
				new EmailQueueWorker(EmailQueueWorkerSleepInterval), 
				new EmailAccountWorker(rm, EmailAccountSleepInterval)
			};
		}

		/// <summary>
		/// Useful for testing in the debugger. The container makes this unnecessary
		/// </summary>
		/// <param name="args"></param>
		public void Start(string[] args) {
			OnStart(args);
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
				foreach (var worker in _workers) {
					// Each worker is stopped before disposal. The cast requires every
					// IQueueProcessor here to implement IDisposable, otherwise it throws
					// InvalidCastException.
					worker.Stop();
					((IDisposable)worker).Dispose();
				}
			}
			base.Dispose(disposing);
		}

		protected override void OnStart(string[] args) {
			base.OnStart(args);

			foreach (var worker in _workers) {
				worker.Start();
			}
		}

		protected override void OnStop() {
			foreach (var worker in _workers) {
				worker.Stop();
			}

			base.OnStop();
		}

		/// <summary>
		/// ServiceName must equal the installer's ServiceName, so both are built from the same
		/// prefix and version.
		/// </summary>
		private void InitializeComponent() {
			components = new Container();
			var version = Assembly.GetExecutingAssembly().GetAssemblyVersionMajMin();
			ServiceName = "EvviTo" + version;
			CanPauseAndContinue = false;
		}
	}
}
