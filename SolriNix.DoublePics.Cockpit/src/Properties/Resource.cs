/*
 * Markup extension {dfi:Resource Key} that gives the text of Key from the Cockpit's string table
 * (Resource.resx), in the current user interface culture. A missing key shows as the key itself.
 */
using System;
using System.Resources;
using System.Windows.Markup;

namespace SolriNix.DoublePics.Cockpit.Properties
{
	[MarkupExtensionReturnType(typeof(string))]
	public class Resource : MarkupExtension
	{
		private static readonly ResourceManager resourceManager = new ResourceManager("SolriNix.DoublePics.Cockpit.Properties.Resource", typeof(Resource).Assembly);

		public Resource(string key)
		{
			this.Key = key;
		}

		[ConstructorArgument("key")]
		public string Key { get; set; }

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return resourceManager.GetString(this.Key) ?? this.Key;
		}
	}
}
