// Stand-in for MailBee.NET's MailBee.Mime.MailMessage: loads a message from a stream with MimeKit,
// either whole or, when Parser.ParseHeaderOnly is set, only its header block. The stream is
// left open.
using System;
using System.IO;
using System.Linq;
using MimeKit;

namespace MailBee.Mime
{
    public class MailMessage : IDisposable
    {
        private MimeMessage message;

        public MessageParserConfig Parser { get; } = new MessageParserConfig();

        public HeaderCollection Headers { get; private set; } = new HeaderCollection(new HeaderList());

        public AttachmentCollection Attachments { get; private set; } = new AttachmentCollection(Enumerable.Empty<MimePart>());

        public bool LoadMessage(Stream stream)
        {
            if (Parser.ParseHeaderOnly)
            {
                Headers = new HeaderCollection(new MimeParser(stream, MimeFormat.Entity).ParseHeaders());
                return true;
            }

            message?.Dispose();
            message = MimeMessage.Load(stream);
            Headers = new HeaderCollection(message.Headers);
            Attachments = new AttachmentCollection(message.Attachments.OfType<MimePart>());
            return true;
        }

        public void Dispose()
        {
            message?.Dispose();
            message = null;
        }
    }
}
