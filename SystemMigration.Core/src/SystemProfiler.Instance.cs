using System.Collections.Generic;
using System.IO;
using System.Linq;
using SystemMigration.Analytics;
using SystemMigration.Services;
using static DrasaZa.Win32Api;

#nullable enable

namespace SystemMigration.Core;

/// <summary>
/// The instance the program creates for the UI: each call goes to the static profiler, and
/// ProfilingComplete reports the end of Initialize.
/// </summary>
public partial class SystemProfiler(IFileSystem fileSystem, IAlertService alertService, IProfilingProgressService progressService, IThreading threading, IAnalyticsClient analyticsClient) : ISystemProfiler
{
    public RecordObservable<ProfilingCompleteEvent> ProfilingComplete { get; } = new();

    void ISystemProfiler.Initialize()
    {
        Initialize(fileSystem, alertService, progressService, threading, analyticsClient);
        ProfilingComplete.Publish(new ProfilingCompleteEvent());
    }

    void ISystemProfiler.CancelProfiling() => CancelProfiling();

    SystemProfile ISystemProfiler.GetCurrentProfile() => GetCurrentProfile();

    SystemProfile? ISystemProfiler.TryGetCompletedProfile() => TryGetCompletedProfile();

    bool ISystemProfiler.HasCurrentProfile => HasCurrentProfile;

    /// <summary>
    /// The name shown in status texts, such as "Documents" or a mail account's name.
    /// </summary>
    string? ISystemProfiler.GetComponentName(int componentId) => GetCurrentProfile().ComponentWithId(componentId)?.Name;

    void ISystemProfiler.Dispose() => Dispose();

    /// <summary>
    /// Folders no file component enters: the system's own folders, every user's home under Users,
    /// folders of no use on a Mac, and cloud-synced folders. Lower case, without a trailing
    /// separator, as FileSystem compares them.
    /// </summary>
    private static HashSet<string> GetOmitPaths()
    {
        var knownFolders = new[]
        {
            KnownFolder.Windows, KnownFolder.ProgramFiles, KnownFolder.ProgramFilesX86, KnownFolder.ProgramData,
            KnownFolder.Users, KnownFolder.OneDrive, KnownFolder.Links, KnownFolder.Favorites,
            KnownFolder.SavedGames, KnownFolder.SavedSearches,
        };

        return knownFolders.Select(GetKnownFolderPath).Concat(CloudStorage.GetSyncPaths())
            .Where(path => !string.IsNullOrEmpty(path))
            .Select(path => Path.TrimEndingDirectorySeparator(path).ToLower())
            .ToHashSet();
    }
}
