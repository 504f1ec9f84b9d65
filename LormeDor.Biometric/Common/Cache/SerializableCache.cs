/*
 * Keeps a Guid-keyed dictionary in memory, read from the file once in the constructor. The whole
 * file is rewritten under the lock after each AddOrUpdate and each Delete that removed something.
 * Every member takes the same lock, so no reader sees a half-changed dictionary, and Items hands
 * out a copy that can be iterated without holding it.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Common.Cache
{
    /// <summary>
    /// Кэш элементов по Guid, сохраняемый в JSON-файл при каждом изменении
    /// </summary>
    public class SerializableCache<T> : IDisposable
    {
        private readonly object _locker = new object();
        private readonly string _filePath;
        private readonly Dictionary<Guid, T> _items;

        public SerializableCache(string filePath)
        {
            _filePath = filePath;
            _items = CacheFile.Load<Dictionary<Guid, T>>(filePath) ?? new Dictionary<Guid, T>();
        }

        /// <summary>
        /// Снимок значений кэша
        /// </summary>
        public List<T> Items
        {
            get
            {
                lock (_locker)
                {
                    return new List<T>(_items.Values);
                }
            }
        }

        public bool Contains(Guid id)
        {
            lock (_locker)
            {
                return _items.ContainsKey(id);
            }
        }

        public bool TryGetById(Guid id, out T value)
        {
            lock (_locker)
            {
                return _items.TryGetValue(id, out value);
            }
        }

        public void AddOrUpdate(Guid id, T value)
        {
            lock (_locker)
            {
                // For reference-type T the stored object is the caller's own, so changing it later
                // alters memory but reaches the file only on the next save.
                _items[id] = value;
                // If Save throws, the new value is kept in memory but not in the file until a
                // later save succeeds.
                CacheFile.Save(_filePath, _items);
            }
        }

        public void Delete(Guid id)
        {
            lock (_locker)
            {
                // Deleting an id that is absent writes nothing.
                if (_items.Remove(id))
                    CacheFile.Save(_filePath, _items);
            }
        }

        public void Dispose()
        {
            lock (_locker)
            {
                // Writes the content once more; the cache stays usable after Dispose.
                CacheFile.Save(_filePath, _items);
            }
        }
    }
}
