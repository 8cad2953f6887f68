using System;
using System.Collections.Generic;

namespace Cydato
{
	/// <summary>
	/// A fixed number of slots, each holding an item and its chance. Pick draws an item at random,
	/// weighted by the chances; items with a chance of 0 or below are never drawn. Slots not yet
	/// filled hold default(T).
	/// </summary>
	[Serializable]
	class RandomList<T>
	{
		private readonly T[] items;
		private readonly int[] probabilities;
		private int count;
		private readonly Random rand;

		public RandomList(int size)
			: this(size, new Random())
		{
		}

		public RandomList(int size, Random rand)
		{
			items = new T[size];
			probabilities = new int[size];
			count = 0;
			this.rand = rand;
		}

		/// <summary>
		/// Number of slots, filled or not.
		/// </summary>
		public int Length
		{
			get { return items.Length; }
		}

		/// <summary>
		/// Number of items that can still be drawn.
		/// </summary>
		public int NumSelectable
		{
			get
			{
				int n = 0;
				for (int i = 0; i < count; i++)
				{
					if (probabilities[i] > 0)
						n++;
				}
				return n;
			}
		}

		public void AddItem(T item, int probability)
		{
			items[count] = item;
			probabilities[count] = probability;
			count++;
		}

		public T GetItem(int index)
		{
			return items[index];
		}

		public int GetProbability(int index)
		{
			return probabilities[index];
		}

		public void SetProbabilityAt(int index, int probability)
		{
			probabilities[index] = probability;
		}

		/// <summary>
		/// Sets the chance of every slot holding the item.
		/// </summary>
		public void SetProbability(T item, int probability)
		{
			EqualityComparer<T> comparer = EqualityComparer<T>.Default;
			for (int i = 0; i < count; i++)
			{
				if (comparer.Equals(items[i], item))
					probabilities[i] = probability;
			}
		}

		/// <summary>
		/// Draws an item, weighted by the chances; default(T) when nothing can be drawn.
		/// </summary>
		public T Pick()
		{
			int total = 0;
			for (int i = 0; i < count; i++)
			{
				if (probabilities[i] > 0)
					total += probabilities[i];
			}
			if (total <= 0)
				return default(T);

			int r = rand.Next(total);
			for (int i = 0; i < count; i++)
			{
				if (probabilities[i] <= 0)
					continue;
				if (r < probabilities[i])
					return items[i];
				r -= probabilities[i];
			}
			return default(T);
		}
	}
}
