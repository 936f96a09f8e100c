/*
 * Drives the dongle selection window. It lists dongles from a provider query that is run again on
 * each refresh, and tries to keep the current selection across a refresh. The select command is
 * enabled only while a dongle is selected. It either passes the dongle to a caller's handler or
 * writes that dongle's request XML to a file the user picks, then runs a checker tool on the file
 * when that tool is present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using SolriNix.Common;
using JetBrains.Annotations;
using System.Windows;
using SolriNix.Common.WMI;

namespace SolriNix.WPF.Controls
{
	/// <seealso cref="SolriNix.Common.PureNotifyPropertyChangedBase" />
	internal class DongleSelectorContext : PureNotifyPropertyChangedBase
	{
		private readonly ILicenseInformationProvider license;
		private readonly DongleSelector owner;
		private readonly DirectCommand refreshCommand;
		private readonly DirectCommand selectCommand;
		private readonly IEnumerable<IDongleInfo> query;

		//query.ToList() of query executes a query against the state of the system at the time of the execution.
		//If we want to refresh the list later, we have to rexecute this query.
		//Therefor we need a variable storing the query from the system and a seperate variable containing the list of it.
		//when we need to refresh we set the query variable to the result of the query.
		//when we need the list we check if it is already created and use it or create it otherwise.
		private ICollection<IDongleInfo> list;

		private IDongleInfo selectedDongle;

		internal DongleSelectorContext([NotNull] ILicenseInformationProvider license, DongleSelector owner, Action<IDongleInfo> selectionHandler)
		{
			this.license = license;
			this.owner = owner;
			query = license.GetDongleQuery();

			this.refreshCommand = new DirectCommand(DoRefresh);
			// A caller's handler gets the current SelectedDongle and skips the save dialog
			// entirely; both paths still wait for CanExecuteSelect.
			var selHandler = selectionHandler == null ? (Action<object>) ExecuteSelect : (o => selectionHandler(this.SelectedDongle));

			this.selectCommand = new DirectCommand(selHandler, CanExecuteSelect);
		}

		public DirectCommand RefreshCommand => this.refreshCommand;

		public DirectCommand SelectCommand => this.selectCommand;

		/// <summary>
		/// The first read runs the query and caches the result; later reads reuse that cache until
		/// DoRefresh clears it.
		/// </summary>
		public IEnumerable<IDongleInfo> Dongles => this.list ?? (this.list = this.query.ToList());

		public IDongleInfo SelectedDongle
		{
			get { return this.selectedDongle; }
			set
			{
				this.selectedDongle = value;
				this.OnPropertyChanged(dsc => dsc.SelectedDongle);
				// Lets bound controls enable or disable the select action as soon as the selection
				// changes.
				this.selectCommand.OnCanExecuteChanged();
			}
		}

		private void DoRefresh()
		{
			this.list = null; //Clear old list
			var oldSel = SelectedDongle;
			// The bound view reads Dongles again, which runs the query afresh because the cache
			// was cleared.
			this.OnPropertyChanged(dsc => dsc.Dongles); //Clear old query

			//try to find the previously slected dongle in the new query and select it. Workaround for broken SelectedValue
			if (oldSel != null)
			{
				// The match relies on the dongle's Equals; if the old dongle is gone, the
				// selection becomes null and the select command is disabled.
				SelectedDongle = Dongles.FirstOrDefault(d => d.Equals(oldSel));
			}
		}

		private bool CanExecuteSelect(object arg)
		{
			return SelectedDongle != null;
		}

		private void ExecuteSelect(object obj)
		{
			var name = FileSystemTools.ReplaceInvalidFileNameChars(Environment.MachineName, '_');
			// The default target is the dongle's first drive mapping, the mapping's Letter
			// followed by a backslash, or the current folder "." when it has no mapping.
			var mapping = SelectedDongle.DriveMappings.FirstOrDefault();

			var sfd = new SaveFileDialog
			{
				FileName = Path.Combine(mapping == null ? "." : mapping.Letter + "\\", "DongleRequest_" + name + ".data"),
				Title = "Zieldatei (anschließend an SolriNix senden)"
			};


			var sel = sfd.ShowDialog(owner);
			// A null or false dialog result means the user cancelled, so no file is written.
			if (sel == null || sel == false) return;

			var xe = SelectedDongle.BuildDongleRequest();
			var doc = new XDocument(xe);
			doc.Save(sfd.FileName);

			var checkEx = Path.Combine(FileSystemTools.ExeFolder, "CreateXMLDsigLicense.exe");

			if (File.Exists(checkEx))
			{
				// cmd /K keeps the console open to show the check result. The whole command is
				// wrapped in an extra pair of quotes because cmd strips the outermost quotes when
				// the text after /K begins with one.
				var args = $"/K \"\"{checkEx}\" check \"{sfd.FileName}\"\"";
				Process.Start("cmd.exe", args);
			}
			// The success message is shown whether or not the checker tool exists.
			MessageBox.Show(owner, "Erfolgreich erstellt:" + Environment.NewLine + sfd.FileName, owner.Title);
		}
	}
}
