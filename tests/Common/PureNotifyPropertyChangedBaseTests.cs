/*
 * Checks that PureNotifyPropertyChangedBase raises PropertyChanged for a changed property and,
 * through DependsOn attributes, for the properties computed from it, along whole chains. It also
 * checks that setting an equal value raises nothing.
 */
using System.Collections.Generic;
using SolriNix.Common;
using Xunit;

namespace SolriNix.Tests.Common
{
	public class PureNotifyPropertyChangedBaseTests
	{
		private sealed class Counts : PureNotifyPropertyChangedBase
		{
			private static readonly PropCache<Counts, int> TotalProp = Prop<Counts, int>(() => c => c.Total);

			private int total;

			public int Total
			{
				get { return this.total; }
				set { this.ChangeAndNotify(ref this.total, value, TotalProp); }
			}

			public int Done { get; set; }

			/// <summary>
			/// Open depends on Total directly, while OpenShare depends on it only through Open. The
			/// expected order Total, Open, OpenShare shows that such chains are followed. Done has
			/// a plain setter, so changing it notifies nothing.
			/// </summary>
			[DependsOn("Total")]
			[DependsOn("Done")]
			public int Open => this.Total - this.Done;

			[DependsOn("Open")]
			public double OpenShare => (double)this.Open / this.Total;
		}

		[Fact]
		public void ChangingAProperty_NotifiesItAndEveryPropertyDependingOnIt()
		{
			var counts = new Counts();
			var notified = new List<string>();
			counts.PropertyChanged += (sender, e) => notified.Add(e.PropertyName);

			counts.Total = 10;

			Assert.Equal(new[] { "Total", "Open", "OpenShare" }, notified);
		}

		[Fact]
		public void SettingTheSameValue_ReturnsFalseAndNotifiesNothing()
		{
			var counts = new Counts { Total = 10 };
			var notified = new List<string>();
			counts.PropertyChanged += (sender, e) => notified.Add(e.PropertyName);
			int field = 10;

			// The field already holds 10, so ChangeAndNotify returns false and raises no event.
			Assert.False(counts.ChangeAndNotify(ref field, 10, c => c.Total));
			Assert.Empty(notified);
		}
	}
}
