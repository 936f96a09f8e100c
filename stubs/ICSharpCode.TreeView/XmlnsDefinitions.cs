// Stand-in for ICSharpCode.TreeView's XAML namespace mapping (xmlns "http://icsharpcode.net/sharpdevelop/treeview").
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/treeview", "ICSharpCode.TreeView")]
