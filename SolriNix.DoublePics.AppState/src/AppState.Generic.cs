/*
 * Holds two more fields of the AppState class: the stack trace taken at construction, logged when
 * an undisposed instance is finalized, and the current user feedback handler.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF;

namespace SolriNix.DoublePics.AppState
{
	public partial class AppState
	{
		private readonly StackTrace creationStacktrace;
		private SolriNix.DoublePics.AppState.UserFeedback.IUserFeedback userFeedback;
	}
}
