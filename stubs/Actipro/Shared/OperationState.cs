// Stand-in for Actipro's OperationState (state an AnimatedProgressBar shows).
namespace ActiproSoftware.Windows.Controls
{
    public enum OperationState
    {
        Normal,
        Error
    }
}
