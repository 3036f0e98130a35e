using System;
using System.Collections;
using System.Collections.Generic;

namespace Obravel.Scheduler.Queue
{
    /// <summary>
    /// Queue that hands out the item sorting first by CompareTo; equal items leave in the order
    /// they came.
    /// </summary>
    public class PriorityQueue<T> : IEnumerable<T> where T : IComparable<T>
    {
        private readonly List<T> _items = new List<T>();

        public void Enqueue(T item)
        {
            _items.Insert(_items.FindLastIndex(x => x.CompareTo(item) <= 0) + 1, item);
        }

        public T Dequeue()
        {
            var item = _items[0];
            _items.RemoveAt(0);
            return item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
