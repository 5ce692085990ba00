/*
 * An ObservableCollection that inserts each new item in the order of the comparer it is given;
 * an item that compares equal to others goes after them.
 */
using System.Collections;
using System.Collections.ObjectModel;

namespace Selvera.Spectro.BLECommunicator
{
    class SortedObservableCollection<T> : ObservableCollection<T>
    {
        private readonly IComparer comparer;

        internal SortedObservableCollection(IComparer comparer)
        {
            this.comparer = comparer;
        }

        protected override void InsertItem(int index, T item)
        {
            index = 0;
            while (index < Count && comparer.Compare(this[index], item) <= 0)
            {
                index++;
            }
            base.InsertItem(index, item);
        }
    }
}
