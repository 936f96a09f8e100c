/*
 * The kinds of search the setups are exported for; the value orders the setups (lowest first).
 */
namespace SolriNix.DoublePics.AppState.Search.Preparation
{
    public enum SearchOperationMode
    {
        ImageComparison = 10,
        FileHashComparison = 20
    }
}
