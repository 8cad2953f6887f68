using System;
using System.Collections;
using System.Collections.Generic;

namespace Armada2526.CoreTypes
{
	/// <summary>
	/// This is a collection of ProductionItems, keeping track of how many
	/// of each type is currently in the collection.
	/// </summary>
	[Serializable]
	class ProductionItemCollection<T> : IEnumerable<T> where T : ProductionItem
	{
		/// <summary>
		/// This is an internal storage class.
		/// </summary>
		[Serializable]
		class CountedProductionItem
		{
			private T _item;	// This is the item.
			private int _count;	// How many there are.

			/// <summary>
			/// A normal ctor.
			/// </summary>
			public CountedProductionItem(T item, int count)
			{
				_item = item;
				_count = count;
			}

			/// <summary>
			/// A ctor that defaults the count to zero.
			/// </summary>
			public CountedProductionItem(T item)
				:this(item, 0)
			{
			}

			/// <summary>
			/// The item.
			/// </summary>
			public T Item
			{
				get
				{
					return _item;
				}
			}

			/// <summary>
			/// The count.
			/// </summary>
			public int Count
			{
				get
				{
					return _count;
				}
				set
				{
					_count = value;
				}
			}
		}

		/// <summary>
		/// Each entry holds one distinct item and its count. Entries are matched by reference, not
		/// by Equals.
		/// </summary>
		private List<CountedProductionItem> items = new List<CountedProductionItem>();

		/// <summary>
		/// The normal ctor.
		/// </summary>
		public ProductionItemCollection()
		{
		}

		/// <summary>
		/// A Copy Ctor to provide deep copies of a production list.
		/// </summary>
		public ProductionItemCollection(ProductionItemCollection<T> other)
		{
			foreach (T item in other)
			{
				// The counts are rebuilt here, but the items themselves are shared with the other
				// collection, not cloned.
				Add(item, other.GetCount(item));
			}
		}

		/// <summary>
		/// The Total number of different types of items.
		/// </summary>
		public int NumTypes
		{
			get
			{
				return items.Count;
			}
		}

		/// <summary>
		/// The total number of items in the collection.
		/// </summary>
		public int TotalCount
		{
			get
			{
				int n = 0;
				foreach (CountedProductionItem cpi in items)
				{
					n += cpi.Count;
				}

				return n;
			}
		}

		/// <summary>
		/// Adds the given quantity of the given item to the collection.
		/// </summary>
		/// <returns>
		/// True if another one of the same type was already in
	    ///	the collection, false if this was a new item for the collection.</returns>
		public bool Add(T item, int number)
		{
			bool alreadyExists = true;

			CountedProductionItem cpi = Find(item);
			if (cpi == null)
			{
				cpi = new CountedProductionItem(item);
				items.Add(cpi);
				alreadyExists = false;
			}

			// A negative number lowers the count and never removes the entry, so the count can
			// fall to zero or below and stay in the list.
			cpi.Count += number;

			return alreadyExists;
		}

		/// <summary>
		/// Removes the given item from the collection.
		/// </summary>
		/// <returns>True if there are more after this one was removed,
		/// false if they are all gone.</returns>
		public bool Remove(T item, int number)
		{
			CountedProductionItem cpi = Find(item);

			if (cpi == null)
				return false;

			// Removing more than there are stops at zero rather than going negative.
			if (cpi.Count < number)
				cpi.Count = 0;
			else
				cpi.Count -= number;

			if (cpi.Count == 0)
				items.Remove(cpi);

			// The entry object is still read after it has left the list, so this returns false
			// once the count reaches zero.
			return cpi.Count > 0;
		}

		/// <summary>
		/// Tells how many of the given item type there are in the collection.
		/// </summary>
		public int GetCount(T item)
		{
			CountedProductionItem cpi = Find(item);

			if (cpi == null)
				return 0;
			else
				return cpi.Count;
		}

		/// <summary>
		/// Removes all items from the collection.
		/// </summary>
		public void RemoveAll()
		{
			items.Clear();
		}

		/// <summary>
		/// Sorts the elements of the collection by number descending.
		/// </summary>
		public void SortByNumberDescending()
		{
			items.Sort(
				delegate(CountedProductionItem x, CountedProductionItem y)
				{
					// The comparison is negated so that larger counts come first. List.Sort is
					// unstable, so entries with equal counts can change order.
					return -Comparer<int>.Default.Compare(x.Count, y.Count);
				}
			);
		}

		/// <summary>
		/// A utility function to find a ProductionItem in the collection.
		/// </summary>
		private CountedProductionItem Find(T item)
		{
			return items.Find(
				delegate(CountedProductionItem x)
				{
					// Matching uses reference equality on ProductionItem, so two equal-looking
					// items that are separate instances are counted apart.
					return x.Item == item;
				}
			);
		}

		#region IEnumerable<T> Members

		/// <summary>
		/// This function provides the enumerator through us.
		/// </summary>
		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			foreach (CountedProductionItem cpi in items)
			{
				yield return cpi.Item;
			}
		}

		/// <summary>
		/// This function provides the non generic enumerator through us.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			foreach (CountedProductionItem cpi in items)
			{
				yield return cpi.Item;
			}
		}

		#endregion
	}
}
