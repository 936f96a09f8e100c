/*
 * Persistent user data for error reports that also keeps where the error report window was
 * placed last time.
 */
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    public interface IExceptionReportingPersistentUserdataWithWindow : IExceptionReportingPersistentUserdata
    {
        WindowPropertiesSettings ExceptionWindowLocation { get; set; }
    }
}
