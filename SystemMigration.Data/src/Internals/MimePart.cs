/*
 * Holds an ordered list of MIME headers and renders a part as those headers (one "key: value" per
 * line), a blank line, then the body a subclass supplies through GetContent, then a newline.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SystemMigration.Data.Internals
{
    internal abstract class MimePart
    {
        private List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        public void AddHeader(string key, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(key, value));
        }

        public void InsertHeaders(List<KeyValuePair<string, string>> headers)
        {
            // Places the given headers before any existing ones, keeping each group in its own
            // order.
            _headers = headers.Concat(_headers).ToList();
        }

        protected abstract string GetContent();

        public override string ToString()
        {
            var builder = new StringBuilder();
            foreach (var pair in _headers)
            {
                builder.Append(pair.Key + ": " + pair.Value).Append('\n');
            }
            return builder.Append('\n').Append(GetContent()).Append('\n').ToString();
        }
    }
}
