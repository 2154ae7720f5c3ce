/*
 * Runs an action over a snapshot of an array. ForEach copies the elements into a new array,
 * locking on SyncRoot when IsSynchronized is false, then invokes the action on each copied element
 * and returns that copy.
 */
using System;
using System.Collections.Generic;

namespace Common.ExtensionMethods
{
    public static class ArrayExtensions
    {
        public static T[] ForEach<T>(this T[] array, Action<T> action)
        {
            T[] clone;
            if (!array.IsSynchronized)
            {
                lock (array.SyncRoot)
                {
                    clone = new T[array.Length];
                    array.CopyTo(clone, 0);
                }
            }
            else
            {
                clone = new T[array.Length];
                array.CopyTo(clone, 0);
            }
            for (var i = 0; i < clone.Length; i++)
            {
                action(clone[i]);
            }

            return clone;
        }
    }
}
