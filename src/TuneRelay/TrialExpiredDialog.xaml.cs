/*
 * A modeless window shown when unlicensed streaming time runs out. It records the user's choice in
 * UserResponse and then closes itself. The purchase button tries to open the store page in the
 * default browser and shows a message instead if that fails.
 */
using System.Windows;
using System.Windows.Controls;

namespace TuneRelay
{
	/// <summary>
	/// Interaction logic for TrialExpiredDialog.xaml
	/// </summary>
	public partial class TrialExpiredDialog : Window
	{
		public UserResponseToTrialDialog UserResponse;

		public TrialExpiredDialog()
		{
			InitializeComponent();
			// Stays None if the window is closed without using either button.
			UserResponse = UserResponseToTrialDialog.None;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			UserResponse = UserResponseToTrialDialog.ContinueTrial;

			// close this popup
			this.Close();
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			UserResponse = UserResponseToTrialDialog.BuyNow;

			// launch a browser
			try
			{
				// Process.Start with a URL hands it to the system's default browser.
				System.Diagnostics.Process.Start("http://store.example/CHECKOUT.html");
			}
			catch
			{
				MessageBox.Show("Whoops! Could not open browser window. Please visit http://store.example to purchase your license.");
			}

			// close this popup
			this.Close();
		}
	}
}
