/*
 * Code that belongs to PartOverviewResources.xaml: how a shown file preview tells its file the size
 * to decode the picture at.
 */
using System.Windows;
using System.Windows.Media;
using SolriNix.DoublePics.AppState;

namespace SolriNix.DoublePics.Cockpit.MergeDictionaries
{
	public static class PartOverviewResources
	{
		/// <summary>
		/// The file decodes its preview at the element's size in device pixels (the element's DPI).
		/// </summary>
		public static void SetFileInfoNewPreviewSize(FileInformationBase fileInfo, FrameworkElement element, Size newSize)
		{
			var dpi = VisualTreeHelper.GetDpi(element);
			fileInfo.SetPreviewSize(newSize, dpi.PixelsPerInchX, dpi.PixelsPerInchY);
		}
	}
}
