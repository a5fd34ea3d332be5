using System;
using System.Collections.Generic;

namespace BusinessLayer.Common.Utils
{
    public static class LinqExtensionMethods
    {
        /// <summary>
        /// Iterates over Enumerator and performs action for each element
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="action"></param>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            // Runs eagerly, in order, over the whole sequence. An exception from the action stops
            // the loop.
            foreach (var item in source)
                action(item);
        }
    }
}
