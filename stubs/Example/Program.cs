// The example: the user, in front of the program's window (Window), moves a PC's data to a Mac (the
// Mac stand-in) with the program's start, pressing what a user presses on each screen. The user lets
// the program send its analytics, which go to the telemetry stand-in.
using Example;
using SystemMigration.Ui;

using var telemetry = ThisPc.StartTelemetry();
ThisPc.SetUp();
var window = new Window();
using var mac = new TargetMac("482915");
window.Start();

window.Begin();
window.EnterCode(mac.Code);
window.WaitFor<SearchingViewModel>();
mac.Connect();
window.WaitFor<CustomizingViewModel>();
mac.Migrate();

var done = window.WaitFor<DoneViewModel>();
var migrating = window.Host.Get<MigratingViewModel>();
Console.WriteLine($"  last status: {migrating.StatusText} {migrating.PercentComplete:P0}, {migrating.TimeRemainingText}");
Console.WriteLine($"  {done.Message} {string.Join(", ", done.AllComponents.Select(c => c.Name))}");
window.Press(done.GoForwardCommand);
var finish = window.WaitFor<FinishSetupOnMacViewModel>();
Console.WriteLine($"  finish setup on the Mac ({finish.TargetHardwareModel}, {finish.ImageType})");
window.Press(finish.GoForwardCommand);
Console.WriteLine(window.WaitForExit(TimeSpan.FromSeconds(60)) ? "the program has ended" : "the program did not end");

for (int i = 0; i < 300 && telemetry.Batches.Count == 0; i++) Thread.Sleep(100);
Console.WriteLine($"telemetry: {telemetry.Batches.Count} batch(es) received from the collector");
