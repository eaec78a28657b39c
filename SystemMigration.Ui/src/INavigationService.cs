/*
 * Declares the navigation contract that view models call. It covers moving forward and back
 * between panels, opening windows and modals, closing a window by its view model, and exiting the
 * application. The parameterized overloads require the target to implement IParameterReceiver.
 */
using System;

namespace SystemMigration.Ui
{
    public enum NavigationDirection
    {
        Back,
        Forward
    }

    public interface INavigationService
    {
        bool CanGoBack { get; }

        event EventHandler<PanelNavigationEventArgs> NavigatedToPanel;

        void GoForward<TPanelViewModel>() where TPanelViewModel : PanelViewModel;
        /// <summary>
        /// The parameter goes to the new panel through IParameterReceiver's write-only Parameter
        /// setter.
        /// </summary>
        void GoForward<TPanelViewModel, TParameter>(TParameter parameter) where TPanelViewModel : PanelViewModel, IParameterReceiver<TParameter>;

        void GoBack();

        void OpenWindow<TViewModel>();
        void OpenWindow<TViewModel, TParameter>(TParameter parameter) where TViewModel : class, IParameterReceiver<TParameter>;
        
        void OpenModal<TViewModel>();
        void OpenModal<TViewModel, TParameter>(TParameter parameter) where TViewModel : class, IParameterReceiver<TParameter>;

        void CloseWindow(object viewModel);
        void ExitApplication();
    }
}
