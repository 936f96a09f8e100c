/*
 * Checks LazyEnumerateItems on XML with a self-closing Item between two full ones: each element
 * must give exactly one object.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using SolriNix.Common;
using Xunit;

namespace SolriNix.Tests.Common
{
	public class XmlExtensionsTests
	{
		[DataContract(Name = "Item", Namespace = "urn:test")]
		public class Item
		{
			[DataMember]
			public int Value { get; set; }
		}

		[Fact]
		public void LazyEnumerateItems_SelfClosingItem_IsReadOnce()
		{
			// The middle Item has no Value element, so its Value stays at the default 0; Take(10)
			// would expose a repeated read as extra items.
			const string xml = "<root xmlns=\"urn:test\"><Item><Value>1</Value></Item><Item/><Item><Value>3</Value></Item></root>";

			using (var reader = XmlReader.Create(new StringReader(xml)))
			{
				// Take bounds the enumeration, so an item read again and again shows as extra items.
				var values = reader.LazyEnumerateItems<Item>().Take(10).Select(item => item.Value).ToList();

				Assert.Equal(new[] { 1, 0, 3 }, values);
			}
		}
	}
}
