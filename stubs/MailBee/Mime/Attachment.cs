// Stand-in for MailBee.NET's MailBee.Mime.Attachment over a MimeKit part: its file name and its
// content, decoded from the transfer encoding.
using System.IO;
using MimeKit;

namespace MailBee.Mime
{
    public class Attachment
    {
        private readonly MimePart part;

        internal Attachment(MimePart part)
        {
            this.part = part;
        }

        public string Filename => part.FileName;

        public byte[] GetData()
        {
            using (var content = new MemoryStream())
            {
                part.Content?.DecodeTo(content);
                return content.ToArray();
            }
        }
    }
}
