using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using DrasaZa;
using System.Threading;
using System.Management;
using SMNativeUtils;
using SystemMigration.Analytics;
using Event = SystemMigration.Analytics.Event;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.Win32;
using SystemMigration.Data.Models;
using SystemMigration.Data.Providers;
using SystemMigration.Data.Providers.Outlook;
using SystemMigration.Data.Providers.Windows;
using SystemMigration.Data.Providers.SystemContacts;
using SystemMigration.Services;
using SystemMigration.Core.Components;
using static DrasaZa.Win32Api;
using SystemMigration.SharedResources;

#nullable enable

namespace SystemMigration.Core;

public partial class SystemProfiler
{
    private static readonly CancellationTokenSource sCancellationTokenSource = new();
    private static SystemProfile? _currentProfile;
    /// <summary>
    /// Named, auto-reset and initially signalled, so one thread at a time gets past WaitOne; the
    /// name makes it a system-wide event that any process opening the same name shares (unnamed off
    /// Windows, which has no named events).
    /// </summary>
    private static readonly EventWaitHandle ProfileLock = new EventWaitHandle(true, EventResetMode.AutoReset, OperatingSystem.IsWindows() ? "SystemProfileLock" : null);
    private static IOutlookApplication? _outlookApplication;
    private static IFileSystem? _fileSystem;
    private static IProfilingProgressService? _progressService;
    private static IThreading? _threading;
    private static IAnalyticsClient? _analyticsClient;

    public static bool ProfilingIsCancelled => sCancellationTokenSource.IsCancellationRequested;
    
    /// <summary>
    /// Initializes the static profiler and ensures that all important file paths are loaded.
    /// </summary>
    public static void Initialize(IFileSystem fileSystem, IAlertService alertService, IProfilingProgressService progressService, IThreading threading, IAnalyticsClient analyticsClient)
    {
        _fileSystem = fileSystem;
        _progressService = progressService;
        _threading = threading;
        _analyticsClient = analyticsClient;

        _progressService.Start();
        
        try
        {
            _outlookApplication = OutlookApplicationFactory.GetApplication(alertService, threading, analyticsClient);
            GetCurrentProfile();
        }
        finally
        {
            _progressService.Stop();
        }
    }

    public static void CancelProfiling()
    {
        sCancellationTokenSource.Cancel();
    }

    public static Dictionary<string, object> GetCurrentProfileRepresentation(int schemaVersion)
    {
        return GetCurrentProfile().DictionaryRepresentation(schemaVersion);
    }

    public static bool HasCurrentProfile => _currentProfile != null;

    public static SystemProfile? TryGetCompletedProfile()
    {
        // WaitOne(0) takes the lock only if no profiling run holds it, so this returns null
        // instead of blocking while GetCurrentProfile is still running; the lock is released right
        // after reading the profile.
        if (!ProfileLock.WaitOne(0)) // check and release immediately
        {
            return null;
        }

        var profile = _currentProfile;
        ProfileLock.Set();
        return profile;
    }

