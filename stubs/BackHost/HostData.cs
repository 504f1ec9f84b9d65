// BackHost (stand-in for iikoOffice): loads the iiko entities, the company setup, the session and the current login from a data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Common;
using Resto.Common.Plugins;
using Resto.Data;
using Resto.Framework.Data;

namespace BackHost
{
    public class HostData
    {
        public string ServerUrl;
        public string CurrentLogin;
        public bool IsChain;
        public DepartmentData Restaurant;
        public List<DepartmentData> Departments = new List<DepartmentData>();
        public List<RoleData> Roles = new List<RoleData>();
        public List<UserData> Users = new List<UserData>();
        public List<PluginSettingsData> PluginSettings = new List<PluginSettingsData>();

        public class DepartmentData { public Guid Id; public string Name; }

        public class RoleData { public Guid Id; public string Code; public string Name; }

        public class UserData
        {
            public Guid Id;
            public string Login;
            public string Name;
            public string Code;
            public string Card;
            public bool Employee;
            public bool Administrator;
            public bool Deleted;
            public List<string> Roles = new List<string>();
            public Guid? PreferredDepartment;
            public List<Guid> Departments = new List<Guid>();
        }

        /// <summary>Plugin settings: each text box holds a JSON value stored as its text.</summary>
        public class PluginSettingsData
        {
            public Guid AssemblyId;
            public Guid PluginKey;
            public string Name;
            public Dictionary<string, JToken> TextBoxes = new Dictionary<string, JToken>();
        }

        /// <summary>Fills the entity manager, company setup, session and current login from the data file.</summary>
        public static HostData Load(string path)
        {
            var data = JsonConvert.DeserializeObject<HostData>(File.ReadAllText(path));
            var manager = EntityManager.INSTANCE;
            manager.Clear();

            var departments = data.Departments.Select(d => new Department { Id = d.Id, Name = d.Name }).ToList();
            departments.ForEach(manager.Put);
            var roles = data.Roles.Select(r => new Role { Id = r.Id, Code = r.Code, NameLocal = r.Name }).ToList();
            roles.ForEach(manager.Put);

            foreach (var u in data.Users)
            {
                manager.Put(new User
                {
                    Id = u.Id,
                    LoginName = u.Login,
                    Name = new LocalizableName(u.Name),
                    Code = u.Code,
                    AuthCard = u.Card == null ? null : new Card(u.Card),
                    Employee = u.Employee,
                    IsAdministrator = u.Administrator,
                    Deleted = u.Deleted,
                    Roles = u.Roles.Select(code => roles.First(r => r.Code == code)).ToList(),
                    PreferredDepartment = departments.FirstOrDefault(d => d.Id == u.PreferredDepartment),
                    AssignedToDepartments = departments.Where(d => u.Departments.Contains(d.Id)).Cast<DepartmentEntity>().ToList()
                });
            }

            foreach (var s in data.PluginSettings)
            {
                var settings = s.TextBoxes.Select(t => (Setting)new TextBox
                {
                    Key = t.Key,
                    LabelText = t.Key,
                    Value = t.Value.Type == JTokenType.String ? (string)t.Value : t.Value.ToString(Formatting.None)
                }).ToList();
                manager.Put(new PluginSettings(s.AssemblyId, s.PluginKey, s.Name, PluginSettingsService.Serialize(settings)));
            }

            var restaurant = new Department { Id = data.Restaurant.Id, Name = data.Restaurant.Name };
            CompanySetup.IsChain = data.IsChain;
            CompanySetup.Corporation = restaurant;
            CompanySetup.INSTANCE = new CompanySetup { Department = restaurant };
            ServerSession.CurrentSession = new ServerSession { ServerUrl = data.ServerUrl };
            // The current login is taken straight from the data file, so no sign-in or password
            // check takes place, unlike the real office application, which asks for a login before
            // it opens.
            User.CurrentLogin = data.CurrentLogin;
            return data;
        }
    }
}
