/*
 * Code-behind for a feedback window that binds to itself, so the XAML can follow BusySubmitting
 * through PropertyChanged. Its buttons opt out, close the window, or submit. Submitting clears and
 * saves CanSendReport, then a background thread sends the typed feedback and the trace log through
 * Analytics and closes the window on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Global;

namespace Common.Analytics
{
    public partial class ImprovementProgramDialog : Window ,INotifyPropertyChanged
    {
        private bool _busySubmitting = false;
        public bool BusySubmitting
        {
            set
            {
                _busySubmitting = value;
                NotifyPropertyChanged("BusySubmitting");
            }
            get
            {
                return _busySubmitting;
            }
        }
        public ImprovementProgramDialog()
        {
            InitializeComponent();
            // Binding to the window itself is what exposes BusySubmitting to the XAML.
            DataContext = this;
            feedbackText.Focus();
            Title = "TuneRelay Improvement Program";
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Images/Icon.ico"));
            TitleIcon.Source =  BitmapFrame.Create(new Uri("pack://application:,,,/Images/logo_64.png"));
            var themeDictionary = new ResourceDictionary();
            themeDictionary.Source = new Uri("/TuneRelay;component/Theme.xaml", UriKind.Relative);
            // Replaces the first merged dictionary, so the XAML must already declare at least one.
            Resources.MergedDictionaries[0] = themeDictionary;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void OptOut_Click(object sender, RoutedEventArgs e)
        {
            // Stores the opt-out choice before closing.
            Settings.Default.CanSendReport = false;
            Settings.Default.Save();
            Close();
        }

        private void buttonLater_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared and saved before sending, so it stays cleared even if the upload
            // later fails.
            Settings.Default.CanSendReport = false;
            Settings.Default.Save();
            // Reads the text on the UI thread, because the worker thread may not touch the
            // TextBox.
            var s = feedbackText.Text;
            new Thread(()=>submitThread(s)){IsBackground = true, Name = "Submit Report Thread"}.Start();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void submitThread(string feedback)
        {
            try
            {
                // Set from the worker thread, so PropertyChanged is raised there, not on the UI
                // thread.
                BusySubmitting = true;
                // Feedback of two characters or fewer is not sent, but the trace still is.
                if(feedback.Length > 2)
                    Analytics.SendReportToServerBlocking("FEEDBACK " + feedback);
                // This closes Trace, so later trace output no longer reaches the log file.
                Analytics.CloseAndSendTraceBlocking();
                // Close has to run on the UI thread, so it goes through the dispatcher.
                Application.Current.Dispatcher.BeginInvoke(new Action(()=> Close()));
            }
            catch
            {
                
            }
        }
    }
}
