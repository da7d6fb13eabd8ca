using System;
using System.Collections.Generic;
using CommonUtils.Models;

namespace CommonUtils.Helpers.Collections
{
    public static class ModelListComparer
    {
        /// <summary>
        /// Both lists must be sorted by Id ascending; this is a merge walk that reports deletes,
        /// adds and changes in a single pass.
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
                TItem odl_item;
                // Once the old list runs out, every remaining new item is an add.
                if( !old_list.TryGetByIndex(oldIndex, out odl_item))
                {
                    TItem new_item_now_old;
                    while( new_list.TryGetByIndex( newIndex++, out new_item_now_old ) )
                        on_added?.Invoke( new_item_now_old );
                    return;
                }

                TItem mewItem;
                // Once the new list runs out, every remaining old item is a delete.
                if( !new_list.TryGetByIndex( newIndex, out mewItem ) )
                {
                    while( old_list.TryGetByIndex( oldIndex++, out odl_item ) )
                        on_deleted?.Invoke( odl_item );
                    return;
                }

                // The smaller old Id has no counterpart in the new list, so it was deleted.
                if( odl_item.Id < mewItem.Id )
                {
                    oldIndex++;
                    on_deleted?.Invoke( odl_item );
                    continue;
                }
                // The smaller new Id has no counterpart in the old list, so it was added.
                if( odl_item.Id > mewItem.Id )
                {
                    newIndex++;
                    on_added?.Invoke( mewItem );
                    continue;
                }

                // Same Id: both cursors advance, and exactly_equals returning true means unchanged.
                oldIndex++;
                newIndex++;

                if( exactly_equals( odl_item, mewItem ) )
                    continue;

                on_found_changed?.Invoke( odl_item, mewItem );
            }
        }
    }

}
