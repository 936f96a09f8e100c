/*
 * Turns a user-chosen CSV file into hash set entries, optionally tagged with category values, and
 * writes them to the case database. Choosing a file rebuilds a preview of up to 100 rows, infers
 * per-column info and guesses the hash column; changing delimiter, quote, encoding or the header
 * flag only takes effect on the next reload. Category rules read one column each and yield
 * "category|value" or bare category names. Execute then re-reads the whole file through the same
 * parser settings. It matches names case-insensitively against existing hash sets and categories,
 * creates whatever is missing, and saves once at the end.
 */
using CsvHelper;
using CsvHelper.Configuration;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;
using SolriNix.WPF.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;

using HashSet = SolriNix.DoublePics.StoreModel.HashSet;

namespace SolriNix.DoublePics.AppState.UserFeedback
{
    /// <summary>
    /// State object behind the CSV import UI; its settings feed one shared CsvConfiguration that
    /// both the preview and the import use.
    /// </summary>
    public class HashSetImport : PureNotifyPropertyChangedBase
    {
        /// <summary>
        /// Splits a produced category name into category and value at its first occurrence;
        /// MapSingleValueToExistingCategory builds names with the same character.
        /// </summary>
        const char CategoryValueSeparator = '|';

        #region private fields

        HashSourceInfo target;
        string fileName;

        /// <summary>
        /// Holds ColumnInfo instances from the latest preview; RebuildDemoData replaces them, so
        /// any held reference is stale after a reload.
        /// </summary>
        ColumnInfo hashColumn;
        ColumnInfo hashSetNameColumn;

        /// <summary>
        /// Keyed by code page so CsvEncoding can map the configuration's Encoding back to the
        /// EncodingInfo objects listed in Encodings.
        /// </summary>
        readonly Dictionary<int, EncodingInfo> encodingDict = Encoding.GetEncodings().ToDictionary(ei => ei.CodePage);

        /// <summary>
        /// Each row must have the first row's column count, so a ragged file makes the parser
        /// throw; the preview stores that as DemoDataError.
        /// </summary>
        readonly CsvConfiguration csvConfig = new CsvConfiguration
        {
            DetectColumnCountChanges = true,
            CultureInfo = CultureInfo.InvariantCulture,
        };

        #endregion private fields

        #region exposed properties

        /// <summary>
        /// Rules refer to ColumnInfo objects of the current preview and are cleared whenever the
        /// preview is rebuilt.
        /// </summary>
        public ObservableCollection<CategoryRule> CategoryRules { get; } = new ObservableCollection<CategoryRule>();

        #endregion exposed properties

        public HashSetImport(AppState appState)
        {
            this.AppState = appState;
        }

        #region exposed commands

        public ICommand SelectFileCommand
        {
            get
            {
                return new DirectCommand(SelectFile);
            }
        }

        public ICommand AddCategoryRuleCommand
        {
            get
            {
                // Rules need a target column, so adding one is only offered once a preview has
                // produced columns.
                return new DirectCommand(_ => AddNewCategoryRule(), _ => this.Columns != null && this.Columns.Length != 0);
            }
        }

        public ICommand ReloadCommand
        {
            get
            {
                return new DirectCommand(RebuildDemoData);
            }
        }

        public ICommand SelectUniCodepage
        {
            get
            {
                return new DirectCommand(() => CsvEncoding = encodingDict[Encoding.UTF8.CodePage]);
            }
        }


        public ICommand SelectLocalCodepage
        {
            get
            {
                // On .NET Framework Encoding.Default is the system's ANSI code page, which lets
                // the user switch back from UTF-8 to the local one.
                return new DirectCommand(() => CsvEncoding = encodingDict[Encoding.Default.CodePage]);
            }
        }

        #endregion exposed commands

        #region exposed properties

