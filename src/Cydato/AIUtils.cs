/*
 * Picks from a sequence the item that a scoring delegate rates highest or lowest, and returns null
 * if no item qualifies.
 */
using System.Collections.Generic;
namespace Cydato
{
	static class AIUtils
	{
		public delegate float PriorityDelegate<T>(T item);

		public static T FindBestMax<T>(IEnumerable<T> data, PriorityDelegate<T> func)
			where T : class
		{
			T best = null;
			// Because the maximum starts at zero, only an item scoring above zero can win. With
			// the strict comparison, ties keep the earliest item.
			float highPriority = 0.0f;
			foreach (T item in data)
			{
				float priority = func(item);
				if (priority > highPriority)
				{
					highPriority = priority;
					best = item;
				}
			}
			return best;
		}

		public static T FindBestMin<T>(IEnumerable<T> data, PriorityDelegate<T> func)
			where T : class
		{
			T best = null;
			float lowPriority = float.MaxValue;
			foreach (T item in data)
			{
				float priority = func(item);
				if (priority < lowPriority)
				{
					lowPriority = priority;
					best = item;
				}
			}
			return best;
		}
	}
}
