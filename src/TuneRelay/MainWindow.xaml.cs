using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;

namespace TuneRelay
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        double timeOfDeactivation;
        NotifyIcon ni;
        OptionsDialog optionsDialog = null;
        System.Drawing.Point lastPositionWindowPoint;

        const int WM_NCHITTEST = 0x0084;
        const int WM_SETCURSOR = 0x0020;
        const int WM_LBUTTONDOWN = 0x0201;
        const int WM_RBUTTONDOWN = 0x0204;
        const int WM_MBUTTONDOWN = 0x0207;
        const int WM_XBUTTONDOWN = 0x020B;
        const int HTCLIENT = 1;

        [DllImport("user32.dll")]
        static extern IntPtr DefWindowProc(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam);

        public MainWindow()
        {
            #region SystemController
            try
            {
                Global.SystemComponents.SystemController = new SystemController();
            }


            catch (Exception e)
            {
                Trace.TraceError("SystemController Init Failed: " + e.Message);
                Trace.Flush();
                System.Windows.MessageBox.Show("Please contact support@app-vendor.example. Critical Error: " + e.Message, "TuneRelay", MessageBoxButton.OK, MessageBoxImage.Hand);
                throw e;
            }
            #endregion

            timeOfDeactivation = DateTime.Now.TimeOfDay.TotalMilliseconds;

            Left = -1000;
            Top = -1000;

            InitializeComponent();

            DataContext = Global.SystemComponents.SystemController;

            if (!Properties.Settings.Default.ShowMasterPanel)
            {
                Properties.Settings.Default.ShowMasterPanel = true;
                Properties.Settings.Default.Save();
            }

            masterPanel.DataContext = Global.SystemComponents.SystemController.DeviceController;
            masterConnectDisconnectButton.DataContext = Global.SystemComponents.SystemController.DeviceController;

            ni = new NotifyIcon();
            ni.Click += ni_Click;
            ni.Text = Global.Constants.AppName;
            ni.Icon = getIcon();

            Loaded += MainWindow_Loaded;
            Deactivated += MainWindow_Deactivated;

            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ni.Visible = true;
            Visibility = Visibility.Visible;
            Opacity = 1.0;

           
            ni.BalloonTipText = String.Format("{0} Is Running", Global.Constants.AppName);

            try
            {
                Global.SystemComponents.SystemController.DeviceController.refreshBrowsing();
            }
            catch(Exception ex)
            {
                System.Diagnostics.Trace.TraceError("MWException430" + ex.Message);
            }

            if (!Global.GlobalFlags.SilentStart)
            {
                ni.ShowBalloonTip(5000);
            }

      
#if !DEBUG
            if (Properties.Settings.Default.AutoCheckForUpdates)
            {
                Common.Updater.UpdateChecker.Instance.CheckForUpdate(true);
            }
#endif

            try
            {
                if (EntryPoint.SplashScreen != null)
                {
                    EntryPoint.SplashScreen.Close(TimeSpan.FromMilliseconds(0));
                }
            }
            catch (Exception ex)
            {

                Trace.TraceError("Splash Screen Error" + ex.Message);
                Trace.Flush();
                Environment.Exit(8);


            }

            
        }

        void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            
        }

        void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                Trace.WriteLine("System Resume");
                Global.SystemComponents.SystemController.DeviceController.refreshBrowsing();
            }
            else if (e.Mode == PowerModes.Suspend)
            {
                Trace.WriteLine("System Suspend");

                try
                {
                    Global.SystemComponents.SystemController.DeviceController.SaveAllDeviceSettings();
                    Global.SystemComponents.SystemController.DeviceController.DisconnectAll();
                    
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine("Problem in Disconnect " + ex);
                }
            }
            
            
        }

        void MainWindow_Deactivated(object sender, EventArgs e)
        {
            if (!IsVisible) //Already animating or hidden
            {
                return;
            }


            Hide();
            timeOfDeactivation = DateTime.Now.TimeOfDay.TotalMilliseconds;



        }
        
       

        private void closeTextBoxPressed(object sender, MouseButtonEventArgs e)
        {
            Global.GlobalFlags.Closing = true;
            this.Close();
        }

     

        private void OptionsButtonPressed(object sender, MouseButtonEventArgs e)
        {
            if (optionsDialog == null)
            {
                optionsDialog = new OptionsDialog();
                optionsDialog.Show();
            }
            else
            {
                if (optionsDialog.IsVisible)
                {
                    optionsDialog.Activate();
                    optionsDialog.Focus();
                }
                else
                {
                    try
                    {
                        optionsDialog.Close();
                    }
                    catch { }

                    optionsDialog = new OptionsDialog();
                    optionsDialog.Show();
                }

            }


        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (optionsDialog != null)
            {

                try
                {
                    if (optionsDialog.IsVisible)
                    {
                        optionsDialog.Close();
                    }
                }
                catch { }
            }

            if (ni != null)
            {
                try
                {
                    ni.Dispose();
                }
                catch { }
            }

            Hide();

            try
            {
                Common.Updater.UpdateChecker.Dispose();

            }
            catch (Exception ex)
            {

                Trace.TraceError("Update Checker Dispose: " + ex.Message);
            }

            try
            {
                Global.SystemComponents.SystemController.Dispose();
                Trace.Flush();
            }
            catch (System.Exception ex)
            {

                Trace.TraceError("System controller Disposed failed" + ex.Message);
            }

            if (Properties.Settings.Default.CanSendReport)
            {
                try
                {
                    Common.Analytics.ImprovementProgramDialog a = new Common.Analytics.ImprovementProgramDialog();
                    a.ShowDialog();
                }
                catch (System.Exception exc)
                {

                    Trace.TraceError(exc.Message);
                }
            }


            base.OnClosing(e);
        }

        System.Drawing.Icon getIcon()
        {
            System.IO.Stream iconStream = null;
            if (System.Windows.Forms.SystemInformation.SmallIconSize.Width == 16)
            {
                iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Images/ico_16.ico")).Stream;
            }
            else if (System.Windows.Forms.SystemInformation.SmallIconSize.Width == 20)
            {
                iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Images/ico_20.ico")).Stream;
            }
            else
            {
                iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Images/ico_24.ico")).Stream;
            }

            using (iconStream)
            {
                return new System.Drawing.Icon(iconStream);
            }
        }

        public void ShowWindowAtDefaultPosition()
        {
            startupPosition();
            Show();
            Activate();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            if (IsVisible)
            {

                if (lastPositionWindowPoint.X == 0 && lastPositionWindowPoint.Y == 0)
                {
                    //position at start
                    this.Top = this.Top - (sizeInfo.NewSize.Height - sizeInfo.PreviousSize.Height);

                }
                else
                {
                    positionWindow(lastPositionWindowPoint);
                }
            }
        }

        public void startupPosition()
        {

            positionWindow(new System.Drawing.Point(Screen.PrimaryScreen.WorkingArea.Right - 10, Screen.PrimaryScreen.WorkingArea.Bottom - 10));


        }

        void ni_Click(object sender, EventArgs e)
        {

            if (((DateTime.Now.TimeOfDay.TotalMilliseconds - timeOfDeactivation) < 350) && DateTime.Now.TimeOfDay.TotalMilliseconds > timeOfDeactivation)//The windows hasn't had time to deactive
            {


            }

            else if (IsVisible)
            {
                Hide();

            }

            else
            {
                positionWindow(System.Windows.Forms.Control.MousePosition);


                Show();
                Activate();
            }

        }

        private System.Windows.Point RealPixelsToWPF(System.Windows.Point p)
        {
            System.Windows.PresentationSource source = System.Windows.PresentationSource.FromVisual(this);
            return source.CompositionTarget.TransformFromDevice.Transform(p);
        }

        void positionWindow(System.Drawing.Point point)
        {

            //determine active screeen
            lastPositionWindowPoint = point;

            int index = 0;
            for (int n = 0; n < Screen.AllScreens.Count(); n++)
            {
                Screen s = Screen.AllScreens[n];
                if (s.Bounds.Contains(point))
                {
                    index = n;
                    break;
                }
            }
            Screen activeScreen = null;
            try
            {
                activeScreen = Screen.AllScreens[index];
            }
            catch
            {
                System.Diagnostics.Trace.TraceError("Error in Finding Active screen");
                activeScreen = Screen.PrimaryScreen;
            }



            System.Windows.Point translatedPointer = RealPixelsToWPF(new System.Windows.Point(point.X, point.Y));
            System.Windows.Point screenBoundsBottomRight = RealPixelsToWPF(
                new System.Windows.Point(
                    activeScreen.WorkingArea.Right,
                    activeScreen.WorkingArea.Bottom
                    ));

            System.Windows.Point screenBoundsTopLeft = RealPixelsToWPF(
                new System.Windows.Point(
                    activeScreen.Bounds.Location.X,
                    activeScreen.Bounds.Location.Y
                    ));

            double screenHeightInWPF = RealPixelsToWPF(new System.Windows.Point(0, activeScreen.WorkingArea.Height)).Y;

            this.MaxHeight = (int)(screenHeightInWPF * 0.90);

            double newTop = 0.0;
            double newLeft = 0.0;

            newTop = translatedPointer.Y - ActualHeight - 20;

            if (translatedPointer.X + ActualWidth / 2 > screenBoundsBottomRight.X)
            {
                newLeft = screenBoundsBottomRight.X - ActualWidth;
            }

            else
            {
                newLeft = translatedPointer.X - ActualWidth / 2;
            }

            if (newTop < screenBoundsTopLeft.Y)
            {
                newTop = translatedPointer.Y + 20;

                if (newTop + ActualHeight > screenBoundsBottomRight.Y)
                {
                    newTop = screenBoundsTopLeft.Y + 50;
                }
            }

            if (newLeft < screenBoundsTopLeft.X)
            {
                newLeft = screenBoundsTopLeft.X + 5;
            }

            Left = newLeft;
            Top = newTop;
        }
        protected override void OnSourceInitialized(EventArgs e)
        {

            base.OnSourceInitialized(e);

            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);

        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_NCHITTEST:
                    if (!IsOverClientArea(hwnd, wParam, lParam))
                        handled = true;
                    break;
                case WM_SETCURSOR:
                    if (!IsOverClientArea(hwnd, wParam, lParam))
                    {
                        int mouseMessage = (int)lParam >> 16;
                        if (mouseMessage == WM_LBUTTONDOWN || mouseMessage == WM_RBUTTONDOWN || mouseMessage == WM_MBUTTONDOWN || mouseMessage == WM_XBUTTONDOWN)
                        {
                            handled = true;
                            this.Focus();
                        }
                    }
                    break;
            }

            return IntPtr.Zero;
        }

        bool IsOverClientArea(IntPtr hwnd, IntPtr wParam, IntPtr LParam)
        {
            if (DefWindowProc(hwnd, WM_NCHITTEST, wParam, LParam).ToInt32() == HTCLIENT)
                return true;

            return false;
        }
    }
}
