/*
 * Lets save-event handlers queue Action<bool> callbacks that run after the save. The code that
 * creates this object calls ExecuteContinuations once and passes whether the save succeeded.
 */
using System;
using SolriNix.DoublePics.StoreModel.AdvancedConfig;

using NLog;


namespace SolriNix.DoublePics.StoreModel.Helpers
{
    /// <summary>instance is created by the <see cref="DoublePicsEntities.SaveChanges()"/> method to call the registered hook functions</summary>
    public sealed class SavingChangesEventArgs : EventArgs
    {
        internal SavingChangesEventArgs() { }
        //
        // event handling
        // see also http://www.codeproject.com/Articles/608383/Events-Internals-Part-Handling
        //
        private event Action<bool> Continuations;

        /// <summary>Must be called by event handler</summary>
        public void RegisterSaveDoneContinuation(Action<bool> continuation)
        {
            // This is a multicast add, so continuations run in the order they were registered.
            // Registering the same delegate twice makes it run twice.
            this.Continuations += continuation;
        }
        /// <summary>Called after successful or failed db save execution</summary>
        internal void ExecuteContinuations(bool success)
        {
            // If one continuation throws, the ones after it are skipped. The exception is only
            // logged and is not rethrown to the code that saved.
            try
            {
                // call all registered functions
                Continuations?.Invoke(success);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex, "SaveDoneContinuation failed: {0}", ex.Message);
            }
        }
    }
}
