// Stand-in for iikoOffice's company setup, session, plugin settings serialization and service calls (Resto.Common, Resto.UI.Common).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Data;
using Resto.Framework.Data;

namespace Resto.Common
{
    /// <summary>The restaurant (or the corporation of a chain) this iikoOffice works for, set by the host.</summary>
    public class CompanySetup
    {
        public static CompanySetup INSTANCE { get; set; } = new CompanySetup();

        public static bool IsChain { get; set; }

        public static DepartmentEntity Corporation { get; set; }

        public DepartmentEntity Department { get; set; }
    }

    /// <summary>The connection of iikoOffice to its iiko server, set by the host.</summary>
    public class ServerSession
    {
        public static ServerSession CurrentSession { get; set; }

        public string ServerUrl { get; set; }
    }
}

namespace Resto.Common.Plugins
{
    public abstract class Setting
    {
        public string Key { get; set; }

        public string LabelText { get; set; }

        public bool IsReadonly { get; set; }
    }

    public abstract class Setting<T> : Setting
    {
        public T Value { get; set; }
    }

    public class TextBox : Setting<string>
    {
    }

    /// <summary>Plugin settings as the raw text the iiko server keeps.</summary>
    public static class PluginSettingsService
    {
        public static string Serialize(List<Setting> settings)
        {
            var array = new JArray(settings.Select(s =>
            {
                var item = JObject.FromObject(s);
                item["Type"] = s.GetType().Name;
                return item;
            }));
            return array.ToString(Formatting.None);
        }

        public static List<Setting> Deserialize(string rawValue)
        {
            return JArray.Parse(rawValue).Select(item =>
            {
                switch ((string)item["Type"])
                {
                    case nameof(TextBox):
                        return (Setting)item.ToObject<TextBox>();
                    default:
                        throw new NotSupportedException($"Unknown setting type {item["Type"]}");
                }
            }).ToList();
        }
    }
}

namespace Resto.UI.Common
{
    /// <summary>Calls of iikoOffice to its server; this stand-in's server is the entity manager.</summary>
    public static class ServiceClientFactory
    {
        public static UsersService UsersService { get; } = new UsersService();

        public static FrontUpdateService FrontUpdateService { get; } = new FrontUpdateService();
    }

    public class UsersService
    {
        public IServiceMethodCall<UserWithValidationInfo> UpdateUser(ByValue<User> user)
        {
            return new ServiceMethodCall<UserWithValidationInfo>(() =>
            {
                EntityManager.INSTANCE.Put(user.Value);
                return new UserWithValidationInfo(user.Value);
            });
        }
    }

    public class FrontUpdateService
    {
        public IServiceMethodCall<object> UpdatePluginSettings(List<ByValue<PluginSettings>> settings)
        {
            return new ServiceMethodCall<object>(() =>
            {
                foreach (var s in settings)
                    EntityManager.INSTANCE.Put(s.Value);
                return null;
            });
        }
    }

    internal class ServiceMethodCall<T> : IServiceMethodCall<T>
    {
        private readonly Func<T> _call;

        public ServiceMethodCall(Func<T> call)
        {
            _call = call;
        }

        public T Execute() => _call();
    }

    /// <summary>Runs a service call and waits for its result.</summary>
    public class AsyncCallHelper<T>
    {
        public T Call(IServiceMethodCall<T> call)
        {
            return call.Execute();
        }
    }
}

namespace Resto.Framework.Wpf.Services.Notifications
{
    /// <summary>iikoOffice's message box (named by BioControlWpf).</summary>
    public static class MessageBox
    {
    }
}

namespace Resto.Framework.Wpf.Services.NavigationService
{
    /// <summary>iikoOffice's window navigation (named by BioControlWpf).</summary>
    public static class NavigationService
    {
    }
}
