/*
 * Runs an action on each item of a sequence, treating a null sequence as empty.
 */
using System;
using System.Collections.Generic;

namespace NORSAVAN.Common.Extensions
{
	public static class EnumerableExtensions
	{
		public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
		{
			if (enumerable == null)
			{
				return;
			}

			foreach (T item in enumerable)
			{
				action(item);
			}
		}
	}
}
