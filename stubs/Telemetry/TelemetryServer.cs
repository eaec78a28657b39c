// Stand-in for the telemetry server that the analytics collector posts its event batches to.
// A small HTTP server on 127.0.0.1: it accepts POSTed batches, answers 200 and keeps each body,
// in memory and, when a file is given, as one line of that file, where a run can read it.
using System.Net;
using System.Text;

namespace Telemetry;

public sealed class TelemetryServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _outputFile;
    private readonly List<string> _batches = new();

    public TelemetryServer(int port, string? outputFile = null)
    {
        _outputFile = outputFile;
        Url = $"http://127.0.0.1:{port}/report/2/events_log";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>The request bodies received so far, in order.</summary>
    public IReadOnlyList<string> Batches { get { lock (_batches) return _batches.ToList(); } }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                string body = await reader.ReadToEndAsync();
                bool accepted = context.Request.HttpMethod == "POST";
                if (accepted)
                {
                    lock (_batches)
                    {
                        _batches.Add(body);
                        if (_outputFile != null) File.AppendAllText(_outputFile, body.ReplaceLineEndings(" ") + "\n");
                    }
                }
                context.Response.StatusCode = accepted ? 200 : 405;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8125;
        string outputFile = args.Length > 1 ? args[1] : "telemetry-received.jsonl";
        using var server = new TelemetryServer(port, outputFile);
        Console.WriteLine($"Telemetry stand-in listening on {server.Url}, writing batches to {outputFile}");
        Thread.Sleep(Timeout.Infinite);
    }
}
