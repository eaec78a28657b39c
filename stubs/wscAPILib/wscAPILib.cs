// Stand-in for wscapi.dll (Windows Security Center): its COM type library wscAPILib
// (WSCProductList, IWscProduct) and its export WscGetSecurityProviderHealth. The registered
// security products are in-memory state that a caller fills (WSCProductList.Registered); the
// health of a provider kind is worked out from them.
namespace wscAPILib;

public enum WSC_SECURITY_PROVIDER
{
    WSC_SECURITY_PROVIDER_FIREWALL = 0x1,
}

public enum WSC_SECURITY_PRODUCT_STATE
{
    WSC_SECURITY_PRODUCT_STATE_ON = 0,
    WSC_SECURITY_PRODUCT_STATE_OFF = 1,
    WSC_SECURITY_PRODUCT_STATE_SNOOZED = 2,
    WSC_SECURITY_PRODUCT_STATE_EXPIRED = 3,
}

public interface IWscProduct
{
    string ProductName { get; }
    string RemediationPath { get; }
    WSC_SECURITY_PRODUCT_STATE ProductState { get; }
}

/// <summary>A product registered with Security Center for one provider kind.</summary>
public class WscProduct : IWscProduct
{
    public WSC_SECURITY_PROVIDER Provider { get; set; }
    public string ProductName { get; set; }
    public string RemediationPath { get; set; }
    public WSC_SECURITY_PRODUCT_STATE ProductState { get; set; }
}

public class WSCProductList
{
    /// <summary>The products registered on this machine.</summary>
    public static List<WscProduct> Registered { get; } = new();

    private List<IWscProduct> _products = new();

    public void Initialize(uint provider)
    {
        lock (Registered) _products = Registered.Where(m => (uint)m.Provider == provider).ToList<IWscProduct>();
    }

    public int Count => _products.Count;

    public IWscProduct this[uint index] => _products[(int)index];
}

/// <summary>The export of wscapi.dll.</summary>
public static class Wscapi
{
    /// <summary>
    /// Writes the combined health of the given provider kinds into health (a
    /// WSC_SECURITY_PROVIDER_HEALTH: 0 good, 1 not monitored, 2 poor, 3 snoozed) and returns S_OK:
    /// good when a product is on, snoozed when one is snoozed, poor when all are off or expired,
    /// not monitored when none is registered.
    /// </summary>
    public static int WscGetSecurityProviderHealth<THealth>(uint providers, out THealth health) where THealth : struct, Enum
    {
        List<WSC_SECURITY_PRODUCT_STATE> states;
        lock (WSCProductList.Registered) states = WSCProductList.Registered.Where(m => ((uint)m.Provider & providers) != 0).Select(m => m.ProductState).ToList();

        var value = states.Contains(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_ON) ? 0
            : states.Contains(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_SNOOZED) ? 3
            : states.Count > 0 ? 2 : 1;
        health = (THealth)Enum.ToObject(typeof(THealth), value);
        return 0;
    }
}
