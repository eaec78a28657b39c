/*
 * Creates MIME parts, giving each multipart part a fresh GUID written as 32 hex digits with no
 * hyphens as its boundary.
 */
using System;

namespace SystemMigration.Data.Internals
{
    internal class MimePartFactory : IMimePartFactory
    {
        public SingleMimePart NewSingleMimePart() => new SingleMimePart();

        public MultiMimePart NewMultiMimePart() => new MultiMimePart(Guid.NewGuid().ToString("N"));
    }
}
