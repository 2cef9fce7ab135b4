/*
 * Adds locking to a generic Dictionary. The hidden lookup and update members each run their base
 * call while holding one Locker. Enumeration stays locked for its whole length: each enumerator
 * struct takes the lock when created and releases it on Dispose, so a foreach keeps other threads
 * out until the loop ends or throws. Keys and Values return read-only views whose enumerators take
 * the same lock. The members are hidden with new rather than overridden, so code that holds the
 * object as a Dictionary<K, V> reaches the base members and takes no lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Janus.Utils;

namespace Janus.ThreadSafe
{
    public class TSDictionary<K, V> : Dictionary<K, V>, IDictionary<K, V>, IDictionary
    {
        /// <summary>
        /// One lock shared by the dictionary, its enumerators and the Keys and Values views.
        /// </summary>
        private Locker _locker = new Locker();

        public TSDictionary()
            : base()
        {
        }

        public TSDictionary(IDictionary<K, V> dictionary)
            : base(dictionary)
        {
        }

        public TSDictionary(IEqualityComparer<K> comparer)
            : base(comparer)
        {
        }

        public TSDictionary(int capacity)
            : base(capacity)
        {
        }

        public TSDictionary(IDictionary<K, V> dictionary, IEqualityComparer<K> comparer)
            : base(dictionary, comparer)
        {
        }

        public TSDictionary(int capacity, IEqualityComparer<K> comparer)
            : base(capacity, comparer)
        {
        }

        /// <summary>
        /// Read-only key view over the live dictionary; writes through it throw
        /// NotSupportedException.
        /// </summary>
        public class TSKeyCollection : ICollection<K>, IDisposable, ICollection
        {
            public struct TSEnumerator : IEnumerator<K>, IDisposable, IEnumerator
            {
                private IDisposable _locker;
                private Dictionary<K, V>.KeyCollection.Enumerator _enumerator;

                /// <summary>
                /// Locks before creating the inner enumerator and stays locked until Dispose, so an
                /// enumerator that is never disposed leaves the lock held.
                /// </summary>
                internal TSEnumerator(KeyCollection collection, TSDictionary<K, V> dictionary)
                {
                    this._locker = dictionary.Acquire();
                    this._enumerator = collection.GetEnumerator();
                }

                public K Current
                {
                    get
                    {
                        return this._enumerator.Current;
                    }
                }

                object IEnumerator.Current
                {
                    get
                    {
                        return this._enumerator.Current;
                    }
                }

                public void Dispose()
                {
                    _locker.Dispose();
                    _enumerator.Dispose();
                }

                public bool MoveNext()
                {
                    return _enumerator.MoveNext();
                }

                /// <summary>
                /// Not supported, so an enumeration cannot be rewound; a new enumerator must be
                /// created, and it locks again.
                /// </summary>
                public void Reset()
                {
                    throw new NotImplementedException();
                }
            }

            private TSDictionary<K, V> _dict;
            private Dictionary<K, V>.KeyCollection _wrapped;

            // A view: each enumerator holds the dictionary's lock while it runs, so nothing is held here
            public TSKeyCollection(TSDictionary<K, V> dictionary)
            {
                _dict = dictionary;
                _wrapped = ((Dictionary<K, V>)dictionary).Keys;
            }

			public void Dispose()
			{
			}

            public object SyncRoot
            {
                get { return _dict; }
            }

            public bool IsSynchronized
            {
                get { return true; }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public int Count
            {
                get { return _wrapped.Count; }
            }

            /// <summary>
            /// Throws InvalidCastException unless array is a K[].
            /// </summary>
            public void CopyTo(Array array, int index)
            {
                _wrapped.CopyTo((K[])array, index);
            }

            public void CopyTo(K[] array, int index)
            {
                _wrapped.CopyTo(array, index);
            }

            public void Add(K item)
            {
                throw new NotSupportedException();
            }

            public bool Remove(K item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(K item)
            {
                // Goes through the dictionary's locked ContainsKey.
                return _dict.ContainsKey(item);
            }

            public IEnumerator<K> GetEnumerator()
            {
                return new TSEnumerator(_wrapped, _dict);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return new TSEnumerator(_wrapped, _dict);
            }
        }

        public class TSValueCollection : ICollection<V>, IDisposable, ICollection
        {
            /// <summary>
            /// Same locking as the key enumerator: held from creation until Dispose.
            /// </summary>
            public struct Enumerator : IEnumerator<V>, IDisposable, System.Collections.IEnumerator
            {
                private IDisposable _locker;
                private Dictionary<K, V>.ValueCollection.Enumerator _enumerator;

                internal Enumerator(Dictionary<K, V>.ValueCollection collection, TSDictionary<K, V> dictionary)
                {
                    _locker = dictionary.Acquire();
                    _enumerator = collection.GetEnumerator();
                }

                public V Current
                {
                    get
                    {
                        return _enumerator.Current;
                    }
                }

                object System.Collections.IEnumerator.Current
                {
                    get
                    {
                        return _enumerator.Current;
                    }
                }

                public void Dispose()
                {
                    _locker.Dispose();
                    _enumerator.Dispose();
                }

                public bool MoveNext()
                {
                    return _enumerator.MoveNext();
                }

                public void Reset()
                {
                    throw new NotImplementedException();
                }
            }

            private TSDictionary<K, V> _dict;
            private Dictionary<K, V>.ValueCollection _wrapped;

            // A view, as TSKeyCollection
            public TSValueCollection(TSDictionary<K, V> dictionary)
            {
                _dict = dictionary;
                _wrapped = ((Dictionary<K, V>)dictionary).Values;
            }

			public void Dispose()
			{
			}

            public object SyncRoot
            {
                get { return _dict; }
            }

            public bool IsSynchronized
            {
                get { return true; }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public int Count
            {
                get { return _wrapped.Count; }
            }

            public void CopyTo(Array array, int index)
            {
                // Throws InvalidCastException unless array is a V[].
                _wrapped.CopyTo((V[])array, index);
            }

            public void CopyTo(V[] array, int index)
            {
                _wrapped.CopyTo(array, index);
            }

            public void Add(V item)
            {
                throw new NotSupportedException();
            }

            public bool Remove(V item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(V item)
            {
                // ContainsValue scans every value, so the lock is held for a full pass.
                return _dict.ContainsValue(item);
            }

            public IEnumerator<V> GetEnumerator()
            {
                return new Enumerator(_wrapped, _dict);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new Enumerator(_wrapped, _dict);
            }
        }

        /// <summary>
        /// Enumerates key/value pairs under the lock from construction until Dispose; foreach
        /// disposes it, but a hand-written loop must do so itself.
        /// </summary>
        public struct TSEnumerator : IEnumerator<KeyValuePair<K, V>>, IDisposable, IEnumerator
        {
            private Dictionary<K, V>.Enumerator _enumerator;
            private IDisposable _locker;

            public TSEnumerator(TSDictionary<K, V> dictionary)
            {
                _locker = dictionary.Acquire();
                _enumerator = ((Dictionary<K, V>)dictionary).GetEnumerator();
            }

            public KeyValuePair<K, V> Current
            {
                get
                {
                    return _enumerator.Current;
                }
            }

            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return _enumerator.Current;
                }
            }

            public void Dispose()
            {
                _locker.Dispose();
            }

            public bool MoveNext()
            {
                return _enumerator.MoveNext();
            }

            public void Reset()
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Holds the same lock the members use, so outside code can group several steps under it;
        /// release it by disposing the result, normally with using.
        /// </summary>
        public IDisposable Acquire()
        {
            return _locker.Acquire();
        }

        public new int Count
        {
            get
            {
                using (_locker.Acquire())
                {
                    return base.Count;
                }
            }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for a missing key; the setter adds the key or
        /// replaces its value.
        /// </summary>
        public new V this[K key]
        {
            get
            {
                using (_locker.Acquire())
                {
                    return base[key];
                }
            }
            set
            {
                using (_locker.Acquire())
                {
                    base[key] = value;
                }
            }
        }

        /// <summary>
        /// Builds a new view on each call; it reads the live dictionary, not a snapshot.
        /// </summary>
        public new TSKeyCollection Keys
        {
            get
            {
                return new TSKeyCollection(this);
            }
        }

        public new TSValueCollection Values
        {
            get
            {
                return new TSValueCollection(this);
            }
        }

        /// <summary>
        /// A duplicate key throws ArgumentException, as Dictionary does, and the using block still
        /// releases the lock.
        /// </summary>
        public new void Add(K key, V value)
        {
            using (_locker.Acquire())
            {
                base.Add(key, value);
            }
        }

        public new void Clear()
        {
            using (_locker.Acquire())
            {
                base.Clear();
            }
        }

        public new bool ContainsKey(K key)
        {
            using (_locker.Acquire())
            {
                return base.ContainsKey(key);
            }
        }

        public new bool ContainsValue(V value)
        {
            using (_locker.Acquire())
            {
                return base.ContainsValue(value);
            }
        }

        /// <summary>
        /// Returned as a struct, so a foreach on a TSDictionary variable uses it without boxing and
        /// disposes it when the loop ends.
        /// </summary>
        public new TSEnumerator GetEnumerator()
        {
            return new TSEnumerator(this);
        }

        // A foreach over the interfaces, or an extension method that does one, locks as well
        IEnumerator<KeyValuePair<K, V>> IEnumerable<KeyValuePair<K, V>>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public new bool Remove(K key)
        {
            using (_locker.Acquire())
            {
                // False when the key was absent.
                return base.Remove(key);
            }
        }

        public new bool TryGetValue(K key, out V value)
        {
            using (_locker.Acquire())
            {
                // On a miss, value is default(V).
                return base.TryGetValue(key, out value);
            }
        }
    }
}
