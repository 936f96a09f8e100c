/*
 * Stores each file in a folder derived from its content hash. The hash is written as base-54
 * digits: the first two characters name a level-1 folder, the third a level-2 folder, and the rest
 * a leaf folder holding a data file and a CSV info file of source references. At construction each
 * root (main first, then failovers) is checked or initialized, and every lookup or write builds
 * one candidate path per root in root order. Integration hashes the input if needed, picks a root,
 * places the data and updates the info rows. Enumeration walks all roots in lockstep by level-1
 * name, estimates totals from folders seen so far, and groups same-named leaf folders across
 * roots. Static routines upgrade older layouts in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Alphaleonis.Win32.Filesystem;
using CsvHelper;
using SolriNix.Common;
using SolriNix.Common.Hashing;
using SolriNix.Public.DoublePics.REST.Types.HashTree;
using SolriNix.VirtualFileSystem;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using JetBrains.Annotations;
using NLog;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;

namespace SolriNix.DoublePics.Core.Hashing {
    /// <summary>
    /// Holds the distinct roots, primary first; every instance member resolves paths against them,
    /// while hashing, name encoding and layout helpers are static.
    /// </summary>
    public class HashTreeStorage : IHashTreeStorage {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Digit alphabet ordered by digit value; position 0 also serves as the padding digit. The
        /// static constructor checks that every character is unique and encodes to one UTF-8 byte,
        /// and lookups go through Char.ToUpperInvariant.
        /// </summary>
        private const string Base54 = "!#$%&()+,-0123456789;=@[]^ABCDEFGHJKLMNoPqRSTUVWXYZ{}~";
        private static readonly BigInteger b54 = Base54.Length;
        /// <summary>
        /// Maps each upper-cased alphabet character to its digit value, so decoding and folder-name
        /// checks ignore letter case.
        /// </summary>
        private static readonly Dictionary<char, BigInteger> calcBackDict = new Dictionary<char, BigInteger>( Base54.Length );
        private static readonly Encoding encoding = Encoding.UTF8;
        /// <summary>
        /// UTF-8 byte-order mark, compared against the start of an info file so that record offsets
        /// skip it.
        /// </summary>
        private static readonly byte[] utf8Id = encoding.GetPreamble();
        private static readonly IHashGenerator hashGen = new Keccak512Generator();
        private static readonly Int32 hashSize = hashGen.Bits / 8;
        /// <summary>
        /// Number of base-54 digits needed for the largest hash value, ceil(log54(2^bits − 1)).
        /// CalcBase54 pads every name to this length, so all leaf names in one tree have the same
        /// length.
        /// </summary>
        private static readonly Int32 expectedChars = (Int32) Math.Ceiling( Math.Log( Math.Pow( 2, hashSize * 8 ) - 1, Base54.Length ) );
        /// <summary>
        /// Count of level-1 folders, 54 × 54 = 2916, used as the block count when estimating
        /// totals.
        /// </summary>
        private static readonly Int32 level1Count = Base54.Length * Base54.Length;
        private static readonly Char[] directorySeparatorChars = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        internal const string DataFilename = "data";
        internal const string InfoFilename = "info.csv";
        internal const string ManifestFilename = "HashTree.manifest";
        /// <summary>
        /// Layout version this code reads; roots whose manifest states another version are rejected
        /// until they are converted.
        /// </summary>
        private const int CodeVersion = 3;

        /// <summary>
        /// Distinct normalized roots in constructor order, with index 0 as the main root;
        /// sequential lookups try them in this order.
        /// </summary>
        private readonly String[] roots;

        /// <summary>
        /// Validates the alphabet once per process and fills the reverse map. If either check
        /// fails, the exception surfaces as a type initialization failure and the class is
        /// unusable.
        /// </summary>
        static HashTreeStorage() {
            if( new HashSet<Char>( Base54 ).Count != Base54.Length ) {
                throw new Exception( "duplicate char!" );
            }
            if( Encoding.UTF8.GetByteCount( Base54 ) != Base54.Length ) {
                throw new Exception( "UTF8 MISMATCH" );
            }
            for( Int32 i = 0; i < Base54.Length; i++ ) {
                calcBackDict.Add( Char.ToUpperInvariant( Base54[i] ), i );
            }
        }

        public HashTreeStorage( String mainRoot, params String[] failOverRoots ) : this( mainRoot, failOverRoots.AsEnumerable() ) {
        }

        /// <summary>
        /// Trailing separators are trimmed before duplicates are removed case-insensitively, so a
        /// path with and without a trailing separator counts as one root. Roots are initialized in
        /// parallel. A failing root is logged and removed only from allRoots; roots keeps every
        /// distinct entry. Construction throws only when every root failed, and the exception
        /// carries all their errors.
        /// </summary>
        public HashTreeStorage( string mainRoot, IEnumerable<string> failOverRoots ) {
            List<String> allRoots = new List<String>( Enumerable.Repeat( mainRoot, 1 )
                                                                .Concat( failOverRoots.EmptyIfNull() )
                                                                .Select( NormalizeRootPath )
                                                                .Distinct( StringComparer.OrdinalIgnoreCase ) );
            roots = allRoots.ToArray();
            List<Exception> errors = new List<Exception>( allRoots.Count );
            Parallel.ForEach( roots, root => {
                                         try {
                                             InitializeRoot( root );
                                         }
                                         catch( Exception ex ) {
                                             logger.Warn( ex, "defect root: {0}", root );
                                             // allRoots and errors are plain lists shared by the
                                             // parallel workers, so removals and additions are
                                             // serialized under this lock.
                                             lock( allRoots ) {
                                                 allRoots.Remove( root );
                                                 errors.Add( ex );
                                             }
                                         }
                                     } );
            if( allRoots.Count == 0 ) {
                throw new AggregateException( "All hash-tree roots are offline/missing!", errors );
            }
        }

        /// <summary>
        /// Creates any of the 2916 level-1 folders that are missing, then writes or checks the
        /// manifest. A root without a manifest is stamped version 2 when no level-1 folder had to
        /// be created. That marks an existing unmarked tree as the old layout, and the version
        /// check below then rejects it. Only a root that needed folders created is stamped with
        /// CodeVersion.
        /// </summary>
        private static void InitializeRoot( String root ) {
            HashSet<String> missingNames = new HashSet<String>( EnumerateAllFirstLevelRootNames(),
                                                                StringComparer.OrdinalIgnoreCase );
            missingNames.ExceptWith( Directory.EnumerateDirectories( root ).Select( Path.GetFileName ) );
            foreach( var missingName in missingNames ) {
                Directory.CreateDirectory( Path.Combine( root, missingName ) );
            }

            String manifestFile = Path.Combine( root, ManifestFilename );
            XElement hashTreeElement;
            if( !File.Exists( manifestFile ) ) {
                hashTreeElement = new XElement( "hashTree",
                                                new XAttribute( "version", missingNames.Count == 0 ? 2 : CodeVersion ),
                                                new XElement( "method", HashAcronym ),
                                                new XElement( "bits", hashGen.Bits ),
                                                new XElement( "base", Base54.Length ),
                                                new XElement( "chars", Base54 ),
                                                new XElement( "length", expectedChars ) );
                hashTreeElement.Save( manifestFile );
            }
            else {
                // An existing manifest is compared only on its root name, method and version; the
                // bits, base, chars and length elements are not checked.
                hashTreeElement = XElement.Load( manifestFile );
            }

            if( hashTreeElement.Name != "hashTree" ) {
                throw new InvalidDataException( $"Root element mismatch (expected 'hashTree' but found '{hashTreeElement.Name}')!" );
            }
            String methodEl = hashTreeElement.Element( "method" )?.Value;
            if( methodEl != HashAcronym ) {
                throw new InvalidDataException( $"Has method mismatch (expected '{HashAcronym}' but found '{methodEl}')!" );
            }
            var version = (Int32?) hashTreeElement.Attribute( "version" );
            if( version != CodeVersion ) {
                throw new InvalidDataException( $"Version mismatch (expected {CodeVersion} but found {version}). Use conversion routines for upgrade!" );
            }
        }

        /// <summary>
        /// Lists, for each level-1 name in alphabet order, the single-character level-2 folders of
        /// one root whose names decode to a digit, stored upper-cased. A long-running task scans
        /// directories and feeds an unbounded buffer. callback runs on that task before each pair
        /// is buffered, so callbacks can run ahead of what the caller has consumed. A level-1
        /// folder with no level-2 folders still yields a pair with an empty list.
        /// </summary>
        private static IEnumerable<KeyValuePair<String, List<Char>>> EnumerateLevel2Names( String root, Action<KeyValuePair<String, List<Char>>> callback ) {
            Boolean cancelled = false;
            BlockingCollection<KeyValuePair<String, List<Char>>> buffer = new BlockingCollection<KeyValuePair<String, List<Char>>>();
            Task task = Task.Factory.StartNew( () => {
                                                   Int32 count = 0;
                                                   try {
                                                       foreach( String subRootName in EnumerateAllFirstLevelRootNames() ) {
                                                           if( cancelled ) {
                                                               return;
                                                           }
                                                           String currentSubRoot = Path.Combine( root, subRootName );
                                                           List<Char> subNames = new List<Char>( Base54.Length );
                                                           foreach( String l2 in Directory.EnumerateDirectories( currentSubRoot ) ) {
                                                               String name = Path.GetFileName( l2 );
                                                               if( name.Length == 1 ) {
                                                                   Char c = Char.ToUpperInvariant( name[0] );
                                                                   if( calcBackDict.ContainsKey( c ) ) {
                                                                       subNames.Add( c );
                                                                   }
                                                               }
                                                           }
                                                           count += subNames.Count;
                                                           KeyValuePair<String, List<Char>> kv = new KeyValuePair<String, List<Char>>( subRootName,
                                                                                                                                        subNames );
                                                           callback( kv );
                                                           buffer.Add( kv );
                                                       }
                                                   }
                                                   finally {
                                                       // Completing in finally ends the consuming loop even
                                                       // when scanning throws; the scan's exception then
                                                       // surfaces from task.Wait in the consumer's finally.
                                                       buffer.CompleteAdding();
                                                   }
                                               },
                                               TaskCreationOptions.LongRunning );
            Boolean ok = false;
            try {
                foreach( KeyValuePair<String, List<Char>> kvp in buffer.GetConsumingEnumerable() ) {
                    yield return kvp;
                }
                ok = true;
            }
            finally {
                // If the caller stops early or the loop throws, ok stays false and the producer
                // stops at its next level-1 name. Wait keeps disposal from finishing while the
                // task still runs.
                cancelled |= !ok;
                task.Wait();
                task.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds the hash name from a leaf folder path by joining its last three segments:
        /// level-1 (two characters), level-2 (one) and leaf. For root\AB\C\rest it returns
        /// "ABCrest". At least four segments are required, so the root must contribute at least one
        /// segment.
        /// </summary>
        private static String GetBase54NameFromBasePath( String fullPath ) {
            String[] parts = fullPath.Split( directorySeparatorChars );
            Int32 last = parts.Length;
            if( last < 4 ) {
                throw new ArgumentException( $"Path '{fullPath}' got splitted in less than 4 segments! -> {String.Join( " | ", parts )}",
                                             nameof(fullPath) );
            }
            return parts[last - 3] + parts[last - 2] + parts[last - 1];
        }

        public static String HashAcronym => hashGen.Acronym;

        /// <summary>
        /// Turns a base-54 name back into hash bytes, reading the first character as the least
        /// significant digit, the same order CalcBase54 writes. Case is ignored, and an unknown
        /// character throws KeyNotFoundException. For "!#" the digits are 0 and 1, so sum = 0 + 1 ×
        /// 54 = 54, giving the single byte 0x36, which is then zero-padded to hashSize.
        /// </summary>
        internal static Byte[] RecalcHashBytes( IEnumerable<Char> base54 ) {
            BigInteger mult = 1;
            BigInteger sum = 0;
            foreach( Char c in base54 ) {
                BigInteger v = calcBackDict[Char.ToUpperInvariant( c )];
                sum += v * mult;
                mult *= b54;
            }
            Byte[] ret = sum.ToByteArray();
            if( ret.Length < hashSize ) {
                Array.Resize( ref ret, hashSize );
            }
            // BigInteger.ToByteArray appends a zero sign byte when the top byte has its high bit
            // set. That byte is dropped so a full-length hash comes back at exactly hashSize
            // bytes.
            if( ret.Length == hashSize + 1 ) {
                if( ret[ret.Length - 1] == 0 && ret[ret.Length - 2] > 127 ) {
                    Array.Resize( ref ret, hashSize );
                }
            }
            return ret;
        }

        /// <summary>
        /// Yields all 2916 two-character level-1 names in alphabet order, with the first character
        /// as the outer loop. The per-root scans and the lockstep walk rely on this fixed order to
        /// stay aligned.
        /// </summary>
        private static IEnumerable<String> EnumerateAllFirstLevelRootNames() {
            Char[] array = new Char[2];
            foreach( Char ch1 in Base54 ) {
                array[0] = ch1;
                foreach( Char ch2 in Base54 ) {
                    array[1] = ch2;
                    yield return new String( array );
                }
            }
        }

        private static String NormalizeRootPath( String path ) {
            return path.TrimEnd( directorySeparatorChars );
        }

        /// <summary>
        /// Writes a hash as expectedChars base-54 digits, least significant first. A zero byte is
        /// appended because the BigInteger constructor reads little-endian two's complement, and a
        /// set high bit in the last hash byte would otherwise make the value negative and skip the
        /// loop. The resize replaces only the local reference, so the caller's array is unchanged.
        /// A hash whose value is 55 gives 55 = 1 × 54 + 1, so the name starts "##" and the rest is
        /// padding.
        /// </summary>
        private static Char[] CalcBase54( Byte[] hash ) {
            if( hash.Length != hashSize ) {
                throw new ArgumentOutOfRangeException( nameof(hash), "byte count mismatch!" );
            }
            Array.Resize( ref hash, hash.Length + 1 );
            BigInteger val = new BigInteger( hash );
            Char[] chars = new Char[expectedChars];
            Int32 index = 0;
            while( val > 0 ) {
                val = BigInteger.DivRem( val, b54, out BigInteger rem );
                chars[index++] = Base54[(Int32) rem];
            }
            while( index < expectedChars ) {
                chars[index++] = Base54[0];
            }
            return chars;
        }

        public String PrimaryRoot => roots[0];

        /// <summary>
        /// Failover roots in the order they were passed, without duplicates of earlier roots.
        /// </summary>
        public IEnumerable<String> AdditionalRoots => roots.Skip( 1 );

        public static IHashGenerationRun CreateHashGenerationRun() {
            return hashGen.InitializeStreamTransform();
        }

        /// <summary>
        /// Treats a folder as a tree root when all 2916 level-1 names exist beneath it, compared
        /// case-insensitively. Extra folders and the manifest's presence or content do not matter.
        /// </summary>
        public static Boolean IsHashTreeRoot( String path ) {
            var di = new LongPathVfsFolder( path, null );
            if( !di.Exists ) {
                return false;
            }
            HashSet<String> l1Folders = new HashSet<String>( di.EnumerateFolders().Select( fo => fo.Name ), StringComparer.OrdinalIgnoreCase );
            return EnumerateAllFirstLevelRootNames().All( l1Folders.Contains );
        }

        /// <summary>
        /// Opens or creates an info file, creating its folder first, and retries until it succeeds.
        /// A writer shares only read and delete, so a second writer gets an IOException. The loop
        /// then waits up to 500 ms for any change to that file before trying again. IOExceptions
        /// carrying the one excluded HResult are not retried and propagate. The watcher is created
        /// on the first wait and disposed on every exit.
        /// </summary>
        private static FileStream OpenInfoFileStream( FileInfo fi, Boolean readOnly ) {
            fi.Directory.Create();
            FileSystemWatcher watcher = null;
            try {
                while( true ) {
                    try {
                        return fi.Open( FileMode.OpenOrCreate, readOnly ? FileAccess.Read : FileAccess.ReadWrite, readOnly ? FileShare.Read : FileShare.Read | FileShare.Delete );
                    }
                    catch( IOException x ) when( x.HResult != unchecked((Int32) 0x80070070) ) {
                        Stopwatch uhr = Stopwatch.StartNew();
                        if( watcher == null ) {
                            watcher = new FileSystemWatcher( fi.DirectoryName ) { Filter = fi.Name };
                        }
                        WaitForChangedResult changeResult = watcher.WaitForChanged( WatcherChangeTypes.All, 500 );
                        logger.Debug( "waited {0:n1} ms on {1}: {2}", uhr.Elapsed.TotalMilliseconds, fi, changeResult );
                    }
                }
            }
            finally {
                DisposableHelpers.DisposeAndSetNull( ref watcher );
            }
        }

        private static void WriteFileNameReferenceToInfoBlock( FileStream infoStream, HashStorageSourceReference reference ) {
            WriteFileNameReferenceToInfoBlock( infoStream, reference.FileName, reference.IntegrationCounter, reference.OnBehalfOfMachineName );
        }

        /// <summary>
        /// Adds increase to the counter of the first row whose file name matches, or appends a new
        /// row when none does. pos tracks the byte offset where each record starts, beginning after
        /// the byte-order mark when present. The new value is written at that offset as eight hex
        /// digits, so this relies on every row starting with an eight-character counter field. A
        /// counter of 5 raised by 1 becomes "00000006".
        /// </summary>
        private static void WriteFileNameReferenceToInfoBlock( FileStream infoStream, String fileName, Int32 increase, String onBehalfOfMachineName ) {
            // A stream shorter than the marker cannot carry it; otherwise its first bytes are
            // compared and the position is rewound for the parser.
            infoStream.Position = 0;
            Boolean hasUtf8Id = infoStream.Length >= utf8Id.Length;
            if( hasUtf8Id ) {
                var specialMarkerBytes = new Byte[utf8Id.Length];
                infoStream.Read( specialMarkerBytes, 0, specialMarkerBytes.Length );
                infoStream.Position = 0;
                hasUtf8Id = specialMarkerBytes.SequenceEqual( utf8Id );
            }
            // The reader leaves the stream open so it can be repositioned and written afterwards.
            using( var rdr = new StreamReader( infoStream, encoding, false, 32 * 1024, true ) ) {
                using( CsvParser raw = new CsvParser( rdr ) ) {
                    Int32 pos = hasUtf8Id ? utf8Id.Length : 0;
                    String[] data;
                    do {
                        data = raw.Read();
                        if( data != null ) {
                            var reader = new HashStorageSourceReference( data );
                            if( reader.FileName == fileName ) {
                                Int32 newValue = reader.IntegrationCounter + increase;
                                infoStream.Position = pos;
                                using( var wrt = new StreamWriter( infoStream, encoding, 2048, true ) ) {
                                    wrt.Write( newValue.ToString( "X8" ) );
                                    return;
                                }
                            }
                            else {
                                // Advancing by the UTF-8 byte count of the raw record text moves
                                // pos to where the next record begins.
                                pos += encoding.GetByteCount( raw.RawRecord );
                            }
                        }
                    }
                    while( data != null );
                }
            }
            // No row matched, so the new row goes after all existing bytes.
            infoStream.Seek( 0, SeekOrigin.End );
            using( var wrt = new StreamWriter( infoStream, encoding, 2048, true ) ) {
                using( CsvWriter csv = new CsvWriter( wrt ) ) {
                    HashStorageSourceReference.WriteNew( csv, increase, fileName, onBehalfOfMachineName );
                    csv.NextRecord();
                }
            }
        }

        /// <summary>
        /// Parses info rows lazily and leaves the stream open, so the caller keeps ownership and
        /// must finish enumerating before disposing the stream.
        /// </summary>
        private static IEnumerable<String[]> EnumerateInfoStreamRows( Stream infoStream ) {
            using( var reader = new StreamReader( infoStream, encoding, false, 32768, true ) ) {
                using( CsvParser csv = new CsvParser( reader ) ) {
                    String[] data;
                    while( (data = csv.Read()) != null ) {
                        yield return data;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the whole stream from position 0 into a file that must not yet exist (CreateNew).
        /// The flag named success is cleared only after the copy completes. If the copy throws
        /// after the target was created, the partial target is deleted and the exception still
        /// propagates. An existing target makes creation throw before deleteTarget is set, so that
        /// file is left untouched.
        /// </summary>
        private static void TryCopyStream( Stream sourceStream, String targetName ) {
            Boolean deleteTarget = false, success = true;
            try {
                using( FileStream fs = new FileStream( targetName, FileMode.CreateNew, FileAccess.Write, FileShare.None ) ) {
                    deleteTarget = true;
                    sourceStream.Position = 0;
                    sourceStream.CopyTo( fs, 1024 * 1024 );
                }
                success = false;
            }
            finally {
                if( success && deleteTarget && File.Exists( targetName ) ) {
                    File.Delete( targetName );
                }
            }
        }

        /// <summary>
        /// Upgrades a version-2 root to version 3. In version 2 each entry was an extensionless
        /// data file beside a same-named .info file in its level-2 folder; in version 3 it is a
        /// folder holding DataFilename and InfoFilename. The data file is first renamed to .data
        /// because a folder cannot be created under the name of an existing file. A data file
        /// without an info file throws; entries moved before that stay moved, and the manifest
        /// keeps version 2 because it is rewritten only at the end.
        /// </summary>
        public static void ConvertVersion2ToVersion3( String root ) {
            String manifestFile = Path.Combine( root, ManifestFilename );
            XElement hashTreeElement = XElement.Load( manifestFile );
            XAttribute versionAttribute = hashTreeElement.Attribute( "version" );
            if( versionAttribute?.Value != "2" ) {
                throw new ArgumentException( "Not a V2 storage!", nameof(root) );
            }
            foreach( DirectoryInfo l2CharFolder in EnumerateAllFirstLevelRootNames().Select( l1 => new DirectoryInfo( Path.Combine( root, l1 ) ) ).SelectMany( l1 => l1.EnumerateDirectories() ) ) {
                foreach( FileInfo df in l2CharFolder.EnumerateFiles().Where( f => f.Extension == String.Empty ) ) {
                    String dfPath = df.FullName;
                    String ifPath = Path.ChangeExtension( dfPath, ".info" );
                    if( !File.Exists( ifPath ) ) {
                        throw new FileNotFoundException( $"Info file does not exist for data file '{dfPath}'!", ifPath );
                    }
                    String temp = Path.ChangeExtension( dfPath, ".data" );
                    File.Move( dfPath, temp );
                    Directory.CreateDirectory( dfPath );
                    File.Move( temp, Path.Combine( dfPath, DataFilename ) );
                    File.Move( ifPath, Path.Combine( dfPath, InfoFilename ) );
                }
            }
            versionAttribute.Value = "3";
            hashTreeElement.Save( manifestFile );
        }

        /// <summary>
        /// Upgrades a version-1 root, whose one-character top folders held two-character
        /// subfolders, by moving each subfolder X\YZ to XY\Z and then deleting the emptied top
        /// folder. Only top folders named by a single alphabet character are visited. A subfolder
        /// name of any other length throws NotSupportedException. The manifest is not changed here.
        /// </summary>
        public static void ConvertVersion1ToVersion2( String root ) {
            foreach( DirectoryInfo subDir in Base54.
                                            Select( c => new DirectoryInfo( Path.Combine( root, c.ToString() ) ) ).
                                            Where( di => di.Exists ) ) {
                foreach( DirectoryInfo l2SubDir in subDir.EnumerateDirectories() ) {
                    if( l2SubDir.Name.Length != 2 ) {
                        throw new NotSupportedException( "only 2-char-names expected here: " + l2SubDir );
                    }
                    l2SubDir.MoveTo( Path.Combine( root, subDir.Name + l2SubDir.Name[0], l2SubDir.Name.Substring( 1 ) ) );
                }
                subDir.Delete();
            }
        }

        /// <summary>
        /// Rewinds the stream and hashes it to the end in 80 KiB reads, so the stream must be
        /// seekable and ends positioned at its end.
        /// </summary>
        public static Byte[] CalculateHash( Stream stream ) {
            stream.Position = 0;
            using( var ghr = CreateHashGenerationRun() ) {
                Byte[] data = new Byte[80 * 1024];
                while( true ) {
                    Int32 read = stream.Read( data, 0, data.Length );
                    if( read <= 0 ) {
                        return ghr.GetStreamResultHash();
                    }
                    ghr.StreamTransformBlock( data, read );
                }
            }
        }

        #region enumerating contents

        /// <summary>
        /// Merges the level-2 characters of one level-1 name as each root reports them. Counter
        /// starts at 1 for the report that created the entry, so the set is complete once Counter
        /// reaches the number of roots.
        /// </summary>
        private sealed class CharHashSetWithCounter {
            private readonly HashSet<Char> hs;

            public CharHashSetWithCounter( List<Char> start ) {
                this.hs = new HashSet<Char>( start );
            }

            public Int32 ValueCount => hs.Count;

            public CharHashSetWithCounter Add( List<Char> addition ) {
                hs.UnionWith( addition );
                this.Counter++;
                return this;
            }

            public Int32 Counter { get; private set; } = 1;
        }

        /// <summary>
        /// Walks all roots in lockstep by level-1 name. For each name it yields the level-2
        /// characters present in any root, each grouped with the roots that have it. Each root gets
        /// its own background scan, and their callbacks merge results in dict. Once all roots have
        /// reported a name, its distinct level-2 count is added to progress and expectedTotalUpdate
        /// receives a new estimate of total level-2 blocks.
        /// </summary>
        private IEnumerable<KeyValuePair<String, List<IGrouping<Char, String>>>> EnumerateLevel1Statistics( Action<Double> expectedTotalUpdate ) {
            Int32 workerCount = roots.Length;
            Int32 blockCount = 0, progress = 0, yieldCount = 0;
            Func<CharHashSetWithCounter, CharHashSetWithCounter> updateExpectedTotalIfDone = hs => {
                                                                                                 if( hs.Counter < workerCount ) { // not done yet
                                                                                                     return hs;
                                                                                                 }
                                                                                                 progress += hs.ValueCount;
                                                                                                 // The estimate is remaining blocks times the average
                                                                                                 // so far, plus what was seen. After 10 complete
                                                                                                 // names with 30 level-2 folders, avg = 3 and etv =
                                                                                                 // (2916 − 10) × 3 + 30 = 8748.
                                                                                                 Double avg = ((Double) progress / ++blockCount);
                                                                                                 Double etv = (level1Count - blockCount) * avg + progress;
                                                                                                 expectedTotalUpdate( etv );
                                                                                                 // Storing null marks the name as fully counted; the
                                                                                                 // check after the loop requires every entry to have
                                                                                                 // reached this state.
                                                                                                 return null;
                                                                                             };
            ConcurrentDictionary<String, CharHashSetWithCounter> dict = new ConcurrentDictionary<String, CharHashSetWithCounter>();
            Action<KeyValuePair<String, List<Char>>> addEnumeratedResult = kv => {
                                                                               lock( dict ) {
                                                                                   dict.AddOrUpdate( kv.Key,
                                                                                                     _ => updateExpectedTotalIfDone( new CharHashSetWithCounter( kv.Value ) ),
                                                                                                     ( key, hs ) => updateExpectedTotalIfDone( hs.Add( kv.Value ) ) );
                                                                               }
                                                                           };
            IEnumerator<KeyValuePair<String, List<Char>>>[] enumerators = new IEnumerator<KeyValuePair<String, List<Char>>>[workerCount];
            for( int i = 0; i < workerCount; i++ ) {
                enumerators[i] = EnumerateLevel2Names( roots[i], addEnumeratedResult ).GetEnumerator();
            }
            try {
                KeyValuePair<String, List<Char>>[] data = new KeyValuePair<String, List<Char>>[workerCount];
                using( IEnumerator<String> subRootIt = EnumerateAllFirstLevelRootNames().GetEnumerator() ) {
                    while( subRootIt.MoveNext() ) {
                        String sub = subRootIt.Current;
                        // Every scan produces names in the same alphabet order, so advancing each
                        // once must land all of them on sub. An enumerator that ends early, as
                        // when its scan stopped, throws here.
                        if( !enumerators.All( e => e.MoveNext() ) ) {
                            throw new Exception( "MoveNext failed" );
                        }
                        for( int i = 0; i < workerCount; i++ ) {
                            data[i] = enumerators[i].Current;
                        }
                        if( !data.All( x => x.Key == sub ) ) {
                            throw new Exception( "Key state failed (not all enumerators at expected place)!" );
                        }
                        // Pairs each root with its level-2 list, flattens to (root, character)
                        // entries and groups by character. A level-2 folder present in two roots
                        // therefore becomes one group listing both roots.
                        IEnumerable<IGrouping<Char, String>> eval = data.
                                                                    Select( ( t, i ) => new {
                                                                                                Level2 = t.Value,
                                                                                                Root = roots[i]
                                                                                            } ).
                                                                    SelectMany( result => result.Level2,
                                                                                ( result, c ) => new {
                                                                                                        result,
                                                                                                        c
                                                                                                    } ).
                                                                    GroupBy( b => b.c,
                                                                             b => b.result.Root );
                        List<IGrouping<Char, String>> list = new List<IGrouping<Char, String>>( Base54.Length );
                        list.AddRange( eval );
                        yieldCount += list.Count;
                        yield return new KeyValuePair<String, List<IGrouping<Char, String>>>( sub, list );
                    }
                }
                if( enumerators.Any( e => e.MoveNext() ) ) {
                    throw new Exception( "Not all enumerators got empty!" );
                }
                if( !dict.All( kv => kv.Value == null ) ) {
                    throw new Exception( "Not all CharHashSetWithCounters got NULL!" );
                }
            }
            finally {
                // Disposing the enumerators runs their finally blocks, which stop the background
                // scans and wait for them, also when the caller abandons this sequence early.
                DisposableHelpers.DisposeAll( enumerators );
            }
        }

        /// <summary>
        /// percent is a fraction of the estimated block count, expectedTotalFiles a rounded
        /// projection, filesPerBlock the running average of names per block, and blockUsagePercent
        /// the estimated share of all possible level-2 blocks.
        /// </summary>
        public delegate void ProgressEvent( Double percent, Int64 expectedTotalFiles, Double filesPerBlock, Double blockUsagePercent );

        /// <summary>
        /// Yields every stored entry once per distinct leaf name. A name found in one root gives
        /// its HashStorageFile; a name found in several roots gives a HashStorageFileGroup. Each
        /// block is one level-2 path read in every root that has it. With degreeOfParallelism above
        /// 1, blocks are read in parallel and merged unbuffered, so block order is not kept.
        /// </summary>
        public IEnumerable<HashStorageFileBase> EnumerateContents( ProgressEvent notifier = null, Int32 degreeOfParallelism = 2 ) {
            Int32 n = 0;
            Int64 total = 0;
            Int32 expectedBlockCount = level1Count * Base54.Length;
            // Until the first level-1 name is complete, the estimate is every possible level-2
            // block, 54³ = 157464. The statistics callback then replaces it from a scanning
            // thread.
            Double eT = expectedBlockCount;

            // Leaf entries are folders without an extension; other folders in a level-2 folder are
            // skipped.
            Func<DirectoryInfo, Boolean> emptyExtensionFilter = fi => fi.Extension == String.Empty;
            Func<DirectoryInfo, String> keySelector = di => di.Name;
            Func<DirectoryInfo, HashStorageFile> valueSelector = HashStorageFile.Create;

            StringComparer outerKeyComparer = StringComparer.OrdinalIgnoreCase;
            IEnumerable<KeyValuePair<String, IGrouping<Char, String>>> blocks = EnumerateLevel1Statistics( newTotal => eT = newTotal ).
                                                                                SelectMany( kv => kv.Value,
                                                                                            ( kv, value ) =>
                                                                                            new KeyValuePair<String, IGrouping<Char, String>>( kv.Key, value ) );
            Func<KeyValuePair<String, IGrouping<Char, String>>, ILookup<String, HashStorageFile>> lookupBlock = kv => {
                                                                                                                    IGrouping<Char, String> c = kv.Value;
                                                                                                                    String relativePath = kv.Key + Path.DirectorySeparatorChar + c.Key;
                                                                                                                    return c.
                                                                                                                        SelectMany( root => new DirectoryInfo( Path.Combine( root,
                                                                                                                                                                             relativePath ) ).
                                                                                                                                                EnumerateDirectories() ).
                                                                                                                        Where( emptyExtensionFilter ).
                                                                                                                        ToLookup( keySelector, valueSelector, outerKeyComparer );
                                                                                                                };
            IEnumerable<ILookup<String, HashStorageFile>> lookups = degreeOfParallelism <= 1
                                                                        ? blocks.Select( lookupBlock )
                                                                        : blocks.AsParallel().
                                                                                 WithDegreeOfParallelism( degreeOfParallelism ).
                                                                                 WithExecutionMode( ParallelExecutionMode.ForceParallelism ).
                                                                                 WithMergeOptions( ParallelMergeOptions.NotBuffered ).
                                                                                 Select( lookupBlock );
            foreach( ILookup<String, HashStorageFile> items in lookups ) {
                if( notifier != null ) {
                    n++;
                    // ILookup.Count is the number of distinct keys, so total counts leaf names,
                    // not copies across roots.
                    total += items.Count;
                    Double percent = n / eT;
                    // roundOff coarsens the projection early on. At percent 0.1, (0.15 × 4) rounds
                    // up to 1 and roundOff = 10^4. At 0.5 it is 10^2. At 1.0, (1.05 × 4) rounds up
                    // to 5 and roundOff = 1.
                    Int32 roundOff = (Int32) Math.Pow( 10, 5 - Math.Ceiling( (percent + 0.05) * 4 ) );
                    Double filesPerBlock = (Double) total / n;
                    // The projection is filesPerBlock times the estimated blocks, rounded to a
                    // multiple of roundOff. For example, 12.4 × 8748 = 108475.2, which becomes
                    // 108500 with roundOff 100.
                    Int64 expectedTotalFiles = (Int64) Math.Round( filesPerBlock * eT / roundOff, 0, MidpointRounding.AwayFromZero ) * roundOff;
                    notifier( percent, expectedTotalFiles, filesPerBlock, eT / expectedBlockCount );
                }
                foreach( IGrouping<String, HashStorageFile> item in items ) {
                    // A key with one entry yields that entry directly; more entries mean the same
                    // name is stored under several roots.
                    if( item.Count() <= 1 ) {
                        yield return item.Single();
                    }
                    else {
                        yield return new HashStorageFileGroup( item );
                    }
                }
            }
        }

        #endregion

        #region storage related misc functionality

        /// <summary>
        /// Explicit interface implementation that forwards to the public method, which returns the
        /// concrete type.
        /// </summary>
        IHashStorageFile IHashTreeStorage.IntegrateAndReturnStorageLocation( StreamWithVfsSource input, Boolean move, ref Byte[] hash,
                                                                             params HashStorageSourceReference[] references ) {
            return IntegrateAndReturnStorageLocation( input, move, ref hash, references );
        }

        /// <summary>
        /// Stores input under its hash, records its source, and returns the entry's folder. When
        /// hash is null it is computed from the whole stream and handed back through ref. Roots are
        /// tried one at a time, preferring one whose info file already exists and otherwise the
        /// earliest remaining root. An IOException moves on to the next candidate, and an
        /// AggregateException of all errors is thrown only when every root failed.
        /// </summary>
        public HashStorageFileBase IntegrateAndReturnStorageLocation( StreamWithVfsSource input, Boolean move, ref Byte[] hash,
                                                                      params HashStorageSourceReference[] references ) {
            if( hash == null ) {
                hash = CalculateHash( input );
            }
            Char[] base54 = CalcBase54( hash );
            String[] baseFolders = GetBaseFolderNames( base54 );

            List<FileInfo> infoFiles = new List<FileInfo>( baseFolders.Length );
            List<IOException> errors = new List<IOException>( baseFolders.Length );
            infoFiles.AddRange( baseFolders.Select( baseName => new FileInfo( Path.Combine( baseName, InfoFilename ) ) ) );
            while( infoFiles.Count > 0 ) {
                FileInfo infoFile = infoFiles.FirstOrDefault( fi => fi.Exists ) ?? infoFiles.First();
                infoFiles.Remove( infoFile );
                try {
                    using( FileStream info = OpenInfoFileStream( infoFile, false ) ) {
                        String dataFileName = Path.Combine( infoFile.DirectoryName, DataFilename );
                        // An empty info file has no tracked references, usually because this
                        // attempt just created it. It is deleted again unless the attempt reaches
                        // the return, so failed attempts leave no empty info files behind.
                        Boolean deleteInfoFile = info.Length == 0;
                        try {
                            LongPathVfsFile dataFile = new LongPathVfsFile( dataFileName, null );
                            // A data file paired with an empty info file is re-hashed and deleted
                            // on mismatch, so it is replaced below rather than treated as the
                            // existing copy.
                            if( dataFile.Exists && info.Length == 0 ) {
                                DeleteDataFileIfWrongHash( dataFile, hash );
                            }
                            if( dataFile.Exists ) {
                                // exists already
                                if( dataFile.Size != input.Length ) {
                                    throw new InvalidDataException( "Congrats, you found a hash collision or a corrupted file:\r\n" + dataFile +
                                                                    "\r\nexisting file (above) has " + dataFile.Size + " bytes but incoming file (below) has " +
                                                                    input.Length + " bytes:\r\n" + input.Source );
                                }
                                if( move ) {
                                    input.Source.Delete();
                                }
                            }
                            else {
                                // A source with a real file-system path that is not a reparse
                                // point is moved; other sources are copied, then deleted when move
                                // is set.
                                if( move && input.Source.HasFileSystemPath && !input.Source.IsReparsePoint ) {
                                    File.Move( input.Source.GetFileSystemPath(), dataFileName );
                                }
                                else {
                                    TryCopyStream( input, dataFileName );
                                    if( move ) {
                                        input.Source.Delete();
                                    }
                                }
                            }
                            // Without explicit references, the source name is recorded with an
                            // increase of 1.
                            if( references != null && references.Length > 0 ) {
                                foreach( HashStorageSourceReference reference in references ) {
                                    WriteFileNameReferenceToInfoBlock( info, reference );
                                }
                            }
                            else {
                                WriteFileNameReferenceToInfoBlock( info, input.Source.Name, 1, null );
                            }
                            deleteInfoFile = false;
                            return HashStorageFile.Create( infoFile.Directory );
                        }
                        finally {
                            if( deleteInfoFile ) {
                                infoFile.Delete();
                            }
                        }
                    }
                }
                catch( IOException x ) {
                    errors.Add( x );
                }
            }
            throw new AggregateException( "All roots (main + failovers) failed!", errors );
        }

        /// <summary>
        /// Returns false when the stored data still hashes to expectedHash. Otherwise it deletes
        /// the data and refreshes dataFile, so the caller's next Exists check sees the deletion.
        /// </summary>
        private Boolean DeleteDataFileIfWrongHash( IVfsFile dataFile, Byte[] expectedHash ) {
            Byte[] opHash;
            using( var fs = dataFile.OpenRead( FileShare.Read, false ) ) {
                opHash = HashTreeStorage.CalculateHash( fs );
            }
            if( expectedHash.SequenceEqual( opHash ) ) {
                return false;
            }
            logger.Warn( "deleting because wrong hash (and empty info file = no tracked references): {0}", dataFile );
            dataFile.Delete();
            dataFile.Refresh();
            return true;
        }

        /// <summary>
        /// Returns the data-file path inside a candidate leaf folder that exists in some root, or
        /// null when none exists; the data file itself is not checked.
        /// </summary>
        [CanBeNull]
        public String GetStorageFileName( [NotNull] Byte[] hash ) {
            if( hash == null ) {
                throw new ArgumentNullException( nameof(hash) );
            }
            Char[] base54 = CalcBase54( hash );
            String baseFolder = GetBaseFolder( base54 );
            return baseFolder == null ? null : Path.Combine( baseFolder, DataFilename );
        }

        [CanBeNull]
        IHashStorageFile IHashTreeStorage.GetStorageFile( [NotNull] Byte[] hash ) {
            return GetStorageFile( hash );
        }

        [CanBeNull]
        public HashStorageFileBase GetStorageFile( [NotNull] Byte[] hash ) {
            if( hash == null ) {
                throw new ArgumentNullException( nameof(hash) );
            }
            String f = GetBaseFolder( hash );
            return f == null ? null : HashStorageFile.Create( new DirectoryInfo( f ) );
        }

        /// <summary>
        /// base54Name is used as given, so it needs at least three characters; shorter names make
        /// the String constructor in GetBaseFolderNames throw ArgumentOutOfRangeException.
        /// </summary>
        public HashStorageFileBase GetStorageFile( [NotNull] String base54Name ) {
            if( base54Name == null ) {
                throw new ArgumentNullException( nameof(base54Name) );
            }
            String f = GetBaseFolder( base54Name.ToArray() );
            return f == null ? null : HashStorageFile.Create( new DirectoryInfo( f ) );
        }

        private String GetBaseFolder( [NotNull] Byte[] hash ) {
            if( hash == null ) {
                throw new ArgumentNullException( nameof(hash) );
            }
            Char[] base54 = CalcBase54( hash );
            return GetBaseFolder( base54 );
        }

        private String GetBaseFolder( Char[] base54 ) {
            String[] candidateNames = GetBaseFolderNames( base54 );
            Func<String, Boolean> directoryExistsFilter = Directory.Exists;
            // With several roots, the existence checks for the candidates run in parallel.
            return roots.Length <= 1 ? candidateNames.FirstOrDefault( directoryExistsFilter ) : candidateNames.AsParallel().WithMergeOptions( ParallelMergeOptions.NotBuffered ).FirstOrDefault( directoryExistsFilter );
        }

        /// <summary>
        /// Splits a name into level-1 (first two characters), level-2 (third) and leaf (the rest)
        /// and builds that path under every root in root order. For "ABCDEF" under root R this
        /// gives R\AB\C\DEF.
        /// </summary>
        private String[] GetBaseFolderNames( Char[] base54 ) {
            String l1 = new String( base54, 0, 2 );
            String l2 = new String( base54, 2, 1 );
            String l3 = new String( base54, 3, base54.Length - 3 );
            String[] candidateNames = new String[roots.Length];
            for( int i = 0; i < candidateNames.Length; i++ ) {
                String root = roots[i];
                candidateNames[i] = Path.Combine( root, l1, l2, l3 );
            }
            return candidateNames;
        }

        #endregion

        /// <summary>
        /// Entry at one existing leaf folder; every read or write of its info file goes through the
        /// retrying static opener.
        /// </summary>
        private sealed class HashStorageFile : HashStorageFileBase {
            private IHashTreeSourceReference[] references;

            private HashStorageFile( DirectoryInfo baseFolder ) {
                BaseFolderPath = baseFolder.FullName;
            }

            public override String BaseFolderPath { get; }

            public override String Base54Name => GetBase54NameFromBasePath( BaseFolderPath );

            /// <summary>
            /// Rows are read once and cached for the object's lifetime; AddToReferences writes only
            /// to the file and leaves the cached array as it was.
            /// </summary>
            public override IHashTreeSourceReference[] References {
                get {
                    if( references != null ) {
                        return references;
                    }
                    using( var fsRead = OpenInfoFileStream( true ) ) {
                        return references = EnumerateInfoStreamRows( fsRead ).Select( HashStorageSourceReference.CreatorDelegate ).ToArray<IHashTreeSourceReference>();
                    }
                }
            }

            public override void AddToReferences( HashStorageSourceReference reference ) {
                using( FileStream infoStream = OpenInfoFileStream( false ) ) {
                    WriteFileNameReferenceToInfoBlock( infoStream, reference );
                }
            }

            /// <summary>
            /// Returns null when the folder does not exist, so lookups for an absent hash yield
            /// null rather than an entry.
            /// </summary>
            internal static HashStorageFile Create( DirectoryInfo baseFolder ) {
                return baseFolder.Exists ? new HashStorageFile( baseFolder ) : null;
            }

            private FileStream OpenInfoFileStream( Boolean readOnly ) {
                return HashTreeStorage.OpenInfoFileStream( new FileInfo( Path.Combine( this.BaseFolderPath, InfoFilename ) ), readOnly );
            }
        }
    }
}
