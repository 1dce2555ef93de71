/*
 * Lock-guarded queue that several threads can share: Enqueue, Dequeue and TryDequeue each take the
 * lock on the inner Queue. Close only stops TryDequeue from handing out items. Enqueue and Dequeue
 * carry on after Close.
 */
using System.Collections.Generic;

namespace SelteRo.Common
{
    public class ConcurrentQueue<T>
    {
        private bool closing;
        private readonly Queue<T> queue = new Queue<T>();

        public void Enqueue(T item)
        {
            lock (queue) queue.Enqueue(item);
        }

        public T Dequeue()
        {
            lock (queue)
            {
                // An empty queue yields default(T) instead of throwing, so a null or zero item
                // can't be told apart from no item; Dequeue also ignores Close.
                if (queue.Count == 0) return default(T);
                return queue.Dequeue();
            }
        }

        public void Close()
        {
            lock (queue)
            {
                closing = true;
            }
        }

        public bool TryDequeue(out T value)
        {
            lock (queue)
            {
                if (queue.Count == 0 || closing)
                {
                    value = default(T);
                    return false;
                }

                value = queue.Dequeue();
                return true;
            }
        }
    }
}
