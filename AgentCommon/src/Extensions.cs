/*
 * Small generic helpers: clone-then-mutate, and running a delegate inside a read or write lock
 * that is released even if the delegate throws. It also has array appending and reading a string
 * column that may be DBNull.
 */
using System;
using System.Data;
using System.Text;
using System.Threading;

namespace AgentCommon
{
	public static class Extensions
	{
		/// <summary>
		/// Useful to modify an object before submitting it.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="source"></param>
		/// <param name="fn"></param>
		/// <returns></returns>
		public static T CloneWith<T>(this T source, Action<T> fn) where T : ICloneable
		{
			T result = (T)source.Clone();
			fn(result);
			return result;
		}

		public static void WithReadLock(this ReaderWriterLockSlim lck, Action fn)
		{
			lck.EnterReadLock();
			try
			{
				fn();
				
			}
			finally
			{
				lck.ExitReadLock();
			}
		}

		public static void WithWriteLock(this ReaderWriterLockSlim lck, Action fn)
		{
			lck.EnterWriteLock();
			try
			{
				fn();

			}
			finally
			{
				lck.ExitWriteLock();
			}
		}

		/// <summary>
		/// Allocates an array one element longer and copies into it, leaving arr unchanged, so
		/// appending n items this way copies O(n²) elements. A null arr yields a one-element array.
		/// </summary>
		public static T[] Push<T>(this T[] arr, T item)
		{
			if (arr == null)
				return new T[] { item };

			var result = new T[arr.Length + 1];
			arr.CopyTo(result, 0);
			result[arr.Length] = item;
			return result;
		}

		public static string TryGetString(this IDataRecord rdr, int idx, string alternative = null)
		{
			return rdr.IsDBNull(idx) ? alternative : rdr.GetString(idx);
		}
		
		
	}
}