    /// <summary>
    /// Gets the representation for this system profile. All important filepaths are always determined before this 
    /// function returns. This function can take a while to perform, so it should be called as soon as possible.
    ///
    /// After the first call to this function, the same profile will be returned every time.
    /// 
    /// This function should never be called when the profiler failed to initialized. Initialization with
    /// the call to `Initialize()` is required to associate progress tracking with this class.
    /// </summary>
    public static SystemProfile GetCurrentProfile()
    {
        // Blocks until any running profiling pass finishes; every path that leaves the method
        // after this must call Set, or later callers wait forever.
        ProfileLock.WaitOne();

        // Later calls return the cached profile, even one left partial by cancellation, because
        // _currentProfile is assigned before profiling starts.
        if (_currentProfile != null)
        {
            ProfileLock.Set();
            return _currentProfile;
        }

        // Assigned before populating so HasCurrentProfile is true and TryGetCompletedProfile can
        // return it once the lock is released.
        _currentProfile = new SystemProfile();

        var cancellationToken = sCancellationTokenSource.Token;

        var profileTimer = new Stopwatch();
        profileTimer.Start();

        // Only OperationCanceledException is caught; any other exception, such as finding no
        // users, leaves the method after Set in the finally block.
        try
        {
            // First look for all users in the system
            List<UserProfile> systemUsers = GetUserProfiles(cancellationToken);

            if (!systemUsers.Any())
            {
                throw new PrivacyFriendlyException("Unable to find any users to migrate");
            }

            var omitPaths = GetOmitPaths();

            foreach (var user in systemUsers)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Users that cannot be transferred are still listed in the profile, but no
                // components are populated for them.
                if (!user.CanTransfer)
                {
                    _currentProfile.AddUser(user);
                    continue;
                }

                if (user.HomeDirectory == null)
                {
                    // no home directory means we can't populate it
                    _currentProfile.AddUser(user);
                    continue;
                }

                var componentsForUser = new List<IComponent>();

                // per user components
                componentsForUser.AddRange(FolderComponentsForUser(user, omitPaths));
                componentsForUser.Add(ContactsComponentForUser(user));
                componentsForUser.Add(CalendarsComponentForUser(user));
                componentsForUser.Add(RemindersComponentForUser(user));
                componentsForUser.Add(MailAccountsComponentForUser(user));
                componentsForUser.Add(BookmarksComponentForUser(user));
                componentsForUser.Add(UserSettingsComponentForUser(user));
                
                // load the user's data
                foreach (var component in componentsForUser)
                {
                    // A component is attached to the user only when Populate returns true;
                    // components that fail or find nothing are dropped.
                    if (component.Populate(_progressService!, cancellationToken))
                    {
                        foreach (var owned in component.Subcomponents.Prepend(component)) owned.Owner = user.Shortname;
                        user.Components.Add(component);
                    }
                }

                _currentProfile.AddUser(user);
            }

            // Shared, system-drive and other-drive components are gathered only when the process
            // token carries the Administrators claim.
            if (IsCurrentUserAnAdmin())
            {
                // other users may exist, so allow find everything on the system drive
                var systemComponents = new List<IComponent>();

                // other things
                var sharedFilesComponent = SharedFilesComponent();
                if (sharedFilesComponent != null)
                {
                    systemComponents.Add(sharedFilesComponent);
                }

                systemComponents.AddRange(SystemDriveComponents(omitPaths));
                systemComponents.AddRange(OtherDriveComponents(omitPaths));

                foreach (var component in systemComponents)
                {
                    if (component.Populate(_progressService!, cancellationToken))
                    {
                        _currentProfile.AddSystemComponent(component);
                    }
                }
            }

            profileTimer.Stop();

            // Metrics and cloud-provider reporting failures are sent as errors and do not abort
            // profiling.
            try
            {
                var systemMetrics = new SystemMetrics();
                systemMetrics.SetUserCount(systemUsers.Count);
                systemMetrics.SetProfilingTime(profileTimer.Elapsed.TotalSeconds);
            
                _analyticsClient!.SendEvent(Event.ForSystemMetrics(systemMetrics));
            
                var detectedCloudProviderNames = CloudStorage.GetDetectedProviderNames();
                if (detectedCloudProviderNames != null)
                {
                    _analyticsClient!.SendEvent(Event.ForCloudProviders(detectedCloudProviderNames));
                }
            }
            catch (Exception e)
            {
                _analyticsClient!.SendEvent(Event.ForError(ErrorSeverity.Normal, e));
            }

            // Runs on a background thread, so component errors are reported without delaying the
            // return of the profile.
            ReportComponentExceptions();
        }
        catch (OperationCanceledException)
        {
            Logging.Log("Profiling was cancelled.");
        }
        finally
        {
            ProfileLock.Set();
        }

