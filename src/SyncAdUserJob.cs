/*
 * A SharePoint timer job that reads the sync settings from the root web.config of its parent web
 * application and runs the directory-to-list sync. Each run first inserts or updates rows and then
 * deletes rows for accounts that no longer exist.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Web.Configuration;
using System.Configuration;

namespace SyncAdUserToList
{
    class SyncAdUserJob : SPJobDefinition
    {
        /// <summary>
        /// SharePoint needs a parameterless constructor to rebuild stored job definitions.
        /// </summary>
        public SyncAdUserJob() : base() { }

        public SyncAdUserJob(string jobName, SPService service, SPServer server, SPJobLockType lockType)
            : base(jobName, service, server, lockType)
        {
            this.Title = "Sync OU users into a SharePoint list";
        }

        public SyncAdUserJob(string jobName, SPWebApplication webapp)
            : base(jobName, webapp, null, SPJobLockType.Job)
        {
            this.Title = "Sync OU users into a SharePoint list";
        }

        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                SPWebApplication webApp = this.Parent as SPWebApplication;

                // A missing syncPath, syncUserName or syncSiteUrl key yields a null setting, and
                // reading its Value throws.
                System.Configuration.Configuration rootWebConfig = WebConfigurationManager.OpenWebConfiguration("/", webApp.Name);
                var syncPath = rootWebConfig.AppSettings.Settings["syncPath"].Value;
                var syncUserName = rootWebConfig.AppSettings.Settings["syncUserName"].Value;
                var syncUserPassword = "SYNC_USER_PASSWORD_PLACEHOLDER";
                var syncListSite = rootWebConfig.AppSettings.Settings["syncSiteUrl"].Value;
                AdUserSyncHelper helper = new AdUserSyncHelper(syncPath, syncUserName, syncUserPassword, syncListSite);
                helper.Sync();
                helper.RemoveItemsIfNotExistInAd();
            }
            catch(Exception)
            {
                // Rethrowing marks the run as failed, and base.Execute is reached only after a
                // successful sync.
                throw;
            }
            base.Execute(targetInstanceId);
        }
    }
}
