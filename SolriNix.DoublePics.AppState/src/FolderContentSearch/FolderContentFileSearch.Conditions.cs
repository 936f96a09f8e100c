/*
 * The query side of the file search: the conditions each FileConditions key adds, the filter of
 * the seven type and state flags, and the filters of the three check lists (hash sets, server
 * imports, category values). A check list filters by its mode: AnyOfSelected keeps files matching
 * any selected entry, AllSelected files matching all of them, ExactPattern files matching all
 * selected and none of the others; entries set to false exclude their files in every mode.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    using SolriNix.DoublePics.Core;
    using SolriNix.DoublePics.Core.Hashing;
    using SolriNix.DoublePics.StoreModel;
    using LinqKit;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    public partial class FolderContentFileSearch
    {
        /// <summary>
        /// Hash source acronym that the duplicate conditions compare against, so only MD5 hashes
        /// count as duplicates; tree hashes and other sources are ignored there.
        /// </summary>
        private const string Md5Acronym = "MD5";

        /// <summary>
        /// An iterator that yields exactly one condition for each key handled below; a key without
        /// a case yields an empty sequence rather than throwing.
        /// </summary>
        protected override IEnumerable<ConditionBase> CreateConditions(FileConditions key)
        {
            switch (key)
            {
                case FileConditions.FileName:
                    yield return new StringCondition(this, key, f => f.Name);
                    break;
                case FileConditions.FileSize:
                    // The cast to long? gives the extractor the nullable value type that the
                    // numeric tests in ConditionBase take. A plain Size is never null, so IsNull
                    // never matches it.
                    yield return new NumericCondition(this, key, f => (long?)f.Size);
                    break;
                case FileConditions.FolderName:
                    yield return new StringCondition(this, key, f => f.ParentFolder.Name);
                    break;
                case FileConditions.FolderNameInPath:
                    // Gives a sequence rather than one string: one name per RecursiveParents
                    // entry, taken from that entry's ParentFolder.
                    yield return new StringCondition(this, key, (File f) => f.ParentFolder.RecursiveParents.Select(r => r.ParentFolder.Name));
                    break;
                case FileConditions.CreationDate:
                    yield return new DateCondition(this, key, f => (DateTime?)f.CreatedUtc);
                    break;
                case FileConditions.ModificationDate:
                    yield return new DateCondition(this, key, f => (DateTime?)f.ModifiedUtc);
                    break;
                case FileConditions.CreationYear:
                    // Year, hour, month and day are read from the UTC timestamp, so for example
                    // CreationHour compares against the UTC hour, not the local one.
                    yield return new NumericCondition(this, key, f => (long?)f.CreatedUtc.Year);
                    break;
                case FileConditions.CreationHour:
                    yield return new NumericCondition(this, key, f => (long?)f.CreatedUtc.Hour);
                    break;
                case FileConditions.CreationMonth:
                    yield return new NumericCondition(this, key, f => (long?)f.CreatedUtc.Month);
                    break;
                case FileConditions.CreationDay:
                    yield return new NumericCondition(this, key, f => (long?)f.CreatedUtc.Day);
                    break;
                case FileConditions.ModificationYear:
                    yield return new NumericCondition(this, key, f => (long?)f.ModifiedUtc.Year);
                    break;
                case FileConditions.ModificationHour:
                    yield return new NumericCondition(this, key, f => (long?)f.ModifiedUtc.Hour);
                    break;
                case FileConditions.ModificationMonth:
                    yield return new NumericCondition(this, key, f => (long?)f.ModifiedUtc.Month);
                    break;
                case FileConditions.ModificationDay:
                    yield return new NumericCondition(this, key, f => (long?)f.ModifiedUtc.Day);
                    break;
                case FileConditions.DbAddDate:
                    yield return new DateCondition(this, key, f => (DateTime?)f.Added);
                    break;
                case FileConditions.DbUpdateDate:
                    yield return new DateCondition(this, key, f => (DateTime?)f.LastChecked);
                    break;
                case FileConditions.FrameCount:
                    // Counts the Images rows of the file; a file without any decoded image gives
                    // 0, not null.
                    yield return new NumericCondition(this, key, f => (long?)f.Images.Count());
                    break;
                case FileConditions.ErrorMessage:
                    yield return new StringCondition(this, key, f => f.ScanErrorMessage);
                    break;
                case FileConditions.HashDupeState:
                    // Files includes this file itself, so a count above 1 means at least one other
                    // file shares an MD5 hash with it.
                    yield return new BooleanCondition(this, key, f => f.Hashes.Any(h => h.Source.Acronym == Md5Acronym && h.Files.Count() > 1));
                    break;
                case FileConditions.HashDupeStateSameFolder:
                    // The FileId test excludes the file itself; a match needs another file in the
                    // same FolderId sharing an MD5 hash.
                    yield return new BooleanCondition(this, key, f => f.Hashes.Any(h => h.Source.Acronym == Md5Acronym && h.Files.Any(o => o.FileId != f.FileId && o.FolderId == f.FolderId)));
                    break;
                case FileConditions.HashHistory:
                    // True when any hash of the file has a parent or a child hash, of any source.
                    yield return new BooleanCondition(this, key, f => f.Hashes.Any(h => h.Parents.Any() || h.Children.Any()));
                    break;
                case FileConditions.HashDeletedFileState:
                    yield return new BooleanCondition(this, key, f => f.Hashes.Any(h => h.FileDeleted));
                    break;
                case FileConditions.HashTreeHashState:
                    yield return new BooleanCondition(this, key, f => f.Hashes.Any(h => h.Source.Acronym == HashTreeStorage.HashAcronym));
                    break;
                case FileConditions.HasServerSearchResult:
                    yield return new BooleanCondition(this, key, File.HasServerSearchResultFlagExpression);
                    break;
                case FileConditions.UnconfirmedCategorization:
                    // Only current categorizations count: those not superseded, still enabled and
                    // created automatically.
                    yield return new BooleanCondition(this, key, f => f.Categories.Any(ic => ic.SupersededById == null && ic.IsEnabled && ic.AutoCreated));
                    break;
                case FileConditions.VirtualContainer:
                    yield return new BooleanCondition(this, key, f => f.ContainerFileFolders.Any());
                    break;
                // The version is held in the DecoderVersionBitMask bits of DecoderFlags. Masking
                // drops the other flag bits before the comparison, and >= counts newer versions as
                // fresh too.
                case FileConditions.FreshestMetadata:
                    // Files whose probe ran with the current decoder, so their metadata is up to date.
                    yield return new BooleanCondition(this, key, f => ((int)f.DecoderFlags & File.DecoderVersionBitMask) >= CurrentDecoderVersion);
                    break;
                case FileConditions.HashDupeCount:
                    // Takes the Files count of the first MD5 hash, which includes the file itself,
                    // so a file no other file shares a hash with gives 1. A file without an MD5
                    // hash gets null from FirstOrDefault over long?, which only IsNull or NotNull
                    // can tell apart.
                    yield return new NumericCondition(this, key, f => f.Hashes.Where(h => h.Source.Acronym == Md5Acronym).Select(h => (long?)h.Files.Count()).FirstOrDefault());
                    break;
            }
        }

        /// <summary>
        /// The decoder version the scan writes for pictures.
        /// </summary>
        private static int CurrentDecoderVersion => ScanProcess.ImageFileImageExtractor.DecoderVersion;

        /// <summary>
        /// Forwards to the static overload with this instance as the owner, so callers pass only
        /// the field, the new value and the property lambda.
        /// </summary>
        private bool ChangePropertyWithReload<TValue>(ref TValue field, TValue value, Expression<Func<FolderContentFileSearch, TValue>> lambda)
        {
            return ChangePropertyWithReload(this, ref field, value, lambda);
        }

        /// <summary>
        /// Types: images and movies by their probe bits, data files are hashed files of neither,
        /// unknown files have no hash and no probe. States: partial files are still being
        /// decoded, failed files carry a scan error, all others are OK. All flags set means no
        /// restriction (null); a group without any flag set matches nothing.
        /// </summary>
        private Expression<Func<File, bool>> BuildBasicFilterExpression()
        {
            // The flag bits are cast to int constants so the expressions can test them with
            // integer bitwise operators.
            const int image = (int)DecoderFlags.ProbedImage;
            const int movie = (int)DecoderFlags.ProbedMovie;
            // Combined mask: a file with neither probe bit set is neither an image nor a movie.
            const int probes = image | movie;
            const int partial = (int)DecoderFlags.FrameDecodingInProgress;

            // Stays null when all four type flags are set, so this group then adds no restriction.
            Expression<Func<File, bool>> types = null;
            if (!(InclUnknown && InclData && InclImage && InclMovie))
            {
                // Seeding with false makes the ORs below add only the chosen types. For example,
                // with InclImage and InclData set, the test becomes image bit set, or no probe bit
                // and at least one hash. A file with both probe bits matches InclImage or
                // InclMovie alike.
                types = f => false;
                if (InclImage)
                    types = types.OrExtended(f => ((int)f.DecoderFlags & image) != 0);
                if (InclMovie)
                    types = types.OrExtended(f => ((int)f.DecoderFlags & movie) != 0);
                if (InclData)
                    types = types.OrExtended(f => ((int)f.DecoderFlags & probes) == 0 && f.Hashes.Any());
                if (InclUnknown)
                    types = types.OrExtended(f => ((int)f.DecoderFlags & probes) == 0 && !f.Hashes.Any());
            }

            Expression<Func<File, bool>> states = null;
            // The state group works the same way: null when all three states are wanted, otherwise
            // an OR seeded with false.
            if (!(InclOK && InclError && InclFDIP))
            {
                states = f => false;
                if (InclFDIP)
                    states = states.OrExtended(f => ((int)f.DecoderFlags & partial) != 0);
                // Either an error id or an error message marks a failure. A file still decoding
                // that also has an error matches both InclFDIP and InclError.
                if (InclError)
                    states = states.OrExtended(f => f.ScanErrorId != null || f.ScanErrorMessage != null);
                // OK is the complement of the other two states: not partial and no error of either
                // kind.
                if (InclOK)
                    states = states.OrExtended(f => ((int)f.DecoderFlags & partial) == 0 && f.ScanErrorId == null && f.ScanErrorMessage == null);
            }

            // The groups are ANDed, so a file has to pass both the type test and the state test.
            return types.AndExtended(states);
        }

        private Expression<Func<File, bool>> BuildHashSetFilterExpression()
        {
            // A file matches a hash set when any of its hashes has an entry whose HashSetId is
            // that key.
            return BuildCheckListExpression(HashSets, pk => f => f.Hashes.Any(h => h.HashSetEntries.Any(e => e.HashSetId == pk)));
        }

        private Expression<Func<DoublePicsEntities, File, bool>> BuildCategoryFilterExpression()
        {
            // The flag is read once into a local. The lambda below captures only this bool to
            // choose between two shapes of expression for every key.
            bool includeFolders = CategoryValues.IncludeFolderCategories;
            // WithContext adds an unused context parameter; a null result from the check list
            // stays null.
            return ConditionBase.WithContext(BuildCheckListExpression(CategoryValues, pk => includeFolders
                ? (Expression<Func<File, bool>>)(f => f.Categories.Any(ic => ic.SupersededById == null && ic.IsEnabled && ic.CategoryValue.CategoryValueId == pk)
                      || f.ParentFolder.CategoryValue.CategoryValueId == pk
                      || f.ParentFolder.RecursiveParents.Any(r => r.ParentFolder.CategoryValue.CategoryValueId == pk))
                : f => f.Categories.Any(ic => ic.SupersededById == null && ic.IsEnabled && ic.CategoryValue.CategoryValueId == pk)));
        }

        private Expression<Func<DoublePicsEntities, File, bool>> BuildServerImportFilterExpression()
        {
            // A file matches an import when any of its images has a server hit whose ExportId is
            // that key.
            return ConditionBase.WithContext(BuildCheckListExpression(ServerImports, pk => f => f.Images.Any(i => i.ServerHits.Any(sh => sh.ExportId == pk))));
        }

        /// <summary>
        /// Null while the list does not filter.
        /// </summary>
        private static Expression<Func<File, bool>> BuildCheckListExpression<TItem>(CheckList<TItem> list, Func<long, Expression<Func<File, bool>>> matches)
            where TItem : CheckListItemBase
        {
            // A null result means this list adds no restriction.
            if (!list.IsFiltering)
                return null;

            Expression<Func<File, bool>> result = null;
            var selected = list.GetSelectedPKs();
            // AnyOfSelected ORs the selected entries, so one matching entry is enough.
            if (list.Mode == CheckListMode.AnyOfSelected)
            {
                foreach (var pk in selected)
                    result = result.OrExtended(matches(pk));
            }
            else
            {
                // AllSelected and ExactPattern both AND the selected entries, so a file has to
                // match every one of them.
                foreach (var pk in selected)
                    result = result.AndExtended(matches(pk));
            }

            // ExactPattern excludes every unselected entry, while the other modes exclude only
            // deselected ones. For example, with A selected and B and C unselected, a file with A
            // and B fails ExactPattern. Under AllSelected it passes unless B is deselected.
            var excluded = list.Mode == CheckListMode.ExactPattern ? list.GetUnselectedPKs() : list.GetDeselectedPKs();
            foreach (var pk in excluded)
                result = result.AndExtended(SolriNixExtensions.Not(matches(pk)));
            return result;
        }
    }
}
