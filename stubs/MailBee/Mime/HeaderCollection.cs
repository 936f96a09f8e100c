// Stand-in for MailBee.NET's MailBee.Mime.HeaderCollection over MimeKit's header list: the
// indexer gives a header's decoded value, or null when the message has no such header.
using MimeKit;

namespace MailBee.Mime
{
    public class HeaderCollection
    {
        private readonly HeaderList headers;

        internal HeaderCollection(HeaderList headers)
        {
            this.headers = headers;
        }

        public string this[string name] => headers[name];
    }
}
