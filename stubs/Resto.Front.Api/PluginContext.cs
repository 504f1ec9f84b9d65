// Stand-in for iikoFront's plugin API (Resto.Front.Api): the plugin's entry points to its host.
// The host (iikoFront, here stubs/FrontHost) sets the context up before it creates the plugin.
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Settings;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>A Front plugin: created by the host, disposed when the host unloads it.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static ILog Log { get; private set; }
        public static IIntegrationService Integration { get; private set; }

        /// <summary>Called by the host before it creates the plugin.</summary>
        public static void Initialize(IOperationService operations, ILog log, IIntegrationService integration)
        {
            Operations = operations;
            Log = log;
            Integration = integration;
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
        IPluginSettings GetPluginSettings(Guid settingsId);
    }

    public interface IOperationService
    {
        IReadOnlyList<IUser> GetUsers();
        IUser GetUserById(Guid id);
        IUser TryGetUserById(Guid id);
        IReadOnlyList<IRole> GetUserRoles(IUser user);
        IUser GetCurrentUser();
        /// <summary>Signs in at the terminal the user whose card this is, as a card swipe does; false when no user has it.</summary>
        bool SignInByCard(string cardNumber);

        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        ITerminalSettings GetHostTerminalSettings();

        /// <summary>Adds a button to the plugins menu; disposing the answer removes it.</summary>
        IDisposable AddButtonToPluginsMenu(string title, Action<(IViewManager vm, IReceiptPrinter printer)> action);

        void AddNotificationMessage(string message, string title, TimeSpan timeout);
        void AddErrorMessage(string message, string title, TimeSpan timeout);
        void AddErrorMessage(string message, string title);
        void AddWarningMessage(string message, string title);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module the host checks before it loads the plugin.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public enum UserType
    {
        Regular,
        Disabled
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string Card { get; }
        UserType Type { get; }
    }

    public interface IRole
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string CompanyName { get; }
        Guid DepartmentId { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminalSettings
    {
        CultureInfo Culture { get; }
    }
}

namespace Resto.Front.Api.Data.Settings
{
    public interface IPluginSettings
    {
        IList<ISetting> GetSettings();
    }

    public interface ISetting
    {
    }

    /// <summary>A text setting of the plugin, edited in iikoOffice.</summary>
    public class TextBox : ISetting
    {
        public string Value { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>Shows the on-screen keyboard and answers the text typed.</summary>
        string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword);
    }

    public interface IReceiptPrinter
    {
    }
}
