/*
 * Compares two lists in one merge pass, reporting new-only items as added, old-only items as
 * deleted, and same-Id pairs rejected by exactly_equals as changed.
 */
using System;
using System.Collections.Generic;
using CommonUtils.Models;

namespace CommonUtils.Helpers.Collections
{
    public static class ModelListComparer
    {
        /// <summary>
        /// Both lists must be sorted ascending by Id for matches to be found. Example: old Ids
        /// [1,3,4] and new Ids [1,2,4] compare the pair with Id 1, report 2 as added and 3 as
        /// deleted, then compare the pair with Id 4.
        /// </summary>
        public static void Compare<TItem>(
            IReadOnlyList<TItem> old_list,
            IReadOnlyList<TItem> new_list,
            Func<TItem, TItem, bool> exactly_equals,
            Action< TItem, TItem > on_found_changed,
            Action<TItem> on_added = null,
            Action<TItem> on_deleted = null )
		    where TItem : IBaseModel
        {
            var oldIndex = 0;
            var newIndex = 0;
            while( true )
            {
                TItem old_item;
                // Once the old list runs out, every remaining new item is reported as added.
                if( !old_list.TryGetByIndex(oldIndex, out old_item))
                {
                    TItem added_item;
                    while( new_list.TryGetByIndex( newIndex++, out added_item ) )
                        on_added?.Invoke( added_item );
                    return;
                }

                TItem new_item;
                // Once the new list runs out, every remaining old item is reported as deleted.
                if( !new_list.TryGetByIndex( newIndex, out new_item ) )
                {
                    while( old_list.TryGetByIndex( oldIndex++, out old_item ) )
                        on_deleted?.Invoke( old_item );
                    return;
                }

                // The smaller Id is absent from the other list; only that side's cursor advances.
                if( old_item.Id < new_item.Id )
                {
                    oldIndex++;
                    on_deleted?.Invoke( old_item );
                    continue;
                }
                if( old_item.Id > new_item.Id )
                {
                    newIndex++;
                    on_added?.Invoke( new_item );
                    continue;
                }

                // Same Id: both cursors advance, and exactly_equals returning true means unchanged.
                oldIndex++;
                newIndex++;

                if( exactly_equals( old_item, new_item ) )
                    continue;

                on_found_changed?.Invoke( old_item, new_item );
            }
        }
    }

}
