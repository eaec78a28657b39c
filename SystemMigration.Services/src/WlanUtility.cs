/*
 * Wraps one WlanUtil, created in the constructor, so that each WLAN operation logs a failure and
 * reports it to analytics instead of throwing. After a failure the methods return an empty list,
 * false or null. The ConnectionStatusChanged event is wired up only when needed: the first handler
 * registers this object as WlanUtil's notification listener, and removing the last handler
 * unregisters it. OnConnectionStatusChanged passes each callback on to the handlers as
 * ConnectionStatusChangedEventArgs.
 */
using Microsoft.Extensions.DependencyInjection;
using SMNativeUtils;
using DrasaZa;
using SystemMigration.Analytics;

namespace SystemMigration.Services;

public class ConnectionStatusChangedEventArgs : EventArgs
{
    public required Guid InterfaceGuid { get; init; }
    public required bool IsConnected { get; init; }
}

[Service(ServiceLifetime.Transient)]
public class WlanUtility : IWlanUtility, IWlanNotificationListener
{
    private readonly WlanUtil _wlanUtil;
    private readonly IAnalyticsClient _analyticsClient;

    /// <summary>
    /// The delegate behind the event; null means no handlers, and the add and remove accessors use
    /// that to decide when to register or unregister.
    /// </summary>
    private event EventHandler<ConnectionStatusChangedEventArgs>? _connectionStatusChanged;

    public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged
    {
        add
        {
            // Registration happens only when the handler count goes from zero to one, so adding
            // two handlers registers once. A failed registration is only logged, and the handler
            // is still added.
            if (_connectionStatusChanged == null) SetWlanNotificationListener(this);
            _connectionStatusChanged += value;
        }
        remove
        {
            _connectionStatusChanged -= value;
            // Unregisters only after the last handler is gone. Removing a handler that was never
            // added leaves the delegate unchanged, so the listener is not touched.
            if (_connectionStatusChanged == null) SetWlanNotificationListener(null);
        }
    }

    public WlanUtility(IAnalyticsClient analyticsClient)
    {
        _wlanUtil = new WlanUtil();
        _analyticsClient = analyticsClient;
    }

    /// <summary>
    /// Every registration change goes through this method, so a failure there is logged and
    /// reported and never thrown to the code adding or removing a handler.
    /// </summary>
    private void SetWlanNotificationListener(IWlanNotificationListener? listener)
    {
        try
        {
            _wlanUtil.SetNotificationListener(listener);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message);
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, e.Message));
        }
    }

    public IList<string> GetSavedProfiles()
    {
        try
        {
            return _wlanUtil.GetSavedProfiles();
        }
        catch (Exception e)
        {
            Logging.Log(e.Message);
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, e.Message));
            // A new empty list is returned, so callers cannot tell a failure apart from having no
            // saved profiles.
            return new List<string>();
        }
    }

    public IList<string> GetConnectedSsids()
    {
        try
        {
            return _wlanUtil.GetConnectedSsids();
        }
        catch (Exception e)
        {
            Logging.Log(e.Message);
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, e.Message));
            return new List<string>();
        }
    }

    public void DeleteProfile(Guid interfaceId, string profileName)
    {
        try
        {
            _wlanUtil.DeleteProfile(interfaceId, profileName);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message);
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, e.Message));
        }
    }

    public bool SetProfileAndConnect(Guid interfaceId, string profileXml, string profileName)
    {
        try
        {
            // False means either that WlanUtil returned false or that it threw.
            return _wlanUtil.SetProfileAndConnect(interfaceId, profileXml, profileName);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message);
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, e.Message));
            return false;
        }
    }

    public void DisconnectFromNetwork(Guid interfaceId)
    {
        try
        {
            _wlanUtil.DisconnectFromNetwork(interfaceId);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message);
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, e.Message));
        }
    }

    public bool ConnectToExistingProfile(Guid interfaceId, string profileName)
    {
        try
        {
            return _wlanUtil.ConnectToExistingProfile(interfaceId, profileName);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message);
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, e.Message));
            return false;
        }
    }

    public bool IsInterfaceEnabled(Guid interfaceId)
    {
        try
        {
            return _wlanUtil.IsInterfaceEnabled(interfaceId);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message);
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, e.Message));
            return false;
        }
    }

    public bool IsDot11AcOrBetterSupported(Guid interfaceId)
    {
        try
        {
            return _wlanUtil.IsDot11AcOrBetterSupported(interfaceId);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message);
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, e.Message));
            return false;
        }
    }

    public string? GetConnectedSsidForInterface(Guid interfaceId)
    {
        try
        {
            // Null comes both from a failure and from whatever null WlanUtil itself returns.
            return _wlanUtil.GetConnectedSsidForInterface(interfaceId);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message);
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e, e.Message));
            return null;
        }
    }

    public void OnConnectionStatusChanged(Guid interfaceGuid, bool isConnected)
    {
        // The ?. reads the delegate once and skips the call when there are no handlers; the
        // handlers run on the thread that calls this method.
        _connectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs()
        {
            InterfaceGuid = interfaceGuid,
            IsConnected = isConnected,
        });
    }
}
