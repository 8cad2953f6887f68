using System;
using System.Collections.Generic;

namespace Cydato
{
	/// <summary>
	/// Small general helpers: clamping, rounding, bit tests, colour blending and list grouping.
	/// </summary>
	static class Utils
	{
		#region Numbers

		public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
		{
			if (value.CompareTo(min) < 0)
				return min;
			if (value.CompareTo(max) > 0)
				return max;
			return value;
		}

		public static void ClampMin<T>(ref T value, T min) where T : IComparable<T>
		{
			if (value.CompareTo(min) < 0)
				value = min;
		}

		public static void ClampMax<T>(ref T value, T max) where T : IComparable<T>
		{
			if (value.CompareTo(max) > 0)
				value = max;
		}

		/// <summary>
		/// Integer division rounded towards positive infinity, e.g. 7 / 2 gives 4 and -7 / 2 gives -3.
		/// </summary>
		public static int DivideRoundingUp(this int dividend, int divisor)
		{
			int quotient = dividend / divisor;
			if (dividend % divisor != 0 && ((dividend < 0) == (divisor < 0)))
				quotient++;
			return quotient;
		}

		public static int DivideRoundingUp(double dividend, double divisor)
		{
			return (int)Math.Ceiling(dividend / divisor);
		}

		public static bool IsEven(this int n)
		{
			return (n & 1) == 0;
		}

		public static bool IsOdd(this int n)
		{
			return (n & 1) != 0;
		}

		/// <summary>
		/// True when any bit of mask is set in value.
		/// </summary>
		public static bool BitSet(int value, int mask)
		{
			return (value & mask) != 0;
		}

		public static void Swap<T>(ref T a, ref T b)
		{
			T t = a;
			a = b;
			b = t;
		}

		/// <summary>
		/// Smallest root of a*x^2 + b*x + c = 0 that is not negative; NaN when there is none.
		/// </summary>
		public static double SmallestPositiveQuadraticRoot(double a, double b, double c)
		{
			double root = Math.Sqrt(b * b - 4 * a * c);
			double r1 = (-b - root) / (2 * a);
			double r2 = (-b + root) / (2 * a);
			if (r1 > r2)
				Swap(ref r1, ref r2);
			if (r1 >= 0)
				return r1;
			if (r2 >= 0)
				return r2;
			return double.NaN;
		}

		private static readonly uint[] romanValues = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
		private static readonly string[] romanDigits = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };

		public static string IntToRoman(uint n)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for (int i = 0; i < romanValues.Length; i++)
			{
				while (n >= romanValues[i])
				{
					sb.Append(romanDigits[i]);
					n -= romanValues[i];
				}
			}
			return sb.ToString();
		}

		#endregion

		#region Colours

		/// <summary>
		/// Blends two ARGB colours channel by channel; amount 0 gives c1, 1 gives c2.
		/// </summary>
		public static int BlendColors(int c1, int c2, float amount)
		{
			int result = 0;
			for (int shift = 0; shift < 32; shift += 8)
			{
				int a = (c1 >> shift) & 0xff;
				int b = (c2 >> shift) & 0xff;
				int v = (int)Math.Round(a + (b - a) * amount);
				v = Clamp(v, 0, 255);
				result |= v << shift;
			}
			return result;
		}

		#endregion

		#region Lists

		/// <summary>
		/// Splits the items into groups of matching items. An item joins the first group whose first
		/// item it matches; groups and items keep the order of the input.
		/// </summary>
		public static List<List<T>> Group<T>(this IEnumerable<T> items, Matches<T> matches)
		{
			List<List<T>> groups = new List<List<T>>();
			foreach (T item in items)
			{
				List<T> group = groups.Find(delegate(List<T> g) { return matches(g[0], item); });
				if (group == null)
				{
					group = new List<T>();
					groups.Add(group);
				}
				group.Add(item);
			}
			return groups;
		}

		/// <summary>
		/// One entry per group of matching items: the group's first item and the group's size.
		/// </summary>
		public static List<Pair<T, int>> CountTypes<T>(IEnumerable<T> items, Matches<T> matches)
		{
			List<Pair<T, int>> counts = new List<Pair<T, int>>();
			foreach (List<T> group in Group(items, matches))
				counts.Add(new Pair<T, int>(group[0], group.Count));
			return counts;
		}

		public static List<T> Filter<T>(IEnumerable<T> items, Predicate<T> test)
		{
			List<T> result = new List<T>();
			foreach (T item in items)
			{
				if (test(item))
					result.Add(item);
			}
			return result;
		}

		public static int Count<T>(IEnumerable<T> items, Predicate<T> test)
		{
			int n = 0;
			foreach (T item in items)
			{
				if (test(item))
					n++;
			}
			return n;
		}

		/// <summary>
		/// Number of distinct items in the list.
		/// </summary>
		public static int CountUnique<T>(IEnumerable<T> items)
		{
			return new HashSet<T>(items).Count;
		}

		public static void AddNonExistingItems<T>(List<T> list, IEnumerable<T> items)
		{
			foreach (T item in items)
			{
				if (!list.Contains(item))
					list.Add(item);
			}
		}

		/// <summary>
		/// The index in list of each item, in the items' order (repeated items give repeated indices).
		/// </summary>
		public static List<int> ListToIndices<T>(List<T> list, IEnumerable<T> items)
		{
			List<int> indices = new List<int>();
			foreach (T item in items)
				indices.Add(list.IndexOf(item));
			return indices;
		}

		public static List<T> IndicesToList<T>(List<T> list, IEnumerable<int> indices)
		{
			List<T> items = new List<T>();
			foreach (int i in indices)
				items.Add(list[i]);
			return items;
		}

		#endregion
	}
}
