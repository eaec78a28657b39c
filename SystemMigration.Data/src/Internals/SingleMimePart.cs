/*
 * A MIME part with a single body string; its content type is stored as an ordinary header, so
 * repeated calls add repeated headers.
 */
namespace SystemMigration.Data.Internals
{
    internal class SingleMimePart : MimePart
    {
        public void SetContentType(string contentType)
        {
            AddHeader("Content-Type", contentType);
        }

        private string _content;

        public void SetContent(string content)
        {
            _content = content;
        }

        protected override string GetContent()
        {
            return _content;
        }
    }
}
