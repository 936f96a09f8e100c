/*
 * Supplies one shared set of WPF commands for a file item: reveal it in Windows Explorer, open it
 * with the default application, and save a copy. Each command pairs an execute method with a
 * can-execute check through DirectCommand. Opening uses the file's real path when its virtual file
 * system source has one and the stream may be left undisposed. Otherwise the content is first
 * copied to a temporary file under a cancellable progress display, and that file is started.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.VirtualFileSystem;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.AppState.Commands
{
   public sealed class FileCommands
   {
      /// <summary>
      /// Keys for anonymous usage tracking.
      /// </summary>
      private enum FileCmd
      {
         FocusInWindowsExplorer,
         OpenWithDefaultApp
      }

      internal static readonly FileCommands Singleton = new FileCommands();

      private FileCommands()
      { }

      public ICommand FocusInWindowsExplorer { get; } =
         DirectCommand.Create<FileInformationBase>( DoFocusInWindowsExplorer, CanFocusInWindowsExplorer );

      public ICommand OpenWithDefaultApp { get; } =
         DirectCommand.Create<FileInformationBase>( DoOpenWithDefaultApp, CanOpenWithDefaultApp );

      /// <summary>
      /// Save as shares the open check, so it is enabled only when a stream can be obtained.
      /// </summary>
      public ICommand SaveAs { get; } =
         DirectCommand.Create<FileInformationBase>( DoSaveAs, CanOpenWithDefaultApp );

      private static bool CanOpenWithDefaultApp( FileInformationBase fi )
      {
         bool disposeMayBeIgnored;
         Exception streamException;
         // Opens a stream only to test it and disposes it at once, so every check costs one open.
         using( StreamWithVfsSource stream = fi.GetStreamAndPath( false, out disposeMayBeIgnored, out streamException, false ) )
            return stream != null;
      }

      private static void DoOpenWithDefaultApp( FileInformationBase fi )
      {
         string target;
         bool disposeMayBeIgnored;
         Exception streamException;
         using( StreamWithVfsSource stream = fi.GetStreamAndPath( false, out disposeMayBeIgnored, out streamException, false ) )
         {
            if( stream == null )
               throw new WarningException( "Lost!" );
            IVfsFile vfsSource = stream.Source;
            // The copy runs while the stream is still open; the process starts only after the
            // stream is closed.
            target = (disposeMayBeIgnored && vfsSource.HasFileSystemPath)
               ? vfsSource.GetFileSystemPath()
               : CopyToTempFile( stream, Path.GetExtension( fi.NormalizedName ), fi.AppState );
            // A null or empty target means the copy did not succeed, so nothing is started.
            if( string.IsNullOrEmpty( target ) )
               return;
         }
         try
         {
            // Process.Start can return null when no new process is started, hence process?.Id.
            using( Process process = Process.Start( target ) )
               AnonymousAppUsageCollector.Track( FileCmd.OpenWithDefaultApp, 1,
                  "{0}", process?.Id );
         }
         catch( Win32Exception win32Exception )
         {
            throw new WarningException( string.Format( "Opening file '{0}' failed with:\r\n{1}",
                  target,
                  win32Exception.Message ),
               win32Exception );
         }
      }

      private static void DoSaveAs( FileInformationBase fi )
      {
         AppState appState = fi.AppState;
         string target = appState.UserFeedback.SaveFileDialog( "Select target folder",
            Path.GetExtension( fi.NormalizedName ),
            fi.NormalizedName );
         // A blank dialog result ends the command without copying.
         if( string.IsNullOrWhiteSpace( target ) )
            return;

         bool disposeMayBeIgnored;
         Exception streamException;
         using( StreamWithVfsSource stream = fi.GetStreamAndPath( false, out disposeMayBeIgnored, out streamException, false ) )

            CopyToFile( stream, target, appState );
      }

      private static bool CanFocusInWindowsExplorer( FileInformationBase fi )
      {
         IVfsFile file = fi?.FullPath;
         return file != null
            && file.HasFileSystemPath
            && file.Exists;
      }

      private static void DoFocusInWindowsExplorer( FileInformationBase fi )
      {
         var file = new FileInfo( fi.FullPath.GetFileSystemPath() );
         AnonymousAppUsageCollector.TrackFeatureUse( FileCmd.FocusInWindowsExplorer );
         FileSystemTools.OpenInExplorerPreselected( file );
      }

      private static string CopyToTempFile( IVfsFile source, string extension, AppState appState )
      {
         using( StreamWithVfsSource stream = source.OpenRead() )
            return CopyToTempFile( stream, extension, appState );
      }

      private static string CopyToTempFile( Stream sourceStream, string extension, AppState appState )
      {
         // GetTempFileName creates a zero-byte file with a unique name. The copy goes to a sibling
         // file with the wanted extension, so tmpA1.tmp becomes tmpA1.jpg. The placeholder is
         // deleted in finally unless it is the target itself, as for a .tmp extension.
         string tempFile = Path.GetTempFileName();
         string target = null;
         try
         {
            target = Path.ChangeExtension( tempFile, extension );
            if( CopyToFile( sourceStream, target, appState ) )
               return target;

            // A failed copy may leave a partial file, which is removed before returning null.
            if( File.Exists( target ) )
               File.Delete( target );
            return null;
         }
         finally
         {
            if( !string.Equals( target, tempFile, StringComparison.OrdinalIgnoreCase ) )
               File.Delete( tempFile );
         }
      }

      private static bool CopyToFile( Stream sourceStream, string target, AppState appState )
      {
         // The result is whatever RunWithProgress reports; CopyToTempFile treats true as success.
         return appState.UserFeedback.RunWithProgress( ( IProgressCallback pcb ) =>
         {
            using( CancellationTokenSource cts = new CancellationTokenSource() )
            {
               EventHandler cancelHandler = ( sender, args ) => { cts.Cancel(); };
               try
               {
                  // Cancelling the progress display cancels the token and so the copy. The handler
                  // is removed in finally so the callback keeps no reference to it.
                  pcb.Canceled += cancelHandler;
                  using( FileStream targetStream = File.Create( target ) )
                  {
                     // Copies in 64 KiB (65,536 byte) chunks and blocks until done; a cancelled
                     // copy surfaces from Wait as an AggregateException.
                     sourceStream.CopyToAsync( targetStream, 64 * 1024, cts.Token ).Wait();
                  }
               }
               finally
               {
                  pcb.Canceled -= cancelHandler;
               }
            }
         }, "copying to temp file" );
      }
   }
}
