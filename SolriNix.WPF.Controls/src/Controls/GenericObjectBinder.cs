/*
 * Holds one value of type T in a Freezable so markup can bind to it and code can read it back,
 * also untyped through IGenericObjectBinder. Each change of Bound is first checked against
 * ExpectedType, which starts as typeof(T) but may be set to a narrower type or to null. It is then
 * reported through ValueChanged before the base Freezable handling runs. Tag carries an extra
 * object alongside the value. Cloning is not supported, because CreateInstanceCore throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// A GenericObjectBinder to store a reference in XAML and to allow the further processing of the data. 
    /// </summary>
    public class GenericObjectBinder<T> : Freezable, IGenericObjectBinder
    {
        #region constructors

        /// <summary>
        /// Default ctor
        /// </summary>
        public GenericObjectBinder()
        {
            // Makes the runtime check match the registered property type until a caller sets
            // something narrower. Null disables the check.
            ExpectedType = typeof (T);
        }
        #endregion

        #region dependency properties
        /// <summary>
        /// Registered with type T, so WPF itself rejects values that are not T before
        /// OnPropertyChanged runs. The extra check there only matters when ExpectedType is narrower
        /// than T.
        /// </summary>
        public static readonly DependencyProperty BoundProperty =

            DependencyProperty.Register("Bound", typeof(T), typeof(GenericObjectBinder<T>),
            // Notes: bind only one direction to the target in order to avoid the change of the target-value
            // (just in case, someone binds '...Bound' two-directional)
            //
            // journaling is needed to raise the ValueChanged event
            new FrameworkPropertyMetadata()
                                            {
                                                Journal = true,
                                                BindsTwoWayByDefault = false
                                            });
        #endregion

        #region properties
        /// <summary>
        /// Gets or sets the bound.
        /// </summary>
        /// <value>The bound.</value>
        [DependsOn("ExpectedType")] //a bit lie but provides strong-type binding
        public T Bound
        {
            get { return (T)GetValue(BoundProperty); }
            set
            {
                SetValue(BoundProperty, value);
            }
        }

        /// <summary>
        /// Returns the typed value as object, for callers that do not know T.
        /// </summary>
        object IGenericObjectBinder.Bound
        {
            get { return Bound; }
        }

        #endregion
        #region private stuff

        public static readonly DependencyProperty TagProperty =
            DependencyProperty.Register("Tag", typeof(object), typeof(GenericObjectBinder<T>),
            // Notes: bind only one direction to the target in order to avoid the change of the target-value
            // (just in case, someone binds '...Bound' two-directional)
            new FrameworkPropertyMetadata()
                                        {
                                            Journal = true,
                                            BindsTwoWayByDefault = false
                                        });


        /// <summary>
        /// Gets or sets usefull information to streamline binding operations.
        /// </summary>
        /// <value>The tag.</value>
        public object Tag
        {
            get { return GetValue(TagProperty); }
            set { SetValue(TagProperty, value); }

        }

        /// <summary>
        /// Gets or sets a type which is used to perform a runtime-check when values are set in the one direction the binding-subsystem
        /// uses while it can not be checked in the other direction.
        /// </summary>
        /// <remarks>Beware the value can be null</remarks>
        public Type ExpectedType { get; set; }

        /// <summary>
        /// Sets the <see cref="Bound"/>-property to <see langword="null"/>.
        /// </summary>
        public void SetBoundNull()
        {
            // default(T) is null only for reference types. For a value type T this sets its zero
            // value.
            Bound = default(T);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == BoundProperty)
            {
                // Example: with T as object and ExpectedType set to string, assigning 5 throws
                // NotSupportedException, while null always passes. One designer identity type,
                // matched by its full name, is exempt from the check.
                if (ExpectedType != null &&
                    e.NewValue != null &&
                    !ExpectedType.IsAssignableFrom(e.NewValue.GetType()) &&
                    // HACK for Microsoft.Windows.Design
                    e.NewValue.GetType().FullName != "Microsoft.Windows.Design.Documents.Identities.ItemIdentity")
                {
                    throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, "ExpectedType '{0}' does not allow values for property 'Bound' of type '{1}' ({2})!",
                                                                                  ExpectedType, e.NewValue.GetType(), e.NewValue));
                }

                // Raised after the type check and before base.OnPropertyChanged, so a rejected
                // value never reaches ValueChanged handlers. It fires for Bound changes only, not
                // for Tag.
                DependencyPropertyChangedEventHandler valueChanged = ValueChanged;
                if (valueChanged != null)
                {
                    valueChanged(this, e);
                }
            }
            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// This is needed to create a new instance
        /// </summary>
        /// <returns>throws <see cref="NotSupportedException"/></returns>
        protected override Freezable CreateInstanceCore()
        {
            // Freezable operations that need a new instance, such as Clone or CloneCurrentValue,
            // end in NotSupportedException here.
            throw new NotSupportedException();
        }

        #endregion
        #region events

        /// <summary>
        /// Occurs if the value has been changed
        /// </summary>
        public event DependencyPropertyChangedEventHandler ValueChanged;
        #endregion
    }
}
