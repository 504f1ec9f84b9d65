/*
 * In-memory container for the server's controllers, employees, fingerprints, faces and roles, each
 * list starting empty; DataCacheProvider points these lists at its file-backed pools.
 */
using System.Collections.Generic;
using LormeDor.Biometric.ApiClient.Models;

namespace LormeDor.iiko.Front.Biometric.Cache
{
    public class DataCache
    {
        public List<Controller> Controller { get; set; } = new List<Controller>();

        public List<Employee> Employees { get; set; } = new List<Employee>();

        public List<FingerprintModel> Fingerprints { get; set; } = new List<FingerprintModel>();

        public List<FaceModel> Faces { get; set; } = new List<FaceModel>();

        public List<RoleModel> Roles { get; set; } = new List<RoleModel>();

    }
}
