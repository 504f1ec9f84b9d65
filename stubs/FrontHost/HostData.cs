// FrontHost (stand-in for iikoFront): the host's data file — restaurant, terminal, roles, users, plugin settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;

namespace FrontHost
{
    public class HostData
    {
        public HostRestaurant Restaurant { get; set; }
        public HostTerminalsGroup TerminalsGroup { get; set; }
        public string Culture { get; set; } = "en-US";
        public List<HostRole> Roles { get; set; } = new List<HostRole>();
        public List<HostUser> Users { get; set; } = new List<HostUser>();
        /// <summary>Card of the user signed in when the terminal starts.</summary>
        public string SignedInCard { get; set; }
        /// <summary>Plugin settings edited in iikoOffice, by settings id: the text of their TextBox.</summary>
        public Dictionary<Guid, string> PluginSettings { get; set; } = new Dictionary<Guid, string>();
        /// <summary>Data storage folder of the plugin, relative to the data file.</summary>
        public string DataStorage { get; set; } = "storage";

        public static HostData Load(string path)
        {
            var data = JsonConvert.DeserializeObject<HostData>(File.ReadAllText(path));
            data.DataStorage = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), data.DataStorage));
            return data;
        }
    }

    public class HostRestaurant : IRestaurant
    {
        public string CompanyName { get; set; }
        public Guid DepartmentId { get; set; }
    }

    public class HostTerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class HostTerminalSettings : ITerminalSettings
    {
        public CultureInfo Culture { get; set; }
    }

    public class HostRole : IRole
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class HostUser : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Card { get; set; }
        public UserType Type { get; set; }
        /// <summary>Names of the user's roles.</summary>
        public List<string> Roles { get; set; } = new List<string>();
    }
}
