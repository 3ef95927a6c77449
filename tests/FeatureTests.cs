using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using My;
using Xunit;

// The site-collection and web features activated and deactivated through the stand-in, which calls
// the solution's receivers; results read back through the object model.
[Collection("mlstadm")]
public class FeatureTests : FarmTest
{
    /// <summary>
    /// Fixed ids, so the farm XML and the lookups in the tests name the same objects: Site1 holds
    /// Root with the subweb Sub, and Site2 holds Root2.
    /// </summary>
    static readonly Guid Site1 = new Guid("11111111-0000-0000-0000-000000000001"), Site2 = new Guid("11111111-0000-0000-0000-000000000002"),
        Root = new Guid("22222222-0000-0000-0000-000000000001"), Sub = new Guid("22222222-0000-0000-0000-000000000002"), Root2 = new Guid("22222222-0000-0000-0000-000000000003");
    /// <summary>
    /// The test for installed products writes values under this HKLM key and expects the site
    /// feature to report product names from them.
    /// </summary>
    const string ProductsKey = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0\WSS\InstalledProducts";

    // Mono keeps HKLM in files under MONO_REGISTRY_PATH, read once at the process's first HKLM access
    // (default: /etc/mono/registry). Set as this assembly loads, before any test can touch HKLM, it
    // keeps the machine's registry clean.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void OwnRegistry()
    {
        // An existing value is kept, so a run can point the tests at another registry folder.
        if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
    }

