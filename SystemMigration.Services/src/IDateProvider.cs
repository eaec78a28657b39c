/*
 * Exposes the current date and time through the Now property.
 */
using System;

namespace SystemMigration.Services
{
    public interface IDateProvider
    {
        DateTime Now { get; }
    }
}
