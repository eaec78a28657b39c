/*
 * Entry point that takes a database path as its only argument, checks that the file exists and
 * runs one upload pass over its events.
 */
using static DrasaZa.Logging;

namespace SystemMigration.Analytics.Collector;

class Program
{
    public static async Task Main(string[] args)
    {
        try
        {
            // Arg 1: Path to database.
            if (args.Length != 1)
            {
                throw new Exception("Invalid arguments");
            }

            var databasePath = args[0];

            if (!File.Exists(databasePath))
            {
                throw new Exception($"Database doesn't exist at path: {databasePath}");
            }

            var processor = new Processor(new EventRepository(databasePath), new AmpClient());

            await processor.ProcessEventsAsync();
        }
        catch (Exception e)
        {
            // Failures, including bad arguments, are only logged, so Main still completes
            // normally.
            Log($"Analytics: collector encountered an error: {e}");
        }
    }
}