    // A web application with two site collections, the first with a subweb; the solution's features
    // come from the project folder. site1Features: farm-file activations on the first site collection.
    static void Farm(string site1Features = "")
    {
        // Each call gives the solution a new id. site1Features is inserted inside the first Site
        // element ahead of its webs, so a Feature element there makes the feature active when the
        // farm loads.
        UseFarm($@"<Farm><Server name=""localhost"" services=""Web Timer"" /><Solution id=""{Guid.NewGuid()}"" name=""s.wsp"" features=""{Solution}"" />
  <WebApplication url=""http://127.0.0.1:8080"">
    <Site id=""{Site1}"" url=""/"">{site1Features}<Web id=""{Root}"" url=""/"" title=""Root""><Web id=""{Sub}"" url=""/sub"" title=""Sub"" /></Web></Site>
    <Site id=""{Site2}"" url=""/sites/two""><Web id=""{Root2}"" url=""/"" title=""Two"" /></Site>
  </WebApplication></Farm>");
    }

    /// <summary>
    /// Every call opens a new SPSite and SPWeb, so reads after a feature change go through the
    /// object model again instead of through an object a test already holds.
    /// </summary>
    static SPWeb Web(Guid site, Guid web) => new SPSite(site).OpenWeb(web);
    static SPWebApplication WebApp => new SPSite(Site1).WebApplication;
    /// <summary>
    /// A snapshot taken at the moment of the call, which lets a test compare jobs from two reads
    /// with Assert.Same.
    /// </summary>
    static SPJobDefinition[] Jobs => WebApp.JobDefinitions.Cast<SPJobDefinition>().ToArray();
    /// <summary>
    /// True when any web.config modification under the SafeControls path names the web part's
    /// namespace.
    /// </summary>
    static bool SafeControl => WebApp.WebConfigModifications.Any(m => m.Path == "configuration/SharePoint/SafeControls" && m.Value.Contains("Namespace=\"NorraNo.WebParts.NorraNoWebPart\""));
    /// <summary>
    /// Reads through the solution's own helper, so the test sees a property the way the solution
    /// reads it.
    /// </summary>
    static string Property(SPWeb web, ListsLevel level, string name) => Shared.ListPropertiesGetProperty(web, level, name);
    static string[] ListTitles(SPWeb web) => web.Lists.Cast<SPList>().Select(l => l.Title).ToArray();
    /// <summary>
    /// Order matters: the activation test takes indexes 0, 1 and 2 as tasks, logs and properties.
    /// </summary>
    static readonly string[] SiteLists = { Consts.ListTasks.mTitle(ListsLevel.Site), Consts.ListLogs.mTitle(ListsLevel.Site), Consts.ListProperties.mTitle(ListsLevel.Site) };

    /// <summary>
    /// Single throws when no field, or more than one, has that static name.
    /// </summary>
    static string FieldType(SPList list, string name) => list.Fields.Cast<SPField>().Single(f => f.StaticName == name).TypeAsString;

    [Fact]
    public void ActivatingTheSiteFeatureSetsUpListsPropertiesJobsSafeControlAndMenu()
    {
        // The feature is active in the farm file; the assertions below expect its activation work
        // to be done by the time the root web opens.
        Farm($@"<Feature id=""{Consts.mFeatureSiteGuid}"" />");
        SPWeb root = Web(Site1, Root);

        // Lists, with the fields the code reads and writes, content types and default views.
        Assert.Empty(SiteLists.Except(ListTitles(root)));
        SPList tasks = root.Lists.TryGetList(SiteLists[0]), logs = root.Lists.TryGetList(SiteLists[1]), properties = root.Lists.TryGetList(SiteLists[2]);
        foreach (var (list, consts) in new[] { (tasks, typeof(Consts.ListTasks)), (logs, typeof(Consts.ListLogs)), (properties, typeof(Consts.ListProperties)) })
        {
            // Every static field of the constants class whose name starts with mColumn, except
            // those starting with mColumnDisplayName, must be a static name among the list's
            // fields.
            foreach (var column in consts.GetFields().Where(f => f.Name.StartsWith("mColumn") && !f.Name.StartsWith("mColumnDisplayName")).Select(f => (string)f.GetValue(null)))
                Assert.Contains(column, list.Fields.Cast<SPField>().Select(f => f.StaticName));
            Assert.True(list.DefaultView.DefaultView);
        }
        // Comparing one tuple reports all four field types in a single failure.
        Assert.Equal(("Boolean", "URL", "DateTime", "URL"), (FieldType(tasks, "enabled"), FieldType(tasks, "runStatusLinkToLog"), FieldType(logs, "dateTime"), FieldType(logs, "event")));
        // Both the names and their order are checked: Enable, then Disable.
        Assert.Equal(new[] { "Enable", "Disable" }, tasks.ContentTypes.Cast<SPContentType>().Select(c => c.Name));
        Assert.Equal("Task Name", tasks.Fields.Cast<SPField>().Single(f => f.StaticName == "LinkTitle").Title);

        // Properties: the activated version, and no products without the registry key.
        Assert.Equal(Consts.ApplicationVersion.ToString(), Property(root, ListsLevel.Site, "activatedApplicationVersion"));
        // Empty because this test writes no product key; the only test that does deletes the key
        // in its finally block.
        Assert.Equal("", Property(root, ListsLevel.Site, "installedProductsNames"));

        // Both jobs, stamped with the version, on their schedules; the web part is a safe control.
        var scheduler = Assert.IsType<SPMinuteSchedule>(Jobs.Single(j => j.Name == Consts.JobScheduler.mJobName).Schedule);
        var clearing = Assert.IsType<SPDailySchedule>(Jobs.Single(j => j.Name == Consts.JobScheduler.mJobNameLogsClearing).Schedule);
        // Runs every minute.
        Assert.Equal(1, scheduler.Interval);
        // The clearing job's window begins and ends at hour 3.
        Assert.Equal((3, 3), (clearing.BeginHour, clearing.EndHour));
        // Every job carries the current application version, which is what a second activation
        // compares against.
        Assert.All(Jobs, j => Assert.Equal(Consts.ApplicationVersion.ToString(), j.Properties["version"]));
        Assert.True(SafeControl);

        // Menu: Run now on each item, Enable/Disable by content type, the settings link on the list.
        var actions = root.UserCustomActions.Cast<SPUserCustomAction>().ToDictionary(a => a.Name);
        // Each item action is named by the item menu description plus the action, and its URL
        // carries the {SiteUrl}, {ListId}, {ItemId} and {Source} tokens.
        string item = Consts.mListTasksItemMenuItemDescription(ListsLevel.Site), page = "{SiteUrl}/_layouts/15/NorraNo/" + Consts.mPageMain(ListsLevel.Site);
        foreach (var action in new[] { "Run_now", "Enable", "Disable" })
            Assert.Equal(page + "?CustomAction=" + action + "&ListId={ListId}&ItemId={ItemId}&Source={Source}", actions[item + action].Url);
        // Run now is registered on the tasks list by its id, while Disable is registered on the
        // Disable content type's id, so which entry an item offers depends on its content type.
        Assert.Equal(tasks.ID.ToString(), actions[item + "Run_now"].RegistrationId);
        Assert.Equal(tasks.ContentTypes.Cast<SPContentType>().Single(c => c.Name == "Disable").Id.ToString(), actions[item + "Disable"].RegistrationId);
        // The list-level link opens the main page with no query string.
        Assert.Equal(page, actions[Consts.mListTasksMenuItemDescription(ListsLevel.Site)].Url);
    }

    [Fact]
    public void InstalledProductsNamesAreTheRegistrySkus()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProductsKey))
        {
            // The assertion expects two product names from these three values.
            key.SetValue("a", "9FF54EBC-8C12-47D7-854F-3865D4BE8118");
            key.SetValue("b", "c5d855ee-f32b-4a1c-97a8-f0a28ce02f9c");
            key.SetValue("c", "00000000-0000-0000-0000-000000000000");
        }
        // The key is deleted even when an assertion fails, so other tests still see no products.
        try
        {
            // Here the feature is added after the farm loads, so activation runs while the product
            // key exists.
            Farm();
            new SPSite(Site1).Features.Add(Consts.mFeatureSiteGuid);
            // Sorted, so the test does not depend on the order in which the names are stored.
            Assert.Equal(new[] { "SharePoint Foundation 2013", "SharePoint Server 2013" },
                Shared.ConvertStringValueToInstalledProductNames(Property(Web(Site1, Root), ListsLevel.Site, "installedProductsNames")).OrderBy(n => n));
        }
        finally { Registry.LocalMachine.DeleteSubKeyTree(ProductsKey); }
    }

    [Fact]
    public void ActivatingAgainKeepsCurrentJobsAndReplacesOutdatedOnes()
    {
        Farm($@"<Feature id=""{Consts.mFeatureSiteGuid}"" />");
        SPJobDefinition current = Jobs.Single(j => j.Name == Consts.JobScheduler.mJobName), outdated = Jobs.Single(j => j.Name == Consts.JobScheduler.mJobNameLogsClearing);
        // Marks the clearing job as coming from an older version.
        outdated.Properties["version"] = "1.0";

        // Activating on the second site collection runs the activation again over the same web
        // application's jobs.
        new SPSite(Site2).Features.Add(Consts.mFeatureSiteGuid);

        // The job with the current version must be the very same object, meaning it was kept
        // rather than recreated.
        Assert.Same(current, Jobs.Single(j => j.Name == Consts.JobScheduler.mJobName));
        SPJobDefinition replaced = Jobs.Single(j => j.Name == Consts.JobScheduler.mJobNameLogsClearing);
        // The outdated job must be a new object carrying the current version.
        Assert.NotSame(outdated, replaced);
        Assert.Equal(Consts.ApplicationVersion.ToString(), replaced.Properties["version"]);
    }

    [Fact]
    public void DeactivatingRemovesJobsAndSafeControlOnlyWithTheLastSiteAndKeepsLists()
    {
        Farm($@"<Feature id=""{Consts.mFeatureSiteGuid}"" />");
        new SPSite(Site2).Features.Add(Consts.mFeatureSiteGuid);
        // Set first, so that clearing it on deactivation can be seen.
        Shared.ListPropertiesSetProperty(Web(Site1, Root), ListsLevel.Site, "timerStartedApplicationVersion", Consts.ApplicationVersion.ToString());

        // Site2 is still active, so this deactivation clears the property but must keep both jobs
        // and the safe control.
        new SPSite(Site1).Features.Remove(Consts.mFeatureSiteGuid, false);
        Assert.Equal("", Property(Web(Site1, Root), ListsLevel.Site, "timerStartedApplicationVersion"));
        Assert.Equal(2, Jobs.Length);
        Assert.True(SafeControl);

        // With the last site collection deactivated, jobs and safe control go, but Site1's lists
        // stay.
        new SPSite(Site2).Features.Remove(Consts.mFeatureSiteGuid, false);
        Assert.Empty(Jobs);
        Assert.False(SafeControl);
        Assert.Empty(SiteLists.Except(ListTitles(Web(Site1, Root))));
    }

    [Fact]
    public void DeactivatingWithTheFullRemovalPropertyDeletesTheLists()
    {
        Farm($@"<Feature id=""{Consts.mFeatureSiteGuid}"" />");
        // The full-removal flag is stored on the root web under the lower-cased key name.
        Web(Site1, Root).Properties[Consts.mInstallerFullRemovingKeyName.ToLower()] = Consts.mInstallerFullRemovingKeyValue;

        new SPSite(Site1).Features.Remove(Consts.mFeatureSiteGuid, false);

        // All three site-level lists must be gone.
        Assert.Empty(ListTitles(Web(Site1, Root)).Intersect(SiteLists));
    }

    [Fact]
    public void TheWebFeatureOnASubwebCreatesItsListsClearsTheGalleryAndDeactivates()
    {
        Farm();
        SPWeb sub = Web(Site1, Sub);
        // The web part gallery gets the solution's own .webpart file and one other file.
        SPList gallery = sub.GetList("_catalogs/wp");
        foreach (var name in new[] { "NorraNoWebPart.webpart", "Other.webpart" })
        {
            SPListItem item = gallery.Items.Add();
            item["FileLeafRef"] = name;
            item.Update();
        }

        sub.Features.Add(Consts.mFeatureWebGuid);
        string[] webLists = { Consts.ListTasks.mTitle(ListsLevel.Web), Consts.ListLogs.mTitle(ListsLevel.Web), Consts.ListProperties.mTitle(ListsLevel.Web) };
        Assert.Empty(webLists.Except(ListTitles(Web(Site1, Sub))));
        // Web-level lists are created on the subweb only, not on the root web.
        Assert.Empty(ListTitles(Web(Site1, Root)).Intersect(webLists));
        // Only the solution's own web part file is removed from the gallery.
        Assert.Equal(new[] { "Other.webpart" }, Web(Site1, Sub).GetList("_catalogs/wp").Items.Cast<SPListItem>().Select(i => i.Name));
        Assert.Equal(Consts.ApplicationVersion.ToString(), Property(Web(Site1, Sub), ListsLevel.Web, "activatedApplicationVersion"));

        // Set first so that deactivating the web feature can be seen emptying it.
        Shared.ListPropertiesSetProperty(Web(Site1, Sub), ListsLevel.Web, "timerStartedApplicationVersion", "1.0");
        Web(Site1, Sub).Features.Remove(Consts.mFeatureWebGuid, false);
        Assert.Equal("", Property(Web(Site1, Sub), ListsLevel.Web, "timerStartedApplicationVersion"));
    }
}

namespace System.Runtime.CompilerServices { sealed class ModuleInitializerAttribute : Attribute { } }   // C# 9 module initializers on net48
