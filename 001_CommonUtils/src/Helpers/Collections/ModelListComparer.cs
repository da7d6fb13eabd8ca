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
            IReadOnlyList<TItem> sorted_old_items,
            IReadOnlyList<TItem> sorted_new_items,
            Func<TItem, TItem, bool> comparer,
            Action< TItem, TItem > on_changed_action,
            Action<TItem> on_add_action = null,
            Action<TItem> on_delete_action = null )
		    where TItem : IBaseModel
        {
            var oldIndex = 0;
            var newIndex = 0;
            while( true )
            {
                TItem odl_item;
                // Once the old list runs out, every remaining new item is an add.
                if( !sorted_old_items.TryGetByIndex(oldIndex, out odl_item))
                {
                    TItem new_item_now_old;
                    while( sorted_new_items.TryGetByIndex( newIndex++, out new_item_now_old ) )
                        on_add_action?.Invoke( new_item_now_old );
                    return;
                }

                TItem mewItem;
                // Once the new list runs out, every remaining old item is a delete.
                if( !sorted_new_items.TryGetByIndex( newIndex, out mewItem ) )
                {
                    while( sorted_old_items.TryGetByIndex( oldIndex++, out odl_item ) )
                        on_delete_action?.Invoke( odl_item );
                    return;
                }

                // The smaller old Id has no counterpart in the new list, so it was deleted.
                if( odl_item.Id < mewItem.Id )
                {
                    oldIndex++;
                    on_delete_action?.Invoke( odl_item );
                    continue;
                }
                // The smaller new Id has no counterpart in the old list, so it was added.
                if( odl_item.Id > mewItem.Id )
                {
                    newIndex++;
                    on_add_action?.Invoke( mewItem );
                    continue;
                }

                // Same Id: both cursors advance, and comparer returning true means unchanged.
                oldIndex++;
                newIndex++;

                if( comparer( odl_item, mewItem ) )
                    continue;

                on_changed_action?.Invoke( odl_item, mewItem );
            }
        }
    }

}
