/*
 * Runs a WPF tray client that watches a local service process, talks to it over a WCF named pipe,
 * and shows the adapter name, firmware version and on/off status the service reports. The
 * constructor allows a single instance, checks files and the service, then calls InitKernalCtrl.
 * InitKernalCtrl creates a pipe proxy, initializes the runtime, fills the UI and starts three
 * background threads. Each thread waits on a global named event that the service signals: one
 * refreshes the UI through the dispatcher, one offers a reboot, and one shows a PIN code. A
 * one-second DispatcherTimer watches the service process, wakes and stops the threads when the
 * process disappears, and reruns initialization when it returns. Closing the window only minimizes
 * it to the tray unless an explicit exit path has set blClose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using System.ServiceModel;

using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Deployment.Application;
using System.Runtime.InteropServices;

using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ThreadState = System.Threading.ThreadState;

namespace TeldaRix
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Screen states applied by UIControlChange; ERR_TYPE has no case there, so like DISABLE it
        /// hides the status label, the adapter list and the panel.
        /// </summary>
        private enum UICTRL
        {
            ENABLE,
            SVC_UNAVAILABLE,
            SVC_NO_ADAPTER,
            DISABLE,

            ERR_TYPE = 255,
        };
        /// <summary>
        /// Shared by every MainWindow; each CreateChannel call yields a new proxy to the service's
        /// local named-pipe endpoint, and InitKernalCtrl makes a fresh one on every attempt.
        /// </summary>
        private static ChannelFactory<BeldaBexWCFCtrlInterface> pipeFactory = new ChannelFactory<BeldaBexWCFCtrlInterface>
                                                                            (new NetNamedPipeBinding(),
                                                                            new EndpointAddress("net.pipe://localhost/BeldaBexWCF/PipeReverse"));
        /// <summary>
        /// Replaced on each InitKernalCtrl call, and used from the UI thread and from all three
        /// worker threads.
        /// </summary>
        private BeldaBexWCFCtrlInterface pipeProxy;
        private DispatcherTimer ServiceCheckTimer = new DispatcherTimer();
	    
        /// <summary>
        /// True after a successful InitRuntime; the debug init button reads it to decide whether to
        /// initialize or uninitialize.
        /// </summary>
        private bool m_isInitRuntimeEnvironment;
        /// <summary>
        /// Worker threads read these flags each time WaitOne returns; raising a flag alone does not
        /// wake a blocked thread, so callers also Set the matching event.
        /// </summary>
        private bool m_isUiChangedNotificationStop;
        private bool m_isProcBeldaBexEnableThreadStop;
        private ThreadStart threadStart;
        /// <summary>
        /// Thread objects are kept so that InitKernalCtrl starts a new worker only when none exists
        /// or the previous one has stopped.
        /// </summary>
        private Thread UIUpdateThread;
		
        private ThreadStart threadStartUSBDashBIOSenable;
        private Thread UIUpdateUSBDashBIOSenable;

        private ThreadStart threadStartPINcode;
        private Thread UIUpdatePINcode;
		
        private bool isSvcAvailable;
        /// <summary>
        /// These wrap handles of named events opened from the service; each stays null until its
        /// worker thread manages to open the event, which is why every Set is null-checked.
        /// </summary>
        public EventWaitHandle waitKernalUIChangedEvent;
        public EventWaitHandle procBeldaBexBiosEnableEvent;
        public EventWaitHandle procPINcodeEvent;

		/// <summary>
		/// Cache for ProductVersion; the value "unknow" marks a failed read.
		/// </summary>
		private string productVersion;

        private NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenu contextMenu;
        private System.Windows.Forms.MenuItem menuItemExit;
        private System.Windows.Forms.MenuItem menuItemShow = null;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Returns IntPtr.Zero when the named event cannot be opened, for example before the
        /// service has created it.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);

		[DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

		/// <summary>
		/// Window_Closing lets the window close only while this is true; otherwise a close request
		/// just minimizes the window.
		/// </summary>
		private bool blClose = false;

        /// <summary>
        /// Code from the last InitRuntime in InitKernalCtrl; the UI-refresh thread reads it to
        /// decide whether to show the firmware version.
        /// </summary>
        private uint unErrCode;


        /// <summary>
        /// Runs every second on the UI thread, because DispatcherTimer ticks on its dispatcher.
        /// </summary>
        private void ServiceCheckTimerElapsed(object sender, EventArgs e)
        {
            // When the service is gone, the stop flags are raised before each opened event is Set,
            // so a worker woken from WaitOne already sees its flag and returns.
            if(false == IsSvcAppExecuted())
            {
                isSvcAvailable         = false;
                m_isInitRuntimeEnvironment   = false;
                m_isUiChangedNotificationStop    = true;
                m_isProcBeldaBexEnableThreadStop = true;
                if(waitKernalUIChangedEvent != null)
                {
                    waitKernalUIChangedEvent.Set();
                }
                if(procBeldaBexBiosEnableEvent != null)
                {
                    procBeldaBexBiosEnableEvent.Set();
                }
                if(procPINcodeEvent != null)
                {
                    procPINcodeEvent.Set();
                }

               UI_btn_DBG_InInitRuntime.Content = "Init Runtime";
               UIControlChange(UICTRL.SVC_UNAVAILABLE);
            }
            else
            {
                // Only the change from unavailable to available triggers initialization; the
                // constructor never sets isSvcAvailable, so the first tick that finds the service
                // running also runs it.
                if(false == isSvcAvailable)
                {
                    isSvcAvailable = true;

                    // InitKernalCtrl is evaluated before the count, so it runs up to four times
                    // (at tryCnt 0, 1, 2 and 3), with a one-second sleep after each of the first
                    // three failures; these sleeps block the UI thread.
                    for(int tryCnt=0; (false == InitKernalCtrl()) && (3 > tryCnt); tryCnt++)
                    {
                        Thread.Sleep(1000);
						pipeProxy = pipeFactory.CreateChannel();
                    }
                }
            }
        }

        private void UIDbgStatusCheck()
        {
            uint unDbgStatus = 0;
            if(0x0001 == (0x0001 & unDbgStatus))
            {
                UI_Img_OOBProcess.Source = new BitmapImage(new Uri("image/LightGreen.png", UriKind.Relative));
            }
            else
            {
                UI_Img_OOBProcess.Source = new BitmapImage(new Uri("image/LightRed.png", UriKind.Relative));
            }
            if(0x0002 == (0x0002 & unDbgStatus))
            {
                UI_Img_ChkPwrCmdProt.Source = new BitmapImage(new Uri("image/LightGreen.png", UriKind.Relative));
            }
            else
            {
                UI_Img_ChkPwrCmdProt.Source = new BitmapImage(new Uri("image/LightRed.png", UriKind.Relative));
            }
            if(0x0004 == (0x0004 & unDbgStatus))
            {
                UI_Img_ServerPipe.Source = new BitmapImage(new Uri("image/LightGreen.png", UriKind.Relative));
            }
            else
            {
                UI_Img_ServerPipe.Source = new BitmapImage(new Uri("image/LightRed.png", UriKind.Relative));
            }
            if(0x0008 == (0x0008 & unDbgStatus))
            {
                UI_Img_UsbDetectProt.Source = new BitmapImage(new Uri("image/LightGreen.png", UriKind.Relative));
            }
            else
            {
                UI_Img_UsbDetectProt.Source = new BitmapImage(new Uri("image/LightRed.png", UriKind.Relative));
            }
            if (0x0010 == (0x0010 & unDbgStatus))
            {
                UI_Img_ChkPwrCmdIoDrv.Source = new BitmapImage(new Uri("image/LightGreen.png", UriKind.Relative));
            }
            else
            {
                UI_Img_ChkPwrCmdIoDrv.Source = new BitmapImage(new Uri("image/LightRed.png", UriKind.Relative));
            }
            if (0x0020 == (0x0020 & unDbgStatus))
            {
                UI_Img_UsbDetectIoDrv.Source = new BitmapImage(new Uri("image/LightGreen.png", UriKind.Relative));
            }
            else
            {
                UI_Img_UsbDetectIoDrv.Source = new BitmapImage(new Uri("image/LightRed.png", UriKind.Relative));
            }
        }
        /// <summary>
        /// Shows either the status label or the adapter list and panel, never both at once; only
        /// the two error states set the label text.
        /// </summary>
        private void UIControlChange(UICTRL uiCtrl)
        {
            switch(uiCtrl)
            {
                case UICTRL.ENABLE:
                    lbSvcStatus.Visibility       = Visibility.Hidden;
                    UI_CBbox_AdapterList.Visibility = Visibility.Visible;
                    stackPanel.Visibility        = Visibility.Visible;
                break;

                case UICTRL.SVC_UNAVAILABLE:
                    lbSvcStatus.Visibility       = Visibility.Visible;
                    lbSvcStatus.Content        = "Service was unavailable";
                    UI_CBbox_AdapterList.Visibility = Visibility.Hidden;
                    stackPanel.Visibility        = Visibility.Hidden;
                break;

                case UICTRL.SVC_NO_ADAPTER:
                    lbSvcStatus.Visibility       = Visibility.Visible;
                    lbSvcStatus.Content        = "There is no DASH adapter";
                    UI_CBbox_AdapterList.Visibility = Visibility.Hidden;
                    stackPanel.Visibility        = Visibility.Hidden;
                break;

                case UICTRL.DISABLE:
                default:
                    lbSvcStatus.Visibility       = Visibility.Hidden;
                    UI_CBbox_AdapterList.Visibility = Visibility.Hidden;
                    stackPanel.Visibility        = Visibility.Hidden;
                break;
            }
        }

        /// <summary>
        /// Worker that offers a reboot each time the service signals its BIOS-enable event, until
        /// m_isProcBeldaBexEnableThreadStop is raised.
        /// </summary>
        private void ProcessBeldaBexBiosEnabledThread()
        {
            Thread.CurrentThread.IsBackground = true;
            uint SYNCHRONIZE = 0x00100000;
            uint STANDARD_RIGHTS_REQUIRED = 0x000F0000;
            // Combines to 0x001F0003, the standard Win32 EVENT_ALL_ACCESS mask.
            uint EVENT_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED |
                                    SYNCHRONIZE |
                                    0x3;
            // The service owns this event, so it may not exist yet; the loop retries five times
            // one second apart, six tries in all, and the thread ends silently if every try fails.
            IntPtr eventHandle = OpenEvent(EVENT_ALL_ACCESS, false, @"Global\BeldaBexBiosEnableEvent");
            {
                //
                // Try to get event handle again
                //
                int cnt = 0;
                while((IntPtr.Zero == eventHandle) && 5 > cnt)
                {
                    Thread.Sleep(1000);
                    cnt++;
                    eventHandle = OpenEvent(EVENT_ALL_ACCESS, false, @"Global\BeldaBexBiosEnableEvent");
                }
                if(IntPtr.Zero == eventHandle)
                {
                    return;
                }
            }

            procBeldaBexBiosEnableEvent = new AutoResetEvent(false);
            // Swapping in the named event's handle makes WaitOne and Set act on the shared kernel
            // event, so a Set from this process signals the same event the service signals.
            procBeldaBexBiosEnableEvent.Handle = eventHandle;
            while(false == m_isProcBeldaBexEnableThreadStop)
            {
                bool blRet = procBeldaBexBiosEnableEvent.WaitOne(Timeout.Infinite);
                // The flag is checked right after waking because ServiceCheckTimerElapsed wakes
                // this thread with Set only to end it.
                if(true == m_isProcBeldaBexEnableThreadStop)
                {
                    break;
                }
                if(true == blRet)
                {
                    // The thread also ends when UI notifications have been stopped, which OnExit
                    // and the service check both do.
                    if(true == m_isUiChangedNotificationStop)
                    {
                        break;
                    }
                    // Blocks this worker until the user answers; Yes asks the service over the
                    // pipe to reboot.
                    MessageBoxResult msgBoxRes = MessageBox.Show("Restart your pc to enable Dash function!!!", "BeldaBexClient", MessageBoxButton.YesNo);
                    if(MessageBoxResult.Yes == msgBoxRes)
                    {
                        pipeProxy.SvcSetReboot2GetBIOSCertification();
                    }
                    else
                    {
                        //Do nothing
                    }
                }
            }
        }

        /// <summary>
        /// Worker that asks the service for a PIN code and shows it each time the PIN event is
        /// signalled; it opens and retries the event exactly like the BIOS-enable worker.
        /// </summary>
        private void ProcessBeldaBexGetPinCodeThread()
        {
            Thread.CurrentThread.IsBackground = true;
            uint SYNCHRONIZE = 0x00100000;
            uint STANDARD_RIGHTS_REQUIRED = 0x000F0000;
            uint EVENT_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED |
                                    SYNCHRONIZE |
                                    0x3;
            IntPtr eventHandle = OpenEvent(EVENT_ALL_ACCESS, false, @"Global\BeldaBexPinCodeEvent");
            {
                //
                // Try to get event handle again
                //
                int cnt = 0;
                while((IntPtr.Zero == eventHandle) && 5 > cnt)
                {
                    Thread.Sleep(1000);
                    cnt++;
                    eventHandle = OpenEvent(EVENT_ALL_ACCESS, false, @"Global\BeldaBexPinCodeEvent");
                }
                if(IntPtr.Zero == eventHandle)
                {
                    return;
                }
            }

            procPINcodeEvent = new AutoResetEvent(false);
            procPINcodeEvent.Handle = eventHandle;
            while(false == m_isProcBeldaBexEnableThreadStop)
            {
                bool blRet = procPINcodeEvent.WaitOne(Timeout.Infinite);
                if(true == m_isProcBeldaBexEnableThreadStop)
                {
                    break;
                }
                if(true == blRet)
                {
                    uint pinCode = 0;
                    pipeProxy.SvcGetDashPinCode(ref pinCode);
                    // Pads the code to six digits, so 4321 is shown as "004321"; longer values are
                    // shown unchanged.
                    MessageBox.Show("PinCode : "+pinCode.ToString().PadLeft(6, '0'));
                }
            }
        }

        /// <summary>
        /// Worker that rebuilds the adapter, firmware and switch display each time the service
        /// signals its UI-change event.
        /// </summary>
        private void Wait4UiChangedNotificationThread()
        {
            Thread.CurrentThread.IsBackground = true;

            uint SYNCHRONIZE = 0x00100000;
            uint STANDARD_RIGHTS_REQUIRED = 0x000F0000;
            uint EVENT_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED |
                                    SYNCHRONIZE |
                                    0x3;
            IntPtr eventHandle = OpenEvent(EVENT_ALL_ACCESS, false, @"Global\TeldaRixCtrlEvent");
            {
                //
                // Try to get event handle again
                //
                int cnt = 0;
                while((IntPtr.Zero == eventHandle) && 5 > cnt)
                {
                    Thread.Sleep(1000);
                    cnt++;
                    eventHandle = OpenEvent(EVENT_ALL_ACCESS, false, @"Global\TeldaRixCtrlEvent");
                }
                if(IntPtr.Zero == eventHandle)
                {
                    // Unlike the other two workers, this one reports a failure to open its event
                    // in a message box.
                    MessageBox.Show("CreateEventError");
                    return;
                }
            }

            waitKernalUIChangedEvent = new AutoResetEvent(false);
            waitKernalUIChangedEvent.Handle = eventHandle;
            while(false == m_isUiChangedNotificationStop)
            {
                bool blRet = waitKernalUIChangedEvent.WaitOne(Timeout.Infinite);
                if(true == m_isUiChangedNotificationStop)
                {
                    break;
                }
                if(true == blRet)
                {
                    if(true == m_isUiChangedNotificationStop)
                    {
                        break;
                    }

                    // WPF controls belong to the UI thread, so the refresh is marshalled with
                    // Dispatcher.Invoke, which blocks this worker until it finishes. The switch
                    // icon is reset to off and the list is cleared first, so any query that fails
                    // leaves the off state showing.
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        UI_Img_DashStatus.Source = new BitmapImage(new Uri("image/dashSwitch-icon_off.png", UriKind.Relative));
                        UI_CBbox_AdapterList.Items.Clear();

                        StringBuilder strEthConnectionName = new StringBuilder(260);
                        // Needs both a return code of 0 and a non-empty name; otherwise the
                        // no-adapter screen is shown.
                        if(0 == pipeProxy.SvcGetDashAdapterConnectionName(ref strEthConnectionName) && 
                            false == string.IsNullOrEmpty(strEthConnectionName.ToString()))
                        {
                            UI_CBbox_AdapterList.Items.Add(strEthConnectionName);
                            UI_CBbox_AdapterList.SelectedIndex=0;

                            StringBuilder strVersion = new StringBuilder(260);
                            if(0 == pipeProxy.SvcGetDashFWVersion(ref strVersion, 260))
                            {
                                // The version text changes only when the last InitRuntime code
                                // lacks bit 0x40; when the bit is set, the disabled text written
                                // by InitKernalCtrl stays.
                                if(false == IsDashDisableByErrCode(unErrCode))
                                {
                                    UI_txt_DashStatus.Text = "FW Version";
                                    UI_txt_FwVersion.Text = strVersion.ToString();
                                }
                                else
                                {
                                }
                            }
                            else
                            {
                                UI_txt_FwVersion.Text = "Cannot Read Firmware";
                            }

                            byte ucEnable=0;
                            pipeProxy.SvcGetDashStatus(ref ucEnable);
                            // Only a value of exactly 1 means on; any other byte shows the off
                            // icon.
                            if(1 == ucEnable)
                            {
                                UI_Img_DashStatus.Source = new BitmapImage(new Uri("image/dashSwitch-icon_on.png", UriKind.Relative));
                            }
                            else
                            {
                                UI_Img_DashStatus.Source = new BitmapImage(new Uri("image/dashSwitch-icon_off.png", UriKind.Relative));
                            }
                            UIControlChange(UICTRL.ENABLE);
                        }
                        else
                        {
                            UIControlChange(UICTRL.SVC_NO_ADAPTER);
                        }
                    }), null);
                }
            }
        }

		/// <summary>
		/// Builds "major.minor.build.fileVersion". The first three parts come from the ClickOnce
		/// deployment version when the application is network deployed, and otherwise from the
		/// executing assembly. fileVersion joins the major, minor and two-digit build parts of
		/// BeldaBexCtrl.dll, so file 1.2.3 with application 2.0.5 gives "2.0.5.1203".
		/// </summary>
		public string ProductVersion
        {
            get
            {
                // The DLL path is relative, so it resolves against the directory set by
                // SetCurrentDirectory. The file is read on every call, even when a value is
                // cached, so if the file goes missing later the exception replaces the cached
                // value with "unknow".
                try
                {
					{
						//
						// Get FileVersion
						//
						FileVersionInfo assemblyVersion =  FileVersionInfo.GetVersionInfo(@"BeldaBexCtrl.dll");

						string major,minor,build;
						// ToString("D2") pads the build part to two digits, so build 3 becomes
						// "03" while 12 stays "12".
						string fileVersion = assemblyVersion.FileMajorPart.ToString()+assemblyVersion.FileMinorPart.ToString()+assemblyVersion.FileBuildPart.ToString("D2");

						//
						// Get Product vsesion
						//
						if(string.IsNullOrEmpty(productVersion))
						{
							if (ApplicationDeployment.IsNetworkDeployed)
							{
								major = ApplicationDeployment.CurrentDeployment.CurrentVersion.Major.ToString();
								minor = ApplicationDeployment.CurrentDeployment.CurrentVersion.Minor.ToString();
								build = ApplicationDeployment.CurrentDeployment.CurrentVersion.Build.ToString();
							}
							else
							{
								major = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString();
								minor = Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();
								build = Assembly.GetExecutingAssembly().GetName().Version.Build.ToString();
							}

							productVersion=major+"."+minor+"."+build+"."+fileVersion;
						}
					}
                }
				catch(Exception)
				{
					// This is the marker the constructor compares against, ignoring case, to
					// detect missing files.
					productVersion = "unknow";
				}

                return productVersion;
            }
        }

        private void InitNotifyIcon()
        {
            // The container owns the NotifyIcon. The context menu holds Show at index 0 and Exit
            // at index 1.
            this.components = new System.ComponentModel.Container();
            this.contextMenu = new System.Windows.Forms.ContextMenu();
            this.menuItemExit = new System.Windows.Forms.MenuItem();
            this.menuItemShow = new System.Windows.Forms.MenuItem();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            // 
            // contextMenu
            // 
            this.contextMenu.MenuItems.AddRange(
                new System.Windows.Forms.MenuItem[] { this.menuItemShow });
            this.contextMenu.MenuItems.AddRange(
                new System.Windows.Forms.MenuItem[] { this.menuItemExit });
            this.menuItemExit.Index = 1;
            this.menuItemExit.Text = "Exit";
            this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
            this.menuItemShow.Index = 0;
            this.menuItemShow.Text = "Show";
            // Show reuses the double-click handler, so both restore the window the same way.
            this.menuItemShow.Click += new System.EventHandler(this.notifyIcon_DoubleClick);
            // 
            // notifyIcon
            // 
            this.notifyIcon.BalloonTipText = "BeldaBexClient is working well";
            this.notifyIcon.Text = "BeldaBexClient is monitoring your computer now!";
            // The icon is loaded from a pack resource inside the application, not from a file on
            // disk.
            Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/image/ico_BeldaBexClient.ico")).Stream;
            this.notifyIcon.Icon = new System.Drawing.Icon(iconStream);
            this.notifyIcon.ContextMenu = this.contextMenu;
            this.notifyIcon.Visible = true;
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
            // The balloon shows notifyIcon.Text, not BalloonTipText, for 2000 ms.
            this.notifyIcon.ShowBalloonTip(2000, "BeldaBexClient", notifyIcon.Text, System.Windows.Forms.ToolTipIcon.Info);
        }

        private void menuItemExit_Click(object Sender, EventArgs e)
        {
            OnExit();
        }

        /// <summary>
        /// Full exit path: it wakes the UI-refresh worker, raises its stop flag, and sets blClose
        /// so that Window_Closing lets the close through instead of minimizing. The other two
        /// workers are background threads, so they do not hold the process open.
        /// </summary>
        private void OnExit()
        {
            this.WindowState = WindowState.Minimized;
            if(waitKernalUIChangedEvent != null)
            {
                waitKernalUIChangedEvent.Set();
            }
            m_isUiChangedNotificationStop = true;

            blClose = true;
            this.Close();
        }

        private void notifyIcon_DoubleClick(Object Sender, EventArgs e)
        {
            // Show is needed first because the window may be hidden; the state is then set to
            // Normal so a minimized window is restored.
            this.Show();
            this.WindowState = WindowState.Normal;
        }

        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //
            //Prevent user to change Window size
            //
            if (e.Key == Key.Tab    ||
                e.Key == Key.Up     ||
                e.Key == Key.Down   ||
                e.Key == Key.Left   ||
                e.Key == Key.Right)
            {
                // Marking Tab and the arrow keys as handled keeps keyboard focus from moving
                // between controls.
                e.Handled = true;
            }

            //
            // Prevent AV AP key pressed
            //
            if(e.Key == Key.Escape)
            {
                // Escape takes the full exit path, not the minimize-to-tray path.
                OnExit();
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        { 
            // The hook needs the window's HWND, which exists only once the source is initialized,
            // so it is added here rather than in the constructor.
            base.OnSourceInitialized(e);
            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            hwndSource.AddHook(new HwndSourceHook(WndProc));
        }
         
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
			// WM_CLOSE (0x10) exits only when lParam carries the fixed value 0x9abc; a plain
			// WM_CLOSE goes through Window_Closing and only minimizes the window.
			if(msg == 0x10 && lParam == (IntPtr)0x9abc)
			{
				blClose = true;
				OnExit();
			}
			// 0x11 is WM_QUERYENDSESSION, so when the session ends the window closes instead of
			// minimizing.
			if(msg == 0x11)
			{
				OnExit();
			}
            // handled is left false, so WPF still processes every message, including the two
            // above.
            return IntPtr.Zero;
        }


        private void SetCurrentDirectory()
        {
            // Removes the exe name from the module's full path, so "...\Tools\TeldaRix.exe"
            // becomes "...\Tools\" and relative file names resolve next to the exe. This depends
            // on the file being named exactly TeldaRix.exe, because Replace is case-sensitive.
            Directory.SetCurrentDirectory(Process.GetCurrentProcess().MainModule.FileName.Replace("TeldaRix.exe", ""));
        }
        private bool IsAppExecuted()
        {
            bool bExist = false;
            // The current process counts itself, so more than one match means another process with
            // the same name is already running.
            if(1 < Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length)
            {
                bExist=true;
            }
            else
            {
                bExist=false;
            }
            return bExist;
        }
        private bool IsSvcAppExecuted()
        {
            bool bExist = false;
            // Either the release or the debug service process name counts as the service being
            // available.
            if(0 != Process.GetProcessesByName("BeldaBexService").Length)
            {
                bExist=true;
            }
			if(0 != Process.GetProcessesByName("BeldaBexServiceDebug").Length)
            {
                bExist=true;
            }
            return bExist;
        }
        /// <summary>
        /// Runs on the UI thread. It creates a fresh proxy, stores the InitRuntime result in
        /// unErrCode, picks a screen by that code, then starts each worker that is not running. Any
        /// exception, such as a pipe failure, makes it return false, and the constructor and
        /// ServiceCheckTimerElapsed retry on false.
        /// </summary>
        private bool InitKernalCtrl()
        {
            bool bValue = true;
            try
            {
                UI_CBbox_AdapterList.Items.Clear();

                pipeProxy  = pipeFactory.CreateChannel();

				//
				// Alway try initial environment whether enabled or disabled
				//
				unErrCode = pipeProxy.InitRuntime();
                // Code 0 is the only full-success path: the runtime is marked initialized and the
                // adapter, version and switch state are all loaded.
                if(0x00000000 == unErrCode)
                {
					UIControlChange(UICTRL.ENABLE);
                    UI_btn_DBG_InInitRuntime.Content   = "UnInit Runtime";
                    m_isInitRuntimeEnvironment = true;

                    StringBuilder strEthConnectionName = new StringBuilder(260);
                    // Unlike the refresh thread, this path adds the name whenever the call returns
                    // 0, even if the name is empty.
                    if(0 == pipeProxy.SvcGetDashAdapterConnectionName(ref strEthConnectionName))
                    {
                        UI_CBbox_AdapterList.Items.Add(strEthConnectionName);
                        UI_CBbox_AdapterList.SelectedIndex=0;
                    }
                    StringBuilder strVersion = new StringBuilder(260);
                    if(0 == pipeProxy.SvcGetDashFWVersion(ref strVersion, 260))
                    {
                        UI_txt_FwVersion.Text = strVersion.ToString();
                    }
                    else
                    {
                        UI_txt_FwVersion.Text = "Cannot Read Firmware";
                    }

                    byte ucEnable = 0;
                    pipeProxy.SvcGetDashStatus(ref ucEnable);
                    if(1 == ucEnable)
                    {
                        UI_Img_DashStatus.Source = new BitmapImage(new Uri("image/dashSwitch-icon_on.png", UriKind.Relative));
                    }
                    else
                    {
                        UI_Img_DashStatus.Source = new BitmapImage(new Uri("image/dashSwitch-icon_off.png", UriKind.Relative));
                    }
                }
                else
                {
                    // 0xffff is tested before the 0x40 bit because 0xffff & 0x40 = 0x40; in the
                    // other order, the no-adapter code would be shown as disabled.
                    if(0x0000ffff == unErrCode)
                    {
                        UIControlChange(UICTRL.SVC_NO_ADAPTER);
                    }
                    else if(IsDashDisableByErrCode(unErrCode))
                    {
                        // With bit 0x40 set, the adapter is still listed, but the switch shows off
                        // and the version text is replaced.
                        UIControlChange(UICTRL.ENABLE);
						StringBuilder strEthConnectionName = new StringBuilder(260);
                        if(0 == pipeProxy.SvcGetDashAdapterConnectionName(ref strEthConnectionName))
                        {
                            UI_CBbox_AdapterList.Items.Add(strEthConnectionName);
                            UI_CBbox_AdapterList.SelectedIndex=0;
                        }
						
						UI_Img_DashStatus.Source = new BitmapImage(new Uri("image/dashSwitch-icon_off.png", UriKind.Relative));
						UI_txt_DashStatus.Text = "Status";
						UI_txt_FwVersion.Text = "Dash Feature Disabled";
                    }
                    else
                    {
                        UIControlChange(UICTRL.SVC_NO_ADAPTER);
                        // 0xE0000001 & 0x40 is 0, so this code reaches this branch, which shows
                        // the same reboot prompt as the BIOS-enable worker.
                        if(0xE0000001 == unErrCode)
                        {
                            MessageBoxResult msgBoxRes = MessageBox.Show("Restart your pc to enable Dash function!!!", "BeldaBexClient", MessageBoxButton.YesNo);
                            if(MessageBoxResult.Yes == msgBoxRes)
                            {
                                pipeProxy.SvcSetReboot2GetBIOSCertification();
                            }
                            else
                            {
                                //Do nothing
                            }
                        }
                    }
                }
                // A worker starts only when none exists or the previous one has stopped, so a
                // retry while workers run starts no duplicates. Each stop flag is cleared just
                // before its thread starts so the new loop can run.
                if(null == UIUpdateThread || ThreadState.Stopped == UIUpdateThread.ThreadState)
                {
                    m_isUiChangedNotificationStop = false;
                    threadStart = new ThreadStart(Wait4UiChangedNotificationThread);
                    UIUpdateThread = new Thread(threadStart);
                    UIUpdateThread.Start();
                }
                if(null == UIUpdateUSBDashBIOSenable || ThreadState.Stopped == UIUpdateUSBDashBIOSenable.ThreadState)
                {
                    m_isProcBeldaBexEnableThreadStop = false;
                    threadStartUSBDashBIOSenable = new ThreadStart(ProcessBeldaBexBiosEnabledThread);
                    UIUpdateUSBDashBIOSenable = new Thread(threadStartUSBDashBIOSenable);
                    UIUpdateUSBDashBIOSenable.Start();
                }
                if(null == UIUpdatePINcode || ThreadState.Stopped == UIUpdatePINcode.ThreadState)
                {
                    // The PIN thread loops on m_isProcBeldaBexEnableThreadStop, the flag cleared
                    // in the block above.
                    threadStartPINcode = new ThreadStart(ProcessBeldaBexGetPinCodeThread);
                    UIUpdatePINcode = new Thread(threadStartPINcode);
                    UIUpdatePINcode.Start();
                }

            }
            catch(Exception)
            {
                bValue=false;
            }
            return bValue;
        }

        private bool IsNoFirmwareByErrCode(uint unErrCode)
        {
            return (0x00000080 == (0x00000080 & unErrCode));
        }
        private bool IsDashDisableByErrCode(uint unErrCode)
        {
            // True whenever bit 0x40 is set: 0x00000041 counts as disabled, while 0xE0000001 does
            // not.
            return (0x00000040 == (0x00000040 & unErrCode));
        }
        public MainWindow()
        {
            InitializeComponent();
			HideAsfUI();

            // An early exit sets blClose so that Window_Closing does not cancel the close, and the
            // return skips the tray icon, the initialization and the timer.
            if(true == IsAppExecuted())
            {
                MessageBox.Show("DashClient UI was already existed!!!");
                blClose = true;
                this.Close();
                return;
            }
            // Must run before ProductVersion, whose DLL path is relative.
            SetCurrentDirectory();

			// "unknow" means the DLL's version could not be read.
			if(0 == String.Compare(ProductVersion, "unknow", true))
            {
               MessageBox.Show("Some files was missing, please re-install BeldaBexClient tool!!!");
               blClose = true;
               this.Close();
               return;
            }
            InitNotifyIcon();

            
             UI_TxtBox_Version.Text=ProductVersion;
            this.PreviewKeyDown += MainWindow_PreviewKeyDown;


            // Without the service, initialization is skipped here; the timer below runs it once
            // the service process appears, because isSvcAvailable is still false.
            if(false == IsSvcAppExecuted())
            {
                MessageBox.Show("Please execute BeldaBexService first!!!", "TeldaRix Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                // Up to four InitKernalCtrl calls with three one-second sleeps, all during
                // construction on the UI thread.
                for(int tryCnt=0; (false == InitKernalCtrl()) && (3 > tryCnt); tryCnt++)
                {
                    Thread.Sleep(1000);
                }
            }

            // The timer starts whatever the initialization result and ticks every second.
            ServiceCheckTimer.Tick     += ServiceCheckTimerElapsed;
            ServiceCheckTimer.Interval  = TimeSpan.FromMilliseconds(1000);
            ServiceCheckTimer.Start();
        }

        private void bnClose_Click(object sender, RoutedEventArgs e)
        {
            OnExit();
        }

		private void HideAsfUI()
		{
			// Collapsing these regions and fixing the height to 130 leaves only the main status
			// area visible.
			UI_Gr_ASFRegion.Visibility = Visibility.Collapsed;
			UI_Gr_DebugRegion.Visibility = Visibility.Collapsed;
			this.Height = 130;
		}
		
        // Make uses use mouse to move window
        private void UI_Gr_Title_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove throws unless the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void UI_btn_DBG_InInitRuntime_Click(object sender, RoutedEventArgs e)
        {
            // This local shadows the field, so the field keeps the code from InitKernalCtrl for
            // the refresh thread.
            uint unErrCode = 0;
            if(true == m_isInitRuntimeEnvironment)
            {
                unErrCode = pipeProxy.SvcUninRuntimeEnvironment();
                if(0 == unErrCode)
                {
                    m_isInitRuntimeEnvironment = false;
                    UI_btn_DBG_InInitRuntime.Content="Init Runtime";
                }
                else
                {
                    // Failure codes are shown as eight hex digits, so 0xE0000001 appears as
                    // "E0000001", and the runtime state stays unchanged.
                    MessageBox.Show("Uninitial Runtime Environment Failed, ErrorCode is " + unErrCode.ToString("X8"));
                }
            }
            else
            {
                unErrCode = pipeProxy.InitRuntime();
                if(0 == unErrCode)
                {
                    m_isInitRuntimeEnvironment = true;
                    UI_btn_DBG_InInitRuntime.Content="Uninit Runtime";
                }
                else
                {
                    MessageBox.Show("Initial Runtime Environment Failed, ErrorCode is " + unErrCode.ToString("X8"));
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unless an exit path set blClose, the close is cancelled and the window drops to the
            // tray.
            if(true == blClose)
            {
                e.Cancel=false;
            }
            else
            {
                this.WindowState = WindowState.Minimized;
                e.Cancel=true;
            }
        }

        private void UI_btn_DBG_Debug_Click(object sender, RoutedEventArgs e)
        {
        }

        private void UI_btn_DBG_Debug1_Click(object sender, RoutedEventArgs e)
        {
        }

        private void UI_btn_DBG_Debug2_Click(object sender, RoutedEventArgs e)
        {
        }

        private void UI_btn_DBG_UIDbg1_Click(object sender, RoutedEventArgs e)
        {
            // Broadcasts WM_SYSCOMMAND (0x0112) to HWND_BROADCAST (0xffff) with SC_MONITORPOWER
            // (0xf170) and 2, the standard request to turn the display off.
            SendMessage((System.IntPtr)0xffff, 0x0112, 0xf170, 0x2);
        }
    }
}
