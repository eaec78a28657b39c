/*
 * Tests how events are built from errors and metrics. An error event keeps the caller's text, the
 * exception type and its HRESULT but drops the exception message, unless the exception is a
 * PrivacyFriendlyException. Metric values are reported as ranges or coarsened sizes rather than
 * exact figures.
 */
using SystemMigration.Analytics;

namespace SystemMigration.Analytics.Tests;

public class EventTests
{
    [Fact]
    public void ErrorEventsKeepTheExceptionTypeButNotItsMessage()
    {
        var exception = new IOException(@"C:\Users\jane\secret.txt not found");

        var fields = Event.ForError(ErrorSeverity.Warning, exception, "Copy failed").GetFields();
        var friendly = Event.ForError(ErrorSeverity.Error, new PrivacyFriendlyException("Disk full")).GetFields();

        // The path in the IOException message does not appear. The description joins the caller's
        // text, the type name and the HRESULT with " | ".
        Assert.Equal("Copy failed | IOException | HRESULT: 0x80131620", fields["error_description"]);
        Assert.Equal("Warning", fields["error_severity"]);
        Assert.Equal("Disk full", friendly["error_description"]);
    }

    [Fact]
    public void MetricsAreBucketedAndRounded()
    {
        var metrics = new SystemMetrics();
        metrics.SetCpuCount(3);

        // A CPU count of 3 falls in the 2–4 bucket. A value below the first lower bound reads "<
        // 1", and 4.0 reads "> 4", so the top bound of a bucket is exclusive.
        Assert.Equal("2–4", Event.ForSystemMetrics(metrics).GetFields()["cpuCount"]);
        Assert.Equal("< 1", Bucket<double>.GetString(0.5, (1, 2), (2, 4)));
        Assert.Equal("> 4", Bucket<double>.GetString(4.0, (1, 2), (2, 4)));
        // The exact size is coarsened: 123456 bytes is reported as 120000.
        Assert.Equal(120000.0, Convert.ToDouble(Event.ForComponentMetrics(new ComponentMetrics { Type = "music", Size = 123456 }).GetFields()["data_size"]));
    }
}
