/*
 * Code-behind for a loading indicator: it sets the caption from resources and plays a loading GIF
 * found under the process's current directory.
 */
using System;
using System.Windows;

using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using static System.Environment;

namespace LormeDor.iiko.Back.Plugins.Biometric.Employees
{
    public partial class LoadBar
    {
        public bool IsOncePlay = false;
        public LoadBar()
        {
            InitializeComponent();
            LoadText.Content = Properties.Resources.LoadTxt;
            mediaElement.Source = new Uri(CurrentDirectory + "\\Plugins\\Employees\\Loading.gif", UriKind.Absolute);
        }

        private void mediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinding to 1 ms and playing again after each end makes the GIF loop.
            mediaElement.Position = TimeSpan.FromMilliseconds(1);
            mediaElement.Play();
        }
    }
}
