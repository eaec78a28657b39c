/*
 * Creates ITimer instances backed by System.Timers.Timer, converting the TimeSpan interval to
 * milliseconds. The private proxy forwards AutoReset, Enabled and Elapsed straight to the wrapped
 * timer. New timers start disabled with AutoReset true, the System.Timers defaults. They raise
 * Elapsed on a thread-pool thread because no synchronizing object is set, so subscribers must
 * marshal any UI work themselves.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using SystemMigration.Services;
using Timer = System.Timers.Timer;

namespace SystemMigration.Ui
{
    [Service(ServiceLifetime.Transient)]
    public class TimerFactory : ITimerFactory
    {
        public ITimer CreateTimerWithInterval(TimeSpan interval)
        {
            return new TimerProxy(new Timer() { Interval = interval.TotalMilliseconds });
        }

        private class TimerProxy : ITimer
        {
            private readonly Timer _timer;

            public bool AutoReset { get => _timer.AutoReset; set => _timer.AutoReset = value; }
            public bool Enabled { get => _timer.Enabled; set => _timer.Enabled = value; }

            public event System.Timers.ElapsedEventHandler Elapsed
            {
                add => _timer.Elapsed += value;
                remove => _timer.Elapsed -= value;
            }

            public TimerProxy(Timer timer)
            {
                _timer = timer;
            }
        }
    }
}
