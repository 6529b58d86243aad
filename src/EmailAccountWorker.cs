/*
 * Polls for email accounts that the data layer hands out locked, runs a shared mail checker over
 * each one, and then unlocks it. The checker is created on first use and gets freshly fetched
 * global settings before each account. Start and Stop set its Stopped flag only once it exists.
 * Unlocking depends on the account carrying a lock timestamp.
 */
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.MailChecker;
using System.Resources;

namespace Telrino.OnTime.Services
{
    internal sealed class EmailAccountWorker : QueueProcessor<EmailAccount>
    {
        private readonly ResourceManager _rm;
        private MailChecker.MailChecker _mailChecker;
        /// <summary>
        /// Lazy creation. Until the first account is processed, _mailChecker stays null, so Start
        /// and Stop leave it alone.
        /// </summary>
        private MailChecker.MailChecker MailChecker => _mailChecker ?? (_mailChecker = new Telrino.OnTime.MailChecker.MailChecker(GlobalSettings.Get(), _rm));
        private readonly EmailAccounts _accounts = new EmailAccounts();

        public EmailAccountWorker(ResourceManager rm, int sleepInterval, bool initializeToStopped = true) : base(sleepInterval, initializeToStopped) {
            _rm = rm;
        }

        protected override void ResetVolatileData() {
        }

        protected override EmailAccount GetWorkItem() {
            // The worker's sleep interval is passed to the data-layer call that picks and locks
            // the next account.
            return _accounts.GetMailAccountAndLockIt(_sleepInterval);
        }

        protected override void ProcessItem(EmailAccount item) {
            if (item == null) {
                return;
            }
            // Reassigned for every account so the long-lived checker sees settings that
            // GlobalSettings.Get has reloaded after its cache timeout.
            MailChecker.GlobalSettings = GlobalSettings.Get();
            MailChecker.ProcessAccount(item);
            // Only accounts that still carry a lock timestamp are unlocked. If ProcessAccount
            // throws, this line is not reached.
            if (item.LockDateTime != null) {
                _accounts.UnlockMailAccount(item);
            }
        }

        protected override void UnlockItemWithoutProcessing(EmailAccount item) {
            if (item.LockDateTime != null) {
                _accounts.UnlockMailAccount(item);
            }
        }

        public override void Start() {
            // The null check keeps Start and Stop from forcing the checker into existence.
            if (_mailChecker != null) {
                _mailChecker.Stopped = false;
            }
            base.Start();
        }

        public override void Stop() {
            if (_mailChecker != null) {
                _mailChecker.Stopped = true;
            }
            base.Stop();
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }
    }
}