        public HashSourceInfo Target
        {
            get
            {
                return target;
            }
            set
            {
                // ChangeAndNotify returns false when the value is unchanged, so reselection only
                // happens on a real change.
                if (!this.ChangeAndNotify(ref target, value, hsi => hsi.Target))
                {
                    return;
                }

                // The expected hash length depends on the target's bit size, so a new target can
                // make a different column match.
                if (value != null && Columns != null)
                {
                    TrySelectHashColumn();
                }
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                if (!this.ChangeAndNotify(ref fileName, value, hsi => hsi.FileName))
                {
                    return;
                }

                // Any real change of the file name reloads the preview and drops columns, chosen
                // hash columns and category rules.
                RebuildDemoData();
            }
        }

        public Exception DemoDataError { get; private set; }
        public DataTable DemoData { get; private set; }
        public ColumnInfo[] Columns { get; private set; }

        public ColumnInfo HashColumn
        {
            get
            {
                return hashColumn;
            }
            set
            {
                this.ChangeAndNotify(ref hashColumn, value, hsi => hsi.HashColumn);
            }
        }

        public ColumnInfo HashSetNameColumn
        {
            get
            {
                return hashSetNameColumn;
            }
            set
            {
                this.ChangeAndNotify(ref hashSetNameColumn, value, hsi => hsi.HashSetNameColumn);
            }
        }

        public bool HasHeaderRecord
        {
            get
            {
                return csvConfig.HasHeaderRecord;
            }
            set
            {
                csvConfig.HasHeaderRecord = value;
            }
        }

        public char CsvDelimiterChar
        {
            get
            {
                // Only the first character of the configured delimiter is exposed; the setter
                // always stores a single character.
                return csvConfig.Delimiter[0];
            }
            set
            {
                csvConfig.Delimiter = value.ToString(CultureInfo.InvariantCulture);
                this.OnPropertyChanged(hsi => hsi.CsvDelimiterChar);

                // The delimiter is excluded from the quote choices, so the quote list must be
                // refreshed whenever it changes.
                this.OnPropertyChanged(hsi => hsi.ValidQuoteChars);
            }
        }

        public char CsvQuoteChar
        {
            get
            {
                return csvConfig.Quote;
            }
            set
            {
                csvConfig.Quote = value;
                this.OnPropertyChanged(hsi => hsi.CsvQuoteChar);

                // Mirrors the delimiter setter: the quote character is excluded from the delimiter
                // choices.
                this.OnPropertyChanged(hsi => hsi.ValidDelimiterChars);
            }
        }

        public IEnumerable<char> ValidDelimiterChars => DelimiterAndQuoteChars.Where(c => c != CsvQuoteChar);
        public IEnumerable<char> ValidQuoteChars => DelimiterAndQuoteChars.Where(c => c != CsvDelimiterChar);

        public EncodingInfo CsvEncoding
        {
            get
            {
                // Throws if the configured encoding's code page is not among those reported by
                // Encoding.GetEncodings.
                return encodingDict[csvConfig.Encoding.CodePage];
            }
            set
            {
                csvConfig.Encoding = value.GetEncoding();
                this.OnPropertyChanged(hsi => hsi.CsvEncoding);
            }
        }

        public IEnumerable<EncodingInfo> Encodings => encodingDict.Values;

        public AppState AppState { get; }

        #endregion exposed properties

        #region internal members

        /// <summary>
        /// A string is already a sequence of chars, so this is the candidate list for both
        /// delimiter and quote.
        /// </summary>
        internal IEnumerable<char> DelimiterAndQuoteChars => ",;: \t#~'\"";

        internal int Execute(IProgressCallback pcb)
        {
            pcb.SetProgressText(Message.LHashSetImport_ImportingEntries);

            int entriesImportedCount;
            var createdHashSets = new List<HashSet>();

            // Entries are produced, imported and saved against one context; objects created while
            // building the data are saved by the same SaveChanges.
            AppState.ContextAccessor.ExecuteAgainstContext(pcb, out entriesImportedCount,
                context =>
                {
                    // BuildImportData is an iterator, so the file is only read and hash sets or
                    // categories only created as ImportHashSetEntries enumerates it.
                    var importData = BuildImportData(context.DB, createdHashSets, pcb);
                    var importedCount = Target.ImportHashSetEntries(importData, context, pcb);

                    context.DB.SaveChanges();

                    return importedCount;
                },
                System.Windows.Threading.DispatcherPriority.Normal);

            // The new sets are listed at once, as a text import lists its new set, and before the
            // statistics reload so that it counts them too.
            AppState.SynchronizationContext.Send(_ =>
            {
                foreach (var hashSet in createdHashSets)
                {
                    AppState.AddHashSet(hashSet);
                }
            }, null);

            // Runs after the context work so the folder tree statistics reflect the newly stored
            // entries.
            AppState.FolderTreeController.ReloadOutdatedStatisticsOnly();

            return entriesImportedCount;
        }

