/*
 * Checks how ExceptionWrapper turns exceptions into text for the user. The outer message is kept
 * as it is, while an inner NotImplementedException is listed on its own, marked as low impact and
 * given a fixed German text. A failed database update is replaced by a hint that names the column.
 */
using System;
using System.Linq;
using SolriNix.WPF.CommonWindows;
using Xunit;

namespace SolriNix.Tests.WPF
{
	public class ExceptionWrapperTests
	{
		[Fact]
		public void Report_ShowsUserTextForKnownMessages_AndListsInnerExceptions()
		{
			var wrapper = new ExceptionWrapper(new InvalidOperationException("outer", new NotImplementedException()));
			Assert.Equal("outer", wrapper.PrimaryExceptionMessage);
			Assert.False(wrapper.IsLowImpactException);
			Assert.Equal("System.InvalidOperationException", wrapper.ClassName);

			// Exceptions holds the inner exceptions, here exactly one.
			var inner = wrapper.Exceptions.Single();
			Assert.True(inner.IsLowImpactException);
			Assert.Equal("Die aufgerufene Funktion ist noch nicht im Programm enthalten.", inner.PrimaryExceptionMessage);
		}

		[Fact]
		public void Report_NamesTheColumnOfAFailedDatabaseUpdate()
		{
			var update = new Exception("An error occurred while updating the entries. See the inner exception for details.",
				new Exception("Der Wert NULL kann in die Name-Spalte nicht eingefügt werden."));
			Assert.Equal("Bitte prüfen Sie den Inhalt von Name.", new ExceptionWrapper(update).PrimaryExceptionMessage);
		}
	}
}
