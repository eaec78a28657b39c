/*
 * A multipart MIME part that writes each added sub-part after a "--boundary" line and ends with
 * "--boundary--". Sub-parts are written through their own ToString, so parts can nest.
 */
using System.Collections.Generic;
using System.Text;

namespace SystemMigration.Data.Internals
{
    internal class MultiMimePart : MimePart
    {
        private readonly List<MimePart> _subParts = new List<MimePart>();
        private readonly string _boundary;

        internal MultiMimePart(string boundary)
        {
            _boundary = boundary;
        }
        
        public void SetContentSubType(string subType)
        {
            // Each call appends another Content-Type header rather than replacing one, so it
            // belongs once per part before rendering.
            AddHeader("Content-Type", "multipart/" + subType + "; boundary=\"" + _boundary + "\"");
        }

        public void AddPart(MimePart part)
        {
            _subParts.Add(part);
        }

        protected override string GetContent()
        {
            var builder = new StringBuilder();
            foreach (var mimePart in _subParts)
            {
                builder.Append("--" + _boundary).Append('\n').Append(mimePart).Append('\n');
            }
            builder.Append("--" + _boundary + "--");
            return builder.ToString();
        }
    }
}
