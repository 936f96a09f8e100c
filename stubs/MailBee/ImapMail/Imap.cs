// Stand-in for MailBee.NET's MailBee.ImapMail.Imap; only the licence key that the program sets at
// start is kept. The stand-in has no IMAP client (the program reads result mails from files).
namespace MailBee.ImapMail
{
    public class Imap
    {
        public static string LicenseKey { get; set; }
    }
}
