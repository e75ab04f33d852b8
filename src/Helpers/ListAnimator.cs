/*
 * Edits an ObservableCollection in place to match newItems through individual removals, inserts,
 * moves and replacements rather than a reset. Each change raises its own notification, which bound
 * views can animate. isSameIdentity pairs items across the two lists, and isSameData decides
 * whether a paired item is replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace alteNor.Helpers
{
    public static class ListAnimator
    {
        public static void Sync<T>(
            ObservableCollection<T> collection,
            IList<T> newItems,
            Func<T, T, bool> isSameIdentity,
            Func<T, T, bool> isSameData)
        {
            if (collection == null)
                return;

            if (newItems == null)
                return;

            // 1. αφαίρεση items που δεν υπάρχουν πια
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                // Walking from the end keeps the indices still to be visited valid after each
                // RemoveAt.
                T current = collection[i];

                if (!newItems.Any(n =>
                        isSameIdentity(current, n)))
                {
                    collection.RemoveAt(i);
                }
            }

            // 2. insert/move/update
            for (int i = 0; i < newItems.Count; i++)
            {
                T newItem = newItems[i];

                // After removals, positions before i already match newItems. For example, [A,B,C]
                // with new [C,A]: B is removed giving [A,C], then at i=0 C moves from 1 to 0.
                T existing =
                    collection.FirstOrDefault(c =>
                        isSameIdentity(c, newItem));

                if (existing == null)
                {
                    // νέο item → εισαγωγή animation
                    collection.Insert(i, newItem);
                    continue;
                }

                int oldIndex =
                    collection.IndexOf(existing);

                // 3. reorder / move animation
                if (oldIndex != i)
                {
                    collection.Move(oldIndex, i);
                }

                // 4. update μόνο αν έχει αλλάξει το content
                if (!isSameData(existing, newItem))
                {
                    // After the move, existing sits at index i, so the replacement lands in the
                    // right slot.
                    collection[i] = newItem;
                }
            }
        }
    }
}
