/*
 * Holds the state a progress display binds to: whether work is running, whether it can still be
 * cancelled, a text and an optional progress value. Each setter raises property change
 * notifications through static cached property expressions. Setting IsRunning or ProgressValue
 * also notifies the properties derived from them.
 */
using SolriNix.Common;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using System.Reflection;
using Dict = SolriNix.WPF.Controls.Dictionaries;
using Message = SolriNix.WPF.Controls.Dictionaries.Message;


namespace SolriNix.WPF.CommonWindows
{
  [UsedImplicitly( ImplicitUseTargetFlags.WithMembers )]
  [Obfuscation]
  internal sealed class ProgressStatus : PureNotifyPropertyChangedBase
  {
    /// <summary>
    /// Volatile so that a change made on one thread is seen by readers on others. It starts true
    /// because a new status describes running work.
    /// </summary>
    private volatile bool isRunning = true;
    private bool canCancel = true;
    private string progressText = Dict.Messages.Get( Message.PleaseWaitLabel );
    private double? progressValue;

    public ProgressStatus()
    {
    }

    #region Properties

    public bool IsRunning
    {
      get => isRunning;
      // Notifies on every set, even when the value is unchanged.
      internal set
      {
        isRunning = value;
        OnPropertyChanged(isRunningExpression);
        OnPropertyChanged(canCancelExpression); // Because the value is a combination
      }
    }

    public bool CanCancel
    {
      // Cancel is offered only while running, so stopping also disables it.
      get => isRunning && canCancel;
      internal set => this.ChangeAndNotify( ref canCancel, value, canCancelExpression );
    }

    public string ProgressText
    {
      get => progressText;
      internal set => this.ChangeAndNotify( ref progressText, value, progressTextExpression );
    }

    public double? ProgressValue
    {
      get => progressValue;
      set
      {
        var oldValue = progressValue;
        if( value == oldValue )
          return;

        this.ChangeAndNotify(ref progressValue, value, progressValueExpression);
        // Notifies IsIndeterminateProgress only when switching between null and a value, e.g. null
        // to 0.5, not 0.3 to 0.5.
        if (value.HasValue && ! oldValue.HasValue || ! value.HasValue && oldValue.HasValue)
          OnPropertyChanged(isIndeterminateExpression); // Same criteria as IsIndeterminateProgress
      }
    }

    public bool IsIndeterminateProgress
    {
      get => ! ProgressValue.HasValue;
    }
    #endregion Properties

    #region Property expressions

    /// <summary>
    /// Static caches shared by all instances, so the expressions are built once rather than per
    /// notification.
    /// </summary>
    private static readonly PropCache<ProgressStatus, string> progressTextExpression = Prop<ProgressStatus, string>(() => ps => ps.ProgressText);
    private static readonly PropCache<ProgressStatus, double?> progressValueExpression = Prop<ProgressStatus, double?>(() => ps => ps.ProgressValue);
    private static readonly PropCache<ProgressStatus, bool> canCancelExpression = Prop<ProgressStatus, bool>(() => ps => ps.CanCancel);
    private static readonly PropCache<ProgressStatus> isRunningExpression = Prop<ProgressStatus, bool>(() => ps => ps.IsRunning);
    private static readonly PropCache<ProgressStatus> isIndeterminateExpression = Prop<ProgressStatus, bool>(() => ps => ps.IsIndeterminateProgress);

    #endregion Property expressions
  }
}
