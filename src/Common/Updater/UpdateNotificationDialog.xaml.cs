using System.Windows;

namespace Common.Updater
{
	/// <summary>
	/// Interaction logic for UpdateNotificationDialog.xaml
	/// </summary>
	public partial class UpdateNotificationDialog : Window
	{
		/// <summary>
		/// UserResponse stays RemindMeLater if the window is closed without clicking a button.
		/// </summary>
		public UserResponseToUpdateNotification UserResponse;

		public UpdateNotificationDialog(string version)
		{
			InitializeComponent();
			infoTextBlock.Text = "TuneRelay " + version + " is available. Would you like to download it now?";
			UserResponse = UserResponseToUpdateNotification.RemindMeLater;
		}

		/// <summary>
		/// Each button's Tag holds the answer it stands for.
		/// </summary>
		private void Answer_Click(object sender, RoutedEventArgs e)
		{
			UserResponse = (UserResponseToUpdateNotification)((FrameworkElement)sender).Tag;
			this.Close();
		}
	}
}
