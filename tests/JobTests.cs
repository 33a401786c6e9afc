/*
 * Exercises the feature's event receiver and the timer job it registers, against the in-memory
 * SharePoint stub. Each test builds a fresh web application over its own temp folder. Activate
 * then writes that folder's web.config, creates the list under the site URL the config names, and
 * activates the feature. Tests must call Activate before touching the list. RunJobs executes every
 * registered job as the timer service would, and the assertions read the list back keyed by
 * UserName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SyncAdUserToList.Features.SyncAdUserToListFeature;
using Xunit;

// Runs against the directory that stubs/directory/start serves.
public class JobTests
{
    const string JobName = "Sync OU users into a SharePoint list";
    readonly SyncAdUserToListFeatureEventReceiver receiver = new SyncAdUserToListFeatureEventReceiver();
    readonly string folder;
    readonly SPWebApplication webApp;
    readonly SPFeatureReceiverProperties properties;
    /// <summary>
    /// Set only by Activate, so it stays null in any test that does not call Activate first.
    /// </summary>
    SPList list;

    public JobTests()
    {
        // Mono caches a web.config per site name, so each test gets its own web application.
        string name = Guid.NewGuid().ToString("N");
        folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name)).FullName;
        webApp = new SPWebApplication(name, folder);
        properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = webApp } };
    }

    /// <summary>Writes the web.config without the setting left out, makes the list and activates the feature.</summary>
    void Activate(string leftOut = null)
    {
        // syncSiteUrl names the same URL the list is created under below, and the stub keeps lists
        // per URL, so a run writes into this test's list.
        var settings = new Dictionary<string, string>
        {
            ["syncPath"] = "LDAP://localhost/OU=Staff,DC=example,DC=test",
            ["syncUserName"] = "CN=Sync Account,OU=Staff,DC=example,DC=test",
            ["syncSiteUrl"] = "http://" + webApp.Name,
        };
        File.WriteAllText(Path.Combine(folder, "web.config"),
            "<configuration><appSettings>" + string.Concat(settings.Where(s => s.Key != leftOut)
                .Select(s => "<add key='" + s.Key + "' value='" + s.Value + "' />")) + "</appSettings></configuration>");
        SPWeb web = new SPSite("http://" + webApp.Name).OpenWeb();
        web.Lists.Add("Active Directory Users", "", SPListTemplateType.GenericList);
        list = web.Lists["Active Directory Users"];
        receiver.FeatureActivated(properties);
    }

    void RunJobs()
    {
        // Unlike the loop in example/Program.cs, this lets an exception from a run escape, which
        // the missing-setting test relies on.
        foreach (SPJobDefinition job in webApp.JobDefinitions) job.Execute(Guid.NewGuid());
    }

    void Add(string userName, DateTime whenModified)
    {
        // The new item has ID 0 until Update gives it the list's next ID and stores a copy of its
        // fields.
        SPListItem item = list.AddItem();
        item["UserName"] = userName;
        item["Full Name"] = "stored";
        item["WhenModified"] = whenModified;
        item.Update();
    }

    /// <summary>
    /// ToDictionary throws on a repeated UserName, so a run that leaves duplicates fails every test
    /// that reads items this way.
    /// </summary>
    Dictionary<string, SPListItem> Items() => list.Items.ToDictionary(item => (string)item["UserName"]);

    [Fact]
    public void ActivatingCreatesOneJobOnAFifteenMinuteSchedule()
    {
        Activate();
        // A second activation must still leave exactly one job registered.
        receiver.FeatureActivated(properties);
        SPJobDefinition job = Assert.Single(webApp.JobDefinitions);
        Assert.Equal(JobName, job.Name);
        Assert.Equal(15, Assert.IsType<SPMinuteSchedule>(job.Schedule).Interval);
    }

    [Fact]
    public void DeactivatingDeletesTheJob()
    {
        Activate();
        receiver.FeatureDeactivating(properties);
        Assert.Empty(webApp.JobDefinitions);
    }

    [Fact]
    public void RunningAddsThePeopleWhoHaveAManager()
    {
        Activate();
        RunJobs();
        Dictionary<string, SPListItem> items = Items();
        Assert.Equal(new[] { "bsmith", "cjones" }, items.Keys.OrderBy(k => k));
        SPListItem bob = items["bsmith"], carol = items["cjones"];
        Assert.Equal(new object[] { "Bob Smith", "Engineer", "Engineering", "bsmith@example.test", "aboss@example.test", new DateTime(2026, 1, 2, 10, 0, 0) },
            new[] { bob["Full Name"], bob["Position"], bob["Department"], bob["Email"], bob["ManagerEmail"], bob["WhenModified"] });
        // Carol's missing directory values are expected to come through as the placeholder "Not
        // Set".
        Assert.Equal(new object[] { "Carol Jones", "Not Set", "Not Set", "Not Set" }, new[] { carol["Full Name"], carol["Position"], carol["Department"], carol["Email"] });
    }

    [Fact]
    public void OnlyAnItemOlderThanTheDirectoryIsRewritten()
    {
        Activate();
        // The stored time for bsmith is earlier than the directory's modification time expected in
        // the previous test, so this item must be overwritten, while cjones's later stored time
        // must leave "stored" in place.
        Add("bsmith", new DateTime(2025, 1, 1));
        Add("cjones", new DateTime(2026, 1, 3, 11, 0, 0));
        RunJobs();
        Assert.Equal("Bob Smith", Items()["bsmith"]["Full Name"]);
        Assert.Equal("stored", Items()["cjones"]["Full Name"]);
    }

    [Fact]
    public void ItemsWhoseAccountIsGoneAreDeleted()
    {
        Activate();
        Add("gone", DateTime.UtcNow);
        // A name holding the LDAP filter wildcard must still count as gone, so it must not match
        // existing accounts.
        Add("a*", DateTime.UtcNow);
        RunJobs();
        Assert.Equal(new[] { "bsmith", "cjones" }, Items().Keys.OrderBy(k => k));
    }

    [Fact]
    public void AMissingSettingFailsTheRunAndLeavesTheListUntouched()
    {
        Activate(leftOut: "syncPath");
        Add("gone", DateTime.UtcNow);
        // ThrowsAny accepts an exception of any type, since the missing setting can surface as
        // different exceptions.
        Assert.ThrowsAny<Exception>(RunJobs);
        // The pre-existing item must survive, so the failing run must not have deleted anything
        // before it threw.
        Assert.Equal(new[] { "gone" }, Items().Keys);
    }
}
