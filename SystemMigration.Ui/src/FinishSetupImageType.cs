/*
 * Names three Mac device models, one per image type.
 */
namespace SystemMigration.Ui
{
    public enum FinishSetupImageType
    {
        MacBookPro,
        IMac,
        MacBookAir
    }
}
