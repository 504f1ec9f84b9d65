// BackHost (stand-in for iikoOffice): the main window holding every tab page the Back plugin hands over.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Resto.BackApi;
using Resto.BackApi.Core;

namespace BackHost
{
    public class BackHostForm : Form
    {
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly List<(PluginTabPageBase Page, UserControl Control)> _pages = new List<(PluginTabPageBase, UserControl)>();
        private IBackPlugin _plugin;

        public BackHostForm()
        {
            Text = "iikoOffice - BackHost";
            Width = 1280;
            Height = 800;
            Controls.Add(_tabs);
        }

        public TabControl Tabs => _tabs;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _plugin = CreatePlugin(ConfigurationManager.AppSettings["PluginAssembly"] ?? "GetID.Back");

            foreach (var page in _plugin.GetTabPages())
            {
                var tabPage = new TabPage(page.Title) { Name = page.GetTabPageId() };
                _tabs.TabPages.Add(tabPage);

                var control = page.CreateControl();
                control.Dock = DockStyle.Fill;
                tabPage.Controls.Add(control);
                page.LoadData(control);
                _pages.Add((page, control));
                Console.WriteLine($"[BackHost] Tab page '{page.Title}' loaded");
            }
        }

        /// <summary>Creates the plugin class of the plugin assembly, as iikoOffice does for its plugin folder.</summary>
        private static IBackPlugin CreatePlugin(string assemblyName)
        {
            Type[] types;
            try
            {
                types = Assembly.Load(assemblyName).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // types resting on what this runtime lacks (WPF under Mono) are left out
                types = ex.Types.Where(t => t != null).ToArray();
            }
            var type = types.First(t => typeof(IBackPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            Console.WriteLine($"[BackHost] Starting plugin {type.FullName}");
            return (IBackPlugin)Activator.CreateInstance(type);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (var (page, control) in _pages)
                page.Closed(control);
            _plugin?.Dispose();
            base.OnFormClosed(e);
        }
    }
}
