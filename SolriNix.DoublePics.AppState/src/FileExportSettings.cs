/*
 * Holds the user's choices for exporting catalogued files to disk and turns them into a worker
 * that does the copying. CreateWorker copies the settings into an InternalWorker. The caller
 * passes batches of files to ChunkCallback and must dispose the worker afterwards, so each chunk
 * helper can rename its last folder to the range actually filled. For each file the worker picks
 * folder names from its categories, routes each copy through that folder's chunk helper and copies
 * under a unique name, collecting failures. Cancellation is checked between files and, through
 * CancellableFileSystemEvents, during a copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools46;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using LinqKit;
using NLog;
using Xceed.FileSystem;

namespace SolriNix.DoublePics.AppState
    {
    public class FileExportSettings : PureNotifyPropertyChangedBase
        {
        [CLSCompliant(false)]
        public FileExportSettings(IUserFeedback feedback)
            {
            this.feedback = feedback;
            // Defaults: chunks of 1000, images only, one folder per primary category, and the
            // desktop as target.
            FilesPerFolder = 1000;
            OnlyImages = true;
            CategorySubfolders = true;
            ForcePrimaryCategory = true;
            TargetDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

        public ICommand SelectTargetDirectoryCommand => new DirectCommand(SelectTargetDirectory);

        public string TargetDirectory
            {
            get
                {
                return targetDirectory;
                }

            set
                {
                this.ChangeAndNotify(ref targetDirectory, value, fes => fes.TargetDirectory);
                }
            }

        public int FilesPerFolder { get; set; }

        public bool OnlyImages
            {
            get
                {
                return onlyImages;
                }

            set
                {
                onlyImages = value;
                // The notification names the whole settings object rather than this property,
                // since ForcePrimaryCategory and IncludeNoCategory read through
                // CategorySubfolders.
                this.OnPropertyChanged(fes => fes);
                }
            }

        public bool CategorySubfolders
            {
            get
                {
                return categorySubfolders;
                }

            set
                {
                categorySubfolders = value;
                this.OnPropertyChanged(fes => fes);
                }
            }

        public bool ForcePrimaryCategory
            {
            get
                {
                // Reads false while CategorySubfolders is off, but the stored choice is kept and
                // comes back once subfolders are switched on again.
                return CategorySubfolders && forcePrimaryCategory;
                }

            set
                {
                forcePrimaryCategory = value;
                this.OnPropertyChanged(fes => fes);
                }
            }

        public bool IncludeNoCategory
            {
            get
                {
                return CategorySubfolders && includeNoCategory;
                }

            set
                {
                includeNoCategory = value;
                this.OnPropertyChanged(fes => fes);
                }
            }

        internal InternalWorker CreateWorker()
            {
            // The worker gets the current values, so later edits here do not change an export
            // already under way.
            return new InternalWorker(TargetDirectory, FilesPerFolder, OnlyImages, CategorySubfolders, ForcePrimaryCategory, IncludeNoCategory);
            }

        private void SelectTargetDirectory()
            {
            TargetDirectory = feedback.SelectFolderDialog(Message.SelectTargetFolderForSystemFileExport.Translate(), true, TargetDirectory);
            }

        private readonly IUserFeedback feedback;
        private bool onlyImages;
        private bool categorySubfolders;
        private bool forcePrimaryCategory;
        private bool includeNoCategory;
        private string targetDirectory;

        /// <summary>
        /// Holds per-export state: the category folders made on demand and one chunk counter per
        /// folder.
        /// </summary>
        internal sealed class InternalWorker : IDisposable
            {
            public InternalWorker(string targetDirectory, int filesPerFolder, bool onlyImages, bool categorySubfolders, bool forcePrimaryCategory, bool includeNoCategory)
                {
                targetFolder = new Xceed.FileSystem.DiskFolder(targetDirectory);
                this.filesPerFolder = filesPerFolder;
                this.onlyImages = onlyImages;
                this.categorySubfolders = categorySubfolders;
                this.forcePrimaryCategory = forcePrimaryCategory;
                this.includeNoCategory = includeNoCategory;
                // A value of zero or less turns chunking off: fileCounter stays null and
                // ApplyFilesPerFolderLimit returns at once.
                if (this.filesPerFolder > 0)
                    {
                    // Keyed by folder, so the root and each category folder number their chunks
                    // independently.
                    fileCounter = new AutoConstructDictionary<AbstractFolder, FilesPerFolderHelper>(af => new FilesPerFolderHelper(af, this.filesPerFolder));
                    }

                if (this.categorySubfolders)
                    {
                    // Category names map to folders made directly under the target folder, and
                    // categories that give the same name share one folder.
                    categoryFolders = new AutoConstructDictionary<string, AbstractFolder>(targetFolder.CreateFolder);
                    }
                }

            /// <summary>
            /// Each entry holds the source file, the intended target and the exception raised while
            /// copying.
            /// </summary>
            public IList<Tuple<AbstractFile, AbstractFile, Exception>> FailedFiles { get; } = new List<Tuple<AbstractFile, AbstractFile, Exception>>();

            /// <summary>
            /// Returns how many files were selected for copying. The count is taken before the
            /// copy, so failed or cancelled copies are included and skipped files are not.
            /// </summary>
            public int ChunkCallback(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc, List<File> files, List<long> fileids, IProgressCallback pcb = null)
                {
                var context = wc.DB;
                var events = pcb != null ? new CancellableFileSystemEvents(pcb) : new FileSystemEvents();
                int count = 0;
                foreach (var fi in files)
                    {
                    if (pcb != null && pcb.IsCanceled)
                        {
                        break;
                        }

                    // A file without a main image slot counts as a non-image.
                    var slot = StoreQueries.LoadMainImageSlotFromFileId(context, fi.FileId);
                    if (slot == null && onlyImages)
                        {
                        continue;
                        }

                    ICollection<string> catNames;
                    if (categorySubfolders)
                        {
                        // Categories come from the image slot when there is one, otherwise from
                        // the file. Ordering by category sort order and name, then by value sort
                        // order and value, makes the first row the primary category that Take(1)
                        // keeps.
                        IQueryable<ImageCategory> q = (slot != null ? context.Entry(slot).Collection(sl => sl.ImageCategories).Query() : context.Entry(fi).Collection(fi0 => fi0.Categories).Query()).WhereIsEnabledAndTop().OrderBy(ic => ic.CategoryValue.Category.SortOrder).ThenBy(ic => ic.CategoryValue.Category.Name).ThenBy(ic => ic.CategoryValue.SortOrder).ThenBy(ic => ic.CategoryValue.Value);
                        if (forcePrimaryCategory)
                            {
                            q = q.Take(1);
                            }

                        // Loads each entry's value and that value's category so the folder name
                        // can be built from them.
                        var cats = q.LazyForEach(ic =>
                            {
                            context.Entry(ic).Reference(x => x.CategoryValue).LoadIfNotLoaded();
                            context.Entry(ic.CategoryValue).Reference(x => x.Category).LoadIfNotLoaded();
                            })
                            .ToList();
                        if (cats.Count == 0)
                            {
                            // Files with no category are skipped unless IncludeNoCategory is set;
                            // then they all go to one shared "[NoCategory]" folder.
                            if (!includeNoCategory)
                                {
                                continue;
                                }

                            catNames = new[]
                                {
                                "[NoCategory]"
                                };
                            }
                        else
                            {
                            // Without the primary-only limit, a file is copied once into the
                            // folder of each of its categories.
                            catNames = cats.Select(ic => ic.CategoryValue.GetNonEmptyFileSystemSafeString()).ToList();
                            }
                        }
                    else
                        {
                        // A single null name sends the copy straight to the target folder, through
                        // the IsNullOrEmpty check below.
                        catNames = new string[1];
                        }

                    if (catNames.Any())
                        {
                        ++count;
                        var sourceFile = new DiskFile(fi.ToVfs().GetFileSystemPath());
                        foreach (var catName in catNames)
                            {
                            if (pcb != null && pcb.IsCanceled)
                                {
                                break;
                                }

                            var targetFolder = string.IsNullOrEmpty(catName) ? this.targetFolder : categoryFolders[catName];
                            // May swap the folder for its current chunk subfolder.
                            ApplyFilesPerFolderLimit(ref targetFolder);
                            UniqueNameCopy(sourceFile, targetFolder, events);
                            }
                        }
                    }

                return count;
                }

            /// <summary>
            /// Disposing the helpers gives each last chunk folder its final range name.
            /// </summary>
            void IDisposable.Dispose()
                {
                fileCounter?.Values.DisposeAll();
                }

            /// <summary>
            /// When the name is taken, a number goes before the extension: if "a.jpg" exists it
            /// tries "a(2).jpg", then "a(3).jpg", and so on.
            /// </summary>
            private void UniqueNameCopy(AbstractFile source, AbstractFolder target, FileSystemEvents events)
                {
                var targetWithoutExt = System.IO.Path.GetFileNameWithoutExtension(source.Name);
                var targetExt = System.IO.Path.GetExtension(source.Name);
                var targetFile = target.GetFile(source.Name);
                int suffix = 1;
                while (targetFile.Exists)
                    {
                    targetFile = target.GetFile(string.Format("{0}({1}){2}", targetWithoutExt, ++suffix, targetExt));
                    }

                try
                    {
                    source.CopyTo(events, null, targetFile, false);
                    }
                catch (OperationCanceledException)
                    {
                    if (targetFile.Exists)
                        {
                        targetFile.Delete();
                        }
                    }
                catch (Exception e)
                    {
                    // Other errors are recorded and logged and the export goes on, until the 101st
                    // failure throws a WarningException out of ChunkCallback.
                    FailedFiles.Add(Tuple.Create(source, targetFile, e));
                    logger.Warn(e, "{0} -> {1}", targetFile.FullName, e.Message);
                    if (FailedFiles.Count > 100)
                        {
                        throw new WarningException("Operation aborted because too much errors (>100)!");
                        }
                    }
                }

            /// <summary>
            /// Counts one more file for the folder and, once its helper has opened a chunk
            /// subfolder, redirects the copy there.
            /// </summary>
            private void ApplyFilesPerFolderLimit(ref AbstractFolder folder)
                {
                if (fileCounter == null)
                    {
                    return;
                    }

                var fpsh = fileCounter[folder];
                fpsh.IncreaseCounter();
                if (fpsh.CurrentSub != null)
                    {
                    folder = fpsh.CurrentSub;
                    }
                }

            private static readonly Logger logger = LogManager.GetCurrentClassLogger();
            private readonly AbstractFolder targetFolder;
            private readonly int filesPerFolder;
            private readonly bool onlyImages;
            private readonly bool categorySubfolders;
            private readonly bool forcePrimaryCategory;
            private readonly bool includeNoCategory;
            private readonly AutoConstructDictionary<AbstractFolder, FilesPerFolderHelper> fileCounter;
            private readonly AutoConstructDictionary<string, AbstractFolder> categoryFolders;
            }

        /// <summary>
        /// Splits a folder's files into subfolders named by their 1-based range, such as
        /// "1001..2000".
        /// </summary>
        private sealed class FilesPerFolderHelper : IDisposable
            {
            public FilesPerFolderHelper(AbstractFolder root, int filesPerFolder)
                {
                this.root = root;
                this.filesPerFolder = filesPerFolder;
                // Starting at -1 makes the first increment give index 0, which differs from
                // lastDiv's initial -1, so the first file already opens "1..N".
                counter = -1;
                lastDiv = -1;
                }

            public AbstractFolder CurrentSub => currentSub;
            private string CurrentSubNameFromStartStop => start + ".." + stop;

            public void IncreaseCounter()
                {
                // With filesPerFolder 1000, call 1 gives div 0 and creates "1..1000", call 1001
                // gives div 1 and creates "1001..2000", and call 2001 creates "2001..3000".
                int div = ++counter / filesPerFolder;
                if (div == lastDiv)
                    {
                    return;
                    }

                start = div * filesPerFolder + 1;
                stop = (div + 1) * filesPerFolder;
                currentSub = root.CreateFolder(CurrentSubNameFromStartStop);
                lastDiv = div;
                }

            void IDisposable.Dispose()
                {
                if (currentSub == null)
                    {
                    return;
                    }

                // Shrinks the last range to the files actually counted: after 1500 files counter
                // is 1499, so "1001..2000" becomes "1001..1500", unless a folder with that name
                // already exists.
                stop = counter + 1;
                var fn = CurrentSubNameFromStartStop;
                if (!root.GetFolder(fn).Exists)
                    {
                    currentSub.Name = fn;
                    }
                }

            private readonly AbstractFolder root;
            private readonly int filesPerFolder;
            private int counter;
            private int lastDiv;
            private int start;
            private int stop;
            private AbstractFolder currentSub;
            }

        /// <summary>
        /// Turns a cancel request into an OperationCanceledException raised during byte progress,
        /// which stops the running copy and is caught in UniqueNameCopy.
        /// </summary>
        private sealed class CancellableFileSystemEvents : FileSystemEvents
            {
            public CancellableFileSystemEvents([NotNull] IProgressCallback pcb)
                {
                if (pcb == null)
                    {
                    throw new ArgumentNullException("pcb");
                    }

                this.pcb = pcb;
                }

            protected override void OnByteProgression(object sender, ByteProgressionEventArgs e)
                {
                base.OnByteProgression(sender, e);
                if (pcb.IsCanceled)
                    {
                    throw new OperationCanceledException();
                    }
                }

            private readonly IProgressCallback pcb;
            }
        }
    }
