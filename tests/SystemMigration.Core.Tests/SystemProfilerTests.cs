/*
 * ProfiledMachine is an xUnit class fixture. It fills a temporary home folder, SQLite Firefox
 * places, a sync root, a Wi-Fi profile, an Outlook account and the Windows contact and appointment
 * stores. It also acts as an alert service that answers yes and as threading that runs every
 * action inline. SystemProfilerTests runs the profiler over that machine and checks the profile
 * twice: as nested dictionaries, and as archive files whose plist or emlx contents are read back.
 * Because the profiler keeps its state per process, the cancel and failure tests load fresh copies
 * of the core assembly and call them through reflection. HOME and XDG variables set here are
 * process-wide, so each test that changes one puts it back.
 */
using System.Data.SQLite;
using System.Runtime.Loader;
using DrasaZa;
using SMNativeUtils;
using SystemMigration.Analytics;
using SystemMigration.Core;
using SystemMigration.Core.Components;
using SystemMigration.Services;
using Windows.ApplicationModel.Appointments;
using Windows.Storage;
using Windows.Storage.Provider;
using ArchiveFile = SystemMigration.Core.Archives.File;
using Ol = Microsoft.Office.Interop.Outlook;
using WinContacts = Windows.ApplicationModel.Contacts;

namespace SystemMigration.Core.Tests;

/// <summary>
/// A home folder with documents, pictures, music, downloads, a Windows contact, favorites, browser
/// bookmarks and a cloud-synced folder; Outlook, the Windows stores and the Wi-Fi adapter hold the
/// user's data.
/// </summary>
public class ProfiledMachine : IAlertService, IThreading
{
    /// <summary>
    /// Each fixture instance creates its own new temporary folder as the home.
    /// </summary>
    public readonly string Home = Directory.CreateTempSubdirectory("home").FullName;

