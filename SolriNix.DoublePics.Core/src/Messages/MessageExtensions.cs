/*
 * Turns the message enums into their texts from MessageTexts. Translate formats the text with the
 * arguments through the common ILocalizedMessages mechanism (LocalizedMessagesExtensions.Get, current
 * culture). Without arguments it returns the text as it stands, so a caller may keep it as a format
 * pattern and fill it later (ImageSearchResultRun does so with DbGetFalsePositiveKind). Translate2FS
 * keeps text and arguments apart in a FormattableString, which the context accessor formats only
 * when it shows the label of a work item.
 */
using System;
using System.Runtime.CompilerServices;
using SolriNix.Common;

namespace SolriNix.DoublePics.Core
{
    public static class MessageExtensions
    {
        public static string Translate(this Message msg, params object[] args)
        {
            return Translate(MessageTexts.Instance, msg, args);
        }

        public static string Translate(this DbMessage msg, params object[] args)
        {
            return Translate(MessageTexts.Instance, msg, args);
        }

        public static string Translate(this TitleOrCaption caption, params object[] args)
        {
            return Translate(MessageTexts.Instance, caption, args);
        }

        public static string Translate(this UserQuestion question, params object[] args)
        {
            return Translate(MessageTexts.Instance, question, args);
        }

        /// <summary>
        /// Example: DbMessage.HashLoaded.Translate2FS("MD5", "a.jpg") has the format
        /// "Loading the {0} hash of '{1}'" and the two arguments; ToString() gives the filled text.
        /// </summary>
        public static FormattableString Translate2FS(this DbMessage msg, params object[] args)
        {
            return FormattableStringFactory.Create(MessageTexts.Instance[msg], args);
        }

        public static void SetProgressText(this IProgressCallback pcb, Message msg, params object[] args)
        {
            pcb.SetProgressText(msg.Translate(args));
        }

        public static void SetProgressText(this IProgressCallback pcb, DbMessage msg, params object[] args)
        {
            pcb.SetProgressText(msg.Translate(args));
        }

        private static string Translate<TEnum>(ILocalizedMessages<TEnum> texts, TEnum msg, object[] args) where TEnum : struct, IConvertible, IFormattable, IComparable
        {
            return args.Length == 0 ? texts[msg] : texts.Get(msg, args);
        }
    }
}
