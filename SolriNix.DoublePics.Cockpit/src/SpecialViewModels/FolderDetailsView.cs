/*
 * Holds the presentation settings for an item list (templates, panel, brushes and group styles)
 * and copies them onto an ItemsControl on request. ContentProperty and IAddChild send child
 * elements and text written inside the element in markup into ToolBarItems. ApplyToItemsControl
 * clears the target's group styles first, so a second application replaces the earlier grouping
 * instead of adding to it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace SolriNix.DoublePics.Cockpit.SpecialViewModels
{
	[ContentProperty(nameof(ToolBarItems))]
	public class FolderDetailsView : IAddChild
	{
        public object              Header         { get; set; }
        public DataTemplate        ItemTemplate   { get; set; }
        public Style               ItemContainerStyle   { get; set; }
        public ItemsPanelTemplate  ItemsPanel          { get; set; }

        public Brush Background
        {
            get;
            set;
        }
        public Brush Foreground
        {
            get;
            set;
        }

        public List<object>                  ToolBarItems   { get; } = new List<object>();
		public List<GroupStyle>              GroupStyles    { get; } = new List<GroupStyle>();
		/// <summary>
		/// This is computed on every read and raises no change notification, so a binding sees a
		/// new value only when it reads again.
		/// </summary>
		public bool                         HasToolBarItems => ToolBarItems.Count > 0;

		public void ApplyToItemsControl(ItemsControl target)
		{
			target.GroupStyle.Clear();
			// Every property is assigned even when it is null, so a view without an ItemTemplate
			// also resets the target's template.
			target.ItemTemplate       = ItemTemplate;
			target.ItemContainerStyle = ItemContainerStyle;
			target.ItemsPanel         = ItemsPanel;
			target.Background         = Background;
			target.Foreground         = Foreground;

			foreach (var groupStyle in GroupStyles)
			{
				target.GroupStyle.Add(groupStyle);
			}
		}

        void IAddChild.AddChild( object value )
        {
            ToolBarItems.Add( value );
        }

        void IAddChild.AddText( string text )
		{
			// Loose text in markup content ends up in ToolBarItems as a plain string.
			ToolBarItems.Add( text );
		}
    }
}
