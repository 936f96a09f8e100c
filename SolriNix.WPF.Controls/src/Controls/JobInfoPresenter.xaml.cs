/*
 * Code-behind that only loads the presenter's XAML content.
 */
using System.Reflection;
using System.Windows.Controls;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Interaction logic for JobInfoPresenter.xaml
    /// </summary>
    [Obfuscation]
    internal partial class JobInfoPresenter
    {
        public JobInfoPresenter()
        {
            InitializeComponent();
        }
    }
}
