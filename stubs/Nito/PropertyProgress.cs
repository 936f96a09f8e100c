// Stand-in for Nito.AsyncEx 4's PropertyProgress<T>: an IProgress<T> whose reports set the
// bindable Progress property, raising PropertyChanged on the synchronization context of the
// thread that created it (directly when that thread had none).
using System;
using System.ComponentModel;
using System.Threading;

namespace Nito.AsyncEx
{
    public sealed class PropertyProgress<T> : IProgress<T>, INotifyPropertyChanged
    {
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private T progress;

        public PropertyProgress(T initialProgress = default(T))
        {
            progress = initialProgress;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public T Progress => progress;

        void IProgress<T>.Report(T value)
        {
            if (context == null)
                SetProgress(value);
            else
                context.Post(_ => SetProgress(value), null);
        }

        private void SetProgress(T value)
        {
            progress = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Progress)));
        }
    }
}
