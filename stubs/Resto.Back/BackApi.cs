// Stand-in for iikoOffice's plugin API (Resto.BackApi): the plugin contract and the tab pages a plugin hands to iikoOffice.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Resto.BackApi
{
    /// <summary>A Back plugin: iikoOffice creates it, shows its tab pages and disposes it on exit.</summary>
    public interface IBackPlugin : IDisposable
    {
        IEnumerable<Core.PluginTabPageBase> GetTabPages();
    }
}

namespace Resto.BackApi.Core
{
    /// <summary>A tab page of iikoOffice filled by a plugin: CreateControl, then LoadData; Closed when the tab closes.</summary>
    public abstract class PluginTabPageBase
    {
        protected PluginTabPageBase(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public abstract UserControl CreateControl();

        public abstract bool LoadData(UserControl control);

        public abstract string GetTabPageId();

        public virtual bool Closed(UserControl control)
        {
            return true;
        }
    }
}

namespace Resto.BackApi.Core.BackgroundTask.Extensions
{
    /// <summary>What a background task started from a tab page sees of iikoOffice's progress UI.</summary>
    public class BackgroundTaskContext
    {
        public bool IsUiCancellationEnabled { get; private set; } = true;

        public void DisableUiCancellation()
        {
            IsUiCancellationEnabled = false;
        }
    }

    public static class BackgroundTaskExtensions
    {
        /// <summary>Runs the action off the UI thread for the given control.</summary>
        public static Task StartBackgroundTask(this Control control, Action<BackgroundTaskContext> action)
        {
            var context = new BackgroundTaskContext();
            return Task.Run(() => action(context));
        }
    }
}
