/*
 * Adjusts outgoing mail messages in place. One method moves the body into a UTF-8 alternate view
 * that is sent quoted-printable. The other stamps an X-Mailer header with the text of a version
 * holder. Both must run before the message is sent to have any effect.
 */
using System.Net.Mail;
using System.Text;
using SolriNix.Public.Basics;

namespace SolriNix.Common
{
    /// <summary>
    /// Little utilities regarding <see cref="MailMessage"/>s.
    /// </summary>
    public static class MailMessageExtensions
    {
        /// <summary>
        /// Converts this <paramref name="message"/>'s alternate views into quoted-printable.
        /// </summary>
        /// <param name="message">The mail message.</param>
        public static void ForceQuotedPrintable(this MailMessage message)
        {
            // The media type follows IsBodyHtml, so the view keeps the type the plain body would
            // have had.
            string ct = message.IsBodyHtml ? "text/html" : "text/plain";
            var av = AlternateView.CreateAlternateViewFromString(message.Body, Encoding.UTF8, ct);
            av.TransferEncoding = System.Net.Mime.TransferEncoding.QuotedPrintable;
            message.AlternateViews.Add(av);
            // The body is cleared after it has been copied, so the text travels only in the
            // alternate view and is not sent twice.
            message.Body = null;
        }

        /// <summary>
        /// Sets an X-Mailer header on the <paramref name="message"/> using a valued <paramref name="holder"/>.
        /// </summary>
        /// <param name="message">The mail message.</param>
        /// <param name="holder">The version holder for the X-Mailer.</param>
        public static void SetXMailer(this MailMessage message, IVersionHolderWithAppName holder)
        {
            // The value is whatever the holder's ToString returns. Adding to the header collection
            // adds to any existing X-Mailer value rather than replacing it.
            message.Headers.Add("X-Mailer", holder.ToString());
        }
    }
}
