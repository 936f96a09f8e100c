/*
 * Holds an optional time span so a form can bind hours and minutes as two separate nullable
 * integers. Each setter rebuilds the single stored TimeSpan from the new part plus the current
 * value of the other part. It then raises change notifications and finally calls the owner's
 * change handler. Setting Hours to null clears the whole value. Validation messages come from an
 * optional callback through IDataErrorInfo's indexer.
 */
using System;
using System.ComponentModel;
using JetBrains.Annotations;

namespace SolriNix.Common
{
    /// <summary>
    /// A UI representation of an editable <see cref="TimeSpan"/>
    /// (using <see cref="int"/>s plus nullable literal for <see cref="Hours"/> and <see cref="Minutes"/> only).
    /// </summary>
    public class EditableTimeSpan : PureNotifyPropertyChangedBase, IDataErrorInfo
    {
        #region Inner types

        /// <summary>
        /// A delegate to provide the property-specific error messages.
        /// </summary>
        /// <param name="propertyName">The name of the property the error message is for.</param>
        /// <returns>The error message or <see langword="null"/> if valid.</returns>
        public delegate String ErrorMessageProvider(String propertyName);

        #endregion

        #region Private Static Fields

        /// <summary>
        /// These are cached property descriptors, passed to OnPropertyChanged so notifications are
        /// raised without string names.
        /// </summary>
        [UsedImplicitly]
        private static readonly PropCache<EditableTimeSpan, int?> HoursProp = Prop<EditableTimeSpan, int?>(() => ets => ets.Hours);
        
        [UsedImplicitly]
        private static readonly PropCache<EditableTimeSpan, int?> MinutesProp = Prop<EditableTimeSpan, int?>(() => ets => ets.Minutes);

        #endregion

        #region Private Fields

        /// <summary>
        /// Called after every Hours or Minutes assignment, once the notifications have been raised,
        /// even when the value did not change.
        /// </summary>
        private readonly Action changeHandler;

        private readonly ErrorMessageProvider errorMessageProvider;

        /// <summary>
        /// This is the only stored state. Hours and Minutes are read back from it, so the parts are
        /// normalized: hours 2 with minutes 75 are stored as 3:15.
        /// </summary>
        private TimeSpan? data;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="EditableTimeSpan"/> class.
        /// </summary>
        /// <param name="initialValue">The initial time span.</param>
        /// <param name="changeHandler">The change handler.</param>
        /// <param name="errorMessageProvider">The error message provider.</param>
        public EditableTimeSpan(TimeSpan? initialValue, [NotNull] Action changeHandler, [CanBeNull] ErrorMessageProvider errorMessageProvider)
        {
            // The handler is required because both setters call it unconditionally.
            if (changeHandler == null)
            {
                throw new ArgumentNullException("changeHandler");
            }

            // The initial value is kept as given, including days and seconds. The first setter
            // call rebuilds it from hours and minutes only, so 1.02:30:10 becomes 2:xx with no
            // days or seconds.
            data = initialValue;

            this.changeHandler = changeHandler;
            this.errorMessageProvider = errorMessageProvider;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the hours.
        /// </summary>
        /// <value>The hours.</value>
        public int? Hours
        {
            get
            {
                // Returns the 0 to 23 hours component of the stored span, or null when there is no
                // value.
                return data == null ? (int?)null : data.Value.Hours;
            }

            set
            {
                // Null clears both parts. Otherwise the new hours are combined with the current
                // minutes, which count as 0 when nothing is stored, so setting Hours to 8 on an
                // empty value gives 8:00.
                data = value == null ? (TimeSpan?)null : new TimeSpan(value.GetValueOrDefault(), Minutes.GetValueOrDefault(), 0);
                // Both parts are notified, because clearing the value or setting it for the first
                // time changes Minutes as well.
                this.OnPropertyChanged(HoursProp);
                this.OnPropertyChanged(MinutesProp);
                changeHandler();
            }
        }

        /// <summary>
        /// Gets or sets the minutes.
        /// </summary>
        /// <value>The minutes.</value>
        public int? Minutes
        {
            get
            {
                return data == null ? (int?)null : data.Value.Minutes;
            }

            set
            {
                // This is captured before the assignment. If nothing was stored, Hours goes from
                // null to a number and so needs its own notification.
                bool setHoursProp = data == null;

                // The value becomes null only when both parts are null. Minutes set to null with
                // hours present keeps the value with 0 minutes, so 8:30 becomes 8:00.
                if (value == null && Hours == null)
                {
                    data = null;
                }
                else
                {
                   // Starting from no value, setting Minutes to 45 gives 0:45, and Hours changes
                   // from null to 0.
                   data = new TimeSpan(Hours.GetValueOrDefault(), value.GetValueOrDefault(), 0);
                }

                this.OnPropertyChanged(MinutesProp);
                if (setHoursProp)
                {
                    this.OnPropertyChanged(HoursProp);
                }
                
                changeHandler();
            }
        }

        /// <summary>
        /// Gets the time span.
        /// </summary>
        /// <value>The time span.</value>
        public TimeSpan? TimeSpan
        {
            get
            {
                return data;
            }
        }

        #endregion

        #region IDataErrorInfo Members

        string IDataErrorInfo.Error
        {
            get
            {
                // Reading the object-level error throws. Errors are available only per property,
                // through the indexer below.
                throw new NotSupportedException();
            }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                // Without a provider, every property is reported as valid.
                if (errorMessageProvider == null)
                {
                    return null;
                }

                return errorMessageProvider(columnName);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Clears hours and minutes.
        /// </summary>
        public void Clear()
        {
            // Setting Hours to null already clears the value. The Minutes assignment then keeps it
            // null but raises a second round of notifications and calls the change handler a
            // second time.
            Hours = null;
            Minutes = null;
        }

        #endregion
    }
}
