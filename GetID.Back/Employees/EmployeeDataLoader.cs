/*
 * Keeps one process-wide copy of the employees, fingerprints and faces held on the biometric
 * server. The first read of Instance runs the constructor, which loads everything, so that first
 * access waits for three server requests. Later refreshes go through UpdateAll.
 */
using System;
using System.Collections.Generic;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;

namespace LormeDor.iiko.Back.Plugins.Biometric.Employees
{
    /// <summary>
    /// Сотрудники, отпечатки и лица с биометрического сервера
    /// </summary>
    public class EmployeeDataLoader
    {
        private static readonly Lazy<EmployeeDataLoader> _instance = new Lazy<EmployeeDataLoader>(() => new EmployeeDataLoader());

        public static EmployeeDataLoader Instance => _instance.Value;

        private readonly object _locker = new object();

        public List<Employee> Employees { get; private set; } = new List<Employee>();
        public List<FingerprintModel> Fingers { get; private set; } = new List<FingerprintModel>();
        public List<FaceModel> Faces { get; private set; } = new List<FaceModel>();

        private EmployeeDataLoader()
        {
            UpdateAll();
        }

        /// <summary>
        /// Перезагружает сотрудников, отпечатки и лица с биометрического сервера
        /// </summary>
        public void UpdateAll()
        {
            // The lock keeps concurrent refreshes from interleaving. The lists are fetched one
            // after another, so if a later request fails, the earlier lists are already replaced
            // and the rest keep their previous values. The error is only logged.
            lock (_locker)
            {
                try
                {
                    var apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout,
                        SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);

                    Employees = apiClient.GetEmployee(false);
                    Fingers = apiClient.GetFingerprint(false);
                    Faces = apiClient.GetFace(null, false);

                    NLogger.Log.Info($"[EmployeeDataLoader:UpdateAll] Loaded {Employees.Count} employees, {Fingers.Count} fingerprints, {Faces.Count} faces");
                }
                catch (Exception ex)
                {
                    NLogger.Log.Error($"[EmployeeDataLoader:UpdateAll] Error: {ex}");
                }
            }
        }
    }
}
