/*
 * A WPF window for one iikoFront user that shows the card and the count of fingerprints registered
 * for the matching biometric employee. The employee and fingerprints are looked up in the plugin
 * cache by the user's id. The buttons issue a new card through the iiko client, open fingerprint
 * enrollment, or delete the user's fingerprints on the biometric server and then in the cache.
 * UpdateView refreshes the labels and buttons after changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Front.Biometric.Properties;
using LormeDor.iiko.Front.Biometric.Settings;
using LormeDor.iiko.Front.Biometric.WebApiClient;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace LormeDor.iiko.Front.Biometric.BioWpf
{
    /// <summary>
    /// Карточка сотрудника iiko: карта, зарегистрированные отпечатки, регистрация и удаление отпечатков
    /// </summary>
    public partial class User : Window
    {
        private readonly IUser _user;

        public User(IUser user)
        {
            InitializeComponent();
            _user = user;

            UserName.Text = user.Name;
            NewCardButton.Content = Properties.Resources.CardText;
            FingerprintButton.Content = Properties.Resources.Fingerprint;
            DeleteButton.Content = Properties.Resources.DeleteText;
            CancelButton.Content = Properties.Resources.Cancel;
            Info.Text = Properties.Resources.PutFingerTitle;
            UpdateView();

            PluginContext.Log.Info($"[User] Created for user {user.Name} ({user.Id})");
        }

        private Employee GetEmployee()
        {
            // Picks the first non-deleted employee whose ExtId equals the iiko user id.
            return BiometricPlugin.CacheProvider.GetEmployees().FirstOrDefault(e => e.ExtId == _user.Id && !e.IsDeleted);
        }

        private List<FingerprintModel> GetFingerprints()
        {
            var employee = GetEmployee();
            // With no matching employee the count shows 0.
            if (employee == null)
                return new List<FingerprintModel>();
            return BiometricPlugin.CacheProvider.GetFingers().Where(f => !f.IsDeleted && f.Owner == employee.Id).ToList();
        }

        private void UpdateView()
        {
            var hasCard = !string.IsNullOrEmpty(_user.Card);
            CardLabel.Content = $"{Properties.Resources.CardText}: {_user.Card}";
            NewCardButton.Visibility = hasCard ? Visibility.Collapsed : Visibility.Visible;
            // Fingerprints can be enrolled only once the user has a card; until then only the
            // new-card button is offered.
            FingerprintButton.IsEnabled = hasCard;
            FingersLabel.Content = $"{Properties.Resources.FingersText}: {GetFingerprints().Count}";
        }

        private void NewCard_Click(object sender, RoutedEventArgs e)
        {
            var result = IikoApiClient.Instance.NewCard(_user.Id.ToString());
            PluginContext.Log.Info($"[User:NewCard_Click] New card for user {_user.Name}: {result}");
            Info.Text = result ? Properties.Resources.Enrolled : Properties.Resources.WentWrong;
        }

        private void Fingerprint_Click(object sender, RoutedEventArgs e)
        {
            PluginContext.Log.Info($"[User:Fingerprint_Click] Fingerprint registration for user {_user.Name}");
            // Modal; the count is refreshed from the cache after the enrollment window closes.
            var bioControl = new BioControlWpf(_user, GetFingerprints());
            bioControl.ShowDialog();
            UpdateView();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var fingerprints = GetFingerprints();
                var apiClient = new LormeDor.Biometric.ApiClient.ApiClient(
                    new Uri(SettingsLoader.Instance.Settings.ServerAddress),
                    SettingsLoader.Instance.Settings.Timeout,
                    SettingsLoader.Instance.Settings.Login,
                    SettingsLoader.Instance.Settings.Pas);
                // TryDeleteFingerprint runs once per fingerprint while ToList enumerates, and only
                // ids the server confirmed end up in deleted.
                var deleted = fingerprints.Where(f => apiClient.TryDeleteFingerprint(f.Id)).Select(f => f.Id).ToList();
                PluginContext.Log.Info($"[User:Delete_Click] Deleted {deleted.Count} of {fingerprints.Count} fingerprints of user {_user.Name}");

                // Only confirmed ids leave the cache, so fingerprints that failed to delete are
                // still counted in the view.
                BiometricPlugin.CacheProvider.SetFingers(BiometricPlugin.CacheProvider.GetFingers().Where(f => !deleted.Contains(f.Id)).ToList());
                // The message is cleared only when every fingerprint was deleted; with no
                // fingerprints, 0 equals 0 and it is cleared too.
                Info.Text = deleted.Count == fingerprints.Count ? string.Empty : Properties.Resources.WentWrong;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[User:Delete_Click] Error: {ex}");
                Info.Text = Properties.Resources.WentWrong;
            }
            // Outside the try, so the view refreshes after errors as well.
            UpdateView();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