        #endregion internal members

        #region private methods

        CategoryRule AddNewCategoryRule()
        {
            // The constructor picks the first column not yet used by the hash column, the name
            // column or another rule.
            var cr = new CategoryRule(this);

            this.CategoryRules.Add(cr);
            return cr;
        }

        void SelectFile()
        {
            var selectedFileName = AppState.UserFeedback.OpenFileDialog(
                Message.LHashSetImport_SelectCommaSeparatedFile.Translate(),
                ".csv",
                this.FileName,
                "Comma separated values|*.csv|All files|*.*",
                1,
                null);

            if (selectedFileName == null)
            {
                return;
            }

            // Clearing first forces a change even when the same file is picked again, so the
            // preview is always reloaded; the intermediate null yields an empty preview.
            this.FileName = null;
            this.FileName = selectedFileName;
        }

        void RebuildDemoData()
        {
            this.DemoDataError = null;
            // All derived state is reset first so a failed or empty read never leaves columns from
            // the previous file.
            this.DemoData = new DataTable("CSV");
            this.Columns = null;
            this.HashColumn = null;
            this.HashSetNameColumn = null;
            this.CategoryRules.Clear();
            try
            {
                // Only the first 100 rows are parsed for the preview and for the column statistics
                // that drive hash column detection.
                var csvContent = this.EnumRows().Take(100).ToList();

                if (csvContent.Count == 0)
                {
                    // An empty or missing file leaves Columns null; the finally block still raises
                    // the notifications.
                    return;
                }

                var cCnt = 0;
                var firstRow = csvContent[0];
                // The first row fixes the column count; with a header it also supplies the names,
                // otherwise each column is "unnamed".
                this.Columns = new ColumnInfo[firstRow.Length];

                foreach (var col in firstRow)
                {
                    var ci = new ColumnInfo(cCnt, this.HasHeaderRecord ? col : null);
                    this.Columns[cCnt++] = ci;
                    this.DemoData.Columns.Add(ci.ToString());
                }

                foreach (var row in csvContent.Skip(this.HasHeaderRecord ? 1 : 0))
                {
                    for (var k = 0; k < row.Length; ++k)
                    {
                        // Header text is skipped here, so DistinctValues holds only data values,
                        // e.g. rows "AB12" and "ab12" count as one value.
                        this.Columns[k].TrackValue(row[k]);
                    }
                    // The parser row is a string array and, by array covariance, serves directly
                    // as the object[] for DataRowCollection.Add.
                    var dataRow = (object[])row;
                    this.DemoData.Rows.Add(dataRow);
                }

                TrySelectHashColumn();
            }
            catch (Exception ex)
            {
                // Parser and I/O errors are kept for display instead of propagating out of a
                // property setter.
                this.DemoDataError = ex;
            }
            finally
            {
                this.OnPropertyChanged(hsi => hsi.DemoDataError);
                this.OnPropertyChanged(hsi => hsi.DemoData);
                this.OnPropertyChanged(hsi => hsi.Columns);
                // The add-rule command's availability depends on Columns, so its binding is
                // re-read.
                this.OnPropertyChanged(hsi => hsi.AddCategoryRuleCommand);
            }
        }

