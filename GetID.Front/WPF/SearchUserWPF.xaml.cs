/*
 * Shows a searchable grid of buttons, one per user whose type is not Disabled, and opens a User
 * dialog for the one picked. The user list is loaded once in the constructor. Each change of
 * _input, typed or from the on-screen keyboard, runs UpdateSearch, which removes the old buttons
 * from employerGrid, builds new ones for the matching users and adds them back. Each button
 * carries its IUser in Tag. Cancel restarts the plugin's synchronization service before closing.
 */
using LormeDor.Front.UI;
using LormeDor.iiko.Front.Biometric.BioWpf;
using LormeDor.iiko.Front.Biometric.Properties;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IUser = Resto.Front.Api.Data.Security.IUser;
using UserType = Resto.Front.Api.Data.Security.UserType;

namespace LormeDor.iiko.Front.Biometric.WPF
{
    /// <summary>
    /// Логика взаимодействия для SearchUserWPF.xaml
    /// </summary>
    public partial class SearchUserWPF : Window
    {
        /// <summary>
        /// Snapshot of users taken at construction; users added later don't appear until a new
        /// window is made.
        /// </summary>
        private readonly List<IUser> _allUsers;
        private List<Button> _buttons;
        /// <summary>
        /// Starts empty, so the first UpdateSearch shows every user, since every name contains the
        /// empty string.
        /// </summary>
        private string _input = string.Empty;

        private IViewManager _vm;

        public SearchUserWPF(IViewManager vm)
        {
            try
            {
                _vm = vm;
                _allUsers = PluginContext.Operations.GetUsers().Where(u => u.Type != UserType.Disabled).ToList();
                _buttons = new List<Button>();

                InitializeComponent();
                EmployeeList.Text = Properties.Resources.TitleWpf;
                CancelButton.Content = Properties.Resources.Cancel;
                Search.FontSize = 24;
                Keyboard.Focus(Search);
                UpdateSearch();

                PluginContext.Log.Info($"[SearchUserWPF] Created with {_allUsers.Count} users");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[SearchUserWPF] Error: {ex}");
            }
        }

        private void UpdateSearch()
        {
            // Case-insensitive substring match on the user's name: input "an" matches both "Anna"
            // and "Ivan".
            var users = new List<IUser>(_allUsers
               .Where(u => u.Name.ToLower().Contains(_input?.ToLower())));

            // Order matters: the old buttons must leave the grid before SelectUsersForDisplay
            // fills the new _buttons list that ShowButtons then adds.
            ClearEmployeebuttons();
            SelectUsersForDisplay(users);
            ShowButtons(_buttons);

            PluginContext.Log.Info($"[SearchUserWPF:UpdateSearch] Show {users.Count} users");
        }

        private void SelectUsersForDisplay(List<IUser> users)
        {
            var countRows = 0;
            var countColumns = 0;

            foreach (var user in users)
            {
                // Three buttons per row. With 7 users the buttons land at row 0 columns 0-2, row 1
                // columns 0-2 and row 2 column 0, and two rows are added to the grid.
                if (countColumns == 3)
                {
                    var row = new RowDefinition
                    {
                        Height = GridLength.Auto
                    };

                    employerGrid.RowDefinitions.Add(row);
                    countRows++;
                    countColumns = 0;
                }

                var button = new Button();
                var textBlock = new TextBlock();
                textBlock.Text = user.Name;
                textBlock.TextWrapping = TextWrapping.Wrap;
                button.Content = textBlock;
                button.Style = FindResource("WhiteButtonStyle") as Style;
                button.Tag = user;
                button.Click += SelectEmployee_Click;
                button.Height = 100;
                button.Width = 300;

                Grid.SetRow(button, countRows);
                Grid.SetColumn(button, countColumns);
                _buttons.Add(button);
                countColumns++;
            }
        }

        private void ClearEmployeebuttons()
        {
            foreach (var button in _buttons)
            {
                employerGrid.Children.Remove(button);
                // The handler is detached as well, so the discarded buttons hold no reference to
                // this window.
                button.Click -= SelectEmployee_Click;
            }
            _buttons = new List<Button>();
        }

        private void ShowButtons(List<Button> buttons)
        {

            foreach (var button in buttons)
            {
                employerGrid.Children.Add(button);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            PluginContext.Log.Info("[SearchUserWPF:Cancel_Click] Closing...");
            BiometricPlugin.SynchronizationService.StartSynchronization();
            Close();
        }

        private void TextBox_TextChanged(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)e.OriginalSource;
            // Collapses any selection to a caret at its end.
            textBox.Select(textBox.SelectionStart + textBox.SelectionLength, 0);
            _input = textBox.Text;
            UpdateSearch();
        }

        private void SelectEmployee_Click(object sender, RoutedEventArgs e)
        {
            var user = (IUser)((Button)sender).Tag;
            PluginContext.Log.Info($"[SearchUserWPF:SelectEmployee_Click] Employee {user.Name} selected");
            // The search window is hidden while the User dialog is open, then shown modally again.
            Hide();
            UiDispatcher.DispatcherCallback(() =>
            {
                var dialog = new User(user);
                dialog.ShowDialog();
            });
            this.ShowDialog();
        }

        private void OpenKeyboard_Click(object sender, RoutedEventArgs e)
        {
            PluginContext.Log.Info($"[SearchUserWPF:OpenKeyboard_Click] Open keyboard...");
            // Topmost is cleared and the window hidden so it doesn't cover the keyboard shown by
            // the view manager. ShowKeyboard returns the entered text, which replaces both _input
            // and the search box.
            Topmost = false;
            Hide();
            UpdateLayout();
            _input = _vm.ShowKeyboard(Properties.Resources.TitleWpf, Search.Text, true, int.MaxValue, false, false);
            Search.Text = _input;
            PluginContext.Log.Info($"[SearchUserWPF:OpenKeyboard_Click] Keyboard closed, input = {_input}");
            ShowDialog();
        }
    }
}
