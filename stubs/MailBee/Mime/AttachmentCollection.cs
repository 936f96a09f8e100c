// Stand-in for MailBee.NET's MailBee.Mime.AttachmentCollection: the message's attachments.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MimeKit;

namespace MailBee.Mime
{
    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> attachments;

        internal AttachmentCollection(IEnumerable<MimePart> parts)
        {
            attachments = parts.Select(part => new Attachment(part)).ToList();
        }

        public IEnumerator<Attachment> GetEnumerator() => attachments.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
