/*
 * Makes each boundary from a new GUID: 32 hex digits without hyphens.
 */
using System;

namespace SystemMigration.Data.Serialization.Mail;

public class BoundaryGenerator : IBoundaryGenerator
{
    public string NewBoundary()
    {
        return Guid.NewGuid().ToString("N");
    }
}
