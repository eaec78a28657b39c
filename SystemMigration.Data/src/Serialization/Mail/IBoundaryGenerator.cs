/*
 * Lets EmlxWriter's internal constructor take a different boundary source.
 */
namespace SystemMigration.Data.Serialization.Mail;

public interface IBoundaryGenerator
{
    string NewBoundary();
}