        return _currentProfile!;
    }

    private static void ReportComponentExceptions()
    {
        _threading!.InvokeOnBackgroundThread(() =>
        {
            // Exceptions are copied to lists here so the logged count and the events sent use the
            // same snapshot.
            var componentsWithExceptions = _currentProfile!.AllComponents().Where(component => component.Exceptions.Any()).Select(component => new
            {
                component,
                exceptions = component.Exceptions.ToList(),
            }).ToList();

            foreach (var componentWithException in componentsWithExceptions)
            {
                Logging.Log($"Warning: {componentWithException.exceptions.Count} error(s) detected for component {componentWithException.component}");
            }

            IEnumerable<Event> events = componentsWithExceptions.SelectMany(item => item.exceptions)
                .Select(exception => Event.ForError(ErrorSeverity.Normal, exception));

            _analyticsClient!.SendEvents(events);
        });
    }

    /// <summary>
    /// Finds all the user accounts that can be migrated given the current user's 
    /// relative permissions.
    /// </summary>
    /// <param name="cancellationToken">cancellation token to avoid making the
    /// user wait for user identification that has already finished or has been cancelled</param>
    private static List<UserProfile> GetUserProfiles(CancellationToken cancellationToken)
    {
        var users = new List<UserProfile>();

        Logging.Log("Adding users...");

        // The current user's SID decides CanTransfer, so only the account running this tool gets
        // its data populated.
        var currentUserSID = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User!.Value : (string)new ManagementObject(new ManagementPath($"Win32_UserAccount.Domain='{Environment.MachineName}',Name='{Environment.UserName}'"))["SID"]!;

        var adminGroupName = SMNativeUtilities.LocalizedNameForGroup("Administrators");

        // Administrators are enumerated before Users so that an account in both groups is first
        // added with isAdmin true; TryAddUserProfile skips the later duplicate SID.
        foreach (var userObject in GetUsersInGroup(adminGroupName))
        {
            cancellationToken.ThrowIfCancellationRequested();
            TryAddUserProfile(userObject, true, currentUserSID, users);
        }

        var userGroupName = SMNativeUtilities.LocalizedNameForGroup("Users");
        foreach (var userObject in GetUsersInGroup(userGroupName))
        {
            cancellationToken.ThrowIfCancellationRequested();
            TryAddUserProfile(userObject, false, currentUserSID, users);
        }

        // Windows will login as the built-in 'Administrator' user by default when
        // you perform a clean install. Since the account has a blank password, they
        // may not realize that they're using the wrong user.
        var loginKey = Registry.LocalMachine?.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon");
        if (loginKey != null)
        {
            // A missing LogonType value defaults to 1, which counts as the condition for hiding
            // the built-in Administrator.
            var logonType = (int)loginKey.GetValue("LogonType", 1);
            loginKey.Close();
            if (logonType == 1)
            {
                UserProfile? administratorUser = null;
                foreach (var systemUser in users)
                {
                    if (systemUser.Name.ToLower().Equals("administrator"))
                    {
                        administratorUser = systemUser;
                        break;
                    }
                }
                // The built-in administrator is hidden only if another user remains and it is not
                // forced visible; with it as the sole user it stays so the list is never left
                // empty.
                if (administratorUser != null && users.Count > 1 && !administratorUser.IsForcedVisible())
                {
                    users.Remove(administratorUser);
                    // Keeps HomeDirectoryMap in step with the users list; the key is lowercase, so
                    // removal matches only if the map key was stored that way.
                    HomeDirectoryMap.Remove("administrator");
                }
            }
        }

        return users;
    }

    private static void TryAddUserProfile(ManagementObject userObject, bool isAdmin, string currentUserSid, List<UserProfile> systemUsers)
    {
        var profile = UserProfile.ProfileWithObject(userObject, isAdmin);

        // Skips objects that produce no profile and any SID already added, which makes repeat
        // group membership harmless.
        if (profile == null || systemUsers.Any(m => m.SID == profile.SID))
        {
            return;
        }

        var isCurrentUser = profile.SID == currentUserSid;
        profile.CanTransfer = isCurrentUser;
        systemUsers.Add(profile);
        if (isCurrentUser && profile.HomeDirectory != null)
        {
            // Only the current user's home directory is recorded; Dictionary.Add throws if the
            // same short name is added twice.
            HomeDirectoryMap.Add(profile.Shortname, profile.HomeDirectory);
        }

        Logging.Log($"Added user '{profile.Shortname}'; can transfer: {profile.CanTransfer}");
    }

    /// <summary>
    /// Finds every well known directory in the home folder of the user
    /// </summary>
    /// <param name="user">the user whos components should be found</param>
    /// <param name="omitPaths">A list of paths to exclude and all subdirectories from being matched</param>
    public static IEnumerable<IComponent> FolderComponentsForUser(UserProfile user, HashSet<string>? omitPaths)
    {
        var components = new List<IComponent>();

        // These special-folder paths belong to the account running the process, not to the given
        // user, which matches because only the current user can be transferred.
        var musicPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        if (!string.IsNullOrEmpty(musicPath))
        {
            components.Add(new MusicComponent("Music", Strings.MUSIC, musicPath, user.Shortname, _fileSystem!));
        }

        var picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (!string.IsNullOrEmpty(picturesPath))
        {
            components.Add(new FileSystemComponent("Pictures", Strings.PICTURES, picturesPath, _fileSystem!));
        }
        
        var moviesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (!string.IsNullOrEmpty(moviesPath))
        {
            components.Add(new FileSystemComponent("Movies", Strings.MOVIES, moviesPath, _fileSystem!));
        }

        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrEmpty(desktopPath))
        {
            components.Add(new FileSystemComponent("Desktop", Strings.DESKTOP, desktopPath, _fileSystem!));
        }

        var downloadsPath = GetKnownFolderPath(KnownFolder.Downloads);
        if (!string.IsNullOrEmpty(downloadsPath))
        {
            components.Add(new FileSystemComponent("Downloads", Strings.DOWNLOADS, downloadsPath, _fileSystem!));
        }

        var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrEmpty(documentsPath))
        {
            components.Add(new FileSystemComponent("Documents", Strings.DOCUMENTS, documentsPath, _fileSystem!));
        }

        // Include the rest of the user's files, that are not included in the above directories.
        // Note that absolute paths must be used so that others with the same structure are excluded.
        var wellKnownDirectories = components.Select(c => ((FileSystemComponent)c).BasePath.ToLower());
        // Omit paths are compared in lowercase, so base paths are lowercased to match; omitPaths
        // must not be null despite the nullable parameter.
        var allOmitPaths = omitPaths!.Union(wellKnownDirectories).ToHashSet();

        // Builds components for the rest of the home directory, leaving out the well-known folders
        // already added and the global omit paths.
        components.AddRange(FileSystemComponent.GetComponentsAtPath(_fileSystem!, user.HomeDirectory!, allOmitPaths));
        return components;
    }

    private static IComponent ContactsComponentForUser(UserProfile user)
    {
        var providers = new List<IDataProvider<Contact>>
        {
            new OutlookContactsDataProvider(_outlookApplication!, _analyticsClient!), // outlook contacts, if any
        };
        
        // Add `Windows.ApplicationModel.Contacts` provider starting from 10240.
        if (!OperatingSystem.IsWindows() || OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
        {
            providers.Add(new WindowsContactsDataProvider());
        }
        var peoplePath = GetKnownFolderPath(KnownFolder.Contacts);
        if (!string.IsNullOrEmpty(peoplePath))
        {
            providers.Add(new SystemContactDataProvider(peoplePath)); // peoples folder
        }
        return new ContactsComponent(user.Shortname, providers);
    }

    private static IComponent CalendarsComponentForUser(UserProfile user)
    {
        var components = new List<IComponent>
        {
            new CalendarComponent(user.Shortname, new OutlookCalendarsDataProvider(_outlookApplication!, _analyticsClient!)) // legacy outlook
        };
        
        // Add `Windows.ApplicationModel.Appointments` provider starting from 10240.
        if (!OperatingSystem.IsWindows() || OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
        {
            components.Add(new CalendarComponent(user.Shortname, new WindowsCalendarsDataProvider()));
        }

        return new ContainerComponent("CalendarSets", null, Strings.CALENDAR_SETS, components);
    }

    private static IComponent RemindersComponentForUser(UserProfile user)
    {
        var components = new List<IComponent>
        {
            new ReminderListComponent(user.Shortname, new OutlookRemindersDataProvider(_outlookApplication!, _analyticsClient!))
        };

        return new ContainerComponent("ReminderLists", null, Strings.TASKS, components);
    }

    private static IComponent MailAccountsComponentForUser(UserProfile user)
    {
        var providers = new List<IDataProvider<MailAccount>>
        {
            new OutlookMailAccountsDataProvider(_outlookApplication!, _analyticsClient!)
        };
        
        // Add `Windows.ApplicationModel.Email` provider starting from 14393.
        if (!OperatingSystem.IsWindows() || OperatingSystem.IsWindowsVersionAtLeast(10, 0, 14393))
        {
            providers.Add(new WindowsMailAccountsDataProvider(_analyticsClient!));
        }

        // Each provider can yield several account components, all flattened into one MailAccounts
        // container.
        var allAccountComponents = providers.SelectMany(provider => MailAccountComponent.ComponentsFromProvider(user.Shortname, provider));
        return new ContainerComponent("MailAccounts", null, Strings.MAIL_ACCOUNTS, allAccountComponents);
    }

    private static IComponent BookmarksComponentForUser(UserProfile user)
    {
        return new BookmarksComponent(user.Shortname);
    }

    private static IComponent UserSettingsComponentForUser(UserProfile user)
    {
        return new UserSettingsComponent(user.Shortname, user.SID);
    }

    private static IComponent? SharedFilesComponent()
    {
        // Other users
        var publicPath = GetKnownFolderPath(KnownFolder.Public);
        if (string.IsNullOrEmpty(publicPath))
        {
            // With no Public folder there is no shared-files component, and the caller skips null.
            return default;
        }

        return new FileSystemComponent("UsersShared", Strings.SHARED_FILES, publicPath, _fileSystem!);
    }

    private static IEnumerable<IComponent> SystemDriveComponents(HashSet<string> omitPaths)
    {
        var systemDrive = Environment.ExpandEnvironmentVariables("%SYSTEMDRIVE%");

        // The trailing backslash makes the root path, for example "C:" becomes "C:\", rather than
        // the drive's current directory.
        return FileSystemComponent.GetComponentsAtPath(_fileSystem!, systemDrive + "\\", omitPaths);
    }

    private static IEnumerable<IComponent> OtherDriveComponents(HashSet<string> omitPaths)
    {
        foreach (var drive in _fileSystem!.EnumerateLocalDrives())
        {
            // Built with a trailing backslash so it matches DriveInfo names such as "C:\"; the
            // comparison is case sensitive.
            var systemDrive = Environment.ExpandEnvironmentVariables("%SYSTEMDRIVE%\\");

            if (drive.Name == systemDrive)
            {
                continue;
            }

            // For a drive labelled "Data" at "D:\", this gives "Data (D:)".
            var componentName = drive.VolumeLabel + " (" + drive.Name.TrimEnd('\\') + ")";
            var componentDescription = string.Format(Strings.FILES_FROM_X, componentName);

            List<FileSystemComponent>? fileComponents = null;

            // A drive that fails to enumerate is logged and reported, then skipped, so the other
            // drives are still listed.
            try
            {
                fileComponents = FileSystemComponent.GetComponentsAtPath(_fileSystem!, drive.Name, omitPaths);
            }
            catch (Exception exception)
            {
                Logging.Log($"Failed to get file components for drive {drive.Name}: {exception}");
                _analyticsClient!.SendEvent(Event.ForError(ErrorSeverity.Normal, exception));
            }

            if (fileComponents != null)
            {

                yield return new ContainerComponent("OtherDisk", componentName, componentDescription, fileComponents);
            }
            fileComponents = null;
        }
    }

    /// <summary>
    /// Called once before exiting.
    /// </summary>
    public static void Dispose()
    {
        try
        {
            _outlookApplication?.Dispose();
        }
        catch (Exception exception)
        {
            Logging.Log($"Exception while disposing {nameof(SystemProfiler)}: {exception}");
        }
    }

    #region Utilities

    private static List<ManagementObject> GetUsersInGroup(string groupName)
    {
        var users = new List<ManagementObject>();

        try
        {
            // WMI query for Win32_GroupUser links whose group is the local machine's group with
            // this name; the name comes localised, because built-in group names differ by
            // language.
            var filter = "GroupComponent=\"Win32_Group.Domain='" + Environment.MachineName + "',Name='" + groupName + "'\"";
            var query = new SelectQuery("Win32_GroupUser", filter);
            var searcher = new ManagementObjectSearcher(query);
            foreach (var element in searcher.Get())
            {
                try
                {
                    // PartComponent holds the WMI path of a member account; members that cannot be
                    // resolved are skipped.
                    var path = new ManagementPath(((ManagementObject)element)["PartComponent"].ToString()!);
                    var user = new ManagementObject(path);
                    users.Add(user);
                }
                catch
                {
                    // Ignore
                }
            }
        }
        catch (Exception exception)
        {
            Logging.Log($"Failed to get users in group {groupName}: {exception}");
            _analyticsClient!.SendEvent(Event.ForError(ErrorSeverity.Normal, exception));
        }

        return users;
    }

    public static bool IsCurrentUserAnAdmin()
    {
        // A process off Windows has no Windows token, so it carries no Administrators claim.
        if (!OperatingSystem.IsWindows()) return false;

        var id = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(id);

        // From https://msdn.microsoft.com/en-us/library/windows/desktop/aa379649.aspx
        var adminClaimId = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null!);
        // Checks the token's membership of the Administrators SID rather than the localised
        // group name; a deny-only claim, as under UAC without elevation, does not count.
        return principal.IsInRole(adminClaimId);
    }

    /// <summary>
    /// Tracks the home directories associated with the usernames of users who will be migrated
    /// </summary>
    public static Dictionary<string, string> HomeDirectoryMap = new();
    #endregion
}
