/*
 * Keeps a list in memory, read from its file in the constructor, and rewrites the whole file under
 * one lock after each change. Reads return copies, so a caller can loop over a snapshot while
 * removing items from the pool. Add allows duplicates, and Remove drops only the first item that
 * Equals the argument, so each duplicate needs its own call.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Common.Cache
{
    /// <summary>
    /// Список элементов, сохраняемый в JSON-файл при каждом изменении
    /// </summary>
    public class SerializablePool<T> : IDisposable
    {
        private readonly object _locker = new object();
        private readonly string _filePath;
        private List<T> _list;

        public SerializablePool(string filePath)
        {
            _filePath = filePath;
            _list = CacheFile.Load<List<T>>(filePath) ?? new List<T>();
        }

        /// <summary>
        /// Снимок списка (его можно перебирать, удаляя элементы из пула); присваивание заменяет и сохраняет весь список
        /// </summary>
        public List<T> List
        {
            get
            {
                lock (_locker)
                {
                    return new List<T>(_list);
                }
            }
            set
            {
                lock (_locker)
                {
                    // The given list is copied, so later changes the caller makes to it do not
                    // reach the pool; null is stored as an empty list.
                    _list = value == null ? new List<T>() : new List<T>(value);
                    CacheFile.Save(_filePath, _list);
                }
            }
        }

        public void Add(T item)
        {
            lock (_locker)
            {
                _list.Add(item);
                CacheFile.Save(_filePath, _list);
            }
        }

        public void Remove(T item)
        {
            lock (_locker)
            {
                // Nothing is written when no item matches.
                if (_list.Remove(item))
                    CacheFile.Save(_filePath, _list);
            }
        }

        public void Clear()
        {
            lock (_locker)
            {
                _list.Clear();
                // Clear writes an empty JSON array, so a later load gives an empty list rather
                // than a missing file.
                CacheFile.Save(_filePath, _list);
            }
        }

        public void Dispose()
        {
            lock (_locker)
            {
                CacheFile.Save(_filePath, _list);
            }
        }
    }
}
