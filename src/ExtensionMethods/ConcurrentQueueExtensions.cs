/*
 * Dequeue wraps TryDequeue for queues of three-item tuples and returns a flag plus the items. An
 * empty queue or any exception gives false with default values, so callers must check the flag
 * before using the items.
 */
using System;
using System.Collections.Concurrent;

namespace Common.ExtensionMethods
{
    public static class ConcurrentQueueExtensions
    {
        public static (bool success, T1, T2, T3) Dequeue<T1,T2,T3>(this ConcurrentQueue<(T1,T2,T3)> queue)
        {
            try
            {
                if(queue.TryDequeue(out var value))
                {
                    return (true, value.Item1, value.Item2, value.Item3);
                }        
            }
            catch (Exception)
            {
                // hide errors
            }
            return (false, default, default, default);
        }
    }
}
