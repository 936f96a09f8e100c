/*
 * Rebuilds the groups of a stored server search export so they can be shown again. The constructor
 * picks the first registered pattern whose creator options equal default
 * SquarePatternCreationOptions and pairs its id with the stored compare options. GenerateGroups
 * then works inside one database context. It loads the export's server hits grouped by slot
 * number, loads the local images for those slots, and builds one group per slot: the local image
 * is the main hit, followed by its server hits. All hits and their folders are detached
 * afterwards. The finished groups are handed to the target in a single dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;
using NLog;
using ServerHit = SolriNix.DoublePics.StoreModel.ServerHit;

namespace SolriNix.DoublePics.AppState.Search.ResultGenerators
{
	[CLSCompliant(false)]
	public sealed class ServerSearchResultReload : ImageSearchResultGenerator<StoredServerSearchResult>
	{
		internal ServerSearchResultReload(ImageBasedSearch target, StoredServerSearchResult storedServerSearchResult, ImageBasedSearchSetup setup)
			: base(target, storedServerSearchResult)
		{
			// ToDictionary throws if two available patterns share a GUID; the map lets
			// TryAssignPattern resolve the PatternGuid set below.
			var guidPatternMap = setup.AvailablePatterns.ToDictionary(gpc => gpc.PatternGuid);
			var sq24 = new SquarePatternCreationOptions();
			// FirstOrDefault gives null when no registered pattern matches; PatternGuid then stays
			// null and only a warning is logged.
			var patternFor24 = AppState.PatternsWithHandlers.Values.FirstOrDefault(pi => pi.EqualsCreatorOptions(sq24));
			if (patternFor24 == null)
				LogManager.GetCurrentClassLogger().Warn("No local pattern matches SQ24! (Patternthumbs will be shown by default handler, if any.)");
			CurrentOptions = new StoredOptions
			{
				Options = storedServerSearchResult.CompareOptions,
				PatternGuid = patternFor24?.UniqueId
			};
			CurrentOptions.TryAssignPattern(guidPatternMap);
		}

		public override String StoreDescription => $"#{Export.ExportID}: {Export.Name}";

		public override Boolean CanPause => false;

		public override StoredOptions CurrentOptions { get; }

		private ServerExport Export => Storage.ExportInfo.Export;

		public override void GenerateGroups()
		{
			var resultContainer = AppState.ContextAccessor.ExecuteAgainstContext(
				FormattableStringFactory.Create("reload server search result #{0}", Export.ExportID),
				wc =>
				{
					var db = wc.DB;

					var eID = Export.ExportID;
					db.ServerHitFolders.Where(shf => shf.ExportId == eID)
						.JustExecute(CancelToken);
					// One dictionary entry per slot number holds all server matches for that local
					// image; for example, three hits with slot 7 give key 7 with three entries.
					var groupedTinyHits =
						db.ServerHits.Where(sh => sh.ExportId == eID)
							.AsCancellable(CancelToken)
							.GroupBy(sh => sh.SlotNumber)
							.ToDictionary(g => g.Key, g => (ICollection<ServerHit>)g);

					try
					{
						// Only slots that have hits are requested; the lookup
						// groupedTinyHits[slot.SlotNumber] below throws KeyNotFoundException for
						// any returned slot outside these keys.
						var loadedImagesAndFiles = Target.LoadImagesAndFiles(db, groupedTinyHits.Keys, CancelToken, false);

						// Returning null skips the dispatch at the end, so a cancelled reload
						// shows no partial groups.
						if (CancelToken.IsCancellationRequested)
							return null;

						var list = new List<ImageGroup>(loadedImagesAndFiles.Count);
						var groupCounter = 0;
						foreach (var slot in loadedImagesAndFiles)
						{
							// Groups are numbered from 1 in the order the slots were loaded.
							var group = new ImageGroup(1, ++groupCounter, Target);
							var imageHit = new ImageHit(Target, HitScope.MainHit, slot, group, 0, ImageOrientation.Default, FalsePositiveKind.None);
							group.InternalList.Add(imageHit);
							foreach (var serverHit in groupedTinyHits[slot.SlotNumber])
								group.InternalList.Add(new ServerImageHit(group, CurrentOptions.Options, serverHit));
							group.EnsurePrimaryFileAssigned(true);
							list.Add(@group);
						}
						return list;
					}
					finally
					{
						// Runs after success, cancellation or an exception alike; detaching each
						// hit and its folder stops the context from tracking entities that the
						// built groups keep referencing.
						foreach (var serverHit in groupedTinyHits.Values.SelectMany(v => v))
						{
							if (serverHit.ServerFolder != null)
								db.Entry(serverHit.ServerFolder).State = System.Data.Entity.EntityState.Detached;
							db.Entry(serverHit).State = System.Data.Entity.EntityState.Detached;
						}
					}
				});
			// A null container means the reload was cancelled or produced nothing, so no dispatch
			// happens.
			if (resultContainer != null)
				Target.DispatchEntireHitGroups(resultContainer);

		}

		protected internal override void AddUsageStatisticsStartInfo(System.Text.StringBuilder sb)
		{
			// The compare options are written before the base class appends its own start info.
			sb.Append(CurrentOptions.Options);
			base.AddUsageStatisticsStartInfo(sb);
		}
	}
}