        void TrySelectHashColumn()
        {
            if (this.Target?.HashSource == null)
            {
                return;
            }

            var hexdigits = new HashSet<char>("0123456789abcdefABCDEF");
            // Each hex digit carries 4 bits, e.g. a 128-bit hash source expects 32 characters per
            // value.
            var expectedLength = this.Target.HashSource.Bits / 4;

            // Picks the first column whose preview values are all hex strings of exactly that
            // length; a column with no tracked values matches trivially, and no match leaves
            // HashColumn null.
            this.HashColumn = this.Columns.EmptyIfNull().FirstOrDefault(ci => ci.DistinctValues.All(s => s.Length == expectedLength && s.All(c => hexdigits.Contains(c))));
        }

        IEnumerable<HashSetEntryImportData> BuildImportData(SolriNix.DoublePics.StoreModel.DoublePicsEntities context, ICollection<HashSet> createdHashSets, IProgressCallback pcb)
        {
            // One case-insensitive comparer is used for hash set, category and value names, so
            // "Malware" and "malware" resolve to the same object.
            var stringComparer = StringComparer.CurrentCultureIgnoreCase;

            // Loads every category with its values into memory up front; new categories and values
            // are added to these dictionaries so later rows reuse them.
            var categoryDict = context.Categories.ToDictionary(c => c.Name,
                c => c.Values.ToDictionary(cv => cv.Value, stringComparer), stringComparer);

            var hashsetDict = context.HashSets.ToDictionary(hs => hs.Name, stringComparer);

            // Rows without a hash set name go to a set named after the file, e.g. "known.csv"
            // gives "known".
            var defaultHashSetName = Path.GetFileNameWithoutExtension(this.FileName);

            var hashColumnIndex = this.HashColumn.ZeroBasedIndex;
            var hashSetNameColumnIndex = this.HashSetNameColumn == null ? -1 : this.HashSetNameColumn.ZeroBasedIndex;

            var importTime = DateTime.UtcNow;

            IEnumerable<string[]> rows = this.EnumRows(pcb);
            if (this.HasHeaderRecord)
            {
                rows = rows.Skip(1);
            }

            foreach (var row in rows)
            {
                // The hash column index comes from the preview, so the file must keep the same
                // column layout between preview and import.
                var hash = Hash.StringToByteArray(row[hashColumnIndex]);
                string targetHashSetName = null;
                if (hashSetNameColumnIndex > -1)
                {
                    targetHashSetName = row[hashSetNameColumnIndex];
                }
                // A blank name cell also falls back to the default hash set name.
                if (String.IsNullOrWhiteSpace(targetHashSetName))
                {
                    targetHashSetName = defaultHashSetName;
                }

                SolriNix.DoublePics.StoreModel.HashSet targetHashSet;

                if (!hashsetDict.TryGetValue(targetHashSetName, out targetHashSet))
                {
                    targetHashSet = context.HashSets.Create();
                    targetHashSet.CreationTimeUtc = importTime;
                    targetHashSet.CreationUser = AppState.Connection.CurrentUser;
                    targetHashSet.Description = Message.LHashSetImport_AutomaticallyCreatedFromCsvFile.Translate(this.FileName);
                    targetHashSet.Name = targetHashSetName;
                    // Registering the new set means every later row with the same name, in any
                    // casing, lands in this one object.
                    hashsetDict.Add(targetHashSetName, targetHashSet);
                    createdHashSets.Add(targetHashSet);
                }

                ICollection<CategoryValue> linkedCategoryValues = null;
                if (this.CategoryRules.Count > 0)
                {
                    // Collects names from all rules case-insensitively, so two rules producing
                    // "Red" and "red" link only one category value.
                    var categoryNames = new System.Collections.Generic.HashSet<string>(stringComparer);

                    foreach (var rule in this.CategoryRules)
                    {
                        var columnValue = row[rule.Target.ZeroBasedIndex];
                        var categories = rule.ModeDetails.GetCategoryNames(columnValue);
                        if (categories != null)
                        {
                            categoryNames.UnionWith(categories);
                        }
                    }

                    if (categoryNames.Count > 0)
                    {
                        var newCategoryValueExplanation = Message.LHashSetImport_AutomaticallyCreatedFromCsvFile.Translate(this.FileName);

                        linkedCategoryValues = new List<CategoryValue>(categoryNames.Count);
                        foreach (var categoryName in categoryNames)
                        {
                            var sepIdx = categoryName.IndexOf(CategoryValueSeparator);

                            string catName;
                            string catValue;
                            // A separator at index 0 does not count, so "|Cat" is taken whole as a
                            // category name with value "*"; "Animals|Cat" gives category
                            // "Animals", value "Cat".
                            if (sepIdx > 0)
                            {
                                catName = categoryName.Substring(0, sepIdx);
                                catValue = categoryName.Substring(sepIdx + 1);
                            }
                            else
                            {
                                catName = categoryName;
                                // A bare name links to the category's catch-all "*" value.
                                catValue = CategoryValue.Index0Value;
                            }


                            CategoryValue categoryValue;
                            Dictionary<string, CategoryValue> singleCategoryValues;

                            if (!categoryDict.TryGetValue(catName, out singleCategoryValues))
                            {
                                // A new category always starts with a "*" value that reuses the
                                // category's UniqueId and keeps the default Index.
                                var category = context.Categories.Create();
                                category.UniqueId = Guid.NewGuid();
                                category.Name = catName;

                                categoryValue = context.CategoryValues.Create();
                                categoryValue.UniqueId = category.UniqueId;
                                categoryValue.Value = CategoryValue.Index0Value;
                                categoryValue.Tooltip = newCategoryValueExplanation;
                                category.Values.Add(categoryValue);


                                // Rebuilt from category.Values so the "*" just added is found by
                                // the lookup below.
                                singleCategoryValues = category.Values.ToDictionary(x => x.Value, stringComparer);
                                categoryDict.Add(catName, singleCategoryValues);
                            }


                            // For a bare name on a new category this finds the fresh "*";
                            // otherwise a missing value is appended to the category.
                            if ( !singleCategoryValues.TryGetValue(catValue, out categoryValue))
                            {
                                // Every dictionary here holds at least one value, either from the
                                // database or the "*" created above, so First and Max have input.
                                var category = singleCategoryValues.First().Value.Category;
                                var maxIndex = singleCategoryValues.Max(x => x.Value.Index);

                                categoryValue = context.CategoryValues.Create();
                                categoryValue.UniqueId = Guid.NewGuid();
                                categoryValue.Category = category;
                                // New values go after the current highest index, e.g. indexes 0,
                                // 1, 4 give the new value 5.
                                categoryValue.Index = ++maxIndex;
                                categoryValue.Tooltip = newCategoryValueExplanation;
                                categoryValue.Value = catValue;

                                singleCategoryValues.Add(catValue, categoryValue);
                            }


                            linkedCategoryValues.Add(categoryValue);
                        }
                    }
                }

                // linkedCategoryValues stays null when there are no rules or no rule produced a
                // name for this row.
                yield return new HashSetEntryImportData(targetHashSet, hash, null, linkedCategoryValues);
            }
        }