    public ProfiledMachine()
    {
        // HOME points at the temporary folder and the XDG variables are cleared, so the profiler
        // finds the Chrome and Firefox files written below under .local/share and .config.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Write("Documents/report.txt", "quarterly report");
        // desktop.ini sits beside report.txt, but the Documents files expected later hold only
        // report.txt.
        Write("Documents/desktop.ini", "[.ShellClassInfo]");
        Write("Pictures/cat.jpg", "jpeg");
        Write("Music/song.mp3", "mp3");
        Write("Downloads/setup.zip", "zip");
        Write("Contacts/Dave.contact",
            """<c:contact xmlns:c="http://schemas.microsoft.com/Contact"><c:NameCollection><c:Name><c:GivenName>Dave</c:GivenName></c:Name></c:NameCollection></c:contact>""");
        // Favorites is an omit path, so the test later checks that no archive path contains
        // News.url.
        Write("Favorites/News.url", "[InternetShortcut]");
        // This folder is registered as a sync root below, which makes it an omit path; it must not
        // appear among the components.
        Write("OneDrive/synced.txt", "in the cloud");
        Write(".local/share/Google/Chrome/User Data/Default/Bookmarks",
            """{"roots":{"bookmark_bar":{"children":[{"type":"url","name":"News","url":"https://news.example"}]}}}""");
        Write(".config/Mozilla/Firefox/profiles.ini", "[Profile0]\nPath=Profiles/a.default\nIsRelative=1\n");
        // Write with empty text creates the file and returns its full path, and SQLite then opens
        // that file as the database.
        using (var places = new SQLiteConnection("Data Source=" + Write(".config/Mozilla/Firefox/Profiles/a.default/places.sqlite", "")))
        {
            places.Open();
            // The tables hold only the columns the reader uses. Row 2 is a bookmark (type 1) that
            // points through fk to place 1 and through parent to row 1, the toolbar folder. Its
            // URL is expected on the bar after Chrome's.
            new SQLiteCommand("CREATE TABLE moz_places(id INTEGER, url TEXT); CREATE TABLE moz_bookmarks(id INTEGER, type INTEGER, fk INTEGER, parent INTEGER, title TEXT, guid TEXT);" +
                "INSERT INTO moz_places VALUES (1, 'https://mozilla.example'); INSERT INTO moz_bookmarks VALUES (1, 2, NULL, 0, 'toolbar', 'toolbar_____'), (2, 1, 1, 1, 'Mozilla', 'aaaaaaaaaaaa');", places).ExecuteNonQuery();
        }

        // Registering the OneDrive folder as a sync root is what makes the profiler skip it.
        StorageProviderSyncRootManager.Register(new StorageProviderSyncRootInfo
        {
            Id = "OneDrive!user!Personal", Path = StorageFolder.GetFolderFromPathAsync(Path.Combine(Home, "OneDrive")).AsTask().Result,
        });
        // The saved password "secret" is expected later under "Saved Wi-Fi Profiles" in the user
        // settings.
        WlanUtil.Interfaces.Add(new WlanInterface { Profiles = { ["Home"] = WiFiProfile.ToXml("Home", "secret") } });

        // The contact, appointment, task and mail below go into this POP3 account's own delivery
        // store. They feed the Outlook calendar, the reminder list, the merged contacts and the
        // MailAccount/Ann component.
        var account = new Ol.Application().Session.Accounts.Add("Ann", "ann@example.com", Ol.OlAccountType.olPop3);
        var contact = (Ol.ContactItem)Add(account, Ol.OlDefaultFolders.olFolderContacts, Ol.OlItemType.olContactItem);
        contact.FirstName = "Bob";
        var appointment = (Ol.AppointmentItem)Add(account, Ol.OlDefaultFolders.olFolderCalendar, Ol.OlItemType.olAppointmentItem);
        (appointment.Subject, appointment.Start, appointment.End) = ("Dentist", DateTime.Now, DateTime.Now.AddHours(1));
        ((Ol.TaskItem)Add(account, Ol.OlDefaultFolders.olFolderTasks, Ol.OlItemType.olTaskItem)).Subject = "Buy milk";
        var mail = (Ol.MailItem)Add(account, Ol.OlDefaultFolders.olFolderInbox, Ol.OlItemType.olMailItem);
        (mail.Subject, mail.Body, mail.BodyFormat, mail.To, mail.SenderEmailAddress) = ("Hello", "Hi Ann", Ol.OlBodyFormat.olFormatPlain, "ann@example.com", "bob@example.com");
        // This sets the message's Message-ID through its MAPI property.
        mail.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x1035001F", "<1@example.com>");

        // Carol is saved in a new list of the app's contact store, and is expected among the
        // merged contacts beside Outlook's Bob and the file's Dave.
        var people = WinContacts.ContactManager.RequestStoreAsync(WinContacts.ContactStoreAccessType.AppContactsReadWrite).AsTask().Result;
        people.CreateContactListAsync("People").AsTask().Result.SaveContactAsync(new WinContacts.Contact { Name = "Carol", FirstName = "Carol" }).AsTask().Wait();
        // This "Home" calendar is the second calendar source, after Outlook's. The test expects
        // two calendar subcomponents.
        var calendars = AppointmentManager.RequestStoreAsync(AppointmentStoreAccessType.AppCalendarsReadWrite).AsTask().Result;
        calendars.CreateAppointmentCalendarAsync("Home").AsTask().Result
            .SaveAppointmentAsync(new Appointment { Subject = "Yoga", StartTime = DateTimeOffset.Now, Duration = TimeSpan.FromHours(1) }).AsTask().Wait();

        // Replaces the process-wide analytics client, so the profiler's events go to a logging
        // client.
        Analytics.Client = new LoggingAnalyticsClient();
    }

