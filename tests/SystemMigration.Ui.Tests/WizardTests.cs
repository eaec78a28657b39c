/*
 * Drives the whole migration wizard from program start. Each case presses commands in a window,
 * waits for view models, and plays the Mac's side through TargetMac. It then checks the screens
 * visited, the alerts shown and the telemetry events sent. ByName orders the cases by method name,
 * and the class relies on that order: the PC profile finished in the first case is reused by later
 * ones. Every case gets a new window, Mac and telemetry server. Dispose closes a window that is
 * still running by answering yes to any prompt, then disposes the Mac and the server.
 */
using System.Diagnostics;
using System.Text.Json;
using Example;
using SystemMigration.Analytics;
using SystemMigration.Core;
using SystemMigration.Core.AutoLoader;
using SystemMigration.SharedResources;
using Telemetry;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace SystemMigration.Ui.Tests;

public class ByName : ITestCaseOrderer
{
    /// <summary>
    /// Ordinal order compares character codes. AConflictingApp… therefore runs before
    /// AnInterruption… because 'C' (0x43) sorts before 'n' (0x6E). AnInterruption… then precedes
    /// AnUnknown… because 'I' sorts before 'U'.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}

/// <summary>
/// The program from its start (ServiceHost), through the window stand-in, with the user's PC and Mac
/// as stand-ins. The program profiles the PC once per process and keeps the profile, after which it
/// skips the quit apps screen: the case that passes that screen runs first (cases run by name).
/// </summary>
[TestCaseOrderer("SystemMigration.Ui.Tests.ByName", "SystemMigration.Ui.Tests")]
public sealed class WizardTests : IDisposable
{
    private readonly TelemetryServer _telemetry = ThisPc.StartTelemetry();
    private readonly Window _window;
    /// <summary>
    /// The code given here is the one Pair types into the code entry screen.
    /// </summary>
    private readonly TargetMac _mac = new("482915");

    // The event queue's file is named to the second: kept apart from other test runs' queues.
    static WizardTests() => Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("ui").FullName);

    public WizardTests()
    {
        ThisPc.SetUp();
        _window = new Window();
        _window.Start();
    }

    public void Dispose()
    {
        // A zero timeout only polls. If the program is still running, every prompt is answered yes
        // so that Close is not held back, and up to a minute is allowed for it to exit.
        if (!_window.WaitForExit(TimeSpan.Zero))
        {
            _window.Answer = _ => true;
            _window.Close();
            _window.WaitForExit(TimeSpan.FromSeconds(60));
        }
        _mac.Dispose();
        _telemetry.Dispose();
    }

    /// <summary>From code entry: the Mac's code typed, pairing, the Mac connected, the profile made.</summary>
    private void Pair()
    {
        // Searching is reached after any code, even a wrong one. The Mac connects only once the PC
        // is looking for it. Customizing is the screen reached after profiling.
        _window.EnterCode(_mac.Code);
        _window.WaitFor<SearchingViewModel>();
        _mac.Connect();
        _window.WaitFor<CustomizingViewModel>();
    }

    private void Exit(PanelViewModel panel)
    {
        // Going forward on the last screen ends the program. The case fails if the program has not
        // exited within a minute.
        _window.Press(panel.GoForwardCommand);
        Assert.True(_window.WaitForExit(TimeSpan.FromSeconds(60)));
    }

