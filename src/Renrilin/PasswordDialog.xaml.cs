/*
 * Modal prompt that asks for a device's password. The constructor builds the question text from
 * the device name and puts keyboard focus in the password box. The confirm handler refuses an
 * empty entry and keeps the dialog open. Otherwise it sets DialogResult to true and copies the
 * typed password and the save checkbox into properties for the caller to read once the dialog
 * closes. The cancel handler sets DialogResult to false, and the stored password is left unset.
 */
using System.Windows;

namespace Renrilin
{
    /// <summary>
    /// Interaction logic for PasswordDialog.xaml
    /// </summary>
    public partial class PasswordDialog : Window
    {
        private string password; //Password
        public string Password { get { return password; } set { password = value; } }

        private string deviceName; //DeviceName
        public string DeviceName { get { return deviceName; } set { deviceName = value; } }

        private string question; //Question
        public string Question { get { return question; } set { question = value; } }

        private bool savePassword; //SavePassword
        public bool SavePassword { get { return savePassword; } set { savePassword = value; } }

        public PasswordDialog(string deviceName)
        {
            // The question is assigned before InitializeComponent, so for a device named "Kitchen"
            // it already reads "Enter password for Kitchen:" when the window content is created.
            this.Question = "Enter password for " + deviceName + ":";
            this.DeviceName = deviceName;
            this.InitializeComponent();
            this.Title = "TuneRelay";
            System.Windows.Input.FocusManager.SetFocusedElement(this, this.passwordBox1);
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // An empty entry only shows a warning; DialogResult stays unset, so the window remains
            // open for another try.
            if (this.passwordBox1.Password.Length == 0)
                MessageBox.Show("Password cannot be empty.", "TuneRelay", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            else
            {
                this.DialogResult = new bool?(true);
                this.Password = this.passwordBox1.Password;
                // IsChecked is a nullable bool; an indeterminate (null) checkbox counts as not
                // saving.
                this.SavePassword = this.passwordCheckBox.IsChecked ?? false;
                this.Close();
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = new bool?(false);
            this.Close();
        }
    }
}
