/*
 * Adds sorting to a BindingList. ApplySortCore reorders the underlying list in place and records
 * the sort property and direction. Both it and RemoveSortCore raise a Reset so that bound views
 * reload every row.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace KnxScanner
{
    /// <summary>
    /// BindingList that sorts in place by a property, so a bound grid sorts on a column click.
    /// </summary>
    internal sealed class SortableBindingList<T> : BindingList<T>
    {
        bool sorted;
        ListSortDirection direction;
        PropertyDescriptor? property;

        protected override bool SupportsSortingCore => true;

        protected override bool IsSortedCore => sorted;

        protected override ListSortDirection SortDirectionCore => direction;

        protected override PropertyDescriptor? SortPropertyCore => property;

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection dir)
        {
            // Comparer.Default compares the values read through the descriptor, and a descending
            // sort just negates the result; List.Sort is not stable, so equal values may swap.
            int sign = dir == ListSortDirection.Ascending ? 1 : -1;
            ((List<T>)Items).Sort((x, y) => sign * Comparer.Default.Compare(prop.GetValue(x), prop.GetValue(y)));
            property = prop;
            direction = dir;
            sorted = true;
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        protected override void RemoveSortCore()
        {
            sorted = false;
            // Removing the sort keeps the current order and only clears the recorded state.
            property = null;
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }
    }
}