    private static void Until(Func<bool> condition)
    {
        // Polls every 50 ms and fails with "timed out" once 60 seconds pass with the condition
        // still false. A condition that is already true returns at once.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(50);
        }
    }

    /// <summary>The events the collector sent once the program ended, by type.</summary>
    private ILookup<string, JsonElement> Collected()
    {
        // Waits for at least one batch. Each batch is a JSON document with an events array. The
        // events from all batches are grouped by eventType, so Collected()["finalState"] yields
        // every finalState event received.
        Until(() => _telemetry.Batches.Count > 0);
        return _telemetry.Batches.SelectMany(batch => JsonDocument.Parse(batch).RootElement.GetProperty("events").EnumerateArray())
            .ToLookup(e => e.GetProperty("eventType").GetString()!);
    }

    /// <summary>
    /// Single fails the case unless exactly one finalState event was sent.
    /// </summary>
    private string FinalStateSent() => Collected()["finalState"].Single().GetProperty("finalState").GetString()!;

    [Fact]
    public void AConflictingAppIsListedQuitOnConfirmationAndTheWizardMovesOnWhenItIsGone()
    {
        // A copy of sleep under that file name, so the running process carries the name. 300
        // seconds keeps it alive while the quit screen lists it.
        string itunes = Path.Combine(Directory.CreateTempSubdirectory().FullName, "itunes");
        File.Copy("/bin/sleep", itunes);
        using var app = Process.Start(itunes, "300");

        _window.Begin();
        var quitApps = _window.WaitFor<QuitAppsViewModel>();
        // The conflict list fills in after the screen opens, so the case polls until the list is
        // non-empty before checking that it holds one entry.
        Until(() => quitApps.AppConflicts.Count > 0);
        Assert.Equal(Strings.ITUNES, Assert.Single(quitApps.AppConflicts).DisplayName);

        _window.Press(quitApps.GoForwardCommand);
        _window.WaitFor<CodeEntryViewModel>();
        // Going forward quit the listed app: the process has exited, and the only alert shown was
        // the quit-apps confirmation.
        Assert.True(app.HasExited);
        Assert.Equal(Strings.QUIT_APPS_CONFIRMATION_MESSAGE, Assert.Single(_window.Alerts).Text);
        // Code entry started profiling; the later cases use the finished profile.
        Until(() => _window.Host.Get<ISystemProfiler>().TryGetCompletedProfile() != null);
    }

    [Fact]
    public void AnInterruptionOpensReconnectingAndCancelEndsOnDoneAsCancelled()
    {
        _window.Begin();
        Pair();
        _mac.SendStatus(MigrationState.Migrating);
        _window.WaitFor<MigratingViewModel>();

        // Dropping the peer mid-migration opens the reconnecting screen. Cancelling there ends on
        // Done with the cancelled message, Quit as the forward title and no other windows open.
        _mac.Peer!.Drop();
        _window.Press(_window.WaitFor<ReconnectingViewModel>().CancelCommand);

        var done = _window.WaitFor<DoneViewModel>();
        Assert.Equal((Strings.USER_CANCELLED, Strings.QUIT), (done.Message, done.GoForwardTitle));
        Assert.Empty(_window.Navigation.Windows);
        Exit(done);
        // The cancellation event names the pane the user cancelled from, and the final state is
        // Cancelled.
        Assert.Equal("Migrating", Collected()["cancellation"].Single().GetProperty("userCancelled_currentPane").GetString());
        Assert.Equal(FinalState.Cancelled.ToString("G"), FinalStateSent());
    }

    [Fact]
    public void AnUnknownRequestFromTheMacIsAFatalErrorThatOpensTheErrorScreen()
    {
        _window.Begin();
        Pair();
        // 999 is a request the PC does not handle. It leads to the error screen with the generic
        // problem text and a Failed final state.
        _mac.Peer!.Request(999, null);

        var error = _window.WaitFor<ErrorViewModel>();
        Assert.Equal(Strings.GENERIC_PROBLEM, error.Error);
        Exit(error);
        Assert.Equal(FinalState.Failed.ToString("G"), FinalStateSent());
    }

    [Fact]
    public void ClosingWhileConnectedAsksThenRestoresWiFiSendsTheFinalStateAndCollectsAnalytics()
    {
        _window.Begin();
        Pair();

        // Answering no keeps the program running, so it does not exit within a second. Answering
        // yes to the second prompt lets it close, so the quit prompt has been shown twice.
        _window.Answer = _ => false;
        _window.Close();
        Assert.False(_window.WaitForExit(TimeSpan.FromSeconds(1)));
        _window.Answer = _ => true;
        _window.Close();

        Assert.True(_window.WaitForExit(TimeSpan.FromSeconds(60)));
        Assert.Equal(2, _window.Alerts.Count(alert => alert.Text == Strings.QUIT_CONFIRMATION_MESSAGE));
        // After exit the PC's Wi-Fi is back on Home and the final state is BeforeMigrationStarted.
        // The cancellation records Customizing, the screen that was open when the window closed.
        Assert.Equal("Home", ThisPc.WiFi.ConnectedSsid);
        Assert.Equal(FinalState.BeforeMigrationStarted.ToString("G"), FinalStateSent());
        Assert.Equal("Customizing", Collected()["cancellation"].Single().GetProperty("userCancelled_currentPane").GetString());
    }

    [Fact]
    public void TheFullFlowFromWelcomeToDoneThenFinishingOnTheMac()
    {
        _window.Press(_window.WaitFor<WelcomeViewModel>().GoForwardCommand);
        // The later OptIn check shows that AuxiliaryButtons[0] is the opt-in choice.
        _window.Press(_window.WaitFor<AnalyticsOptInViewModel>().AuxiliaryButtons[0].Command);
        _window.Press(_window.WaitFor<BeforeYouBeginViewModel>().GoBackCommand);
        // Forward again: the analytics choice stands and its screen passes on.
        _window.Press(_window.WaitFor<WelcomeViewModel>().GoForwardCommand);
        _window.Press(_window.WaitFor<BeforeYouBeginViewModel>().GoForwardCommand);
        Assert.Equal(OptStatus.OptIn, _window.Host.Get<IAnalyticsClient>().GetOptStatus());
        Pair();
        _mac.Migrate();

        var done = _window.WaitFor<DoneViewModel>();
        Assert.Equal(Strings.MIGRATED_SUCCESSFULLY, done.Message);
        Assert.Contains(done.AllComponents, component => component.Name.Contains("Documents"));
        var migrating = _window.Host.Get<MigratingViewModel>();
        // Host.Get gives the migrating view model, which still holds its last status after Done:
        // copying Documents, half complete.
        Assert.Equal((string.Format(Strings.COPYING_SYSTEM_COMPONENT, "Documents"), 0.5), (migrating.StatusText, migrating.PercentComplete));
        _window.Press(done.GoForwardCommand);
        var finish = _window.WaitFor<FinishSetupOnMacViewModel>();
        // The finish screen shows the Mac's hardware model with the MacBookAir image.
        Assert.Equal((_mac.HardwareModel, FinishSetupImageType.MacBookAir), (finish.TargetHardwareModel, finish.ImageType));
        Exit(finish);

        // The back press makes the first three screens appear twice. No quit apps screen appears
        // because the profile from the first case is kept.
        Assert.Equal(new[]
        {
            "Welcome", "AnalyticsOptIn", "BeforeYouBegin", "Welcome", "AnalyticsOptIn", "BeforeYouBegin", "CodeEntry", "Searching",
            "Profiling", "Customizing", "Migrating", "Done", "FinishSetupOnMac",
        }, _window.Screens);
        Assert.Equal(FinalState.Finished.ToString("G"), FinalStateSent());
    }

    [Fact]
    public void WrongCodeGoesBackToCodeEntryWithAnAlert()
    {
        _window.Begin();
        // A code that does not match the Mac's still reaches Searching. It then fails back to code
        // entry with the invalid-code alert, and every digit box is cleared.
        _window.EnterCode("111111");
        _window.WaitFor<SearchingViewModel>();

        var codeEntry = _window.WaitFor<CodeEntryViewModel>();
        var alert = Assert.Single(_window.Alerts);
        Assert.Equal((Strings.PAIRING_FAILED_INVALID_CODE, Strings.CONNECTION_FAILED_TITLE), (alert.Text, alert.Caption));
        Assert.All(codeEntry.CodeDigits, Assert.Empty);
    }
}
