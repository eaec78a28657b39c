using System.Collections.Generic;
using System.Linq;
using SystemMigration.Core.Components;

namespace SystemMigration.Core;

/// <summary>
/// The result of profiling: the users found, with the components populated for them, and the
/// components that belong to the system rather than a user.
/// </summary>
public class SystemProfile
{
    private readonly List<UserProfile> _users = new();
    private readonly List<IComponent> _systemComponents = new();

    public void AddUser(UserProfile user)
    {
        _users.Add(user);
    }

    public void AddSystemComponent(IComponent component)
    {
        _systemComponents.Add(component);
    }

    /// <summary>
    /// Every component of every user and of the system, containers followed by their children.
    /// </summary>
    public IEnumerable<IComponent> AllComponents()
    {
        return _users.SelectMany(user => user.Components).Concat(_systemComponents).SelectMany(WithSubcomponents);
    }

    public IComponent ComponentWithId(int id)
    {
        return AllComponents().FirstOrDefault(component => component.Id == id);
    }

    /// <summary>
    /// The profile as the Mac reads it; components the schema version does not know are left out.
    /// </summary>
    public Dictionary<string, object> DictionaryRepresentation(int schemaVersion)
    {
        return new Dictionary<string, object>
        {
            ["users"] = _users.Select(user => new Dictionary<string, object>
            {
                ["name"] = user.Name,
                ["shortname"] = user.Shortname,
                ["isAdmin"] = user.IsAdmin,
                ["canTransfer"] = user.CanTransfer,
                ["components"] = Representations(user.Components, schemaVersion),
            }).ToArray(),
            ["systemComponents"] = Representations(_systemComponents, schemaVersion),
        };
    }

    private static IDictionary<string, object>[] Representations(IEnumerable<IComponent> components, int schemaVersion)
    {
        return components.Where(component => component.IsSupportedInSchemaVersion(schemaVersion))
            .Select(component => component.GetDictionaryRepresentation()).ToArray();
    }

    private static IEnumerable<IComponent> WithSubcomponents(IComponent component)
    {
        return component.Subcomponents.SelectMany(WithSubcomponents).Prepend(component);
    }
}
