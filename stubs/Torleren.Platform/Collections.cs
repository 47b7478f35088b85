// Stand-in for the Torleren.Platform SDK's handle table (Torleren.Platform.Collections.Generic.TableInt).
using System.Collections.Generic;

namespace Torleren.Platform.Collections.Generic
{
    /// <summary>
    /// A thread-safe table of integer handles. Allocate hands out the lowest free handle (0, 1, ...)
    /// holding default(T); freed handles are reused.
    /// </summary>
    public class TableInt<T>
    {
        private readonly Dictionary<int, T> entries = new Dictionary<int, T>();
        private readonly SortedSet<int> freed = new SortedSet<int>();
        private int next;

        public int Allocate()
        {
            lock (entries)
            {
                int handle;
                if (freed.Count > 0)
                {
                    handle = freed.Min;
                    freed.Remove(handle);
                }
                else
                    handle = next++;
                entries.Add(handle, default(T));
                return handle;
            }
        }

        public bool ContainsHandle(int handle)
        {
            lock (entries)
                return entries.ContainsKey(handle);
        }

        public bool TryGetValue(int handle, out T value)
        {
            lock (entries)
                return entries.TryGetValue(handle, out value);
        }

        /// <summary>Reading or writing a handle that is not allocated throws KeyNotFoundException.</summary>
        public T this[int handle]
        {
            get { lock (entries) return entries[handle]; }
            set
            {
                lock (entries)
                {
                    if (!entries.ContainsKey(handle))
                        throw new KeyNotFoundException("Handle " + handle + " is not allocated");
                    entries[handle] = value;
                }
            }
        }

        public void Free(int handle)
        {
            lock (entries)
            {
                if (entries.Remove(handle))
                    freed.Add(handle);
            }
        }
    }
}
