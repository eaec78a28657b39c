/*
 * Holds the major, minor and build numbers of the lowest accepted OS version.
 */
namespace SystemMigration.Ui
{
    public static class MinimumOsVersion
    {
        public const int Major = 10;
        public const int Minor = 0;
        public const int Build = 15063;
    }
}
