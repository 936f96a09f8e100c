/*
 * The options of one kind of pattern comparison, as the search setup shows and changes them and as
 * stored searches and server jobs carry them in XML (data contract). Each concrete kind says how
 * it reads in one line, which total difference counts as fully different, whether a picture can
 * land in several result groups, and how many single comparisons one slot pair costs.
 * CompareRelevantCreatorOptionsID names the pattern options (such as "SQ24") the comparison
 * belongs to; the handler that creates the options fills it in.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using SolriNix.Common;

namespace SolriNix.DoublePics.Core
{
    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
    public abstract class CompareOptionsBase : INotifyPropertyChanged, INotifyPropertyChangedEventHandlerAccess, IHelpContextProvider
    {
        private string compareRelevantCreatorOptionsID;

        public event PropertyChangedEventHandler PropertyChanged;

        PropertyChangedEventHandler INotifyPropertyChangedEventHandlerAccess.InternalExposedEventhandler => PropertyChanged;

        [DataMember]
        public string CompareRelevantCreatorOptionsID
        {
            get => compareRelevantCreatorOptionsID;
            set => this.ChangeAndNotify(ref compareRelevantCreatorOptionsID, value);
        }

        public abstract string HelpContextId { get; }

        public abstract string ShortStringRepresentation { get; }

        /// <summary>
        /// The total difference that counts as 100 percent.
        /// </summary>
        public abstract int ExpectedMaximumTotalTolerance { get; }

        public virtual bool ImagesCanOccurInMultipleGroups => true;

        public abstract int GetCompareCounterMultiplicator();

        public override string ToString() => GetType().Name + ": " + ShortStringRepresentation;
    }
}
