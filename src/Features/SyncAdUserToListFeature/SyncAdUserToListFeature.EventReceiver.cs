using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SyncAdUserToList.Features.SyncAdUserToListFeature
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("f8d9fcb2-b570-4d81-8fff-5e493e9e6748")]
    public class SyncAdUserToListFeatureEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// This name is used both to create the job and to find it for deletion, so the two must
        /// stay equal.
        /// </summary>
        private const string JobName = "Sync OU users into a SharePoint list";

        /// <summary>
        /// Occurs after a Feature is activated.
        /// </summary>
        /// <param name="properties">An <see cref="Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    // The feature has to be web-application scoped; at any other scope this cast
                    // throws.
                    SPWebApplication webApp = (SPWebApplication)properties.Feature.Parent;

                    // Removing a job of the same name first keeps reactivation from failing or
                    // duplicating the schedule.
                    DeleteExistingJob(JobName, webApp);
                    CreateJob(webApp);
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }
            base.FeatureActivated(properties);
        }


        /// <summary>Creates the job.</summary>
        /// <param name="webApp">The web application.</param>
        private bool CreateJob(SPWebApplication webApp)
        {
            bool retVal = false;
            try
            {
                SyncAdUserJob job = new SyncAdUserJob(JobName, webApp);
                // Runs every 15 minutes, starting at some second between 0 and 59 within the
                // minute.
                SPMinuteSchedule schedule = new SPMinuteSchedule();
                schedule.BeginSecond = 0;
                schedule.EndSecond = 59;
                schedule.Interval = 15;
                job.Schedule = schedule;
                job.Update();
                retVal = true;
            }
            catch (Exception)
            {
                // A job that can't be created fails the activation.
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Deletes the existing job
        /// </summary>
        /// <param name="jobName">Name of the job.</param>
        /// <param name="webApp">The web application.</param>
        /// <returns>Boolean regarding the success of deleting the job</returns>
        public bool DeleteExistingJob(string jobName, SPWebApplication webApp)
        {
            bool retVal = false;
            try
            {
                // Deleting from the collection while iterating it may throw; the catch then
                // returns whatever was recorded before the failure.
                foreach (SPJobDefinition job in
                         webApp.JobDefinitions)
                {
                    if (job.Name == jobName)
                    {
                        job.Delete();
                        retVal = true;
                    }
                }
            }
            catch (Exception)
            {
                return retVal;
            }
            return retVal;
        }


        /// <summary>
        /// Occurs when a Feature is deactivated.
        /// </summary>
        /// <param name="properties">An <see cref="Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Only guards against concurrent calls on this same receiver instance.
            lock (this)
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        SPWebApplication webApp = (SPWebApplication)properties.Feature.Parent;
                        DeleteExistingJob(JobName, webApp);
                    });
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
