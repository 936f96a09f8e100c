// Stand-in for MailBee.NET's MailBee.Mime.MessageParserConfig: how MailMessage.LoadMessage parses.
namespace MailBee.Mime
{
    public class MessageParserConfig
    {
        public bool ParseHeaderOnly { get; set; }
    }
}
