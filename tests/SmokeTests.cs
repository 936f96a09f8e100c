using Xunit;

namespace SolriNix.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void Runs() => Assert.True(true);
	}
}