        IEnumerable<string[]> EnumRows(IProgressCallback pcb = null)
        {
            if (!System.IO.File.Exists(this.FileName))
            {
                // A missing or null file name yields no rows rather than an exception.
                yield break;
            }

            var lastProgress = 0L;

            // Passing true lets a byte order mark override the chosen encoding when the file has
            // one.
            using (var reader = new StreamReader(this.FileName, csvConfig.Encoding, true))
            using (var parser = new CsvParser(reader, csvConfig))
            {
                while (true)
                {
                    var data = parser.Read();

                    // Read returns null at the end of the input, which ends the enumeration and
                    // disposes reader and parser.
                    if (data == null)
                    {
                        break;
                    }

                    // The stream position advances in whole buffer reads, so progress moves in
                    // steps and is reported only when it has grown.
                    if (pcb != null && reader.BaseStream.Position > lastProgress)
                    {
                        var pos = reader.BaseStream.Position;
                        lastProgress = pos;
                        pcb.SetProgress(pos, reader.BaseStream.Length);
                    }

                    yield return data;
                }
            }
        }

        bool ColumnHasNoRuleYet(ColumnInfo ci)
        {
            // Compares by reference, which works because every rule and both selected columns
            // point into the same Columns array.
            return ci != HashColumn && ci != HashSetNameColumn &&
                this.CategoryRules.All(cr => cr.Target != ci);
        }

