/*
 * Supplies new single-body and multipart MIME parts through one factory contract.
 */
namespace SystemMigration.Data.Internals
{
    internal interface IMimePartFactory
    {
        SingleMimePart NewSingleMimePart();
        MultiMimePart NewMultiMimePart();
    }
}
