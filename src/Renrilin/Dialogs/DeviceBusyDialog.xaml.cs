/*
 * Window that shows a device name passed in by the caller, sets a fixed title and closes when its
 * button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace Renrilin.Dialogs
{
    /// <summary>
    /// Interaction logic for DeviceBusyDialog.xaml
    /// </summary>
    public partial class DeviceBusyDialog : Window
    {
        public DeviceBusyDialog(string name)
        {
            InitializeComponent();
            deviceName.Text = name;

            Title = "TuneRelay";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
