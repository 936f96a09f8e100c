// Stand-in for Xceed.FileSystem.FileSystemEvents: progress events of copy operations.
using System;

namespace Xceed.FileSystem
{
    public delegate void ByteProgressionEventHandler(object sender, ByteProgressionEventArgs e);

    public delegate void ItemProgressionEventHandler(object sender, ItemProgressionEventArgs e);

    public class FileSystemEvents
    {
        /// <summary>Raised after each block of bytes copied.</summary>
        public event ByteProgressionEventHandler ByteProgression;

        /// <summary>Raised before each file is copied.</summary>
        public event ItemProgressionEventHandler ItemProgression;

        protected virtual void OnByteProgression(object sender, ByteProgressionEventArgs e)
        {
            InvokeHandlers(ByteProgression, sender, e);
        }

        protected virtual void OnItemProgression(object sender, ItemProgressionEventArgs e)
        {
            InvokeHandlers(ItemProgression, sender, e);
        }

        internal void RaiseByteProgression(object sender, ByteProgressionEventArgs e)
        {
            OnByteProgression(sender, e);
        }

        internal void RaiseItemProgression(object sender, ItemProgressionEventArgs e)
        {
            OnItemProgression(sender, e);
        }

        /// <summary>
        /// Handlers run through reflection, so an exception thrown in a handler arrives wrapped
        /// in a TargetInvocationException, which the callers unwrap.
        /// </summary>
        private static void InvokeHandlers(Delegate handlers, object sender, FileSystemEventArgs e)
        {
            if (handlers == null) return;
            foreach (var handler in handlers.GetInvocationList())
                handler.DynamicInvoke(sender, e);
        }
    }

    public class FileSystemEventArgs : EventArgs
    {
        internal FileSystemEventArgs(object userData, FileSystemItem currentItem, FileSystemItem targetItem)
        {
            UserData = userData;
            CurrentItem = currentItem;
            TargetItem = targetItem;
        }

        /// <summary>The object the caller passed to the operation.</summary>
        public object UserData { get; }

        /// <summary>The item being copied.</summary>
        public FileSystemItem CurrentItem { get; }

        /// <summary>The item it is copied to.</summary>
        public FileSystemItem TargetItem { get; }
    }

    public class ItemProgressionEventArgs : FileSystemEventArgs
    {
        internal ItemProgressionEventArgs(object userData, FileSystemItem currentItem, FileSystemItem targetItem, ProgressionInfo allItems)
            : base(userData, currentItem, targetItem)
        {
            AllItems = allItems;
        }

        /// <summary>Items of the operation: Processed counts those done before the current one.</summary>
        public ProgressionInfo AllItems { get; }
    }

    public class ByteProgressionEventArgs : FileSystemEventArgs
    {
        internal ByteProgressionEventArgs(object userData, FileSystemItem currentItem, FileSystemItem targetItem, ProgressionInfo currentFileBytes)
            : base(userData, currentItem, targetItem)
        {
            CurrentFileBytes = currentFileBytes;
        }

        /// <summary>Bytes of the current file copied so far.</summary>
        public ProgressionInfo CurrentFileBytes { get; }
    }

    public class ProgressionInfo
    {
        internal ProgressionInfo(long total)
        {
            Total = total;
        }

        public long Processed { get; internal set; }

        public long Total { get; }
    }
}
