using System;
using System.Collections.Generic;

namespace SystemMigration.Core;

/// <summary>
/// An observable that records the last value published and replays it to each later subscriber,
/// so a subscriber that comes after the event still sees it.
/// </summary>
public class RecordObservable<T> : IObservable<T>
{
    private readonly object _lock = new();
    private readonly List<IObserver<T>> _observers = new();
    private bool _hasValue;
    private T _value;

    public IDisposable Subscribe(IObserver<T> observer)
    {
        bool hasValue;
        T value;
        lock (_lock)
        {
            _observers.Add(observer);
            hasValue = _hasValue;
            value = _value;
        }

        if (hasValue)
        {
            observer.OnNext(value);
        }

        return new Subscription(this, observer);
    }

    public void Publish(T value)
    {
        IObserver<T>[] observers;
        lock (_lock)
        {
            _hasValue = true;
            _value = value;
            observers = _observers.ToArray();
        }

        foreach (var observer in observers)
        {
            observer.OnNext(value);
        }
    }

    private sealed class Subscription(RecordObservable<T> observable, IObserver<T> observer) : IDisposable
    {
        public void Dispose()
        {
            lock (observable._lock)
            {
                observable._observers.Remove(observer);
            }
        }
    }
}
