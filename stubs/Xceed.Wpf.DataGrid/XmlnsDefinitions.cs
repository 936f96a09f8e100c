// Stand-in for Xceed DataGrid's XAML namespace mapping (xmlns "http://schemas.xceed.com/wpf/xaml/datagrid").
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/datagrid", "Xceed.Wpf.DataGrid")]
