// Stand-in for the program's main window (the WPF views, which are not written) and for the user
// in front of it: it runs the program's start on its own main thread, shows each panel it is sent
// to (a line on the console), opens the windows and dialogs the program asks for, and passes on
// what the user presses and answers, on the main thread as a window does.
using System.Windows.Input;
using SystemMigration.Ui;

namespace Example;

public class Window
{
    private readonly Thread _mainThread;
    private readonly List<object> _screens = new();

    public Window()
    {
        Host = new ServiceHost();
        Navigation = Host.Get<NavigationService>();
        Navigation.NavigatedToPanel += (_, e) => Reached(e.ViewModel, e.ViewModel.Name);
        Navigation.WindowOpened += (_, viewModel) => Reached(viewModel, viewModel.GetType().Name.Replace("ViewModel", "") + " (window)");
        Host.Get<AlertService>().AlertShown += (_, alert) =>
        {
            alert.Answer = Answer(alert);
            Console.WriteLine($"  alert: {alert.Caption}: {alert.Text} -> {(alert.Answer ? "yes" : "no")}");
            lock (Alerts) Alerts.Add(alert);
        };
        _mainThread = new Thread(() => SystemMigration.Ui.Program.Run(Host)) { Name = "main" };
    }

    public ServiceHost Host { get; }

    public NavigationService Navigation { get; }

    /// <summary>What the user answers a question or a warning; yes unless set.</summary>
    public Func<AlertEventArgs, bool> Answer { get; set; } = _ => true;

    public List<AlertEventArgs> Alerts { get; } = new();

    /// <summary>The panels and windows shown so far, by name, in order.</summary>
    public List<string> Screens { get; } = new();

    public void Start() => _mainThread.Start();

    public bool WaitForExit(TimeSpan timeout) => _mainThread.Join(timeout);

    private void Reached(object viewModel, string name)
    {
        Console.WriteLine($"screen: {name}");
        lock (_screens)
        {
            _screens.Add(viewModel);
            Screens.Add(name);
            Monitor.PulseAll(_screens);
        }
    }

    /// <summary>Waits until the screen shown last is one of the type and has been drawn (activated), and returns it.</summary>
    public T WaitFor<T>(int seconds = 60) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        T screen;
        lock (_screens)
        {
            while (_screens.LastOrDefault() is not T)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(_screens, left))
                    throw new TimeoutException($"{typeof(T).Name} not reached; screens: {string.Join(", ", Screens)}");
            }
            screen = (T)_screens.Last();
        }
        OnMainThread(() => { });
        return screen;
    }

    /// <summary>
    /// Presses a button, as the user does after a moment on the screen (the program ignores a
    /// navigation button pressed within half a second of the last one).
    /// </summary>
    public void Press(ICommand button)
    {
        Thread.Sleep(600);
        OnMainThread(() => button.Execute(null));
    }

    /// <summary>The first screens: Welcome, the analytics choice (send them), Before you begin.</summary>
    public void Begin()
    {
        Press(WaitFor<WelcomeViewModel>().GoForwardCommand);
        Press(WaitFor<AnalyticsOptInViewModel>().AuxiliaryButtons[0].Command);
        Press(WaitFor<BeforeYouBeginViewModel>().GoForwardCommand);
    }

    /// <summary>Types the code on the code entry screen and continues.</summary>
    public void EnterCode(string code)
    {
        var codeEntry = WaitFor<CodeEntryViewModel>();
        OnMainThread(() =>
        {
            for (int i = 0; i < code.Length; i++) codeEntry.CodeDigits[i] = code[i].ToString();
        });
        Press(codeEntry.GoForwardCommand);
    }

    /// <summary>The window's close button.</summary>
    public void Close() => OnMainThread(Navigation.ExitApplication);

    public void OnMainThread(Action action) => Host.Get<MainThread>().InvokeOnMainThreadAsync(action).Wait();
}
