/*
 * Runs an action over a typed snapshot of a non-generic list. The elements are copied into a T
 * array, locking on SyncRoot when IsSynchronized is false, so the action never sees later changes
 * to the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Common.ExtensionMethods
{
    public static class ListExtensions
    {
        /// <summary>
        /// Trick to protect again list changing while enumerating
        /// </summary>
        /// <param name="list"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public static IList ForEach<T>(this IList list, Action<T> action)
        {
            T[] clone;
            if (!list.IsSynchronized)
            {
                lock (list.SyncRoot)
                {
                    clone = new T[list.Count];
                    list.CopyTo(clone, 0);
                }
            }
            else
            {
                clone = new T[list.Count];
                list.CopyTo(clone, 0);
            }
            for (var i = 0; i < clone.Length; i++)
            {
                action(clone[i]);
            }

            // The snapshot array is returned as the IList, not the original list.
            return clone;
        }
    }
}
