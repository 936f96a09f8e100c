/*
 * The string table behind the message enums: reads each member's English text from
 * MessageTexts.resx (embedded as SolriNix.DoublePics.Core.MessageTexts.resources). A text's key is
 * the enum type name and the member name joined by an underscore, e.g. "DbMessage_PleaseWaitNow",
 * because some member names stand in more than one enum (DetailsCurrentlyCommitted,
 * ServerIntegrationConfirmation). The texts are format patterns for
 * LocalizedMessagesExtensions.Get, so {0}, {1}, ... stand for the caller's arguments.
 */
using System;
using System.Resources;
using SolriNix.Common;

namespace SolriNix.DoublePics.Core
{
    internal sealed class MessageTexts : ILocalizedMessages<Message>, ILocalizedMessages<DbMessage>, ILocalizedMessages<TitleOrCaption>, ILocalizedMessages<UserQuestion>
    {
        internal static readonly MessageTexts Instance = new MessageTexts();

        private readonly ResourceManager resources = new ResourceManager(typeof(MessageTexts));

        public string this[Message msg] => this.GetText(msg);

        public string this[DbMessage msg] => this.GetText(msg);

        public string this[TitleOrCaption msg] => this.GetText(msg);

        public string this[UserQuestion msg] => this.GetText(msg);

        private string GetText(Enum msg)
        {
            // Only neutral (English) texts exist, so every UI culture falls back to them.
            return this.resources.GetString(msg.GetType().Name + "_" + msg);
        }
    }
}
