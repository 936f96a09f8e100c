// Stand-in for DispatcherWatcher.Tools.ProducerTryGet<T>: a producer that hands out an item when
// it has one (the shape of ConcurrentStack<T>.TryPop or ConcurrentQueue<T>.TryDequeue).
namespace DispatcherWatcher.Tools
{
    public delegate bool ProducerTryGet<T>(out T item);
}
