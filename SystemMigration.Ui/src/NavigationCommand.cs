/*
 * Implements a command that ignores any execute arriving within DebounceInterval of the last
 * successful execute. The timestamp is static, so the window is shared by every NavigationCommand
 * instance, and a click on one button suppresses a quick click on another.
 */
using System;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;

namespace SystemMigration.Ui
{
    public class NavigationCommand : IRelayCommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        /// <summary>
        /// Set at type initialization, so an execute within the interval of the type's first use is
        /// also dropped.
        /// </summary>
        private static DateTime _lastExecutedAt;

        internal static TimeSpan DebounceInterval { set; get; } = TimeSpan.FromMilliseconds(500);

        static NavigationCommand()
        {
            _lastExecutedAt = DateTime.Now;
        }

        public NavigationCommand(Action execute)
            : this(execute, null)
        {
        }

        public NavigationCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool CanExecute(object parameter)
        {
            return _canExecute?.Invoke() ?? true;
        }

        public void Execute(object parameter)
        {
            // The timestamp is updated only after a run, so a refused CanExecute does not open a
            // new window. Clicks at 0 ms, 300 ms and 600 ms run, drop and run. The time is taken
            // after _execute returns, so the window starts when the action ends.
            if (DateTime.Now - _lastExecutedAt >= DebounceInterval)
            {
                if (CanExecute(parameter))
                {
                    _execute();
                    _lastExecutedAt = DateTime.Now;
                }
            }
        }

        public event EventHandler CanExecuteChanged;

        public void NotifyCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
