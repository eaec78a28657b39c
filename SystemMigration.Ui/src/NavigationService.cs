using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using SystemMigration.Services;

namespace SystemMigration.Ui
{
    /// <summary>
    /// Moves the window between panels on the main thread: the panel left is deactivated and, if it
    /// asks to be, kept on the back stack; the panel reached gets its parameter, is announced, and is
    /// then activated, so a panel that moves on in Activate leaves the window on the later panel.
    /// Other windows and modals are kept open until closed; exiting closes the main window.
    /// </summary>
    [Service(ServiceLifetime.Singleton)]
    public class NavigationService : INavigationService
    {
        private readonly IServiceProvider _services;
        private readonly MainThread _mainThread;
        private readonly Stack<PanelViewModel> _backStack = new();
        private readonly List<object> _windows = new();
        private PanelViewModel _currentPanel;

        public NavigationService(IServiceProvider services, MainThread mainThread)
        {
            _services = services;
            _mainThread = mainThread;
        }

        public bool CanGoBack => _backStack.Count > 0;

        public event EventHandler<PanelNavigationEventArgs> NavigatedToPanel;

        /// <summary>
        /// A window or modal opened, with its view model.
        /// </summary>
        public event EventHandler<object> WindowOpened;

        /// <summary>
        /// The main window is closing; the window's owner may cancel it.
        /// </summary>
        public event EventHandler<CancelEventArgs> Closing;

        /// <summary>
        /// The main window closed; the main thread stops after this.
        /// </summary>
        public event EventHandler Closed;

        public IReadOnlyList<object> Windows => _windows.ToArray();

        public void GoForward<TPanelViewModel>() where TPanelViewModel : PanelViewModel
        {
            GoForward(_services.GetRequiredService<TPanelViewModel>(), null);
        }

        public void GoForward<TPanelViewModel, TParameter>(TParameter parameter) where TPanelViewModel : PanelViewModel, IParameterReceiver<TParameter>
        {
            var panel = _services.GetRequiredService<TPanelViewModel>();
            GoForward(panel, () => panel.Parameter = parameter);
        }

        /// <summary>
        /// Going forward to the panel already shown only hands it the parameter: the panel stays as
        /// it is (a repeated status can ask for the panel it is on).
        /// </summary>
        private void GoForward(PanelViewModel panel, Action setParameter)
        {
            if (panel == _currentPanel)
            {
                setParameter?.Invoke();
                return;
            }

            if (_currentPanel != null)
            {
                _currentPanel.Deactivate(NavigationDirection.Forward);
                if (_currentPanel.AddToBackStack)
                {
                    _backStack.Push(_currentPanel);
                }
            }

            setParameter?.Invoke();
            Show(panel, NavigationDirection.Forward);
        }

        public void GoBack()
        {
            if (!CanGoBack)
            {
                return;
            }

            _currentPanel?.Deactivate(NavigationDirection.Back);
            Show(_backStack.Pop(), NavigationDirection.Back);
        }

        private void Show(PanelViewModel panel, NavigationDirection direction)
        {
            _currentPanel = panel;
            NavigatedToPanel?.Invoke(this, new PanelNavigationEventArgs { ViewModel = panel });
            panel.Activate(direction);
        }

        public void OpenWindow<TViewModel>() => Open(_services.GetRequiredService<TViewModel>());

        public void OpenWindow<TViewModel, TParameter>(TParameter parameter) where TViewModel : class, IParameterReceiver<TParameter>
        {
            var viewModel = _services.GetRequiredService<TViewModel>();
            viewModel.Parameter = parameter;
            Open(viewModel);
        }

        /// <summary>
        /// A modal opens over the main window and returns at once: its owner answers it on the main
        /// thread, as a dialog's own message loop would.
        /// </summary>
        public void OpenModal<TViewModel>() => OpenWindow<TViewModel>();

        public void OpenModal<TViewModel, TParameter>(TParameter parameter) where TViewModel : class, IParameterReceiver<TParameter>
        {
            OpenWindow<TViewModel, TParameter>(parameter);
        }

        private void Open(object viewModel)
        {
            _windows.Add(viewModel);
            WindowOpened?.Invoke(this, viewModel);
        }

        /// <summary>
        /// Closing a window that is not open (closed already, or never opened) does nothing.
        /// </summary>
        public void CloseWindow(object viewModel)
        {
            _windows.Remove(viewModel);
        }

        /// <summary>
        /// Closes the main window as its close button does: unless Closing is cancelled, Closed
        /// follows and the main thread stops.
        /// </summary>
        public void ExitApplication()
        {
            var closing = new CancelEventArgs();
            Closing?.Invoke(this, closing);
            if (closing.Cancel)
            {
                return;
            }

            Closed?.Invoke(this, EventArgs.Empty);
            _mainThread.Exit();
        }
    }
}
