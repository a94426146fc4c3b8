using System;
using System.Windows;
using Renrilin;

namespace TuneRelay
{
    /// <summary>
    /// Interaction logic for OptionsDialog.xaml. The view model is taken once here, because ok()
    /// and cancel() drop the singleton and a later Instance call would make a new one.
    /// </summary>
    public partial class OptionsDialog : Window
    {
        private OptionsViewController viewController;
        private bool okPressed = false;

        public OptionsDialog()
        {
            InitializeComponent();
            viewController = OptionsViewController.Instance;
            DataContext = viewController;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            viewController.ok();
            // Keeps OnClosed from also calling cancel().
            okPressed = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Every close other than OK (Cancel, Escape, the title bar, the main window closing)
        /// drops the edits.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (!okPressed)
            {
                viewController.cancel();
            }
            base.OnClosed(e);
        }

        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            if (!viewController.UnlockLicense(keyTextBox.Text))
            {
                MessageBox.Show("The licence key could not be activated.", "TuneRelay", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            viewController.DeactivateLicense();
        }

        /// <summary>
        /// AddManualDevice checks the address and the name itself and reports nothing back; only
        /// the port has to be turned into a number here.
        /// </summary>
        private void AddSpeaker_Click(object sender, RoutedEventArgs e)
        {
            UInt16 port;
            if (!UInt16.TryParse(portTextBox.Text, out port) || port == 0)
            {
                MessageBox.Show("Port must be a number from 1 to 65535.", "TuneRelay", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            DeviceController.Instance.AddManualDevice(ipTextBox.Text, port, nameTextBox.Text,
                encryptionCheckBox.IsChecked == true, digestAuthCheckBox.IsChecked == true);
        }
    }
}
