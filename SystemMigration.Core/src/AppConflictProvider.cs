using Microsoft.Extensions.DependencyInjection;
using SystemMigration.Services;
using SystemMigration.SharedResources;

namespace SystemMigration.Core;

/// <summary>
/// The running programs that hold data being migrated open, as the components name them: iTunes
/// (media), the browsers (bookmarks) and Outlook Express (mail). One entry per program, however
/// many of its processes run.
/// </summary>
[Service(ServiceLifetime.Transient)]
public class AppConflictProvider(IProcessUtility processUtility) : IAppConflictProvider
{
    private static readonly Dictionary<string, Func<string>> ConflictingProcesses = new()
    {
        ["itunes"] = () => Strings.ITUNES,
        ["firefox"] = () => Strings.FIREFOX,
        ["safari"] = () => Strings.SAFARI,
        ["msedge"] = () => Strings.EDGE,
        ["chrome"] = () => Strings.CHROME,
        ["msimn"] = () => Strings.OUTLOOK_EXPRESS,
    };

    public IEnumerable<AppConflict> GetConflicts()
    {
        return processUtility.GetProcesses()
            .GroupBy(process => process.ProcessName.ToLower())
            .Where(processes => ConflictingProcesses.ContainsKey(processes.Key))
            .Select(processes => new AppConflict { ProcessName = processes.First().ProcessName, DisplayName = ConflictingProcesses[processes.Key]() });
    }
}
