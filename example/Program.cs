// Does SharePoint's part, which can't be had here: makes the web application and the list,
// activates the feature, runs its jobs as the timer service does, and deactivates it.
using System;
using System.Linq;
using System.Web.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SyncAdUserToList.Features.SyncAdUserToListFeature;

class Program
{
    static readonly string[] Fields = { "Full Name", "UserName", "Position", "Department", "Email", "ManagerEmail", "WhenModified" };

    static void Main()
    {
        var webApp = new SPWebApplication("SharePoint - 80", AppDomain.CurrentDomain.BaseDirectory);
        string siteUrl = WebConfigurationManager.OpenWebConfiguration("/", webApp.Name).AppSettings.Settings["syncSiteUrl"].Value;
        using (var site = new SPSite(siteUrl))
        using (var web = site.OpenWeb())
        {
            web.Lists.Add("Active Directory Users", "", SPListTemplateType.GenericList);
            var properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = webApp } };
            var receiver = new SyncAdUserToListFeatureEventReceiver();
            receiver.FeatureActivated(properties);
            PrintJobs(webApp);
            do
            {
                foreach (SPJobDefinition job in webApp.JobDefinitions)
                {
                    // As with the timer service, a failed run is reported and the next one still comes.
                    try { job.Execute(Guid.NewGuid()); }
                    catch (Exception e) { Console.WriteLine("Run of " + job.Name + " failed: " + e.Message); }
                }
                Console.WriteLine("Items of the list (Enter runs the jobs again, end of input deactivates):");
                foreach (SPListItem item in web.Lists["Active Directory Users"].Items)
                    Console.WriteLine("  " + string.Join(" | ", Fields.Select(field => field + ": " + item[field])));
            } while (Console.ReadLine() != null);
            receiver.FeatureDeactivating(properties);
            PrintJobs(webApp);
        }
    }

    static void PrintJobs(SPWebApplication webApp)
    {
        Console.WriteLine("Jobs of " + webApp.Name + ": " + webApp.JobDefinitions.Count);
        foreach (SPJobDefinition job in webApp.JobDefinitions)
            Console.WriteLine("  " + job.Name + " | " + job.Title + " | every " + ((SPMinuteSchedule)job.Schedule).Interval + " minutes");
    }
}
