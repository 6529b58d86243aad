using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using System.Resources;
using Npgsql;
using Telrino.Common.ExceptionManagement;

namespace Telrino.Common.Utilities {
	public static class Utils {
		public static ResourceManager GetResourceManager() {
			return new ResourceManager("Telrino.OnTime.Services.Strings", typeof(Utils).Assembly);
		}
	}

	public static class TimeUtils {
		/// <summary>
		/// The time as this process sees it, rather than the database server.
		/// </summary>
		public static DateTime NowCs => DateTime.Now;
	}
}

namespace Telrino.Common.Utilities.ExtensionMethods {
	public static class AssemblyExtensions {
		public static string GetAssemblyVersionMajMin(this Assembly assembly) {
			var version = assembly.GetName().Version;
			return version.Major + "." + version.Minor;
		}
	}
}

namespace Telrino.Common.ExceptionManagement {
	public static class ExceptionManager {
		public static void Publish(Exception ex) {
			Publish(ex, new Dictionary<string, string>());
		}

		public static void Publish(Exception ex, Dictionary<string, string> info) {
			var text = ex.ToString();
			foreach (var pair in info) {
				text += Environment.NewLine + pair.Key + ": " + pair.Value;
			}
			Console.Error.WriteLine(text);
		}
	}
}

namespace Telrino.Common.Data {
	/// <summary>
	/// A connection with its open transaction; while it is open the data layer runs every call
	/// of this thread through it.
	/// </summary>
	public sealed class TransactionHelper : IDisposable {
		[ThreadStatic]
		internal static TransactionHelper Current;
		public DbConnection Connection { get; }
		public DbTransaction Transaction { get; }

		internal TransactionHelper(string connectionString) {
			Connection = new NpgsqlConnection(connectionString);
			Connection.Open();
			Transaction = Connection.BeginTransaction();
			Current = this;
		}

		/// <summary>
		/// Ends the transaction once; a later call, as a rollback after a failed commit, does nothing.
		/// </summary>
		internal void End(bool commit) {
			if (Current != this) {
				return;
			}
			try {
				if (commit) {
					Transaction.Commit();
				}
				else {
					Transaction.Rollback();
				}
			}
			finally {
				Connection.Dispose();
				Current = null;
			}
		}

		/// <summary>
		/// Commits: what the scope wrote stays once it is disposed.
		/// </summary>
		public void Dispose() {
			End(true);
		}
	}

	public static class SqlHelper {
		public static bool BeginTransaction(string connectionString, out TransactionHelper transaction) {
			try {
				transaction = new TransactionHelper(connectionString);
				return true;
			}
			catch (DbException ex) {
				ExceptionManager.Publish(ex);
				transaction = null;
				return false;
			}
		}

		public static void CommitTransaction(TransactionHelper transaction) {
			transaction.End(true);
		}

		public static void RollbackTransaction(TransactionHelper transaction) {
			transaction?.End(false);
		}
	}

	public static class TransactionManager {
		public static TransactionHelper Transaction() {
			return new TransactionHelper(Telrino.OnTime.DataLayer.DataTools.GetConnectionString());
		}
	}
}
