/*
 * Base for graphics resources tracked by a reference count. The count starts at 1, and the memory
 * pool defaults to Pool.Default.
 */
using System;
using System.Collections.Generic;
using SlimDX.Direct3D9;




namespace Armada2526.D3DGraphics
{
	abstract class D3DResource
	{
		private int refCount;

		public D3DResource()
		{
			this.refCount = 1;
			Pool = Pool.Default;
		}

		public Pool Pool { get; set; }

		public void IncRefCount()
		{
			this.refCount++;
		}

		public void DecRefCount()
		{
			this.refCount--;
		}

		public bool IsReferenced
		{
			get { return this.refCount > 0; }
		}


		/// <summary>
		/// Drops cache entries whose count is zero or below, without disposing them. Keys are
		/// collected first because removing entries while enumerating a dictionary throws.
		/// </summary>
		public static void RemoveUnreferenced<T>(Dictionary<string, T> list) where T : D3DResource
		{
			List<String> itemsToRemove = new List<String>();

			foreach (KeyValuePair<string, T> pair in list)
			{
				T item = pair.Value;
				if (!item.IsReferenced)
				{
					itemsToRemove.Add(pair.Key);
				}
			}

			foreach (string s in itemsToRemove)
			{
				list.Remove(s);
			}
		}
	}
}
