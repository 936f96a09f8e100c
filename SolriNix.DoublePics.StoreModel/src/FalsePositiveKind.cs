/*
 * A byte-backed enum in which Master takes the top value 255, leaving 3 to 254 unnamed.
 */
namespace SolriNix.DoublePics.StoreModel
{
    /// <summary>Korrektur der Zähler bei der Selbsteinschätzung der ähnlichen Bilder</summary>
    public enum FalsePositiveKind : byte
    {
        NoFP = 0,
        Mistake = 1,
        Series = 2,
        Master = 255,

        // names the callers use
        None = NoFP,
        Remove = NoFP,
        Undetermined = NoFP,
        False = NoFP,
        OnMistake = Mistake,
        FalsePositiveMistake = Mistake,
        OnSeries = Series,
        FalsePositiveSeries = Series,
        UndefinedSymbolReserveForTwoLookaheadOperators = Master,
    }
}
