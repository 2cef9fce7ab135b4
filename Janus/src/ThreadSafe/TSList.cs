/*
 * Wraps List<T> so that each listed member holds the list's Locker for the length of one call, and
 * enumeration holds it until the enumerator is disposed. Each wrapper opens
 * using(_locker.Acquire()), calls the base List<T> member and releases the lock when the block
 * ends, even if the base call throws. Acquire is exposed so a caller can hold the same lock across
 * several calls. The members hide rather than override the List<T> ones, so they lock only when
 * called through a TSList<T> reference or through IEnumerable<T>.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using Janus.Utils;

namespace Janus.ThreadSafe
{
	/// <summary>
	/// Listing IEnumerable&lt;T&gt; again in the base list lets the explicit GetEnumerator
	/// implementations below replace List&lt;T&gt;'s for interface callers.
	/// </summary>
	public class TSList<T> : List<T>, IEnumerable<T>
	{
		#region Nested classes

		/// <summary>
		/// Each enumerator owns one acquisition of the list's lock from construction until Dispose.
		/// foreach disposes it when the loop ends or throws, so the lock covers the whole
		/// iteration.
		/// </summary>
		public struct TSEnumerator : IEnumerator<T>
		{
			#region Methods

			public TSEnumerator (TSList<T> list)
			{
				_locker = list.Acquire ();
				// The cast calls List<T>.GetEnumerator rather than the hiding TSList method, which
				// would build another TSEnumerator and acquire the lock again.
				_enumerator = ((List<T>)list).GetEnumerator();
			}

			// The foreach and extension methods call this method to move on to the next item in the list.
			public bool MoveNext ()
			{
				// As with any List<T> enumerator, this throws if the list was changed since
				// enumeration began.
				return _enumerator.MoveNext ();
			}

			public void Reset ()
			{
				// Restarting is not supported; iterating again needs a new enumerator.
				throw new NotSupportedException ();
			}

			// The foreach and extension methods call this method to get the current item.
			public T Current
			{
				get { return _enumerator.Current; }
			}

			object System.Collections.IEnumerator.Current
			{
				get { return _enumerator.Current; }
			}

			public void Dispose ()
			{
				// Releases the acquisition taken in the constructor.
				_locker.Dispose ();
			}

			#endregion

			#region Data

			private List<T>.Enumerator _enumerator;
			private IDisposable _locker;

			#endregion
		}

		#endregion

		/// <summary>
		/// One lock per list instance, shared by every wrapper, every enumerator and every caller
		/// of Acquire.
		/// </summary>
		Locker _locker = new Locker ();

		public TSList ()
		{
		}

		/// <summary>
		/// The items are copied once, so later changes to the source collection do not reach this
		/// list.
		/// </summary>
		public TSList (IEnumerable<T> collection) : base (collection)
		{
		}

		public TSList (int capacity) : base (capacity)
		{
		}

		#region public int Capacity

		/// <summary>
		/// Capacity, Count and the indexer lock only for a single get or set. Reading Count and
		/// then indexing takes two separate locks, and the list can change between them unless the
		/// caller holds Acquire.
		/// </summary>
		public int Capacity {
			get
			{
				using (_locker.Acquire ())
				{
					return base.Capacity;
				}
			}
			set
			{
				using (_locker.Acquire ())
				{
					base.Capacity = value;
				}
			}
		}

		#endregion

		#region public int Count

		public int Count {
			get
			{
				using (_locker.Acquire ())
				{
					return base.Count;
				}
			}
		}
		#endregion

		/// <summary>
		/// The range check runs inside the lock, so an index computed earlier can be out of range
		/// by then if items were removed.
		/// </summary>
		public T this[int index] {
			get {
				using (_locker.Acquire ())
				{
					return base[index];
				}
			}
			set {
				using (_locker.Acquire ())
				{
					base[index] = value;
				}
			}
		}


		#region public void Add(T item)

		/// <summary>
		/// Each mutator makes its whole base change inside the lock, so another locked call cannot
		/// interleave with it.
		/// </summary>
		public void Add(T item)
		{
			using (_locker.Acquire ())
			{
				base.Add(item);
			}
		}
		#endregion

		#region public void AddRange(IEnumerable<T> collection)

		/// <summary>
		/// The source is enumerated while the lock is held, so a slow source keeps the list locked
		/// that long.
		/// </summary>
		public void AddRange(IEnumerable<T> collection)
		{
			using (_locker.Acquire ())
			{
				base.AddRange(collection);
			}
		}
		#endregion

		#region public ReadOnlyCollection<T> AsReadOnly

		/// <summary>
		/// Only creating the wrapper is locked. The returned ReadOnlyCollection reads the list
		/// later through its interface, without this lock.
		/// </summary>
		public ReadOnlyCollection<T> AsReadOnly()
		{
			using (_locker.Acquire ())
			{
				return base.AsReadOnly();
			}
		}
		#endregion

		#region public int BinarySearch(T item)

		/// <summary>
		/// The binary searches give meaningful results only on a list already sorted by the same
		/// ordering, and the lock does not ensure that.
		/// </summary>
		public int BinarySearch(T item)
		{
			using (_locker.Acquire ())
			{
				return base.BinarySearch(item);
			}
		}
		#endregion

		#region public int BinarySearch(T item, IComparer<T> comparer)

		public int BinarySearch(T item, IComparer<T> comparer)
		{
			using (_locker.Acquire ())
			{
				return base.BinarySearch(item, comparer);
			}
		}
		#endregion

		#region public int BinarySearch(int index, int count, T item, IComparer<T> comparer)

		public int BinarySearch(int index, int count, T item, IComparer<T> comparer)
		{
			using (_locker.Acquire ())
			{
				return base.BinarySearch(index, count, item, comparer);
			}
		}
		#endregion

		#region public void Clear()

		/// <summary>
		/// Clear removes all items but keeps the current capacity.
		/// </summary>
		public void Clear()
		{
			using (_locker.Acquire ())
			{
				base.Clear();
			}
		}
		#endregion

		#region public bool Contains(T item)

		public bool Contains(T item)
		{
			using (_locker.Acquire ())
			{
				return base.Contains(item);
			}
		}
		#endregion

		#region public List<TOutput> ConvertAll<TOutput>(Converter<T, TOutput> converter)

		/// <summary>
		/// ConvertAll, FindAll, GetRange and ToArray build new collections while locked, giving
		/// snapshots that later changes do not reach.
		/// </summary>
		public List<TOutput> ConvertAll<TOutput>(Converter<T, TOutput> converter)
		{
			using (_locker.Acquire ())
			{
				return base.ConvertAll<TOutput>(converter);
			}
		}
		#endregion

		#region public void CopyTo(T[] array)

		/// <summary>
		/// If the destination is too small the base call throws, and the using block still releases
		/// the lock.
		/// </summary>
		public void CopyTo(T[] array)
		{
			using (_locker.Acquire ())
			{
				base.CopyTo(array);
			}
		}
		#endregion

		#region public void CopyTo(T[] array, int arrayIndex)

		public void CopyTo(T[] array, int arrayIndex)
		{
			using (_locker.Acquire ())
			{
				base.CopyTo(array, arrayIndex);
			}
		}
		#endregion

		#region public void CopyTo(int index, T[] array, int arrayIndex, int count)

		public void CopyTo(int index, T[] array, int arrayIndex, int count)
		{
			using (_locker.Acquire ())
			{
				base.CopyTo(index, array, arrayIndex, count);
			}
		}
		#endregion

		#region public bool Exists(Predicate<T> match)

		/// <summary>
		/// The predicate-taking members run the caller's delegate with the lock held, so a slow
		/// delegate delays every other locked call on this list.
		/// </summary>
		public bool Exists(Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.Exists(match);
			}
		}
		#endregion

		#region public T Find(Predicate<T> match)

		public T Find(Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.Find(match);
			}
		}
		#endregion

		#region public List<T> FindAll(Predicate<T> match)

		public List<T> FindAll(Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.FindAll(match);
			}
		}
		#endregion

		#region public int FindIndex(Predicate<T> match)

		public int FindIndex(Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.FindIndex(match);
			}
		}
		#endregion

		#region public int FindIndex(int startIndex, Predicate<T> match)

		public int FindIndex(int startIndex, Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.FindIndex(startIndex, match);
			}
		}
		#endregion

		#region public int FindIndex(int startIndex, int count, Predicate<T> match)

		public int FindIndex(int startIndex, int count, Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.FindIndex(startIndex, count, match);
			}
		}
		#endregion

		#region public T FindLast(Predicate<T> match)

		public T FindLast(Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.FindLast(match);
			}
		}
		#endregion

		#region public int FindLastIndex(Predicate<T> match)

		public int FindLastIndex(Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.FindLastIndex(match);
			}
		}
		#endregion

		#region public int FindLastIndex(int startIndex, Predicate<T> match)

		public int FindLastIndex(int startIndex, Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.FindLastIndex(startIndex, match);
			}
		}


		#endregion

		#region public int FindLastIndex(int startIndex, int count, Predicate<T> match)

		public int FindLastIndex(int startIndex, int count, Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.FindLastIndex(startIndex, count, match);
			}
		}
		#endregion

		#region public void ForEach(Action<T> action)

		/// <summary>
		/// The action runs on each item while the lock is held for the whole pass.
		/// </summary>
		public void ForEach(Action<T> action)
		{
			using (_locker.Acquire ())
			{
				base.ForEach(action);
			}
		}
		#endregion

		#region IEnumerator<T> GetEnumerator ()

		/// <summary>
		/// foreach over a TSList&lt;T&gt; gets this struct directly, so the loop locks without
		/// boxing the enumerator.
		/// </summary>
		public new TSEnumerator GetEnumerator ()
		{
			return new TSEnumerator (this);
		}

		// A foreach over the interfaces, or an extension method that does one, locks as well
		IEnumerator<T> IEnumerable<T>.GetEnumerator ()
		{
			return GetEnumerator ();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
		{
			// Non-generic enumeration goes through the same locking enumerator.
			return GetEnumerator ();
		}
		#endregion

		#region public List<T> GetRange(int index, int count)

		public List<T> GetRange(int index, int count)
		{
			using (_locker.Acquire ())
			{
				return base.GetRange(index, count);
			}
		}
		#endregion

		#region public int IndexOf(T item)

		/// <summary>
		/// The returned index can be stale as soon as the lock is released.
		/// </summary>
		public int IndexOf(T item)
		{
			using (_locker.Acquire ())
			{
				return base.IndexOf(item);
			}
		}
		#endregion

		#region public int IndexOf(T item, int index)

		public int IndexOf(T item, int index)
		{
			using (_locker.Acquire ())
			{
				return base.IndexOf(item, index);
			}
		}
		#endregion

		#region public int IndexOf(T item, int index, int count)

		public int IndexOf(T item, int index, int count)
		{
			using (_locker.Acquire ())
			{
				return base.IndexOf(item, index, count);
			}
		}
		#endregion

		#region public void Insert(int index, T item)

		/// <summary>
		/// Insert and InsertRange shift later items up under the lock, and index may range from 0
		/// to Count.
		/// </summary>
		public void Insert(int index, T item)
		{
			using (_locker.Acquire ())
			{
				base.Insert(index, item);
			}
		}
		#endregion

		#region public void InsertRange(int index, IEnumerable<T> collection)

		public void InsertRange(int index, IEnumerable<T> collection)
		{
			using (_locker.Acquire ())
			{
				base.InsertRange(index, collection);
			}
		}
		#endregion

		#region public int LastIndexOf(T item)

		public int LastIndexOf(T item)
		{
			using (_locker.Acquire ())
			{
				return base.LastIndexOf(item);
			}
		}
		#endregion

		#region public int LastIndexOf(T item, int index)

		public int LastIndexOf(T item, int index)
		{
			using (_locker.Acquire ())
			{
				return base.LastIndexOf(item, index);
			}
		}
		#endregion

		#region public int LastIndexOf(T item, int index, int count)

		public int LastIndexOf(T item, int index, int count)
		{
			using (_locker.Acquire ())
			{
				return base.LastIndexOf(item, index, count);
			}
		}
		#endregion

		#region public bool Remove(T item) 

		/// <summary>
		/// Removes only the first equal item and reports whether one was found.
		/// </summary>
		public bool Remove(T item) 
		{
			using (_locker.Acquire ())
			{
				return base.Remove(item);
			}
		}
		#endregion

		#region public int RemoveAll(Predicate<T> match)

		/// <summary>
		/// Returns how many items matched, and the predicate runs under the lock.
		/// </summary>
		public int RemoveAll(Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.RemoveAll(match);
			}
		}
		#endregion

		#region public void RemoveAt(int index)

		public void RemoveAt(int index)
		{
			using (_locker.Acquire ())
			{
				base.RemoveAt(index);
			}
		}
		#endregion

		#region public void RemoveRange(int index, int count)

		public void RemoveRange(int index, int count)
		{
			using (_locker.Acquire ())
			{
				base.RemoveRange(index, count);
			}
		}
		#endregion

		#region public void Reverse()

		public void Reverse()
		{
			using (_locker.Acquire ())
			{
				base.Reverse();
			}
		}
		#endregion

		#region public void Reverse(int index, int count)

		public void Reverse(int index, int count)
		{
			using (_locker.Acquire ())
			{
				base.Reverse(index, count);
			}
		}
		#endregion

		#region public void Sort()

		public void Sort()
		{
			using (_locker.Acquire ())
			{
				base.Sort();
			}
		}
		#endregion

		#region public void Sort(Comparison<T> comparison)

		/// <summary>
		/// The comparison runs with the lock held for the whole sort.
		/// </summary>
		public void Sort(Comparison<T> comparison)
		{
			using (_locker.Acquire ())
			{
				base.Sort(comparison);
			}
		}
		#endregion

		#region public void Sort(IComparer<T> comparer)

		public void Sort(IComparer<T> comparer)
		{
			using (_locker.Acquire ())
			{
				base.Sort(comparer);
			}
		}
		#endregion

		#region public void Sort(int index, int count, IComparer<T> comparer)

		public void Sort(int index, int count, IComparer<T> comparer)
		{
			using (_locker.Acquire ())
			{
				base.Sort(index, count, comparer);
			}
		}
		#endregion

		#region public T[] ToArray()

		/// <summary>
		/// The array is a copy taken under the lock and is not kept in step with later changes.
		/// </summary>
		public T[] ToArray()
		{
			using (_locker.Acquire ())
			{
				return base.ToArray();
			}
		}
		#endregion

		#region public void TrimExcess()

		/// <summary>
		/// Shrinks the capacity toward Count under the lock.
		/// </summary>
		public void TrimExcess()
		{
			using (_locker.Acquire ())
			{
				base.TrimExcess();
			}
		}
		#endregion

		#region public bool TrueForAll(Predicate<T> match)

		public bool TrueForAll(Predicate<T> match)
		{
			using (_locker.Acquire ())
			{
				return base.TrueForAll(match);
			}
		}
		#endregion

		/// <summary>
		/// Returns an acquisition of the same Locker the wrappers use; disposing it releases it, so
		/// it belongs in a using block around the calls that must run together.
		/// </summary>
		public IDisposable Acquire ()
		{
			return _locker.Acquire ();
		}
	}
}