        #endregion private methods


        /// <summary>
        /// One strategy per rule mode for turning a single cell into zero or more category names,
        /// each either "category|value" or a bare category.
        /// </summary>
        public abstract class CategoryRuleModeDetail : PureNotifyPropertyChangedBase
        {
            #region constructor

            protected CategoryRuleModeDetail(CategoryRule parent)
            {
                this.Parent = parent;
            }
            #endregion constructor

            #region exposed properties

            public CategoryRule Parent { get; }

            #endregion exposed properties

            internal abstract IEnumerable<string> GetCategoryNames(string columnValue);
        }

        /// <summary>
        /// Treats the cell text itself as a category name, optionally split into several names and
        /// prefixed.
        /// </summary>
        public sealed class UseValueAsCategoryName : CategoryRuleModeDetail
        {
            #region private fields

            bool multiple;
            char[] splitChars;
            string prefix;

            #endregion private fields

            #region constructor

            public UseValueAsCategoryName(CategoryRule parent) : base(parent)
            {
                // The default split set includes '|', so in multiple mode the parts can never
                // carry a category|value pair.
                this.SplitChars = " ,;:|";
            }

            #endregion constructor

            #region exposed properties

            public bool Multiple
            {
                get
                {
                    return multiple;
                }
                set
                {
                    this.ChangeAndNotify(ref multiple, value, x => x.Multiple);
                }
            }

            public string SplitChars
            {
                get
                {
                    return new string(splitChars);
                }
                set
                {
                    // Null is stored as an empty array, and String.Split then splits on
                    // whitespace; unlike the other setters this one raises no notification.
                    splitChars = (value ?? String.Empty).ToCharArray();
                }
            }

            public string Prefix
            {
                get
                {
                    return prefix;
                }
                set
                {
                    this.ChangeAndNotify(ref prefix, value, x => x.Prefix);
                }
            }

            #endregion exposed properties


            internal override IEnumerable<string> GetCategoryNames(string columnValue)
            {
                // Blank cells produce no categories for this rule.
                if (String.IsNullOrWhiteSpace(columnValue))
                {
                    return null;
                }

                if ( !this.Multiple)
                {
                    // In single mode the prefix is added even when blank and the whole cell is
                    // kept, so "Animals|Cat" yields category "Animals" with value "Cat".
                    return new[] { Prefix + columnValue };
                }

                // E.g. with Prefix "Tag" the cell "a, b;c" splits into "a", "b", "c" and yields
                // "Taga", "Tagb", "Tagc".
                IEnumerable<string> rv = columnValue.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);
                if ( !String.IsNullOrWhiteSpace(Prefix ))
                {
                    rv = rv.Select( name => Prefix + name );
                }

                return rv;
            }
        }

        /// <summary>
        /// Links an existing category value to every row whose cell equals MappedValue.
        /// </summary>
        public sealed class MapSingleValueToExistingCategory : CategoryRuleModeDetail
        {
            #region private fields

            string mappedValue;
            CategoryValueStat category;

            #endregion private fields

            #region constructor

            public MapSingleValueToExistingCategory(CategoryRule parent) : base(parent)
            {
                // Starts out pointing at the first known category value, or null when none exist.
                this.Category = parent.Parent.AppState.CategoryController.AllCategoryValues.FirstOrDefault();
            }
            #endregion constructor

            #region exposed properties            


            public string MappedValue
            {
                get
                {
                    return mappedValue;
                }
                set
                {
                    this.ChangeAndNotify(ref mappedValue, value, x => x.MappedValue);
                }
            }

            public CategoryValueStat Category
            {
                get
                {
                    return category;
                }
                set
                {
                    this.ChangeAndNotify(ref category, value, x => x.Category);
                }
            }

