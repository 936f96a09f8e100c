/*
 * Chooses between two templates for image category controllers: server integration categories get
 * ServerIntegrationTemplate, and all others get PureCheckTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using SolriNix.DoublePics.AppState;

namespace SolriNix.DoublePics.Cockpit.ToolClasses {
  public class CategoryTemplateSelector : DataTemplateSelector {

    public DataTemplate PureCheckTemplate { get; set; }
    public DataTemplate ServerIntegrationTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container) {
      // Items other than an ImageCategoryController or null throw on this cast.
      ImageCategoryController cic = (ImageCategoryController)item;
      if (cic == null)
        return null;
      if(cic.Source.IsRemoteIntegrationCategory)
        return ServerIntegrationTemplate;
      return PureCheckTemplate;
    }

  }
}