    /// <summary>
    /// Creates any missing folders and returns the full path, which callers such as the SQLite
    /// connection use.
    /// </summary>
    private string Write(string relativePath, string text)
    {
        var path = Path.Combine(Home, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Adds the item to the account's own delivery store, not to the session's default store.
    /// </summary>
    private static object Add(Ol.Account account, Ol.OlDefaultFolders folder, Ol.OlItemType type)
        => account.DeliveryStore.GetDefaultFolder(folder).Items.Add(type);

    /// <summary>
    /// Alerts do nothing, questions and warnings answer yes, thread hops run the action on the
    /// calling thread, and Sleep returns at once. Profiling therefore runs synchronously and the
    /// tests need no waits.
    /// </summary>
    public void ShowInformation(string text, string caption) { }
    public void ShowError(string text, string caption) { }
    public bool ShowQuestion(string text, string caption) => true;
    public bool ShowWarning(string text, string caption) => true;
    public void InvokeOnMainThread(Action action) => action();
    public Task InvokeOnMainThreadAsync(Action action) { action(); return Task.CompletedTask; }
    public void InvokeOnBackgroundThread(Action action) => action();
    public void Sleep(TimeSpan timeout) { }
}

/// <summary>
/// Observes ProfilingComplete so the test can count how many completion events arrive after it
/// subscribes.
/// </summary>
public class SystemProfilerTests(ProfiledMachine machine) : IClassFixture<ProfiledMachine>, IObserver<ProfilingCompleteEvent>
{
    /// <summary>
    /// Raised by OnNext, once for each completion event received.
    /// </summary>
    private int _completions;

    [Fact]
    public void ProfilesTheUsersDataIntoComponentsAndArchiveFiles()
    {
        // As the program does: profiling starts on the code entry screen, and the profiling screen
        // subscribes later.
        ISystemProfiler profiler = new SystemProfiler(new FileSystem(), machine, new ProfilingProgressService(), machine, Analytics.Client);
        // Initialize runs the whole pass synchronously here because the fixture's threading runs
        // inline.
        profiler.Initialize();
        profiler.ProfilingComplete.Subscribe(this);
        // The subscription is made after profiling finished, yet one completion arrives, so the
        // completed event is passed on to late subscribers.
        Assert.Equal(1, _completions);

        // Asks for the schema 1 representation. Exactly one user must be transferable, and that
        // user is picked by canTransfer.
        var user = Assert.Single(((object[])SystemProfiler.GetCurrentProfileRepresentation(1)["users"]).Cast<Dictionary<string, object>>(),
            u => (bool)u["canTransfer"]);
        Assert.Equal(Environment.UserName, user["shortname"]);
        // Components are keyed as "type/name", for example "CalendarSets/Container".
        var components = ((IDictionary<string, object>[])user["components"]).ToDictionary(c => (string)c["type"] + "/" + c["name"]);
        // Assert.Equal compares the key sequence, so this also fixes the order of the components.
        Assert.Equal(new[]
        {
            "Music/Music", "Pictures/Pictures", "Downloads/Downloads", "Documents/Documents", "FolderGrouping/Contacts", "Contacts/Contacts",
            "CalendarSets/Container", "ReminderLists/Container", "MailAccounts/Container", "Bookmarks/Bookmarks", "UserSettings/Settings",
        }, components.Keys);
        // Every component needs a positive size unless it is a container or the user settings.
        Assert.All(components.Values, c => Assert.True((long)c["size"] > 0 || c.ContainsKey("isContainer") || (string)c["type"] == "UserSettings"));
        // The two subcomponents are Outlook's calendar and the Windows store's "Home" calendar.
        Assert.Equal(2, ((object[])components["CalendarSets/Container"]["subcomponents"]).Length);
        // Reminder lists need schema 1; the cloud-synced folder is an omit path.
        Assert.DoesNotContain(((IDictionary<string, object>[])((object[])SystemProfiler.GetCurrentProfileRepresentation(0)["users"])
            .Cast<Dictionary<string, object>>().Single(u => (bool)u["canTransfer"])["components"]), c => (string)c["type"] == "ReminderLists");

        var profile = profiler.GetCurrentProfile();
        // Only non-container components have files. Their keys use singular types such as
        // "CalendarSet/Outlook", which name subcomponents of the containers.
        var files = profile.AllComponents().Where(c => !c.IsContainer).ToDictionary(c => c.Type + "/" + c.Name, c => c.GetFiles().ToList());
        var shortname = Environment.UserName;
        Assert.Equal([$"x-migration://user.{shortname}.documents/report.txt"], files["Documents/Documents"].Select(f => f.GetArchivePath()));
        Assert.Equal([$"x-migration://user.{shortname}.downloads/setup.zip"], files["Downloads/Downloads"].Select(f => f.GetArchivePath()));
        // Outlook's, the Windows store's and the .contact file's; the favorites are an omit path.
        Assert.Equal(["Bob", "Carol", "Dave"], ((object[])Plist(files["Contacts/Contacts"].Single())).Cast<Dictionary<string, object>>()
            .Select(c => c["GivenName"]).Order());
        Assert.DoesNotContain(files.Values.SelectMany(f => f), f => f.GetArchivePath().Contains("News.url"));
        // Every component, containers included, is owned by the current user's short name.
        Assert.All(profile.AllComponents(), c => Assert.Equal(shortname, c.Owner));
        Assert.EndsWith(".mcal", files["CalendarSet/Outlook"].Single().GetArchivePath());
        Assert.EndsWith(".reminders", files["ReminderList/Outlook"].Single().GetArchivePath());
        var message = files["MailAccount/Ann"].Single();
        // The account name is lowercased into the path, each folder becomes <name>.mbox/Messages,
        // and each message becomes an .emlx file.
        Assert.Matches($"^x-migration://user.{shortname}.mail.outlook.ann/Inbox.mbox/Messages/.*\\.emlx$", message.GetArchivePath());
        // Bytes reads the whole archive file, and the plain-text body appears in it as written.
        Assert.Contains("Hi Ann", System.Text.Encoding.UTF8.GetString(Bytes(message)));
        // The bookmarks plist's top Children[0] is the bar, and the bar's own Children are the
        // bookmarks.
        var bar = (object[])((Dictionary<string, object>)((object[])((Dictionary<string, object>)Plist(files["Bookmarks/Bookmarks"].Single()))["Children"])[0])["Children"];
        // Chrome's bookmark comes before Firefox's.
        Assert.Equal(["https://news.example", "https://mozilla.example"], bar.Cast<Dictionary<string, object>>().Select(b => b["URLString"]));

        var settings = profile.AllComponents().OfType<UserSettingsComponent>().Single().GetDictionaryRepresentation();
        var wifi = (IEnumerable<object>)((IDictionary<string, object>)settings["attributes"])["Saved Wi-Fi Profiles"];
        // The Wi-Fi password set on the fake adapter comes through in the user settings as plain
        // text.
        Assert.Equal("secret", ((Dictionary<string, object>)wifi.Single())["Password"]);
        // GetComponentName maps a component id back to its name.
        Assert.Equal("Documents", profiler.GetComponentName(profile.AllComponents().Single(c => c.Type == "Documents").Id));
    }

    /// <summary>
    /// Fresh copies of the profiler (its state is per process): one cancelled while it gathers the
    /// pictures ends before the user is added; one that finds no users fails. Later requests to
    /// either answer at once with the profile left.
    /// </summary>
    [Fact]
    public async Task AfterACancelledOrFailedPassLaterRequestsStillAnswer()
    {
        // A separate copy of the assembly starts with empty static state, so nothing carries over
        // from the fixture's pass or from the other copy.
        var cancelled = FreshProfiler();
        var progress = new ProfilingProgressService();
        // The handler runs inside the pass, because progress is reported inline. Cancelling when
        // the Pictures component is reported stops the pass partway.
        progress.ProgressChanged += (_, e) =>
        {
            // CancelProfiling is static, so it is invoked with a null target.
            if (e.CurrentComponentName.Contains("Pictures")) cancelled.GetMethod("CancelProfiling")!.Invoke(null, null);
        };
        Initialize(cancelled, progress);
        // dynamic is needed because the profile's type belongs to the fresh load context and
        // cannot be cast to this context's types.
        dynamic profile = cancelled.GetMethod("TryGetCompletedProfile")!.Invoke(null, null)!;
        // After the cancelled pass, GetCurrentProfile hands back the same profile object at once.
        Assert.Same(profile, cancelled.GetMethod("GetCurrentProfile")!.Invoke(null, null));
        // The pass was cancelled before the user was added, so the profile has no components.
        Assert.Empty(profile.AllComponents());

        var failed = FreshProfiler();
        // The built-in group ids are copied before clearing them, so the pass finds no users and
        // fails. This table is not part of the fresh profiler, so the finally block restores it
        // for the other tests.
        var groups = new Dictionary<string, int>(SMNativeUtilities.BuiltinGroupIds);
        SMNativeUtilities.BuiltinGroupIds.Clear();
        try
        {
            // Reflection wraps what Initialize throws in another exception, and the inner one is
            // the PrivacyFriendlyException.
            Assert.IsType<PrivacyFriendlyException>(Assert.ThrowsAny<Exception>(() => Initialize(failed, progress)).InnerException);
        }
        finally
        {
            foreach (var group in groups) SMNativeUtilities.BuiltinGroupIds[group.Key] = group.Value;
        }
        // Runs on a pool thread with a 10-second limit, so a request that hangs after the failure
        // fails the test instead of blocking it.
        await Task.Run(() => failed.GetMethod("GetCurrentProfile")!.Invoke(null, null)).WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// A Firefox profile whose menu and toolbar each hold a folder titled "Work", and a separator
    /// on the toolbar: each folder keeps its own bookmark, and the separator is no bookmark.
    /// </summary>
    [Fact]
    public void FirefoxFoldersOfTheSameTitleKeepTheirOwnBookmarksAndSeparatorsAreLeftOut()
    {
        // A separate config folder holds a Firefox profile of its own. XDG_CONFIG_HOME points at
        // it only while Populate runs.
        var config = Directory.CreateTempSubdirectory("config").FullName;
        Directory.CreateDirectory(Path.Combine(config, "Mozilla/Firefox/Profiles/b.default"));
        System.IO.File.WriteAllText(Path.Combine(config, "Mozilla/Firefox/profiles.ini"), "[Profile0]\nPath=Profiles/b.default\nIsRelative=1\n");
        using (var places = new SQLiteConnection("Data Source=" + Path.Combine(config, "Mozilla/Firefox/Profiles/b.default/places.sqlite")))
        {
            places.Open();
            // Row 1 is the root. Rows 2 and 3 are the menu and toolbar under it. Folder 4 "Work"
            // under the menu holds bookmark 5 (home). Folder 6 "Work" under the toolbar holds
            // bookmark 7 (office). Row 8, of type 3 with no title, is on the toolbar.
            new SQLiteCommand("CREATE TABLE moz_places(id INTEGER, url TEXT); CREATE TABLE moz_bookmarks(id INTEGER, type INTEGER, fk INTEGER, parent INTEGER, title TEXT, guid TEXT);" +
                "INSERT INTO moz_places VALUES (1, 'https://home.example'), (2, 'https://office.example');" +
                "INSERT INTO moz_bookmarks VALUES (1, 2, NULL, 0, '', 'root________'), (2, 2, NULL, 1, 'menu', 'menu________'), (3, 2, NULL, 1, 'toolbar', 'toolbar_____')," +
                "(4, 2, NULL, 2, 'Work', 'aaaaaaaaaaaa'), (5, 1, 1, 4, 'Home', 'bbbbbbbbbbbb'), (6, 2, NULL, 3, 'Work', 'cccccccccccc'), (7, 1, 2, 6, 'Office', 'dddddddddddd')," +
                "(8, 3, NULL, 3, NULL, 'eeeeeeeeeeee');", places).ExecuteNonQuery();
        }

        // HOME still points at the fixture's home, so the Chrome bookmark there is read too.
        IComponent bookmarks = new BookmarksComponent("ann");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            bookmarks.Populate(new ProfilingProgressService(), CancellationToken.None);
        }
        finally
        {
            // Cleared in finally, so later tests do not read this config folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }

        // Keeps the bar entries other than the Chrome bookmark from the fixture's home.
        var bar = ((object[])((Dictionary<string, object>)((object[])((Dictionary<string, object>)Plist(bookmarks.GetFiles().Single()))["Children"])[0])["Children"])
            .Cast<Dictionary<string, object>>().Where(b => !Equals(b.GetValueOrDefault("URLString"), "https://news.example"));
        // Both "Work" folders appear, each holding only its own URL, and no entry comes from the
        // type-3 row.
        Assert.Equal(["Work/https://home.example", "Work/https://office.example"], bar.Select(node => node.GetValueOrDefault("Title") + "/" +
            string.Join(",", ((object[]?)node.GetValueOrDefault("Children") ?? []).Cast<Dictionary<string, object>>().Select(b => b["URLString"]))));
        // 3 counts home, office and the Chrome news bookmark; the separator is not counted.
        Assert.Equal(3, bookmarks.GetCount()); // with the home folder's Chrome bookmark
    }

    /// <summary>
    /// An unnamed, collectible load context loads the core assembly again, and the profiler type is
    /// found in it by full name.
    /// </summary>
    private static Type FreshProfiler()
    {
        var core = new AssemblyLoadContext(null, true).LoadFromAssemblyPath(typeof(SystemProfiler).Assembly.Location);
        return core.GetType(typeof(SystemProfiler).FullName!)!;
    }

    private void Initialize(Type profiler, IProfilingProgressService progress)
    {
        // The FileSystem must come from the same fresh assembly, because the fresh Initialize
        // takes that context's type.
        var fileSystem = Activator.CreateInstance(profiler.Assembly.GetType(typeof(FileSystem).FullName!)!);
        // The fresh copy's static Initialize takes the file system, alert service, progress,
        // threading and analytics client, in that order.
        profiler.GetMethod("Initialize")!.Invoke(null, [fileSystem, machine, progress, machine, Analytics.Client]);
    }

    private static byte[] Bytes(ArchiveFile file)
    {
        // The buffer is sized from GetFileSize, and the whole file is read in one call after the
        // stream is opened.
        var bytes = new byte[file.GetFileSize()];
        file.OpenStream();
        file.ReadStream(ref bytes, bytes.Length);
        return bytes;
    }

    private static object Plist(ArchiveFile file) => PListDeserialization.Deserialize(Bytes(file));

    /// <summary>
    /// Counts each completion event received.
    /// </summary>
    void IObserver<ProfilingCompleteEvent>.OnNext(ProfilingCompleteEvent value) => _completions++;
    void IObserver<ProfilingCompleteEvent>.OnError(Exception error) { }
    void IObserver<ProfilingCompleteEvent>.OnCompleted() { }
}
