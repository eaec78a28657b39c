/*
 * Posts analytics events as one camel-case JSON body to the telemetry endpoint. On any failure it
 * retries. The public SendEventsAsync starts the private overload at attempt 0. Each failed
 * attempt logs, waits RetryInterval and recurses with the next number. At MaxRetryAttempts the
 * events are dropped, and no exception reaches the caller.
 */
using System.Text;
using System.Text.Json;
using SystemMigration.Analytics;
using static DrasaZa.Logging;

namespace SystemMigration.Analytics.Collector;

interface IAmpClient
{
    public Task SendEventsAsync(List<Event> events);
}

class AmpClient : IAmpClient
{
    internal const int MaxRetryAttempts = 3;

    internal TimeSpan RetryInterval = TimeSpan.FromSeconds(3);

    // The telemetry endpoint is a setting: the TELEMETRY_URL environment variable, else the product's endpoint.
    internal static readonly Uri EventsUri = new(Environment.GetEnvironmentVariable("TELEMETRY_URL") ?? "https://telemetry.example/report/2/events_log");

    public Task SendEventsAsync(List<Event> events)
    {
        return SendEventsAsync(events, 0);
    }

    async Task SendEventsAsync(List<Event> events, int attemptNumber)
    {
        // Attempts are numbered 0, 1 and 2, so at most three posts are made. The third failure
        // still waits before this check ends it.
        if (attemptNumber == MaxRetryAttempts)
        {
            Log("AmpClient: Reached maximum number of retry attempts");

            return;
        }

        try
        {
            var json = JsonSerializer.Serialize(new { events = events.Select(m => m.GetFields()) }, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            using var httpClient = new System.Net.Http.HttpClient();

            using var response = await httpClient.PostAsync(
                EventsUri,
                new StringContent(json, Encoding.UTF8, "application/json")
            );

            // Turns a non-success HTTP status into an exception, so it is retried like a network
            // error.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception e)
        {
            Log($"{nameof(AmpClient)}: failed to send events: {e}");

            await Task.Delay(RetryInterval);

            await SendEventsAsync(events, attemptNumber + 1);
        }
    }
}
