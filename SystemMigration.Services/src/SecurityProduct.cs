namespace SystemMigration.Services;

/// <summary>
/// Reads the state of a root\SecurityCenter2 product (AntiVirusProduct, FirewallProduct).
/// </summary>
internal static class SecurityProduct
{
    public static SecurityProductState GetState(IManagementObject managementObject)
    {
        // Bits 12 to 15 of productState give the state; 0x1000 gives On. Values other than 0
        // to 2 fall outside the enum and count as not On.
        return (SecurityProductState)(((uint)managementObject.GetValue("productState") & 0xF000) >> 12);
    }
}
