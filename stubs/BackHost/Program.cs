// BackHost (stand-in for iikoOffice): loads its data file, shows the plugin's tab pages and reads typed commands from its input.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BackHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackHost.data.json");
            HostData.Load(dataFile);

            Application.EnableVisualStyles();
            var form = new BackHostForm();
            // commands are read from the start of loading: a tab page may open a message box while it loads
            form.Load += (s, e) => new Thread(() => new Commands(form).Run(Console.In)) { IsBackground = true }.Start();
            Application.Run(form);
        }
    }
}
