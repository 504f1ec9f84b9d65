// FrontHost (stand-in for iikoFront): the services iikoFront gives a plugin through PluginContext —
// users and roles, the signed-in user, restaurant and terminal, plugins menu, messages, data storage, log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Settings;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class HostMessage
    {
        public DateTime Time { get; set; }
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }

        public override string ToString() => $"{Time:HH:mm:ss} [{Kind}] {Title}: {Text}";
    }

    public class PluginsMenuButton : IDisposable
    {
        private readonly List<PluginsMenuButton> _menu;

        public PluginsMenuButton(List<PluginsMenuButton> menu, string title, Action<(IViewManager vm, IReceiptPrinter printer)> action)
        {
            _menu = menu;
            Title = title;
            Action = action;
            lock (_menu) _menu.Add(this);
        }

        public string Title { get; }
        public Action<(IViewManager vm, IReceiptPrinter printer)> Action { get; }

        public void Dispose()
        {
            lock (_menu) _menu.Remove(this);
        }
    }

    public class HostOperations : IOperationService
    {
        private readonly HostData _data;
        private readonly List<PluginsMenuButton> _menu = new List<PluginsMenuButton>();
        private readonly List<HostMessage> _messages = new List<HostMessage>();
        private IUser _currentUser;

        public HostOperations(HostData data)
        {
            _data = data;
            _currentUser = _data.Users.FirstOrDefault(u => u.Card == data.SignedInCard);
        }

        /// <summary>Raised for each notification or message the plugin shows.</summary>
        public event Action<HostMessage> MessageAdded;

        public IReadOnlyList<PluginsMenuButton> Buttons
        {
            get { lock (_menu) return _menu.ToList(); }
        }

        public IReadOnlyList<HostMessage> Messages
        {
            get { lock (_messages) return _messages.ToList(); }
        }

        public IReadOnlyList<IUser> GetUsers() => _data.Users.Cast<IUser>().ToList();

        public IUser GetUserById(Guid id) =>
            TryGetUserById(id) ?? throw new KeyNotFoundException($"User with id {id} not found");

        public IUser TryGetUserById(Guid id) => _data.Users.FirstOrDefault(u => u.Id == id);

        public IReadOnlyList<IRole> GetUserRoles(IUser user)
        {
            var hostUser = _data.Users.First(u => u.Id == user.Id);
            return _data.Roles.Where(r => hostUser.Roles.Contains(r.Name)).Cast<IRole>().ToList();
        }

        public IUser GetCurrentUser() => _currentUser;

        public bool SignInByCard(string cardNumber)
        {
            var user = _data.Users.FirstOrDefault(u => u.Card == cardNumber && u.Type != UserType.Disabled);
            if (user == null)
                return false;
            _currentUser = user;
            return true;
        }

        public IRestaurant GetHostRestaurant() => _data.Restaurant;

        public ITerminalsGroup GetHostTerminalsGroup() => _data.TerminalsGroup;

        public ITerminalSettings GetHostTerminalSettings() =>
            new HostTerminalSettings { Culture = CultureInfo.GetCultureInfo(_data.Culture) };

        public IDisposable AddButtonToPluginsMenu(string title, Action<(IViewManager vm, IReceiptPrinter printer)> action) =>
            new PluginsMenuButton(_menu, title, action);

        /// <summary>
        /// The timeout is ignored here: the message is only recorded and raised through
        /// MessageAdded, whereas iikoFront shows the notification on screen for that time.
        /// </summary>
        public void AddNotificationMessage(string message, string title, TimeSpan timeout) => Add("notification", title, message);

        public void AddErrorMessage(string message, string title, TimeSpan timeout) => Add("error", title, message);

        public void AddErrorMessage(string message, string title) => Add("error", title, message);

        public void AddWarningMessage(string message, string title) => Add("warning", title, message);

        private void Add(string kind, string title, string text)
        {
            var message = new HostMessage { Time = DateTime.Now, Kind = kind, Title = title, Text = text };
            lock (_messages) _messages.Add(message);
            MessageAdded?.Invoke(message);
        }
    }

    public class HostIntegration : IIntegrationService
    {
        private readonly HostData _data;

        public HostIntegration(HostData data)
        {
            _data = data;
        }

        public string GetDataStorageDirectoryPath()
        {
            Directory.CreateDirectory(_data.DataStorage);
            return _data.DataStorage;
        }

        public IPluginSettings GetPluginSettings(Guid settingsId)
        {
            _data.PluginSettings.TryGetValue(settingsId, out var text);
            return new HostPluginSettings(text == null ? new List<ISetting>() : new List<ISetting> { new TextBox { Value = text } });
        }

        private class HostPluginSettings : IPluginSettings
        {
            private readonly IList<ISetting> _settings;
            public HostPluginSettings(IList<ISetting> settings) => _settings = settings;
            public IList<ISetting> GetSettings() => _settings;
        }
    }

    /// <summary>The plugin's log: one file, as iikoFront keeps one per plugin.</summary>
    public class HostLog : ILog
    {
        private readonly object _locker = new object();
        private readonly string _path;

        public HostLog(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");

        private void Write(string level, string message)
        {
            lock (_locker)
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }
    }

    /// <summary>iikoFront's on-screen keyboard, on the console.</summary>
    public class ConsoleViewManager : IViewManager
    {
        /// <summary>
        /// Only the title and initial text are used; isMultiline, maxLength, capitalize and
        /// isPassword are ignored. Console input is neither masked nor cut to length, unlike
        /// iikoFront's keyboard, which applies these arguments.
        /// </summary>
        public string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword)
        {
            Console.Write($"{title} [{initialText}]: ");
            var text = Console.ReadLine();
            return string.IsNullOrEmpty(text) ? initialText : text;
        }
    }

    public class ConsoleReceiptPrinter : IReceiptPrinter
    {
    }
}
