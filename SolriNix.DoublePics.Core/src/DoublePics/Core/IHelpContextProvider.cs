/*
 * Something the user can ask for help on: it names the help topic that explains it.
 */
namespace SolriNix.DoublePics.Core
{
    public interface IHelpContextProvider
    {
        string HelpContextId { get; }
    }
}
