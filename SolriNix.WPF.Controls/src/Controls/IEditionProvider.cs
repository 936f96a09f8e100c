/*
 * Answers whether the licensed edition includes a named minimum edition, for example to mark
 * change-log entries of higher editions.
 */
namespace SolriNix.WPF.Controls
{
    public enum EditionStatus
    {
        Included,
        Excluded,
        UnknownEdition
    }

    public interface IEditionProvider
    {
        EditionStatus HasEditionOrHigher(string minimumEdition);
    }
}
