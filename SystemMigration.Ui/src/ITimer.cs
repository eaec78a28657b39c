/*
 * Abstracts a System.Timers-style timer and its factory, so timers can be created and toggled
 * without a concrete Timer.
 */
using System;
using System.Timers;

namespace SystemMigration.Ui
{
    public interface ITimer
    {
        bool AutoReset { get; set; }

        bool Enabled { get; set; }

        event ElapsedEventHandler Elapsed;
    }

    public interface ITimerFactory
    {
        ITimer CreateTimerWithInterval(TimeSpan interval);
    }
}