            #endregion exposed properties


            internal override IEnumerable<string> GetCategoryNames(string columnValue)
            {
                if (this.Category == null)
                {
                    return null;
                }

                var cv = this.Category.Target;

                // The comparison ignores case in the current culture, e.g. MappedValue "yes" also
                // matches "YES".
                if (!String.Equals(columnValue, this.MappedValue, StringComparison.CurrentCultureIgnoreCase))
                {
                    return null;
                }

                // Encodes the existing value as "category|value" so BuildImportData resolves it
                // back to the stored value.
                return new[] { cv.Category.Name + CategoryValueSeparator + cv.Value };
            }
        }

        public enum CategoryRuleMode
        {
            UseValueAsCategoryName,
            MapSingleValueToExistingCategory,
        }

        /// <summary>
        /// Binds one column to one mode and keeps a detail object for each mode, so switching modes
        /// back and forth keeps the settings entered for each.
        /// </summary>
        public sealed class CategoryRule : PureNotifyPropertyChangedBase
        {
            #region private fields

            ColumnInfo target;

            CategoryRuleMode mode;

            readonly Dictionary<CategoryRuleMode, CategoryRuleModeDetail> modeDetails = new Dictionary<CategoryRuleMode, CategoryRuleModeDetail>(2);

            #endregion private fields

            #region constructor

            public CategoryRule(HashSetImport parent)
            {
                this.Parent = parent;
                // Null when every column is already used by the hash column, the name column or
                // another rule.
                target = parent.Columns.FirstOrDefault(parent.ColumnHasNoRuleYet);

                modeDetails.Add(CategoryRuleMode.UseValueAsCategoryName, new UseValueAsCategoryName(this));
                modeDetails.Add(CategoryRuleMode.MapSingleValueToExistingCategory, new MapSingleValueToExistingCategory(this));
            }

            #endregion constructor

            #region exposed commands

            public ICommand RemoveCommand => new DirectCommand(() => this.Parent.CategoryRules.Remove(this));

            #endregion exposed commands

            #region exposed properties

            public HashSetImport Parent { get; }

            public ColumnInfo Target
            {
                get
                {
                    return target;
                }
                set
                {
                    this.ChangeAndNotify(ref target, value, cr => cr.Target);
                }
            }

            public CategoryRuleMode Mode
            {
                get
                {
                    return mode;
                }
                set
                {
                    if (this.ChangeAndNotify(ref mode, value, cr => cr.Mode))
                    {
                        // ModeDetails is derived from Mode, so bindings to it must be refreshed as
                        // well.
                        this.OnPropertyChanged(cr => cr.ModeDetails);
                    }
                }
            }

            public CategoryRuleModeDetail ModeDetails => modeDetails[mode];

            #endregion exposed properties
        }

        /// <summary>
        /// Describes one CSV column for the UI and collects its distinct preview values for hash
        /// column detection.
        /// </summary>
        public sealed class ColumnInfo
        {
            #region constructor

            public ColumnInfo(int index, string name)
            {
                ZeroBasedIndex = index;
                // Columns without a header, or with an empty header cell, show as "unnamed".
                Name = name.NullIfEmpty(true) ?? "unnamed";
            }

            #endregion constructor

            #region exposed properties

            /// <summary>
            /// One-based for display, e.g. ZeroBasedIndex 2 shows as "#3: Hash" via ToString.
            /// </summary>
            public int Index => ZeroBasedIndex + 1;
            public string Name { get; }

            /// <summary>
            /// Case-insensitive, so hex values differing only in letter case count once.
            /// </summary>
            public ICollection<string> DistinctValues { get; } = new System.Collections.Generic.HashSet<string>(StringComparer.CurrentCultureIgnoreCase);


            internal int ZeroBasedIndex { get; }

            #endregion exposed properties

            #region public members

            public override string ToString()
            {
                return $"#{Index}: {Name}";
            }

            #endregion public members

            internal void TrackValue(string value)
            {
                this.DistinctValues.Add(value);
            }
        }
    }
}
