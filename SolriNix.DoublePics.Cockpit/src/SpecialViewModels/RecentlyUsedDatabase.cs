/*
 * Wraps one database file path for a recent-files list and exposes its name, its folder, a live
 * existence check and a command that reopens it.
 */
using System.IO;
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.Cockpit.SpecialViewModels
{
    public sealed class RecentlyUsedDatabase 
	{
		private readonly FileInfo file;

		public RecentlyUsedDatabase( string fileName )
		{
			file         = new FileInfo( fileName );
		}

		/// <summary>
		/// Each read builds a new command, which can execute only while the licence is valid or in
		/// evaluation.
		/// </summary>
		public ICommand OpenCommand =>
			new DirectCommand(                                          
			( _ ) =>
				{
					App.CurrentApp.OpenExistingDb( file.FullName );
				} ,
	        ( param ) => LicenseInformation.Default.LicenseIsValidOrEval );

		public string Name => file.Name;  

        public string DirectoryName => file.DirectoryName;

		public bool Exists
		{
			get
			{
				// Refresh re-reads the file state, so a file deleted after construction reports
				// false.
				file.Refresh();
				return file.Exists;
			}
		}
	}
}
