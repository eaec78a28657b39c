namespace SystemMigration.Ui
{
    /// <summary>
    /// The start: composes the program and runs its main window until the window closes.
    /// </summary>
    public static class Program
    {
        public static void Main() => Run(new ServiceHost());

        /// <summary>
        /// Plays the main window's part: its closing and closed events reach the window's view model,
        /// and the main thread runs from the first panel until the window has closed.
        /// </summary>
        public static void Run(ServiceHost host)
        {
            using (host)
            {
                var window = host.Get<MainWindowViewModel>();
                var navigation = host.Get<NavigationService>();
                navigation.Closing += (_, e) => window.OnClosing(e);
                navigation.Closed += (_, _) => window.OnClosed();

                window.NavigateToInitialPanel();
                host.Get<MainThread>().Run();
            }
        }
    }
}
