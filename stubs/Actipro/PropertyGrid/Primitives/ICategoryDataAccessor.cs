// Stand-in for Actipro's ICategoryDataAccessor (a property grid category) and the plain category the
// TypeDescriptorFactory stand-in creates.
namespace ActiproSoftware.Windows.Controls.PropertyGrid.Primitives
{
    public interface ICategoryDataAccessor
    {
        string DisplayName { get; }
    }

    internal class CategoryDataAccessor : ICategoryDataAccessor
    {
        public CategoryDataAccessor(string displayName)
        {
            this.DisplayName = displayName;
        }

        public string DisplayName { get; }

        public override string ToString() => this.DisplayName;
    }
}
