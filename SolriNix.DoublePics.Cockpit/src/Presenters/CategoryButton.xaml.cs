/*
 * Holds a Category and two flags, IsPrimary and IsInherited, as dependency properties so that
 * bindings and styles in the control's XAML can set them. There is no logic beyond property
 * storage and InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.Cockpit.Presenters
{
    /// <summary>
    /// Interaction logic for CategoryButton.xaml
    /// </summary>
    public partial class CategoryButton : UserControl
    {
        public CategoryButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to null, so a button shows no category until one is assigned.
        /// </summary>
        public static readonly DependencyProperty CategoryProperty = DependencyProperty.Register("Category", typeof(Category), typeof(CategoryButton), new PropertyMetadata(null));

        public Category Category
        {
            get => (Category)GetValue(CategoryProperty);
            set => SetValue(CategoryProperty, value);
        }

        /// <summary>
        /// Both flags default to false and are independent of each other and of Category.
        /// </summary>
        public static readonly DependencyProperty IsPrimaryProperty = DependencyProperty.Register("IsPrimary", typeof(bool), typeof(CategoryButton), new PropertyMetadata(false));

        public bool IsPrimary
        {
            get => (bool)GetValue(IsPrimaryProperty);
            set => SetValue(IsPrimaryProperty, value);
        }

        public static readonly DependencyProperty IsInheritedProperty = DependencyProperty.Register("IsInherited", typeof(bool), typeof(CategoryButton), new PropertyMetadata(false));

        public bool IsInherited
        {
            get => (bool)GetValue(IsInheritedProperty);
            set => SetValue(IsInheritedProperty, value);
        }
    }
}
