/*
 * Round-trips a PatternCollection. It is created from a base file name, given a pattern from
 * TestPatternOptions, a name and a description, and its settings are saved. Opening the same base
 * name again restores the name, the pattern id, prefix, description and options, and the handler
 * type. TestPatternOptions and TestPatternHandler are a minimal pattern kind registered from this
 * assembly.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using Xunit;

namespace SolriNix.Tests.Core
{
	public class PatternCollectionTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "PatternCollectionTests_" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void NewCollection_SurvivesSavingAndOpening()
		{
			// Registers the types of this test assembly so that the factory can create
			// TestPatternOptions and its handler.
			PatternCollection.InitializePatternFactory(typeof(TestPatternOptions).Assembly);
			var baseFilename = Path.Combine(folder, "pictures");
			Guid id;
			using (var created = PatternCollection.Create(baseFilename))
			{
				Assert.False(created.Exists);
				var pattern = created.AddNewPattern(new TestPatternOptions { Size = 8 });
				pattern.Description = "eight by eight";
				id = pattern.UniqueId;
				created.DisplayName = "My pictures";
				created.SaveSettings();
			}

			using (var opened = PatternCollection.Create(baseFilename))
			{
				Assert.True(opened.Exists);
				Assert.Equal("My pictures", opened.DisplayName);
				var pattern = Assert.Single(opened.Patterns);
				Assert.Equal(id, pattern.UniqueId);
				// GetFullOptionsPrefix returns "Test" + Size, so Size 8 gives Test8.
				Assert.Equal("Test8", pattern.Prefix);
				Assert.Equal("eight by eight", pattern.Description);
				Assert.True(pattern.EqualsCreatorOptions(new TestPatternOptions { Size = 8 }));
				Assert.IsType<TestPatternHandler>(pattern.Handler);
			}
			// The data file name is the base name plus the prefix plus the "_data" suffix from
			// CreatePatternHandler plus .dpdat: pictures, Test8, _data, .dpdat.
			Assert.True(File.Exists(baseFilename + "Test8_data.dpdat"));
		}
	}

	[DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
	public sealed class TestPatternOptions : PatternHandlerCreatorFromOptions<TestPatternOptions, TestPatternHandler>
	{
		[DataMember]
		public int Size { get; set; }

		public override string GetFullOptionsPrefix() => "Test" + Size;

		/// <summary>
		/// Two options are equal exactly when their sizes match, and EqualsCreatorOptions on the
		/// reopened pattern is checked against this.
		/// </summary>
		public override bool Equals(TestPatternOptions other) => other.Size == Size;

		public override TestPatternHandler CreatePatternHandler(FileCreator fileCreator) => new TestPatternHandler(fileCreator("_data"));
	}

	/// <summary>
	/// Keeps its data file open like a real handler; it computes nothing.
	/// </summary>
	public sealed class TestPatternHandler : IPatternHandler
	{
		private readonly FileStream data;

		/// <summary>
		/// The handler holds the stream: FlushPendingChanges flushes it and Dispose closes it.
		/// </summary>
		public TestPatternHandler(FileStream data)
		{
			this.data = data;
		}

		public PatternHandlerThumbnailKind ThumbnailKind => PatternHandlerThumbnailKind.WithoutThumbnails;

		public void CopyFrom(IPatternHandler source, long sourceSlotNumber, long targetSlotNumber) => throw new NotSupportedException();

		public void FlushPendingChanges() => data.Flush();

		public void PrepareSlotLoop()
		{
		}

		public void PreloadPatternData(IProgressCallback progressCallback)
		{
		}

		public void CloseAndRemoveFromDisk() => throw new NotSupportedException();

		public void Dispose() => data.Dispose();
	}
}
