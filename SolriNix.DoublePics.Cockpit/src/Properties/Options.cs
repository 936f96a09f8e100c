/*
 * Keeps per-user settings in a single shared instance. Each value is registered with a default,
 * and the constructor then fills in a missing window location and drops outdated docking layouts.
 * Docking layouts are stored as XML elements, and WriteDockLayout and ApplyDockLayout convert
 * between those elements and a DockSite through a DockSiteLayoutSerializer.
 */
using System.Windows;
using System.Xml.Linq;
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using SolriNix.HierarchicalSettings;
using SolriNix.WPF.Controls;
using Microsoft.Win32;

namespace SolriNix.DoublePics.Cockpit.Properties
{
	internal class Options : HierarchicalSettingsBase< Options >
	{
		public  static Options  Singleton { get; }=new Options();

		/// <summary>
		/// Raising this number makes the constructor clear each user's stored main window and
		/// overview layouts once.
		/// </summary>
		private const int       CurrentDockingVersion = 3;


		private readonly IConfig< WindowPropertiesSettings >    mainWindowLocation;
		private readonly IConfig< XElement >                    mainWindowDockLayout;
		private readonly IConfig< XElement >                    partOverviewDockLayout;
		private readonly IConfig< XElement >                    partCategoriesDockLayout;
		private readonly IConfig< double >                      workspacePreviewHeight;
		private readonly IConfig< int >                         dockingVersion;

		private Options()
		: base( VersionHolder.Instance )
		{
			// Its default is null, so the constructor's null check below decides the first value.
			RegisterLocalUser<WindowPropertiesSettings>(
				out mainWindowLocation,
				c => c.MainWindowLocation,
				(WindowPropertiesSettings)null );
			
			RegisterLocalUser<XElement>(
				out mainWindowDockLayout,
				c => c.MainWindowDockLayout,
				CreateSampleLayout );
			
			RegisterLocalUser(
				out partOverviewDockLayout,
				c => c.PartOverviewDockLayout,
				CreateSampleLayout );
			
			RegisterLocalUser(
				out partCategoriesDockLayout,
				c => c.PartCategoriesDockLayout,
				CreateSampleLayout );
			
			RegisterLocalUser(
				out workspacePreviewHeight,
				c => c.WorkspacePreviewHeight,
				250 );
			
			RegisterLocalUser(
				out dockingVersion,
				c => c.DockingVersion,
				1 );

			if( MainWindowLocation == null )
			{
				// The value from Settings.Default is reused when present, otherwise a new one is
				// built. Either way the window starts maximized.
				MainWindowLocation = Settings.Default.MainWindowLocation
					?? new WindowPropertiesSettings( 0.9 );
				MainWindowLocation.WindowState = WindowState.Maximized;
			}

			// The stored version defaults to 1, so a user with no stored value is below 3 and gets
			// the two layouts cleared. PartCategoriesDockLayout keeps its stored value.
			if( DockingVersion < CurrentDockingVersion )
			{
				MainWindowDockLayout = null;
				PartOverviewDockLayout = null;
				DockingVersion = CurrentDockingVersion;
			}
		}

		public WindowPropertiesSettings  MainWindowLocation
		{
			get => mainWindowLocation.Value;
			set => mainWindowLocation.Value = value;
		}

		public XElement  MainWindowDockLayout
		{
			get => mainWindowDockLayout.Value;
			set => mainWindowDockLayout.Value = value;
		}

		public XElement  PartOverviewDockLayout
		{
			get => partOverviewDockLayout.Value;
			set => partOverviewDockLayout.Value = value;
		}

		public XElement  PartCategoriesDockLayout
		{
			get => partCategoriesDockLayout.Value;
			set => partCategoriesDockLayout.Value = value;
		}

		public double  WorkspacePreviewHeight
		{
			get => workspacePreviewHeight.Value;
			set => workspacePreviewHeight.Value = value;
		}

		
		
		private int  DockingVersion
		{
			get => dockingVersion.Value;
			set => dockingVersion.Value = value;
		}



		internal static XElement  WriteDockLayout( DockSiteLayoutSerializer serializer, DockSite dockSite )
		{
			var doc = new XDocument();
			// The writer is disposed before Root is read so that all serialized output has reached
			// the document.
			using( var writer = doc.CreateWriter() )
			{
				serializer.SaveToXmlWriter( writer, dockSite );
			}
			return doc.Root;
		}

		internal static void  ApplyDockLayout( XElement data, DockSiteLayoutSerializer serializer, DockSite dockSite )
		{
			// A null element means no layout is stored, and the dock site keeps its current
			// layout.
			if( data == null )
			{
				return;
			}

			using( var reader = new XDocument( data ).CreateReader() )
			{
				serializer.LoadFromXmlReader( reader, dockSite );
			}
		}

		private static XElement  CreateSampleLayout()
		{
			// Serializes a fresh XmlDockSiteLayout without a dock site. This serves as the default
			// for all three dock layout settings.
			var serializer = new DockSiteLayoutSerializer( new XmlDockSiteLayout() );
			var doc        = new XDocument();
			using( var writer = doc.CreateWriter() )
			{
				serializer.SaveToXmlWriter( writer );
			}
			return doc.Root;
		}
	}
}
