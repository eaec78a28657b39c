/*
 * Declares WLAN profile and connection control keyed by an interface Guid, plus a
 * ConnectionStatusChanged event; saved profiles and connected SSIDs are listed without an
 * interface argument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace SystemMigration.Services;

public interface IWlanUtility
{
    event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;
    IList<string> GetSavedProfiles();
    IList<string> GetConnectedSsids();
    void DeleteProfile(Guid interfaceId, string profileName);
    bool SetProfileAndConnect(Guid interfaceId, string profileXml, string profileName);
    void DisconnectFromNetwork(Guid interfaceId);
    bool ConnectToExistingProfile(Guid interfaceId, string profileName);
    bool IsInterfaceEnabled(Guid interfaceId);

    bool IsDot11AcOrBetterSupported(Guid interfaceId);

    /// <summary>
    /// MaybeNull tells nullable analysis that callers must handle a null SSID.
    /// </summary>
    [return: MaybeNull]
    string GetConnectedSsidForInterface(Guid interfaceId);
}
