/*
 * Checks the translation of the message enums. Translate fills in arguments, and it leaves the
 * placeholders in place when no arguments are given. Translate2FS returns a FormattableString
 * whose format and arguments stay separate. Every member of the four enums must have non-empty
 * text.
 */
using System;
using System.Linq;
using SolriNix.DoublePics.Core;
using Xunit;

namespace SolriNix.Tests.Core
{
	public class MessagesTests
	{
		[Fact]
		public void TranslateFillsTheArgumentsIntoTheText()
		{
			Assert.Equal("The category value 'Red' already exists.", Message.CategoryValueExists.Translate("Red"));
		}

		[Fact]
		public void TranslateWithoutArgumentsLeavesThePlaceholdersForLaterFormatting()
		{
			// Without arguments, the placeholders stay in the text so that string.Format can fill
			// them later.
			var pattern = DbMessage.DbGetFalsePositiveKind.Translate();

			Assert.Equal("Reading the false positive kind of slots 7 and 9", string.Format(pattern, 7, 9));
		}

		[Fact]
		public void Translate2FSKeepsTextAndArgumentsApart()
		{
			FormattableString label = DbMessage.HashLoaded.Translate2FS("MD5", "a.jpg");

			Assert.Equal(DbMessage.HashLoaded.Translate(), label.Format);
			Assert.Equal(new object[] { "MD5", "a.jpg" }, label.GetArguments());
			Assert.Equal("Loading the MD5 hash of 'a.jpg'", label.ToString());
		}

		[Fact]
		public void EveryMemberHasAText()
		{
			// The members of all four enums without text are gathered into one sequence of Enum,
			// so a failure lists every such member at once.
			var missing = Enum.GetValues(typeof(Message)).Cast<Message>().Where(m => string.IsNullOrEmpty(m.Translate())).Cast<Enum>()
				.Concat(Enum.GetValues(typeof(DbMessage)).Cast<DbMessage>().Where(m => string.IsNullOrEmpty(m.Translate())).Cast<Enum>())
				.Concat(Enum.GetValues(typeof(TitleOrCaption)).Cast<TitleOrCaption>().Where(m => string.IsNullOrEmpty(m.Translate())).Cast<Enum>())
				.Concat(Enum.GetValues(typeof(UserQuestion)).Cast<UserQuestion>().Where(m => string.IsNullOrEmpty(m.Translate())).Cast<Enum>());

			Assert.Empty(missing);
		}
	}
}
