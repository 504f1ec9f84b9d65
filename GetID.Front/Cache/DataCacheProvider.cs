/*
 * Keeps five kinds of server data, employees, controllers, fingerprints, faces and roles, in
 * SerializablePool instances backed by JSON files in the plugin's data storage directory, and
 * exposes them through the DataCache in Cache. The constructor creates each pool and points the
 * matching Cache list at the pool's List. Each setter replaces one pool's list and repoints Cache
 * the same way. Setters and getters share one lock, and Dispose disposes every pool that was
 * created.
 */
using System;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Common.Cache;
using Resto.Front.Api;
using System.Collections.Generic;
using System.IO;

namespace LormeDor.iiko.Front.Biometric.Cache
{
    public class DataCacheProvider : IDisposable
    {
        private readonly object _locker = new object();

        /// <summary>
        /// Paths come from PluginContext when the object is built, so the plugin context must be
        /// available before construction. The file-name constants they use are compile-time values,
        /// so declaring them further down works.
        /// </summary>
        private readonly string _employeeCacheFilePath =
            Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), employeeFileName);

        private readonly string _deviceCacheFilePath =
            Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), deviceFileName);

        private readonly string _fingerprintCacheFilePath =
            Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), fingerprintFileName);

        private readonly string _faceCacheFilePath =
            Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), faceFileName);
        
        private readonly string _roleCacheFilePath =
            Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), roleFileName);

        private SerializablePool<Employee> employeeCache;
        private SerializablePool<Controller> deviceCache;
        private SerializablePool<FingerprintModel> fingerprintCache;
        private SerializablePool<FaceModel> faceCache;
        private SerializablePool<RoleModel> roleCache;


        private const string employeeFileName = "employeeCache.json";
        private const string deviceFileName = "deviceCache.json";
        private const string fingerprintFileName = "fingerprintCache.json";
        private const string faceFileName = "faceCache.json";
        private const string roleFileName = "roleCache.json";

        public DataCache Cache { get; } = new DataCache();

        public DataCacheProvider()
        {
            lock (_locker)
            {
                employeeCache = new SerializablePool<Employee>(_employeeCacheFilePath);

                fingerprintCache = new SerializablePool<FingerprintModel>(_fingerprintCacheFilePath);

                deviceCache = new SerializablePool<Controller>(_deviceCacheFilePath);

                faceCache = new SerializablePool<FaceModel>(_faceCacheFilePath);
                
                roleCache = new SerializablePool<RoleModel>(_roleCacheFilePath);

                // Cache lists are taken from the pools only after every pool is created.
                Cache.Employees = employeeCache.List;
                Cache.Fingerprints = fingerprintCache.List;
                Cache.Controller = deviceCache.List;
                Cache.Faces = faceCache.List;
                Cache.Roles = roleCache.List;

                PluginContext.Log.Info("Settings Cache constructed");
            }
        }


        /// <summary>
        /// A null list is ignored and the previous data stays. Otherwise the pool's list is
        /// replaced first and Cache is read back from the pool, so the two match. The other setters
        /// follow the same pattern.
        /// </summary>
        public void SetEmployees(List<Employee> model)
        {
            if (model == null) return;
            lock (_locker)
            {

                employeeCache.List = model;
                Cache.Employees = employeeCache.List;
            }

        }

        public void SetDevices(List<Controller> model)
        {
            if (model == null) return;
            lock (_locker)
            {
                deviceCache.List = model;
                Cache.Controller = deviceCache.List;
            }
        }

        public void SetFingers(List<FingerprintModel> model)
        {
            if (model == null) return;
            lock (_locker)
            {
                fingerprintCache.List = model;
                Cache.Fingerprints = fingerprintCache.List;
            }

        }

        public void SetFaces(List<FaceModel> model)
        {
            if (model == null) return;
            lock (_locker)
            {
                faceCache.List = model;
                Cache.Faces = faceCache.List;
            }
        }

        public void SetRoles(List<RoleModel> model)
        {
            if (model == null) return;
            lock (_locker)
            {
                roleCache.List = model;
                Cache.Roles = roleCache.List;
            }
        }

        /// <summary>
        /// Returns the current list object itself, not a copy; the lock covers only fetching the
        /// reference. The other getters work the same way.
        /// </summary>
        public List<Employee> GetEmployees()
        {
            lock (_locker)
            {
                return Cache.Employees;
            }
        }

        public List<FingerprintModel> GetFingers()
        {
            lock (_locker)
            {
                return Cache.Fingerprints;
            }
        }

        public List<Controller> GetDevices()
        {
            lock (_locker)
            {
                return Cache.Controller;
            }
        }

        public List<FaceModel> GetFaces()
        {
            lock (_locker)
            {
                return Cache.Faces;
            }
        }

        public List<RoleModel> GetRoles()
        {
            lock (_locker)
            {
                return Cache.Roles;
            }
        }

        /// <summary>
        /// The null-conditional calls skip any pool the constructor did not create.
        /// </summary>
        public void Dispose()
        {
            employeeCache?.Dispose();
            deviceCache?.Dispose();
            fingerprintCache?.Dispose();
            faceCache?.Dispose();
            roleCache?.Dispose();
        }
    }
}
