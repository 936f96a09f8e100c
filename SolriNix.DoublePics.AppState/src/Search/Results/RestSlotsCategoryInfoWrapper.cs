/*
 * Wraps a filter category for the view and offers a command that asks the server connection to
 * export that category's contents.
 */
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.Public.DoublePics.REST.Types.Filter;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;



namespace SolriNix.DoublePics.AppState.Search.Results
{
  public class RestSlotsCategoryInfoWrapper : GenericObjectWrapper<CatValInfo>
  {
    private readonly AppState appstate;

    public RestSlotsCategoryInfoWrapper([NotNull] AppState appstate, [NotNull] CatValInfo ci) : base(ci)
    {
      this.appstate=appstate;
    }

    public ICommand DumpCategoryContentCommand
    {
      get
      {
        // A new command is built on each read. It can run only when the category has a non-empty
        // XmlId.
        return new DirectCommand(ExecuteDumpCategoryContentCommand, _=>!string.IsNullOrEmpty(this.DataObj.XmlId));
      }
    }

    private void ExecuteDumpCategoryContentCommand(object arg)
    {
      appstate.ServerConnection.DumpCategoryContent(this.DataObj, true);
    }
  }
}
