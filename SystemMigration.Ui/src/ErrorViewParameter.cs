/*
 * Holds a single error string, set only during initialization.
 */
namespace SystemMigration.Ui
{
    public class ErrorViewParameter
    {
        public string Error { get; init; }
    }
}
