// Stand-in for iikoOffice's entities (Resto.Data) and its entity manager (Resto.Framework.Data): an in-memory store the host fills.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Resto.Framework.Data
{
    public abstract class Entity
    {
        public Guid Id { get; set; }

        public bool Deleted { get; set; }
    }

    public static class EntityExtensions
    {
        /// <summary>Id of the entity, or Guid.Empty when there is none.</summary>
        public static Guid IdOrDefault(this Entity entity)
        {
            return entity?.Id ?? Guid.Empty;
        }
    }

    /// <summary>The entities iikoOffice has loaded from its server.</summary>
    public class EntityManager
    {
        public static readonly EntityManager INSTANCE = new EntityManager();

        private readonly object _locker = new object();
        private readonly List<Entity> _entities = new List<Entity>();

        public ReadOnlyCollection<T> GetAll<T>() where T : Entity
        {
            lock (_locker)
                return _entities.OfType<T>().ToList().AsReadOnly();
        }

        public IEnumerable<T> GetAll<T>(Func<T, bool> predicate) where T : Entity
        {
            return GetAll<T>().Where(predicate);
        }

        /// <summary>Adds the entity, or replaces the stored one with the same id.</summary>
        public void Put(Entity entity)
        {
            lock (_locker)
            {
                var index = _entities.FindIndex(e => e.GetType() == entity.GetType() && e.Id == entity.Id);
                if (index < 0)
                    _entities.Add(entity);
                else
                    _entities[index] = entity;
            }
        }

        public void Clear()
        {
            lock (_locker)
                _entities.Clear();
        }

        /// <summary>Service calls of this stand-in store at once, so there is nothing left to write.</summary>
        public void SaveEntities()
        {
        }
    }

    /// <summary>An entity sent to the server by value.</summary>
    public class ByValue<T>
    {
        public ByValue(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public interface IServiceMethodCall<out T>
    {
        T Execute();
    }
}

namespace Resto.Data
{
    using Resto.Framework.Data;

    public class LocalizableName
    {
        public LocalizableName(string local)
        {
            Local = local;
        }

        public string Local { get; }

        public override string ToString() => Local;
    }

    public class DepartmentEntity : Entity
    {
        public string Name { get; set; }

        public string NameLocal => Name;

        public override string ToString() => Name;
    }

    public class Department : DepartmentEntity
    {
    }

    public class Role : Entity
    {
        public string Code { get; set; }

        public string NameLocal { get; set; }

        public override string ToString() => NameLocal;
    }

    public class Card
    {
        public Card(string slip)
        {
            Slip = slip;
        }

        public string Slip { get; }

        public override string ToString() => Slip;
    }

    public class User : Entity
    {
        /// <summary>Login of the user signed in to iikoOffice, set by the host.</summary>
        public static string CurrentLogin { get; set; }

        public static string GetCurrentLogin() => CurrentLogin;

        public string IdString => Id.ToString();

        public string LoginName { get; set; }

        public LocalizableName Name { get; set; }

        public string NameLocal => Name?.Local;

        public string Code { get; set; }

        public bool Employee { get; set; }

        public bool PluginUser { get; set; }

        public bool IsAdministrator { get; set; }

        public Card AuthCard { get; set; }

        public List<Role> Roles { get; set; } = new List<Role>();

        public Role MainRole => Roles.FirstOrDefault();

        public Role Role => MainRole;

        public DepartmentEntity PreferredDepartment { get; set; }

        public List<DepartmentEntity> AssignedToDepartments { get; set; } = new List<DepartmentEntity>();
    }

    public class UserWithValidationInfo
    {
        public UserWithValidationInfo(User user)
        {
            User = user;
        }

        public User User { get; }
    }

    /// <summary>Settings a plugin keeps on the iiko server, found by PluginKey.</summary>
    public class PluginSettings : Entity
    {
        public PluginSettings(Guid assemblyId, Guid pluginKey, string name, string rawValue)
        {
            Id = pluginKey;
            AssemblyId = assemblyId;
            PluginKey = pluginKey;
            Name = name;
            RawValue = rawValue;
        }

        public Guid AssemblyId { get; }

        public Guid PluginKey { get; }

        public string Name { get; }

        public string RawValue { get; }
    }
}
