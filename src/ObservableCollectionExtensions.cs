/*
 * Adds an in-place sort for observable collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MitaLia
{
    internal static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Sorts in place, moving items so that bound views follow.
        /// </summary>
        internal static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison)
        {
            List<T> sorted = new List<T>(collection);
            sorted.Sort(comparison);
            // Each slot i receives its sorted item through Move. Items already in place are left
            // alone and raise no event.
            for (int i = 0; i < sorted.Count; i++)
            {
                int oldIndex = collection.IndexOf(sorted[i]);
                if (oldIndex != i)
                    collection.Move(oldIndex, i);
            }
        }
    }
}
