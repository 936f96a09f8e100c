using System.Windows.Input;
using System.Windows.Threading;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Use this class to avoid writing the PreviewMouseDown callback code in views (without code behind).
    /// </summary>
    /// <see cref="http://stackoverflow.com/questions/6316234/mvvm-and-routedcommand-on-non-standard-events"/>
    public class CommandObjectBinder: GenericObjectBinder<ICommand>
    {
    }
}
