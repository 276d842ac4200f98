/*
 * Drives a WPF settings window for a device reached through the Service library's Core object,
 * moving values between on-screen widgets and named core properties. On load a background thread
 * polls once a second until a Core connects and returns a non-empty admin password hash, then
 * raises the password dialog. Once init is called, it fills mProps with widget-to-property
 * bindings, syncs every screen and starts two more threads. One thread reads core messages and
 * routes them to widgets, stream flags and firmware-upgrade state; the other wakes every second
 * and starts, stops or probes the camera according to volatile flags that the UI handlers set. All
 * three loops test mStop, and a disconnect message closes the connection and reruns the load path
 * after a pause.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Media;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Threading;
using Service;
using WinForms = System.Windows.Forms;


namespace ServiceWpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Commands accepted by mCameraCommands. Every command is queued to the UI dispatcher, so
        /// the caller gets control back before the camera call has run and must poll the matching
        /// result field, cameraStartComplete or cameraAvailableComplete, to learn the outcome.
        /// </summary>
        public enum mCameraCommandList : int
        {
            startCamera = 1,
            stopCamera = 2,
            newCamera = 3,
            isCameraRunning = 4,
            isCameraStreaming = 5,
            isCameraAvailable = 6
        };

        /// <summary>
        /// Text of the Bluetooth connection-status label, copied on each bt.bt-connected message. A
        /// paired slot's disconnect button is shown when this text contains that slot's MAC, so a
        /// plain substring match is the only link between the two.
        /// </summary>
        private volatile string mPairedDeviceMacAddress = "";
        /// <summary>
        /// Last paired-device list after the UTF-8 re-decoding in processBluetoothPairedList.
        /// buttonBluetoothApply_Click reparses this cached copy when Bluetooth is switched on, so
        /// the list is redrawn without waiting for the core to send it again.
        /// </summary>
        private volatile string mPairedDeviceList = "";
        /// <summary>
        /// Paired MACs by slot. The parser numbers devices from 1, so index 0 is never written and
        /// slots 1 to 8 line up with the eight label rows and disconnect buttons; an empty string
        /// marks a free slot whose button stays hidden.
        /// </summary>
        private volatile string[] mArrayBluetoothDevicesPairedMac = {"", "", "", "", "", "", "", "",""};

        // MainWindow attributes
        private LinkedList<Property> mProps;
        /// <summary>
        /// Connection to the core. The load thread builds a new Core on every attempt and sets this
        /// back to null after a failed one; many handlers call it without a null check, so they
        /// depend on a successful connection having been made first.
        /// </summary>
        private Core mCore;
        /// <summary>
        /// Camera wrapper. OnLoaded makes one with no control so that init can ask isCameraRunning
        /// before a bound camera exists; the camera thread later swaps in one bound to
        /// cameraControl.CameraControl through the newCamera command.
        /// </summary>
        private Camera mCamera;
        /// <summary>
        /// Admin password hash and device MAC read by the connection thread; both are handed to
        /// SimplePasswordDialog, and the MAC is empty when the core returns nothing for net.mac.
        /// </summary>
        private volatile String mAdminPasswordMd5;
        private volatile String mMacAddress;
        /// <summary>
        /// Set once the zoom slider's range has been loaded from the camera; mouseOverReadyCamera
        /// clears it on a restart so the range is read again after the next start.
        /// </summary>
        private volatile bool mZoomRangeAdjusted;
        /// <summary>
        /// Stop flag for every background loop in this window, including the connection poll and
        /// the paired-list parser. Window_Closed sets it and resetPrivateVars clears it, which is
        /// what lets the reconnect path start fresh loops.
        /// </summary>
        private volatile bool mStop;
        /// <summary>
        /// Camera-thread state: cameraStarted means the start sequence finished with the camera
        /// running; cameraIsRunning, cameraIsStreaming and cameraIsAvailable cache the last probe
        /// or stream message; cameraPreview records whether the last start reported success and
        /// decides whether the shutdown path also closes the stream.
        /// </summary>
        private volatile bool cameraStarted;
        private volatile bool cameraIsRunning;
        private volatile bool cameraIsStreaming;
        private volatile bool cameraIsAvailable;
        private volatile bool cameraPreview;
        /// <summary>
        /// Starts true, so once the camera thread is armed its first pass takes the stop branch
        /// unless a camera-tab visit has cleared this flag first.
        /// </summary>
        private volatile bool cameraStopped = true;
        /// <summary>
        /// Arms the camera thread; until mouseOverReadyCamera sets it, that thread only sleeps.
        /// </summary>
        private volatile bool firstTimeToStartTheCamera;
        /// <summary>
        /// mouseOverCameraStart is set when a camera-tab visit requests a start; cameraInvisible is
        /// set when the shutdown path disables the camera tab while that request is pending. When
        /// both hold after the stop loop, the camera thread enables the tab and sliders again and
        /// clears both.
        /// </summary>
        private volatile bool cameraInvisible;
        private volatile bool mouseOverCameraStart;
        /// <summary>
        /// True while sys.upgrade-status reports anything other than Failed, the WaitingCallEnd
        /// state included; a later Rebooting message uses it to choose the wording that tells the
        /// user not to unplug.
        /// </summary>
        private volatile bool flashing;
        /// <summary>
        /// True from firmware selection, or the first upgrade progress message, until Current,
        /// Failed or a reset. While set, the stream and update-tab handlers do not re-enable the
        /// firmware button and mouseOverReadyCamera will not arm a camera start; the disconnect
        /// path carries it across resetPrivateVars.
        /// </summary>
        private volatile bool updateInProgress;
        private volatile bool audioRxIsStreaming;
        private volatile bool audioTxIsStreaming;
        private volatile bool noPasswordChoice;
        /// <summary>
        /// Three-state results: -1 means not known yet, 1 yes, 0 no. The camera thread resets the
        /// start and availability values to -1 before each command and polls them with a short
        /// timeout, so a value still -1 afterwards counts as failure; cameraFirstAlreadyStreaming
        /// is driven by cam.camera-stream messages instead.
        /// </summary>
        private volatile int cameraFirstAlreadyStreaming = -1;
        private volatile int cameraStartComplete = -1;
        private volatile int cameraAvailableComplete = -1;

        /// <summary>
        /// True until the camera thread has issued newCamera once after a load; cleared there, and
        /// set again only by resetPrivateVars.
        /// </summary>
        private volatile bool cameraNotBeenSetup = true;

        // For the mInitialized, if we opened the application and then it was closed and opened again
        private volatile bool mInitialized;

        /// <summary>
        /// Returns every flag to its initial value before the load path is rerun after a
        /// disconnect. mStop becomes false so new loops run, and mInitialized false so init starts
        /// them again; mCore, mCamera, the Bluetooth fields and mProps are not touched here, and
        /// OnLoaded replaces mProps and mCamera itself.
        /// </summary>
        private void resetPrivateVars()
        {
            mZoomRangeAdjusted = false;
            mStop = false;
            cameraStarted = false;
            cameraNotBeenSetup = true;
            cameraIsRunning = false;
            cameraIsStreaming = false;
            cameraIsAvailable = false;
            cameraPreview = false;
            cameraStopped = true;
            firstTimeToStartTheCamera = false;
            cameraInvisible = false;
            mouseOverCameraStart = false;
            flashing = false;
            updateInProgress = false;
            audioRxIsStreaming = false;
            audioTxIsStreaming = false;
            noPasswordChoice = false;
            mInitialized = false;
            cameraFirstAlreadyStreaming = -1;
            cameraStartComplete = -1;
            cameraAvailableComplete = -1;
        }

        /// <summary>
        /// Only builds the XAML tree; connection and thread start-up wait for the Loaded event.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Blanks the Home and update labels so old device values do not stay on screen while
        /// reconnecting. Each assignment is queued through a dispatcher, so the method can be
        /// called from any thread and the clears run in the order they were queued.
        /// </summary>
        private void resetMainWindowContent()
        {
            tabUpdate.Dispatcher.BeginInvoke(new Action(() => labelUpdateStatus.Content = ""));
            tabUpdate.Dispatcher.BeginInvoke(new Action(() => labelUpdateStatus.Visibility = Visibility.Hidden));

            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelStatusVersion.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelSerialNumber.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelMacAddress.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelBluetoothName.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelBluetoothMacAddress.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelBluetoothConnectionStatus.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelBluetoothCallState.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelUsbAudioSpeakerStream.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelCameraStatus.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelCameraStatus2.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelCameraStream.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelIpAddress.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelCameraPrivacyDoor.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelUsbAudioMicrophoneStream.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelSoftwareVersion.Content = ""));
            tabControlHome.Dispatcher.BeginInvoke(new Action(() => labelBluetoothStatus.Content = ""));
        }

        // When the user opens the app
        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Puts the Home pane in front first; the event arguments are null because the handler
            // never reads them.
            buttonHome_Click(null, null);

            // The shown version is the file version of the running executable, not a value read
            // from the device.
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            String version = fvi.FileVersion;

            // Check if a process of ServiceApp is already running
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                // The process count includes this one, so any second process with the same name
                // makes this instance show the error and close before any core connection is made.
                MessageBox.Show("Another instance of this app is already running.", "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            // Create the list of properties
            mProps = new LinkedList<Property>();

            // Create a camera object without a camera control
            mCamera = new Camera(null);

            // The version goes to both the Home label and the bottom-bar label.
            labelStatusVersion.Dispatcher.BeginInvoke(new Action(() => labelStatusVersion.Content = version));
            labelBottomStatusVersion.Dispatcher.BeginInvoke(new Action(() => labelBottomStatusVersion.Content = version));

            // Disabled so user input cannot reach the handlers that call mCore while the polling
            // thread below has not yet made a connection.
            this.IsEnabled = false;

            // This is run in a second thread since we cycle in it to wait for the core to come up
            new Thread(() =>
            {
                // Each attempt builds a new Core, so a failed one is shut down and discarded
                // rather than reused. Closing the window sets mStop and ends the retries.
                while (!mStop)
                {
                    mCore = new Core();

                    // A connection alone is not enough: the attempt only succeeds when a blocking
                    // read of sys.md5-password returns a non-empty value.
                    if (!mCore.isNotConnected())
                    {
                        CoreMessage m = new CoreMessage("sys.md5-password", "");
                        CoreMessage n = mCore.getBlocking(m);

                        // A null reply or an empty hash falls through to the retry path below,
                        // exactly like a failed connection.
                        if (n != null && !n.getValue().Equals(""))
                        {
                            CoreMessage x = new CoreMessage("net.mac", "");
                            // The MAC comes from a second blocking read; a null or empty reply
                            // stores an empty string rather than failing the attempt.
                            CoreMessage y = mCore.getBlocking(x);
                            if (y != null && !y.getValue().Equals(""))
                            {
                                mMacAddress = y.getValue();
                            }
                            else
                            {
                                mMacAddress = "";
                            }
                            // Both fields are stored before the dialog is raised, so the click
                            // handler that reads them sees the new values.
                            mAdminPasswordMd5 = n.getValue();

                            setStatus("CS-700 connected.");

                            // When this is complete we will open the dialog box. Requires a second connection to D-Bus!!!
                            buttonShowPasswordDialog.Dispatcher.BeginInvoke(new Action(() => buttonShowPasswordDialog.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));

                            // Leaves the poll loop for good; this thread ends here and mCore stays
                            // set for the rest of the window's life.
                            break;
                        }
                    }

                    // Failed attempt: the core is shut down and the field cleared before the next
                    // try.
                    mCore.shutdown();
                    mCore = null;

                    // We failed, try again in a second, just in case we get pulled unexpectedly
                    setStatus("Please connect CS-700 to USB");
                    // One-second pause between attempts, so a device plugged in later is picked up
                    // within about a second.
                    Thread.Sleep(1000);
                }
            }).Start();
        }

        /// <summary>
        /// Shown modeless, so this handler returns at once; the dialog receives the hash, the MAC
        /// and this window.
        /// </summary>
        private void buttonShowPasswordDialog_Click(object sender, RoutedEventArgs e)
        {
            SimplePasswordDialog spd = new SimplePasswordDialog(this.mAdminPasswordMd5, this.mMacAddress, this);
            spd.Show();
        }

        private void buttonSync_Click(object sender, RoutedEventArgs e)
        {
            sync();
        }

        /// <summary>
        /// Shows the Home pane and highlights its label. In no-password mode the Home pane and the
        /// Tools button stay hidden, the bottom version label is shown instead, and the password
        /// dialog is raised again.
        /// </summary>
        private void buttonHome_Click(object sender, RoutedEventArgs e)
        {
            if (noPasswordChoice)
            {
                buttonShowPasswordDialog.Dispatcher.BeginInvoke(new Action(() => buttonShowPasswordDialog.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));
            }

            labelBottomStatusVersion.Visibility = noPasswordChoice ? Visibility.Visible : Visibility.Hidden;

            tabControlHome.Visibility = noPasswordChoice ? Visibility.Hidden : Visibility.Visible;
            tabControlSettings.Visibility = Visibility.Hidden;
            tabControlTools.Visibility = Visibility.Hidden;


            // The selected section's label is drawn in purple (75, 30, 120), the others in white;
            // the Tools label gets alpha 0 in no-password mode, which makes it invisible.
            labelHome.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 75, 30, 120));
            labelSettings.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));
            labelTools.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(noPasswordChoice ? 0 : 255), 255, 255, 255));

            buttonTools.Visibility = noPasswordChoice ? Visibility.Hidden : Visibility.Visible;

            if (cameraStarted)
            {
                // Leaving the camera for Home asks the camera thread to stop it in full mode; in
                // no-password mode the camera keeps running.
                cameraStopped = noPasswordChoice ? false : true;
            }
        }

        private void buttonSettings_Click(object sender, RoutedEventArgs e)
        {
            // In no-password mode only the Camera tab stays visible in Settings, and the block
            // below selects it since the others are hidden.
            labelBottomStatusVersion.Visibility = noPasswordChoice ? Visibility.Visible : Visibility.Hidden;

            tabControlHome.Visibility = Visibility.Hidden;
            tabControlSettings.Visibility = Visibility.Visible;
            tabControlTools.Visibility = Visibility.Hidden;

            labelHome.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));
            labelSettings.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 75, 30, 120));
            labelTools.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(noPasswordChoice ? 0 : 255), 255, 255, 255));

            buttonTools.Visibility = noPasswordChoice ? Visibility.Hidden : Visibility.Visible;

            tabAdmin.Visibility = noPasswordChoice ? Visibility.Hidden : Visibility.Visible;
            tabAudio.Visibility = noPasswordChoice ? Visibility.Hidden : Visibility.Visible;
            tabBluetooth.Visibility = noPasswordChoice ? Visibility.Hidden : Visibility.Visible;
            tabCamera.Visibility = Visibility.Visible;
            tabNetwork.Visibility = noPasswordChoice ? Visibility.Hidden : Visibility.Visible;

            // Make the Camera tab active by default
            if (noPasswordChoice)
            {
                // Index 3 together with the explicit IsSelected flags brings the Camera tab to the
                // front.
                tabControlSettings.SelectedIndex = 3;
                tabAdmin.IsSelected = false;
                tabAudio.IsSelected = false;
                tabBluetooth.IsSelected = false;
                tabCamera.IsSelected = true;
                tabNetwork.IsSelected = false;
            }

            // Force the check to see if camera has not been stopped and we have not been in the camera tab
            if (tabCamera.IsSelected)
            {
                // Called directly because returning to an already selected Camera tab changes no
                // selection, so TabControl_SelectionChanged would not request a camera start.
                mouseOverReadyCamera(sender, e);
            }
        }

        private void buttonTools_Click(object sender, RoutedEventArgs e)
        {
            // In no-password mode the Tools pane stays hidden as well, so none of the three panes
            // is visible after this call.
            tabControlHome.Visibility = Visibility.Hidden;
            tabControlSettings.Visibility = Visibility.Hidden;
            tabControlTools.Visibility = noPasswordChoice ? Visibility.Hidden : Visibility.Visible;

            labelHome.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));
            labelSettings.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));
            labelTools.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 75, 30, 120));

            if (cameraStarted)
            {
                // Going to Tools asks the camera thread to stop the camera, and the Admin values
                // are pushed to the core with set true.
                cameraStopped = true;
                sendPropertiesForScreen("Admin", true);
            }
        }

        // The method designed to sync with the core
        private void sync()
        {
            // Sends every screen's current widget values with set false, then a ready message;
            // when a ready message comes back the receive loop shows Ready, so Syncing stays on
            // screen until then.
            sendPropertiesForScreen("Status", false);
            sendPropertiesForScreen("Admin", false);
            sendPropertiesForScreen("Audio", false);
            sendPropertiesForScreen("Network", false);
            sendPropertiesForScreen("Bluetooth", false);
            sendPropertiesForScreen("Camera", false);

            setStatus("Syncing...");

            CoreMessage m = new CoreMessage("ready", "");
            mCore.send(m, false);
        }

        public void setNoPasswordChoice()
        {
            // Switches the window into no-password mode; the tab handlers read this flag each time
            // they run.
            noPasswordChoice = true;
        }

        public void resetNoPasswordChoice()
        {
            // Leaves no-password mode: the camera is flagged to stop and the Admin tab is
            // reselected. The tab changes go through the dispatcher, so the method can be called
            // from another thread.
            noPasswordChoice = false;
            cameraStopped = true;
   
            tabControlSettings.Dispatcher.BeginInvoke(new Action(() => tabControlSettings.SelectedIndex = 0));
            tabControlSettings.Dispatcher.BeginInvoke(new Action(() => tabAdmin.IsSelected = true));
            tabControlSettings.Dispatcher.BeginInvoke(new Action(() => tabAudio.IsSelected = false));
            tabControlSettings.Dispatcher.BeginInvoke(new Action(() => tabBluetooth.IsSelected = false));
            tabControlSettings.Dispatcher.BeginInvoke(new Action(() => tabCamera.IsSelected = false));
            tabControlSettings.Dispatcher.BeginInvoke(new Action(() => tabNetwork.IsSelected = false));
        }

        // After we have been able to connect to the core
        public void init()
        {
            // Captured by the receive thread below; it holds the latest cam.camera-status text so
            // an unknown camera-upgrade status can show it again.
            String cameraStatus = " ";

            // Reset the tab
            if (noPasswordChoice)
            {
                // Front pane on init: Settings in no-password mode, Tools while a firmware update
                // is flagged (so a reconnect in the middle of an update returns there), Home
                // otherwise.
                buttonSettings_Click(null, null);
            }
            else if (updateInProgress)
            {
                buttonTools_Click(null, null);
            }
            else
            {
                buttonHome_Click(null, null);
            }

            // Fills mProps, which sync and setWidget both depend on, so it must run before the
            // first sync; the fresh list made in OnLoaded keeps a reconnect from doubling the
            // entries.
            setupProperties();
            // Apply buttons start disabled before the sync writes device values into the widgets.
            disableAllApplyButtons();

            // First sync to get the properties
            sync();

            // Help text and status reflect whether mCamera reports running at this moment.
            if (mCamera.isCameraRunning() == false)
            {  
                labelCameraHelp.Content = "CS-700 camera is off...";
                setStatus("Camera off");
            }
            else
            {
                labelCameraHelp.Content = "Camera paused.";
                setStatus("Camera paused");
            }

            // Skip the following since it was already run before
            if (mInitialized)
            {
                // Repeated calls stop here: the two threads below are started once per load, and
                // resetPrivateVars clears mInitialized before a reload.
                return;
            }

            mInitialized = true;

            new Thread(() =>
            {
                // Receive loop: one core message per pass, handled by property name. The if/else
                // chain handles special properties itself and passes any other property to
                // setWidget; the Bluetooth checks after the chain run in addition, so those
                // messages have already reached setWidget.
                while (!mStop)
                {
                    CoreMessage m = mCore.receive();

                    // if the window closed, we should break
                    if (mStop)
                        break;

                    // Ready is shown and the message still runs through the chain below, ending in
                    // setWidget like any unmatched property.
                    if (m.getProperty().Equals("ready"))
                    {
                        setStatus("Ready");
                    }

                    // going-down ends this loop without setting mStop, so the camera thread keeps
                    // running.
                    if (m.getProperty().Equals("going-down")){
                        break;
                    }

                    // Right now, this covers the failure cases for the camera, microphone and speakers for the version display on the home page.
                    if (m.getProperty().Equals("internal-logs"))
                    {
                        // A log line reporting the configuration import at 100% triggers a full
                        // sync by raising the Sync button's click on the UI thread, so the widgets
                        // show the imported values.
                        if (m.getValue().Equals("Import configuration : 100%"))
                        {
                            buttonSync.Dispatcher.BeginInvoke(new Action(() => buttonSync.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));
                        }

                        // Log lines starting with Firmware up go to the update label and the
                        // status bar; every other log line, the import message above included,
                        // goes only to the status bar.
                        if (m.getValue().StartsWith("Firmware up"))
                        {
                            setUpgradeStatus(m.getValue());
                        }
                        else
                        { 
                            setStatus(m.getValue());
                        }
                    }

                    // Save the camera status since this is the only way to restore it after a successful update
                    else if (m.getProperty().Equals("cam.camera-status"))
                    {
                        cameraStatus = m.getValue();
                    }

                    // Service audio speaker stream
                    else if (m.getProperty().Equals("sys.usb-aud-rx-status"))
                    {
                        // Speaker stream: the label always shows the raw value. Only open counts
                        // as streaming; any other value clears the flag, and the firmware button
                        // is re-enabled only when no update is flagged and neither the microphone
                        // nor the camera is streaming.
                        labelUsbAudioSpeakerStream.Dispatcher.BeginInvoke(new Action(() => labelUsbAudioSpeakerStream.Content = m.getValue()));
                        if (m.getValue().Equals("open"))
                        {
                            this.audioRxIsStreaming = true;
                            tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = false));
                        }
                        else
                        {
                            this.audioRxIsStreaming = false;
                            if (!updateInProgress && !this.cameraIsStreaming && !audioTxIsStreaming)
                            {
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = true));
                                setStatus("");
                            }
                            else
                            {
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = false));
                            }

                        }
                    }

                    // Service audio microphone stream
                    else if (m.getProperty().Equals("sys.usb-aud-tx-status"))
                    {
                        // Microphone stream, with the same rule as the speaker branch: the
                        // firmware button comes back only when no update and no other stream is
                        // active.
                        labelUsbAudioMicrophoneStream.Dispatcher.BeginInvoke(new Action(() => labelUsbAudioMicrophoneStream.Content = m.getValue()));
                        if (m.getValue().Equals("open"))
                        {
                            this.audioTxIsStreaming = true;
                            tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = false));
                        }
                        else
                        {
                            this.audioTxIsStreaming = false;
                            if (!updateInProgress && !this.cameraIsStreaming && !audioRxIsStreaming)
                            {
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = true));
                                setStatus("");
                            }
                            else
                            {
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = false));
                            }
                        }
                    }

                    // Service camera stream
                    else if (m.getProperty().Equals("cam.camera-stream"))
                    {
                        // Camera stream, with the same firmware-button rule as the two audio
                        // branches.
                        labelCameraStream.Dispatcher.BeginInvoke(new Action(() => labelCameraStream.Content = m.getValue()));
                        if (m.getValue().Equals("open"))
                        {
                            this.cameraIsStreaming = true;
                            tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = false));

                            // Ok - camera is streaming so don't start the service for the first time
                            // This just seems to be handled with the CLI.
                            // Also the signal for opening and closing the Note mode does not match that for stopping and starting the camera.
                            // This is based upon the receipt of this message. If for some reason we get it when streaming stops set it back to -1;
                            if (cameraFirstAlreadyStreaming == -1)
                            {
                                // Only the first open after a reset sets 1; any close sets 0, and
                                // a later open leaves 0 in place. Trace: -1, then open gives 1,
                                // close gives 0, open again stays 0. StartCamera is told the
                                // stream was already open only while the value is 1, and only
                                // mouseOverReadyCameraOff and resetPrivateVars bring it back to
                                // -1.
                                cameraFirstAlreadyStreaming = 1;
                            }
                        }
                        else
                        {
                            this.cameraIsStreaming = false;
                            if (!updateInProgress && !audioRxIsStreaming && !audioTxIsStreaming)
                            {
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = true));
                                setStatus("");
                            }
                            else
                            {
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = false));
                            }

                            // Ok - camera is NOT streaming so may want to stop the service for the first time
                            // This just seems to be handled with the CLI.
                            // Also the signal for opening and closing the Note mode does not match that for stopping and starting the camera.
                            cameraFirstAlreadyStreaming = 0;    
                        }
                    }

                    // Firmware upgrade state machine
                    else if (m.getProperty().Equals("sys.upgrade-status"))
                    {
                        // Rebooting after a flashing state shows the do-not-unplug text; without
                        // one it shows plain Rebooting.
                        if (m.getValue().Equals("Rebooting"))
                        {
                            if (flashing)
                            {
                                setUpgradeStatus("Update completed when chime sounds after reboot. Do not unplug unit");
                            }
                            else
                            {
                                setUpgradeStatus("Rebooting");
                            }
                        }
                        else if(m.getValue().Equals("WaitingCallEnd")) 
                        {
                            // Waiting for calls counts as flashing, and the message box is shown
                            // from this receive thread, so no further core messages are handled
                            // until the user presses OK.
                            flashing = true;
                            setUpgradeStatus("Firmware upgrade: Waiting for active call(s) to end");
                            showUpgradeWarning();
                        }
                        else
                        {
                            // Every other value is a progress state: Failed clears flashing,
                            // anything else sets it. The first non-failed state while no update is
                            // flagged disables the camera tab and the firmware button; Failed
                            // enables both again.
                            flashing = m.getValue().Equals("Failed") ? false : true;

                            if (!updateInProgress && flashing)
                            {
                                // Prevent moving from the Tools Tab during an update
                                setCameraTab(false);
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = false));
                            }
                            else if (!flashing)
                            {
                                setCameraTab(true);
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = true));
                                setStatus("");
                            }    

                            // From here updateInProgress follows flashing, and the update label is
                            // shown or hidden to match.
                            updateInProgress = flashing;

                            // Based upon the current state of the machine check is the upgrade is in progress
                            if (updateInProgress)
                            {
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => labelUpdateStatus.Visibility = Visibility.Visible));
                            }
                            else
                            {
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => labelUpdateStatus.Visibility = Visibility.Hidden));
                            }

                            int dummy = 0;
                            Boolean isNumber = Int32.TryParse(m.getValue(), out dummy);

                            // A numeric value is read as a percentage, so 42 is shown as Firmware
                            // upgrade: 42%, while a non-numeric value such as Failed is shown with
                            // no suffix.
                            setUpgradeStatus("Firmware upgrade: " + m.getValue() + (isNumber ? "%" : ""));
                        }
                    }

                    // Camera firmware upgrade state
                    else if (m.getProperty().Equals("sys.camera-upgrade-status"))
                    {
                        // unknown puts back the saved cam.camera-status text; Current ends any
                        // update flagged by this branch or the firmware branch; every other value
                        // is treated as camera-upgrade progress.
                        if (m.getValue().Equals("unknown"))
                        {
                             labelCameraStatus.Dispatcher.BeginInvoke(new Action(() => labelCameraStatus.Content = cameraStatus));
                        }
                        else if (m.getValue().Equals("Current"))
                        {
                            // Ending an update enables the camera tab and the firmware button
                            // again and hides the update label.
                            if (updateInProgress)
                            {
                                updateInProgress = false;
                                setCameraTab(true);
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = true));
                                setStatus("");

                                // Based upon the current state of the machine check is the upgrade is in progress
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => labelUpdateStatus.Visibility = Visibility.Hidden));
                            }

                            labelCameraStatus.Dispatcher.BeginInvoke(new Action(() => labelCameraStatus.Content = m.getValue()));
                        }
                        else
                        {
                            // The first progress value flags an update and locks the camera tab
                            // and firmware button; every value updates both labels with the
                            // Upgrading prefix.
                            if (!updateInProgress)
                            {
                                updateInProgress = true;
                                setCameraTab(false);
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = false));
                                tabUpdate.Dispatcher.BeginInvoke(new Action(() => labelUpdateStatus.Visibility = Visibility.Visible));
                            }

                            labelCameraStatus.Dispatcher.BeginInvoke(new Action(() => labelCameraStatus.Content = "Upgrading: " + m.getValue()));
                            tabUpdate.Dispatcher.BeginInvoke(new Action(() => labelUpdateStatus.Content = "Upgrading: " + m.getValue()));
                        }
                    }

                    // There are two possible types of messages internal-connection with possible content disconnect or connect
                    else if (m.getProperty().Equals("internal-connection"))
                    {
                        // Disconnect runs a full reconnect. On the UI thread, through a
                        // synchronous Invoke, it shuts the camera path, enables the firmware
                        // button and camera tab and calls Window_Closed, which sets mStop and
                        // shuts down the core. After the wait below, a queued action resets flags
                        // and labels and reruns MainWindow_OnLoaded, which starts a new connection
                        // poll.
                        if (m.getValue().Equals("disconnect"))
                        {
                                // Service camera - this needs to be in a thread otherwise we will hit a timing issue in the Camera.cs with the SPI camera access
                                // Basically to get around a previous D-bus timing issue (bug?); we need to start the manipulation of the camera object in a separate thread.
                                Thread dbus = new Thread(() =>
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        // Currently there is workaround for the CS-700 where the alternate US-700 camera SW will force the camera off
                                        // through a forced stop and failure due to camera already off or doing an update (busy)
                                        mouseOverReadyCameraOff(null, null);
 
                                        tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = true));

                                        setCameraTab(true);
                                        Window_Closed(null, null);
                                    }));

                                    // The waits run on this thread, so the window stays responsive
                                    bool save = updateInProgress;

                                    // The update flag is saved because resetPrivateVars clears it.
                                    // During an update this thread waits 15 s more before the
                                    // usual 2 s, so the reload comes 17 s after the disconnect
                                    // instead of 2 s.
                                    if (updateInProgress)
                                    {
                                        Thread.Sleep(15000);
                                    }

                                    Thread.Sleep(2000);

                                    this.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        setStatus("");

                                        resetPrivateVars();
                                        resetMainWindowContent();

                                        // Restored after the reset, so init sends the reconnected
                                        // window back to the Tools pane and the update lock
                                        // survives the reload.
                                        updateInProgress = save;

                                        MainWindow_OnLoaded(null, null);

                                        // OnLoaded does not touch the update lock, so it is
                                        // applied again right after the new poll starts.
                                        if (updateInProgress)
                                        {
                                            setCameraTab(false);
                                            tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = false));
                                            tabUpdate.Dispatcher.BeginInvoke(new Action(() => labelUpdateStatus.Visibility = Visibility.Visible));
                                        }
                                    }));
                                });

                                dbus.Start();
                                // Returning ends this receive thread; a new one starts when init
                                // runs again, because mInitialized has been reset.
                                return;
                        }
                    }

                    // Service Bluetooth paired count
                    else if (m.getProperty().Equals("bt.bt-paired"))
                    {
                        // A paired count of 0 disables Unpair All; any other value enables it.
                        if (m.getValue().Equals("0"))
                        {
                            buttonUnpairAllDevices.Dispatcher.BeginInvoke(new Action(() => buttonUnpairAllDevices.IsEnabled = false));
                        }
                        else
                        {
                            buttonUnpairAllDevices.Dispatcher.BeginInvoke(new Action(() => buttonUnpairAllDevices.IsEnabled = true));
                        }

                        // After a 100 ms pause on this thread, the disconnect buttons are
                        // recomputed from the current slot and connection fields.
                        Thread.Sleep(100);
                        setButtonDisconnectBluetoothVisibility();
                    }
                    else
                    {
                        // Service everything else.
                        // Although for some reason switch statements won't work, so we have to pass it to another static function
                        setWidget(m);
                    }

                    // Service Bluetooth button icon.
                    if (m.getProperty().Equals("bt.bt-status"))
                    {
                        // bt-status drives the pairing buttons through changeBluetoothButtons,
                        // after setWidget has already queued its label update.
                        changeBluetoothButtons(m.getValue());
                    }
                    else if (m.getProperty().Equals("bt.bt-connected"))
                    {
                        // The label is read on the dispatcher after setWidget's queued write to
                        // the same label, so the copy sees the new text; the 100 ms pause gives
                        // that queued copy time to run before the visibility check reads the
                        // field.
                        labelBluetoothConnectionStatus.Dispatcher.BeginInvoke(new Action(() => mPairedDeviceMacAddress = labelBluetoothConnectionStatus.Content.ToString()));
                        Thread.Sleep(100);
                        setButtonDisconnectBluetoothVisibility();
                    }
                    // Service Bluetooth paired list
                    else if (m.getProperty().Equals("bt.bt-paired-list"))
                    {
                        // A new paired list is re-decoded, parsed into slots and labels, and then
                        // the disconnect buttons are recomputed.
                        processBluetoothPairedList(m);
                        setButtonDisconnectBluetoothVisibility();
                    }
                }
            }).Start();
            // Finish the thread

            new Thread(() =>
            {
                // Camera thread: wakes once a second and, once armed, takes one branch per pass in
                // priority order: stop when cameraStopped is set, create the camera object once,
                // start it while cameraStarted is false, otherwise check on it. UI handlers steer
                // it through these volatile flags.
                while (!mStop)
                {
                    Thread.Sleep(1000);

                    if (firstTimeToStartTheCamera)
                    {
                        if (cameraStopped)
                        {
                            // Stop the camera
                            for (int x = 0; x < 40; x++)
                            {
                                if (mStop)
                                    return;
                                // Stop loop: up to 40 checks 500 ms apart, about 20 s. Each check
                                // that finds the camera running queues another stop; the first
                                // that finds it stopped or busy sets x to 100, which ends the loop
                                // after this pass, and disables the sliders.
                                cameraIsRunning = mCamera.isCameraRunning();
                                if (cameraIsRunning)
                                {
                                    setStatus("Camera stopping.....");
                                    mCameraCommands(mCameraCommandList.stopCamera);
                                }
                                else
                                {
                                    setCameraStatus("Camera stopped or busy");
                                    x = 100;
                                    setCameraSlidersEnabled(false);
                                }
                                Thread.Sleep(500);
                            }
                            if (cameraInvisible && mouseOverCameraStart)
                            {
                                // If a camera-tab visit requested a start and the shutdown path
                                // then disabled the tab, stopping ends by enabling the tab and
                                // sliders again and clearing both flags.
                                setStatus("Ready");
                                cameraInvisible = false;
                                mouseOverCameraStart = false;
                                setCameraTab(true);
                                setCameraSlidersEnabled(true);
                            }
                        }
                        else
                            if (cameraNotBeenSetup)
                        {
                            // mCamera is nulled before the queued newCamera runs, so the wait
                            // below can tell when the UI thread has assigned the new object; it
                            // waits at most 30 × 20 ms, about 0.6 s.
                            mCamera = null;
                            mCameraCommands(mCameraCommandList.newCamera);
                            setStatus("New Camera Found...");
                            cameraNotBeenSetup = false;

                            // Wait for the second through-put to occur to determine the Mode, this is just a stop gap countdown
                            setCameraStatus("New Camera Found...");

                            for (int x = 0; (mCamera == null && x < 30); ++x)
                            {
                                if (mStop)
                                    return;
                                Thread.Sleep(20);
                            }

                            // Sliders are enabled and the setup text shown; the next pass moves on
                            // to the start branch because cameraNotBeenSetup is now false.
                            setCameraSlidersEnabled(true);

                            setCameraStatus("CS-700 camera is being setup...");
                            setStatus("CS-700 camera is being setup......");
                        }
                        else
                            if (!cameraStarted)
                        {
                            // Start branch: it first waits up to 8 × 100 ms, about 0.8 s, for a
                            // camera-stream message to settle cameraFirstAlreadyStreaming, since
                            // the queued StartCamera reads that field when it runs.
                            cameraStopped = false;
                            setCameraSlidersEnabled(true);

                            // Wait for the first through-put to occur to determine if the Mode was already streaming
                            // This is just so something other than a simple timeout, not 100% guaranteed for the first through-put

                            for (int x = 0; (cameraFirstAlreadyStreaming == -1 && x < 8); ++x)
                            {
                                if (mStop)
                                    return;
                                Thread.Sleep(100);
                            }

                            // Start the camera
                            mCamera.disconnectCameraControl();
                            // Reset to -1 before queuing the start, so a 1 left from an earlier
                            // start cannot be taken for this one; the wait below allows 30 × 20
                            // ms, about 0.6 s.
                            cameraStartComplete = -1;
                            mCameraCommands(mCameraCommandList.startCamera);

                            // Wait for the camera to complete startup (don't do this within the Start Camera button since we want to respond right away to the button press)
                            for (int x = 0; (cameraStartComplete == -1 && x < 30); ++x)
                            {
                                if (mStop)
                                    return;
                                Thread.Sleep(20);
                            }
                            // Based upon above logic adjust the cameraPreview for the next stop interval
                            // -1 timeout is an sentinel error indicator here
                            cameraPreview = (cameraStartComplete == 1) ? true : false;

                            // cameraPreview now holds whether this start reported success within
                            // the wait. The start counts as finished only if the camera reports
                            // running; otherwise cameraStarted stays false and the next pass tries
                            // the start again.
                            cameraIsRunning = (mCamera.isCameraRunning());
                            if (cameraIsRunning)
                            {
                                if (cameraPreview)
                                    setCameraPreviewVisibility(true);
                                setCameraStatus("CS-700 camera started....");
                                cameraStarted = true;
                            }
                        }
                        else
                        {
                            // Monitor branch: each pass probes the running state again and updates
                            // help text and status; a camera that is not running shows
                            // core-not-connected or busy depending on the core connection.
                            cameraIsRunning = (mCamera.isCameraRunning());

                            // Check for something unexpected such as resetting the startup parameters via an API call
                            if (cameraIsRunning == false)
                            {
                                if (mCore.isNotConnected())
                                {
                                    setCameraStatus("CS-700 core not connected");
                                }
                                else
                                {
                                    setCameraStatus("CS-700 camera is busy..");
                                    setStatus("Ready");
                                }
                            }
                            else 
                            {
                                setCameraStatus("Camera ready");
                                setStatus("Ready");
                            }

                            //Do this only once
                            if (!mZoomRangeAdjusted && mCamera != null)
                            {
                                // Zoom range and step come from the camera once per start cycle,
                                // then the current slider value is sent back; all are queued on
                                // the UI thread in this order, so the range is set before the
                                // value goes out.
                                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.Minimum = mCamera.getZoomMin()));
                                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.Maximum = mCamera.getZoomMax()));
                                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.TickFrequency = mCamera.getZoomSteppingDelta()));
                                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.LargeChange = mCamera.getZoomSteppingDelta()));

                                // DLP SW has a LoadAPI issue that needs to be taken care of just prior to first commands
                                tabCamera.Dispatcher.BeginInvoke(new Action(() => mCamera.setZoom((int)sliderZoom.Value)));

                                mZoomRangeAdjusted = true;
                            }

                            // Availability probe, same pattern as the start: reset to -1, queue
                            // IsCameraAvailable, wait up to about 0.6 s, and treat a value still
                            // -1 as unavailable.
                            cameraAvailableComplete = -1;
                            mCameraCommands(mCameraCommandList.isCameraAvailable);

                            // Wait for the camera to complete command due to synchronous issues
                            for (int x = 0; (cameraAvailableComplete == -1 && x < 30); ++x)
                            {
                                if (mStop)
                                    return;
                                Thread.Sleep(20);
                            }

                            // -1 timeout is an sentinel error indicator here
                            cameraIsAvailable = (cameraAvailableComplete == 1) ? true : false; 

                            // If something did not startup
                            if (cameraIsAvailable == false)
                            {
                                // An unavailable camera runs the shutdown path, which sets
                                // cameraStopped so the next pass takes the stop branch.
                                mouseOverReadyCameraOff(null, null);
                            }
                            else
                                // There appears to be an indefinate delay when using preview and we want to double check if the streaming is occuring as quickly as possible
                                if (cameraIsStreaming == false)
                                {
                                    // Available but not streaming: clearing cameraStarted sends
                                    // the next pass back through the start branch, with the
                                    // preview control shown meanwhile.
                                    cameraStarted = false;
                                    setCameraPreviewVisibility(true);
                                }
                                else
                                    if (!cameraPreview)
                                {
                                    // Controls the visibility of the turning on the Camera preview. 
                                    // During the Camera NET build we will always be getting the preview, but if HWDEC is enabled then we go back and forth.
                                    setCameraPreviewVisibility(false);
                                }
                        }
                    }
                }
            }).Start();
        }

        private void buttonDisconnectBluetooth_Click(object sender, RoutedEventArgs e)
        {
            // Asks the core to drop the Bluetooth connection and hides all eight per-device
            // disconnect buttons at once; they reappear only when
            // setButtonDisconnectBluetoothVisibility next finds a match.
            mCore.setBluetoothDisconnect();

            buttonDisconnectBluetoothDevice1.Visibility = Visibility.Hidden;
            buttonDisconnectBluetoothDevice2.Visibility = Visibility.Hidden;
            buttonDisconnectBluetoothDevice3.Visibility = Visibility.Hidden;
            buttonDisconnectBluetoothDevice4.Visibility = Visibility.Hidden;
            buttonDisconnectBluetoothDevice5.Visibility = Visibility.Hidden;
            buttonDisconnectBluetoothDevice6.Visibility = Visibility.Hidden;
            buttonDisconnectBluetoothDevice7.Visibility = Visibility.Hidden;
            buttonDisconnectBluetoothDevice8.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The string is turned into bytes with the system default code page and those bytes are
        /// read back as UTF-8, so names whose UTF-8 bytes arrived as one character per byte become
        /// readable. The result is cached for the Bluetooth apply handler before parsing.
        /// </summary>
        private void processBluetoothPairedList(CoreMessage m)
        {
            //handle unicode
            byte[] buffer = System.Text.Encoding.Default.GetBytes(m.getValue());
            mPairedDeviceList = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            
            processBluetoothPairedList(mPairedDeviceList);
        }

        /// <summary>
        /// Parses entries of the form MAC, space, name, comma. Each pass takes text up to the next
        /// space as the MAC of a new slot, then text up to the next comma as that slot's name.
        /// Trace on A1 Phone,B2 Tablet, : slot 1 gets A1 and Phone, slot 2 gets B2 and Tablet, the
        /// next pass finds neither delimiter and the loop ends, then slots 3 to 8 are cleared.
        /// Because the comma is searched after the space, a name may contain spaces.
        /// </summary>
        private void processBluetoothPairedList(String pairedDeviceList)
        {
            // Service the list of Bluetooth paired devices
            // Right now we support 8 devices + the host device

            int indexComma = 0;
            // Number of slots filled so far and also the slot being written; with an empty list it
            // stays 0 and clearBluetoothList blanks all eight slots, which is how the Bluetooth
            // apply handler clears the list when Bluetooth is off.
            int pairedDeviceCount = 0;

            String bluetoothDevicesPairedName;

            int pairedDeviceListIndex = 0;
            int pairedDeviceSubstringStart = 0;
            int pairedDeviceMacSubstringLen = 0;

            do 
            {
                // Stops mid-parse if the window closes; each entry costs two 100 ms pauses, so
                // eight entries take at least 1.6 s.
                if (mStop)
                {
                    return;
                }

                // Search for the next Mac address and Name
                pairedDeviceListIndex = pairedDeviceList.IndexOf(' ', pairedDeviceSubstringStart);
                if (pairedDeviceListIndex >= 0)
                {
                    // Extract  Mac Address and Name for the First entry 
                    pairedDeviceCount++;
                    pairedDeviceMacSubstringLen = pairedDeviceListIndex - pairedDeviceSubstringStart;
                    // The slot number comes from the running count; the MAC is trimmed and cached
                    // before its label update is queued, and the cache is what the
                    // disconnect-button check reads.
                    mArrayBluetoothDevicesPairedMac[pairedDeviceCount] = pairedDeviceList.Substring(pairedDeviceSubstringStart, pairedDeviceMacSubstringLen).Trim();
                    setBluetoothDevicePairedMac(pairedDeviceCount, mArrayBluetoothDevicesPairedMac[pairedDeviceCount]);

                    Thread.Sleep(100);

                    // Second - start the Bluetooth name
                    pairedDeviceSubstringStart = pairedDeviceListIndex + 1;
                }

                // Look for the Name delimiter
                indexComma = pairedDeviceList.IndexOf(',', pairedDeviceSubstringStart);
                // A name is written only when a comma follows it, so a last entry with no closing
                // comma keeps its MAC but gets no name.
                if (indexComma >= 0)
                {
                    pairedDeviceMacSubstringLen = indexComma - pairedDeviceSubstringStart;
                    bluetoothDevicesPairedName = pairedDeviceList.Substring(pairedDeviceSubstringStart, pairedDeviceMacSubstringLen).Trim();
                    setBluetoothDevicePairedName(pairedDeviceCount, bluetoothDevicesPairedName);
                    Thread.Sleep(100);

                    // Get the next substring
                    pairedDeviceSubstringStart = indexComma + 1;
                }

            } while (indexComma > 0);

            // Hide the remaining entries
            clearBluetoothList(pairedDeviceCount);
        }

        /// <summary>
        /// Maps a slot number to its MAC label; a number outside 1 to 8 is ignored.
        /// </summary>
        private void setBluetoothDevicePairedMac(int pairedDeviceCount, String bluetoothDevicesPairedMac)
        {
            if (pairedDeviceCount == 1)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedMac1.Content = bluetoothDevicesPairedMac));
            }
            else if (pairedDeviceCount == 2)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedMac2.Content = bluetoothDevicesPairedMac));
            }
            else if (pairedDeviceCount == 3)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedMac3.Content = bluetoothDevicesPairedMac));
            }
            else if (pairedDeviceCount == 4)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedMac4.Content = bluetoothDevicesPairedMac));
            }
            else if (pairedDeviceCount == 5)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedMac5.Content = bluetoothDevicesPairedMac));
            }
            else if (pairedDeviceCount == 6)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedMac6.Content = bluetoothDevicesPairedMac));
            }
            else if (pairedDeviceCount == 7)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedMac7.Content = bluetoothDevicesPairedMac));
            }
            else if (pairedDeviceCount == 8)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedMac8.Content = bluetoothDevicesPairedMac));
            }
        }

        /// <summary>
        /// Same slot mapping for the name labels; outside 1 to 8 nothing happens.
        /// </summary>
        private void setBluetoothDevicePairedName(int pairedDeviceCount, String bluetoothDevicesPairedName)
        {
            if (pairedDeviceCount == 1)
            {              
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedName1.Content = bluetoothDevicesPairedName));
            }
            else if (pairedDeviceCount == 2)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedName2.Content = bluetoothDevicesPairedName));
            }
            else if (pairedDeviceCount == 3)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedName3.Content = bluetoothDevicesPairedName));
            }
            else if (pairedDeviceCount == 4)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedName4.Content = bluetoothDevicesPairedName));
            }
            else if (pairedDeviceCount == 5)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedName5.Content = bluetoothDevicesPairedName));
            }
            else if (pairedDeviceCount == 6)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedName6.Content = bluetoothDevicesPairedName));
            }
            else if (pairedDeviceCount == 7)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedName7.Content = bluetoothDevicesPairedName));
            }
            else if (pairedDeviceCount == 8)
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => labelBluetoothDevicesPairedName8.Content = bluetoothDevicesPairedName));
            }            
        }

        private void clearBluetoothList(int pairedDeviceCount)
        {
            // Blanks the slots after the last parsed one: with 2 devices, slots 3 to 8 are cleared
            // in both the cache and the labels; with 8 the loop does nothing.
            for (int i = pairedDeviceCount + 1; i <= 8; i++)
            {
                mArrayBluetoothDevicesPairedMac[i] = "";
                setBluetoothDevicePairedMac(i, "");
                setBluetoothDevicePairedName(i, "");
            }
          
            Thread.Sleep(100);
        }

        private void setButtonDisconnectBluetoothVisibility()
        {
            // A slot's button is shown only when the slot holds a MAC and the connection label
            // text contains it; the empty check matters because every string contains the empty
            // string.
            if (mArrayBluetoothDevicesPairedMac[1] != "" && mPairedDeviceMacAddress.Contains(mArrayBluetoothDevicesPairedMac[1]))
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice1.Visibility = Visibility.Visible));
            }
            else
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice1.Visibility = Visibility.Hidden));
            }

            if (mArrayBluetoothDevicesPairedMac[2] != "" && mPairedDeviceMacAddress.Contains(mArrayBluetoothDevicesPairedMac[2]))
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice2.Visibility = Visibility.Visible));
            }
            else
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice2.Visibility = Visibility.Hidden));
            }

            if (mArrayBluetoothDevicesPairedMac[3] != "" && mPairedDeviceMacAddress.Contains(mArrayBluetoothDevicesPairedMac[3]))
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice3.Visibility = Visibility.Visible));
            }
            else
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice3.Visibility = Visibility.Hidden));
            }

            if (mArrayBluetoothDevicesPairedMac[4] != "" && mPairedDeviceMacAddress.Contains(mArrayBluetoothDevicesPairedMac[4]))
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice4.Visibility = Visibility.Visible));
            }
            else
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice4.Visibility = Visibility.Hidden));
            }

            if (mArrayBluetoothDevicesPairedMac[5] != "" && mPairedDeviceMacAddress.Contains(mArrayBluetoothDevicesPairedMac[5]))
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice5.Visibility = Visibility.Visible));
            }
            else
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice5.Visibility = Visibility.Hidden));
            }

            if (mArrayBluetoothDevicesPairedMac[6] != "" && mPairedDeviceMacAddress.Contains(mArrayBluetoothDevicesPairedMac[6]))
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice6.Visibility = Visibility.Visible));
            }
            else
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice6.Visibility = Visibility.Hidden));
            }

            if (mArrayBluetoothDevicesPairedMac[7] != "" && mPairedDeviceMacAddress.Contains(mArrayBluetoothDevicesPairedMac[7]))
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice7.Visibility = Visibility.Visible));
            }
            else
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice7.Visibility = Visibility.Hidden));
            }

            if (mArrayBluetoothDevicesPairedMac[8] != "" && mPairedDeviceMacAddress.Contains(mArrayBluetoothDevicesPairedMac[8]))
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice8.Visibility = Visibility.Visible));
            }
            else
            {
                tabBluetooth.Dispatcher.BeginInvoke(new Action(() => buttonDisconnectBluetoothDevice8.Visibility = Visibility.Hidden));
            }
        }
        /// <summary>
        /// Maps the Bluetooth status text to the pairing buttons: Enabled allows entering pairing,
        /// Pairing allows leaving it, and Off, Connected and Connected-A2DP disable both. Any other
        /// value leaves the buttons as they are.
        /// </summary>
        private void changeBluetoothButtons(String v)
        {
            // Change the Pairing Controls
            if (v.Equals("Off"))
            {
                buttonEnterPairingMode.Dispatcher.BeginInvoke(new Action(() => buttonEnterPairingMode.IsEnabled = false));
                buttonExitPairingMode.Dispatcher.BeginInvoke(new Action(() => buttonExitPairingMode.IsEnabled = false));
            }
            else if (v.Equals("Enabled"))
            {
                buttonEnterPairingMode.Dispatcher.BeginInvoke(new Action(() => buttonEnterPairingMode.IsEnabled = true));
                buttonExitPairingMode.Dispatcher.BeginInvoke(new Action(() => buttonExitPairingMode.IsEnabled = false));
            }
            else if (v.Equals("Pairing"))
            {
                buttonEnterPairingMode.Dispatcher.BeginInvoke(new Action(() => buttonEnterPairingMode.IsEnabled = false));
                buttonExitPairingMode.Dispatcher.BeginInvoke(new Action(() => buttonExitPairingMode.IsEnabled = true));
            }
            else if (v.Equals("Connected"))
            {
                buttonEnterPairingMode.Dispatcher.BeginInvoke(new Action(() => buttonEnterPairingMode.IsEnabled = false));
                buttonExitPairingMode.Dispatcher.BeginInvoke(new Action(() => buttonExitPairingMode.IsEnabled = false));
            }
            else if (v.Equals("Connected-A2DP"))
            {
                buttonEnterPairingMode.Dispatcher.BeginInvoke(new Action(() => buttonEnterPairingMode.IsEnabled = false));
                buttonExitPairingMode.Dispatcher.BeginInvoke(new Action(() => buttonExitPairingMode.IsEnabled = false));
            }
        }

        private void checkboxEnablePowerSavingModeChanged(Object sender, RoutedEventArgs e)
        {
            // Comparing with true treats an indeterminate (null) box as unchecked.
            textboxPowerSavingTimeout.IsEnabled = checkboxEnablePowerSavingMode.IsChecked == true;
        }

        private void checkboxEnableManualGainChanged(Object sender, RoutedEventArgs e)
        {
            sliderManualGain.IsEnabled = checkboxEnableManualGain.IsChecked == true;
        }

        private void checkboxEnableDhcpChanged(Object sender, RoutedEventArgs e)
        {
            // Static address fields are editable only while DHCP is unchecked; an indeterminate
            // box counts as unchecked, so the fields stay editable then.
            textboxIpAddress.IsEnabled = !(checkboxEnableDhcp.IsChecked == true);
            textboxSubnetMask.IsEnabled = !(checkboxEnableDhcp.IsChecked == true);
            textboxDefaultGateway.IsEnabled = !(checkboxEnableDhcp.IsChecked == true);
            textboxPrimaryDns.IsEnabled = !(checkboxEnableDhcp.IsChecked == true);
            textboxSecondaryDns.IsEnabled = !(checkboxEnableDhcp.IsChecked == true);
        }

        private void checkboxEnableBluetoothChanged(Object sender, RoutedEventArgs e)
        {
            // All Bluetooth detail controls follow the enable checkbox.
            textboxDeviceName.IsEnabled = checkboxEnableBluetooth.IsChecked == true;
            textboxPairingPin.IsEnabled = checkboxEnableBluetooth.IsChecked == true;
            // Service
            sliderPairingAndConnectionTimeout.IsEnabled = checkboxEnableBluetooth.IsChecked == true;
            checkboxEnableNfc.IsEnabled = checkboxEnableBluetooth.IsChecked == true;
            checkboxEnableBtCallAutojoin.IsEnabled = checkboxEnableBluetooth.IsChecked == true;
            checkboxEnableAutoUnpairOnDisconnect.IsEnabled = checkboxEnableBluetooth.IsChecked == true;
        }

        /// <summary>
        /// Handles window close and is also called by the disconnect path. Setting mStop ends every
        /// loop, cameraStartComplete = 1 also ends the start wait, and the camera is stopped with
        /// preview true and its control visible before the core connection is shut down.
        /// </summary>
        private void Window_Closed(Object sender, EventArgs e)
        {
            mStop = true;
            cameraStartComplete = 1;
            cameraPreview = true;
            setCameraPreviewVisibility(cameraPreview);
            if (mCamera != null)
                mCamera.StopCamera(cameraPreview);
            if (mCore != null)
                mCore.shutdown();
        }

        private void sliderPairingAndConnectionTimeout_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Mirrors the slider value in its label.
            labelPairingAndConnectionTimeout.Content = sliderPairingAndConnectionTimeout.Value.ToString();
        }

        private void sliderManualGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            labelManualGain.Content = sliderManualGain.Value.ToString();
        }

        private void disableAllApplyButtons()
        {
            // All apply buttons, Save PTZ Home included, are disabled through their dispatchers.
            buttonAdminApply.Dispatcher.BeginInvoke(new Action(() => buttonAdminApply.IsEnabled = false));
            buttonAudioApply.Dispatcher.BeginInvoke(new Action(() => buttonAudioApply.IsEnabled = false));
            buttonBluetoothApply.Dispatcher.BeginInvoke(new Action(() => buttonBluetoothApply.IsEnabled = false));
            buttonCameraApply.Dispatcher.BeginInvoke(new Action(() => buttonCameraApply.IsEnabled = false));
            buttonNetworkApply.Dispatcher.BeginInvoke(new Action(() => buttonNetworkApply.IsEnabled = false));
            buttonSaveAsPtzHome.Dispatcher.BeginInvoke(new Action(() => buttonSaveAsPtzHome.IsEnabled = false));
        }

        /// <summary>
        /// Pushes every Admin widget with set true, then tries the password change, which may stop
        /// at a message box; the Applied status and the disabled button follow either way.
        /// </summary>
        private void buttonAdminApply_Click(object sender, RoutedEventArgs e)
        {
            sendPropertiesForScreen("Admin", true);
            setPassword();
            setStatus("Admin Properties Applied");
            buttonAdminApply.IsEnabled = false;
        } 

        //////// Start this thread whenever the mouse goes over the Ready button

        private void mouseOverReady(object sender, RoutedEventArgs e)
        {
            // Do not stop the camera task when moving back and forth between tools and preview
            if (mCore != null)
            {
                // Guarded because the mouse can reach this control while mCore is still null.
                CoreMessage m = new CoreMessage("ready", "");
                mCore.send(m, false);
            }
        }

        ////// Special case existing Tools Tab
        private void mouseOverReadyUpdate(object sender, RoutedEventArgs e)
        {
            // Firmware selection is refused while any of the three streams is open. With no
            // streams and no update flagged, the button is enabled and a ready message sent;
            // during an update nothing changes.
            if (cameraIsStreaming || audioRxIsStreaming || audioTxIsStreaming)
            {
                tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = false));
                setStatus("Speakers, microphones and/or camera currently streaming, please disconnect to update firmware");
            }
            else
            {
                if (!updateInProgress)
                {
                    tabUpdate.Dispatcher.BeginInvoke(new Action(() => buttonSelectFirmware.IsEnabled = true));
                    setStatus("");

                    CoreMessage m = new CoreMessage("ready", "");
                    mCore.send(m, false);
                }
            }
        }

        //////// Start this thread whenever the mouse goes over the Camera tab

        private void mouseOverReadyCamera(object sender, RoutedEventArgs e)
        {
            // Automatically issue a camera start if it is not running and the tab is being touched (don't do this within FirmwareUpgradeStatus or the status won't switch between "firmware" -> "chime.." -> "firmware"
            if (!cameraIsRunning && firstTimeToStartTheCamera && cameraStopped)
            {
                // Camera command stop camera can sometimes get hung in this while press and hold state when D-bus gets confused, just try restarting it again to fix the problem
                cameraStarted = false;
                // When the camera is not running although the thread is armed and told to stop,
                // the start state is cleared so the block below can arm a new start, and the zoom
                // range is read again after it.
                mZoomRangeAdjusted = false;
            }

            // Now start the Camera thread
            if (!cameraIsRunning && !cameraStarted && !updateInProgress)
            {
                // Arms a start when the camera is not running, not already started and no update
                // is flagged; the camera thread sees cameraStopped false on its next one-second
                // pass and goes through setup or start.
                setStatus("Camera is being started...");
                cameraStopped = false;
                firstTimeToStartTheCamera = true;
                mouseOverCameraStart = true;
            }
        }

        // It is taking a long time to switch on the tabs when using the preview
        // So trigger the thread above whenever switching tabs within the Settings Tab

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads the selected tab's header text; only an exact Camera header requests a start,
            // and a header that is not a string gives null and is ignored.
            string item = ((sender as System.Windows.Controls.TabControl).SelectedItem as TabItem).Header as string;
            if (item != null)
            {
                if (item == "Camera")
                {
                    mouseOverReadyCamera(sender, e);
                }
            }
        }

        ////// Start this thread whenever the mouse goes off the Ready button

        private void mouseOverReadyCameraOff(object sender, RoutedEventArgs e)
        {
            // Reset Monitor for First stream
            cameraFirstAlreadyStreaming = -1;

            // Runs from the camera thread as well as from the disconnect path. The stream is
            // closed only when the last start reported success, and cameraStopped then tells the
            // camera thread to stop the camera on its next pass.
            if (cameraPreview)
                mCamera.CloseCameraStream();
            
            // Always request a startup again
            cameraStopped = true;

            // Always set this in case the variable cameraPreview is left over from before with no streaming
            setCameraPreviewVisibility(true);

            // Only once the camera thread is armed: the help text changes, and when a start
            // request is pending the camera tab is disabled until the stop loop enables it again
            // through cameraInvisible.
            if (firstTimeToStartTheCamera)
            {
                // System is not running so turn off the Camera and reset the window inside of Camera fields
                tabCamera.Dispatcher.BeginInvoke(new Action(() => labelCameraHelp.Content = "CS-700 camera is off"));

                // Turn off the camera
                if (mouseOverCameraStart)
                {
                    // Disable all the controls on the panel
                    setCameraTab(false);
                    setStatus("Camera Shutting Down...");
                    cameraInvisible = true;
                }
            }
        }

        private void mouseLeaveReady(object sender, RoutedEventArgs e)
        {
            CoreMessage m = new CoreMessage("ready", "");
            mCore.send(m, false);
        }

        private void buttonAudioApply_Click(object sender, RoutedEventArgs e)
        {
            // Audio values are sent with set true, then the button is disabled.
            sendPropertiesForScreen("Audio", true);
            setStatus("Audio Properties Applied");
            buttonAudioApply.IsEnabled = false;
        }

        private void buttonBluetoothApply_Click(object sender, RoutedEventArgs e)
        {
            // Apply goes ahead only with a four-digit PIN and the user's confirmation; an empty
            // PIN returns false with no message, so nothing happens.
            if (setBluetoothPIN())
            {                
                if(showBluetoothWarning())
                {                        
                    // The paired list is redrawn from the cached copy when Bluetooth is on, or
                    // cleared by parsing an empty string when it is off, before the properties are
                    // sent.
                    if (checkboxEnableBluetooth.IsChecked == true)
                    {
                        // Enable Bluetooth
                        processBluetoothPairedList(mPairedDeviceList); 
                    }
                    else
                    {
                        // Disable Bluetooth 
                        processBluetoothPairedList(""); 
                    }
                    setButtonDisconnectBluetoothVisibility();
                    // End enable/disable Bluetooth

                    sendPropertiesForScreen("Bluetooth", true);
                    setStatus("Bluetooth Properties Applied");
                    buttonBluetoothApply.IsEnabled = false;
                }
            }
        }        

        private void buttonCameraApply_Click(object sender, RoutedEventArgs e)
        {
            // Camera values go out with set true; the help text then reflects whether the camera
            // reports running.
            sendPropertiesForScreen("Camera", true);
            setStatus("Camera Properties Applied");
            buttonCameraApply.IsEnabled = false;

            if (mCamera.isCameraRunning() == false)
            {
                labelCameraHelp.Content = "CS-700 camera is off...";
            }
            else
            {
                labelCameraHelp.Content = "Camera ready.";
            }
        }

        private void buttonNetworkApply_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent unless every address field parses; on success the network values go
            // out, followed by a separate net-commit message with set true.
            if (checkForValidIPs())
            {
                sendPropertiesForScreen("Network", true);
                setStatus("Network Properties Applied");

                // Service - apply network commit
                CoreMessage m = new CoreMessage("net-commit", "");
                mCore.send(m, true);

                buttonNetworkApply.IsEnabled = false;
            }
        }

        private void buttonSaveAsPtzHome_Click(object sender, RoutedEventArgs e)
        {
            // Saves the PTZ home and the image defaults with two core calls; the second status
            // text replaces the first.
            mCore.setCameraSaveAsDefault();
            setStatus("PTZ Home Saved");
            mCore.setCameraSaveAsImageDefault();
            setStatus("PTZ/Image Settings Saved");
            buttonSaveAsPtzHome.IsEnabled = false;
        }

        private void buttonGoToPtzHome_Click(object sender, RoutedEventArgs e)
        {
            // Image defaults are applied only in full mode; the PTZ home is restored in both
            // modes, queued on the UI thread.
            if (!noPasswordChoice)
            {
                mCore.setCameraApplyImageDefault();
            }

            // DLP SW has a LoadAPI issue that needs to be taken care of just prior to first commands
            tabCamera.Dispatcher.BeginInvoke(new Action(() => mCamera.setPtzDefault()));

            setStatus("PTZ/Image Settings Restored");
            buttonSaveAsPtzHome.IsEnabled = false;
        }

        private void buttonResetImageDefaults_Click(object sender, RoutedEventArgs e)
        {
            // Unlike restoring the saved home, the image factory reset leaves Save PTZ Home
            // enabled.
            mCore.setResetCameraImageDefault();
            setStatus("Image Factory Defaults Restored");
            buttonSaveAsPtzHome.IsEnabled = true;
        }

        private void buttonEnterPairingMode_Click(object sender, RoutedEventArgs e)
        {
            // Pairing mode is switched with the string 1 to enter and 0 to leave.
            mCore.setBtPair("1");
            setStatus("Settings Saved");
        }

        private void buttonExitPairingMode_Click(object sender, RoutedEventArgs e)
        {
            mCore.setBtPair("0");
            setStatus("Settings Saved");
        }

        private void buttonUnpairAllDevices_Click(object sender, RoutedEventArgs e)
        {
            mCore.setBtUnpair();
            setStatus("Settings Saved");
        }

        private void buttonRestartSystem_Click(object sender, RoutedEventArgs e)
        {
            // The restart is sent only after a Yes.
            if (MessageBox.Show("Do you want to restart the CS-700?", "Restart CS-700", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                mCore.setRestart();
                setStatus("Restarting CS-700");
            }
        }

        private void buttonResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            // Indeterminate checkboxes count as unchecked. Factory defaults, when checked and
            // confirmed, replaces the individual resets; otherwise each checked area is reset on
            // its own.
            Boolean audioSettings = checkboxAudioSettings.IsChecked.HasValue ? checkboxAudioSettings.IsChecked.Value : false;
            Boolean cameraSettings = checkboxCameraSettings.IsChecked.HasValue ? checkboxCameraSettings.IsChecked.Value : false;
            Boolean networkSettings = checkboxNetworkSettings.IsChecked.HasValue ? checkboxNetworkSettings.IsChecked.Value : false;
            Boolean bluetoothSettings = checkboxBluetoothSettings.IsChecked.HasValue ? checkboxBluetoothSettings.IsChecked.Value : false;
            Boolean restoreFactoryDefaults = checkboxRestoreFactoryDefaults.IsChecked.HasValue ? checkboxRestoreFactoryDefaults.IsChecked.Value : false;

            if (restoreFactoryDefaults)
            {
                if (MessageBox.Show("Do you want to reset the CS-700 device to factory settings?", "Reset Defaults", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    mCore.resetAll();
                }
            }
            else
            {
                if (audioSettings)
                {
                    mCore.resetAudio();
                }
                if (cameraSettings)
                {
                    mCore.resetCamera();
                }
                if (networkSettings)
                {
                    mCore.resetNetwork();
                }
                if (bluetoothSettings)
                {
                    mCore.resetBluetooth();
                }
            }
            // All five checkboxes are cleared and Reset complete is shown even when the factory
            // confirmation was answered No.
            checkboxAudioSettings.IsChecked = false;
            checkboxCameraSettings.IsChecked = false;
            checkboxNetworkSettings.IsChecked = false;
            checkboxBluetoothSettings.IsChecked = false;
            checkboxRestoreFactoryDefaults.IsChecked = false;
            setStatus("Reset complete");
        }

        private void buttonSelectFirmware_Click(object sender, RoutedEventArgs e)
        {
            WinForms.OpenFileDialog fileDiag = new WinForms.OpenFileDialog();
            fileDiag.Title = "Please select a firmware file...";
            fileDiag.Filter = "Bundle Files | *.bundle";
            // updateInProgress and the camera-tab lock are set before the core gets the file, so a
            // camera start cannot be armed while the upgrade begins; progress then arrives through
            // sys.upgrade-status.
            if (WinForms.DialogResult.OK == fileDiag.ShowDialog())
            {
                buttonSelectFirmware.IsEnabled = false;
                updateInProgress = true;
                tabUpdate.Dispatcher.BeginInvoke(new Action(() => labelUpdateStatus.Visibility = Visibility.Visible));
                setCameraTab(false);
                String file = fileDiag.FileName;

                mCore.updatefirmware(file);
            }
        }

        private void buttonGetLogs_Click(object sender, RoutedEventArgs e)
        {
            WinForms.FolderBrowserDialog folder = new WinForms.FolderBrowserDialog();
            folder.Description = "Please select a folder where to store the logs...";
            folder.ShowNewFolderButton = true;
            folder.RootFolder = Environment.SpecialFolder.Desktop;
            if (WinForms.DialogResult.OK == folder.ShowDialog())
            {
                String path = folder.SelectedPath;

                // The chosen folder path goes to the core; the folder dialog starts at the
                // desktop.
                mCore.getLogs(path);
            }
        }

        private void labelIpClicked(object sender, RoutedEventArgs e)
        {
            // Opens the Home IP label as an http URL with the system's default handler; setWidget
            // fills that label from net.ip messages.
            Process.Start("http://" + labelIpAddress.Content + "/");
        }

        ////////////////////////////
        // Helper functions
        ////////////////////////////

        public void setStatus(String val)
        {
            // Queued on the dispatcher, so any thread may call it; the last queued text is the one
            // left on screen.
            tabCamera.Dispatcher.BeginInvoke(new Action(() => labelStatus.Content = val));
        }

        public void setUpgradeStatus(String val)
        {
            // Writes the update label and then the status bar with the same text.
            tabUpdate.Dispatcher.BeginInvoke(new Action(() => labelUpdateStatus.Content = val));
            setStatus(val);
        }

        public void setCameraStatus(String val)
        {
            // Writes the camera help label on the camera tab, from any thread.
            tabCamera.Dispatcher.BeginInvoke(new Action(() => labelCameraHelp.Content = val));
        }

        public void setCameraTab(Boolean val)
        {
            // Enables or disables the whole camera tab from any thread.
            tabCamera.Dispatcher.BeginInvoke(new Action(() => tabCamera.IsEnabled = val));
        }

        // Easy way
        public void setCameraPreviewVisibility(Boolean bVisible)
        {
            if (bVisible)
            {
                tabCamera.Dispatcher.BeginInvoke(new Action(() => cameraControl.Visibility = Visibility.Visible));
            }
            else
            {
                tabCamera.Dispatcher.BeginInvoke(new Action(() => cameraControl.Visibility = Visibility.Hidden));
            }
        }

        // Easy way
        public void setCameraSlidersEnabled(Boolean val)
        {
            // Pan, tilt, zoom and Go to PTZ Home follow val in both modes; the image sliders,
            // anti-flicker and Reset Image Defaults need val true and full mode.
            tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderPan.IsEnabled = val));
            tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderTilt.IsEnabled = val));
            tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.IsEnabled = val));

            tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderBrightness.IsEnabled = !noPasswordChoice && val == true));
            tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderContrast.IsEnabled = !noPasswordChoice && val == true));
            tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderSaturation.IsEnabled = !noPasswordChoice && val == true));
            tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderSharpness.IsEnabled = !noPasswordChoice && val == true));
            tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderHue.IsEnabled = !noPasswordChoice && val == true));
            tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderGamma.IsEnabled = !noPasswordChoice && val == true));
            tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderBacklight.IsEnabled = !noPasswordChoice && val == true));
            tabCamera.Dispatcher.BeginInvoke(new Action(() => comboboxPowerLineFrequencyForAntiFlicker.IsEnabled = !noPasswordChoice && val == true));

            tabCamera.Dispatcher.BeginInvoke(new Action(() => buttonGoToPtzHome.IsEnabled = val));
            tabCamera.Dispatcher.BeginInvoke(new Action(() => buttonResetImageDefaults.IsEnabled = !noPasswordChoice && val == true));

            // Save PTZ Home is always off in no-password mode; in full mode this method only ever
            // disables it, and enabling is left to the PTZ slider handlers and the image reset.
            if (noPasswordChoice)
            {
                // Executes first time the user ever opens the Camera settings tab in Home mode
                tabCamera.Dispatcher.BeginInvoke(new Action(() => buttonSaveAsPtzHome.IsEnabled = false));
            }
            else
            {
                // Executes all of the other times
                if (val == false)
                {
                    tabCamera.Dispatcher.BeginInvoke(new Action(() => buttonSaveAsPtzHome.IsEnabled = val));
                }
            }
        }

        /// <summary>
        /// Queues the chosen camera or core call on the UI dispatcher and returns at once. Results
        /// come back through fields written when the queued call runs, which the camera thread
        /// polls; fields read inside the lambdas, such as cameraFirstAlreadyStreaming, are read
        /// when the call runs, not when it is queued.
        /// </summary>
        public Boolean mCameraCommands(mCameraCommandList val)
        {
            Boolean bReturn = false;

            switch (val)
            {
                case mCameraCommandList.startCamera:
                    {
                        // StartCamera gets true only when the first stream message said open; -1
                        // and 0 both give false.
                        tabCamera.Dispatcher.BeginInvoke(new Action(() => cameraStartComplete = mCamera.StartCamera((cameraFirstAlreadyStreaming != 1) ? false : true)));

                        // NOTE in the Connection class all SPI calls must run in a separate thread due to timing issues when used in streaming mode
                    }
                    break;

                case mCameraCommandList.stopCamera:
                    {
                        // Uses cameraPreview as it stands when the queued stop runs.
                        tabCamera.Dispatcher.BeginInvoke(new Action(() => mCamera.StopCamera(cameraPreview)));
                    }
                    break;

                case mCameraCommandList.newCamera:
                    {
                        // Create the camera test object
                        tabCamera.Dispatcher.BeginInvoke(new Action(() => mCamera = new Camera(cameraControl.CameraControl)));
                    }
                    break;

                case mCameraCommandList.isCameraRunning:
                    {
                        tabCamera.Dispatcher.BeginInvoke(new Action(() => cameraIsRunning = mCamera.isCameraRunning()));
                    }
                    break;

                case mCameraCommandList.isCameraStreaming:
                    {
                        tabCamera.Dispatcher.BeginInvoke(new Action(() => mCore.getCameraStreamViaCli()));
                    }
                    break;

                case mCameraCommandList.isCameraAvailable:
                    {
                        // The availability result lands in cameraAvailableComplete for the monitor
                        // branch's wait.
                        tabCamera.Dispatcher.BeginInvoke(new Action(() => cameraAvailableComplete = mCamera.IsCameraAvailable()));
                    }
                    break;

                default:
                    {
                    }
                    break;
            }
            return bReturn;
        }

        /// <summary>
        /// Builds the binding table used by sync, sendPropertiesForScreen and setWidget. Each entry
        /// names its screen, a subsystem and key, a type flag, the widget and the apply button,
        /// null for display-only rows. A key can be bound more than once: bt-name and the net ip
        /// key fill both a Home label and a settings field, and each camera image value has a label
        /// and a slider, so one incoming message updates all of them.
        /// </summary>
        private void setupProperties()
        {
            Property p;
            // Fill in the status screen
            p = new Property("Status", "sys", "base-ver", "n", labelSoftwareVersion, null);
            mProps.AddLast(p);

            p = new Property("Status", "sys", "base-sernum", "n", labelSerialNumber, null);
            mProps.AddLast(p);

            p = new Property("Status", "net", "mac", "n", labelMacAddress, null);
            mProps.AddLast(p);

            p = new Property("Status", "bt", "bt-name", "n", labelBluetoothName, null);
            mProps.AddLast(p);

            p = new Property("Status", "bt", "bt-mac", "n", labelBluetoothMacAddress, null);
            mProps.AddLast(p);

            p = new Property("Status", "bt", "bt-connected", "n", labelBluetoothConnectionStatus, null);
            mProps.AddLast(p);

            p = new Property("Status", "bt", "bt-status", "n", labelBluetoothStatus, null);
            mProps.AddLast(p);

            p = new Property("Status", "call", "status bt", "n", labelBluetoothCallState, null);
            mProps.AddLast(p);

            p = new Property("Status", "sys", "usb-aud-rx-status", "n", labelUsbAudioSpeakerStream, null);
            mProps.AddLast(p);

            p = new Property("Status", "sys", "usb-aud-tx-status", "n", labelUsbAudioMicrophoneStream, null);
            mProps.AddLast(p);
            
            p = new Property("Status", "sys", "camera-upgrade-status", "n", labelCameraStatus, null);
            mProps.AddLast(p);

            p = new Property("Status", "cam", "camera-status", "n", labelCameraStatus2, null);
            mProps.AddLast(p);

            p = new Property("Status", "cam", "camera-stream", "n", labelCameraStream, null);
            mProps.AddLast(p);

            p = new Property("Status", "cam", "camera-door", "n", labelCameraPrivacyDoor, null);
            mProps.AddLast(p);

            // Same key as the Network tab's ip field, so one message fills both; this label is
            // also what labelIpClicked opens.
            p = new Property("Status", "net", "ip", "l", labelIpAddress, null);
            mProps.AddLast(p);

            // Fill in the Admin tab
            p = new Property("Admin", "sys", "systemname", "n", textboxSystemName, buttonAdminApply);
            mProps.AddLast(p);

            p = new Property("Admin", "sys", "enable-btn-camera", "n", checkboxEnableCameraButton, buttonAdminApply);
            mProps.AddLast(p);

            p = new Property("Admin", "sys", "enable-btn-audio", "n", checkboxEnableAudioButton, buttonAdminApply);
            mProps.AddLast(p);

            p = new Property("Admin", "sys", "enable-btn-volume", "n", checkboxEnableVolumeButton, buttonAdminApply);
            mProps.AddLast(p);

            p = new Property("Admin", "sys", "enable-btn-bluetooth", "n", checkboxEnableBluetoothButton, buttonAdminApply);
            mProps.AddLast(p);

            p = new Property("Admin", "sys", "enable-led-call", "n", checkboxEnableCallLight, buttonAdminApply);
            mProps.AddLast(p);

            p = new Property("Admin", "sys", "power-saving-mode", "n", checkboxEnablePowerSavingMode, buttonAdminApply);
            mProps.AddLast(p);

            p = new Property("Admin", "sys", "power-saving-time", "n", textboxPowerSavingTimeout, buttonAdminApply);
            mProps.AddLast(p);

            // Fill in the Audio tab
            p = new Property("Audio", "audio", "eq", "o", comboboxEqualizer, buttonAudioApply);
            // Type o marks a ComboBox whose core value is one higher than its index: index 0 is
            // sent as 1, and a received 1 selects index 0.
            mProps.AddLast(p);

            p = new Property("Audio", "audio", "high-pass-filter", "n", comboboxHighPassFilter, buttonAudioApply);
            mProps.AddLast(p);

            p = new Property("Audio", "audio", "analog-audio-in-mode", "n", checkboxEnableManualGain, buttonAudioApply);
            mProps.AddLast(p);

            p = new Property("Audio", "audio", "analog-audio-in-gain", "n", sliderManualGain, buttonAudioApply);
            mProps.AddLast(p);

            p = new Property("Audio", "audio", "wireless-omni-mic", "n", checkboxEnableWirelessOmniMic, buttonAudioApply);
            mProps.AddLast(p);

            p = new Property("Audio", "audio", "wireless-direct-mic", "n", checkboxEnableWirelessDirectMic, buttonAudioApply);
            mProps.AddLast(p);

            p = new Property("Audio", "audio", "wireless-lapel-mic", "n", checkboxEnableWirelessLapelMic, buttonAudioApply);
            mProps.AddLast(p);
             
            // Fill in the Bluetooth tab
            p = new Property("Bluetooth", "bt", "bt-enable", "n", checkboxEnableBluetooth, buttonBluetoothApply);
            mProps.AddLast(p);

            p = new Property("Bluetooth", "bt", "bt-name", "n", textboxDeviceName, buttonBluetoothApply);
            mProps.AddLast(p);

            p = new Property("Bluetooth", "bt", "bt-pin", "n", textboxPairingPin, buttonBluetoothApply);
            mProps.AddLast(p);

            p = new Property("Bluetooth", "bt", "bt-pair-timeout", "n", sliderPairingAndConnectionTimeout, buttonBluetoothApply);
            mProps.AddLast(p);

            p = new Property("Bluetooth", "bt", "nfc-enable", "n", checkboxEnableNfc, buttonBluetoothApply);
            mProps.AddLast(p);

            p = new Property("Bluetooth", "bt", "bt-call-autojoin", "n", checkboxEnableBtCallAutojoin, buttonBluetoothApply);
            mProps.AddLast(p);

            p = new Property("Bluetooth", "bt", "bt-auto-unpair-on-disconnect", "n", checkboxEnableAutoUnpairOnDisconnect, buttonBluetoothApply);
            mProps.AddLast(p);

            p = new Property("Bluetooth", "bt", "bt-paired", "n", labelBluetoothDevicesPaired, null);
            // Display-only rows for the paired count and the paired list; the receive loop gives
            // both keys their own handling.
            mProps.AddLast(p);

            p = new Property("Bluetooth", "bt", "bt-paired-list", "n", labelBluetoothDevicesPairedList, null);
            mProps.AddLast(p);

            // Fill in the Camera tab

            p = new Property("Camera", "cam", "camera-flicker", "o", comboboxPowerLineFrequencyForAntiFlicker, buttonCameraApply);
            // Anti-flicker uses the same o offset as the equalizer.
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-pan", "n", sliderPan, buttonSaveAsPtzHome);
            // The PTZ and image sliders name Save PTZ Home as their apply button rather than
            // Camera Apply.
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-tilt", "n", sliderTilt, buttonSaveAsPtzHome);
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-zoom", "n", sliderZoom, buttonSaveAsPtzHome);
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-brightness", "n", sliderBrightness, buttonSaveAsPtzHome);
            mProps.AddLast(p);

            // Service Label for Brightness Slider
            p = new Property("Camera", "cam", "camera-brightness", "n", labelBrightness, null);
            mProps.AddLast(p);

            // Service Label for Contrast Slider
            p = new Property("Camera", "cam", "camera-contrast", "n", labelContrast, null);
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-contrast", "n", sliderContrast, buttonSaveAsPtzHome);
            mProps.AddLast(p);

            // Service Label for Saturation Slider
            p = new Property("Camera", "cam", "camera-saturation", "n", labelSaturation, null);
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-saturation", "n", sliderSaturation, buttonSaveAsPtzHome);
            mProps.AddLast(p);

            // Service Label for Sharpness Slider
            p = new Property("Camera", "cam", "camera-sharpness", "n", labelSharpness, null);
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-sharpness", "n", sliderSharpness, buttonSaveAsPtzHome);
            mProps.AddLast(p);

            // Service Label for Hue Slider
            p = new Property("Camera", "cam", "camera-hue", "n", labelHue, null);
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-hue", "n", sliderHue, buttonSaveAsPtzHome);
            mProps.AddLast(p);

            // Service Label for Gamma Slider
            p = new Property("Camera", "cam", "camera-gamma", "n", labelGamma, null);
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-gamma", "n", sliderGamma, buttonSaveAsPtzHome);
            mProps.AddLast(p);

            // Service Label for Backlight Slider
            p = new Property("Camera", "cam", "camera-backlight", "n", labelBacklight, null);
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-backlight", "n", sliderBacklight, buttonSaveAsPtzHome);
            mProps.AddLast(p);

            // Fill in the Network tab
            p = new Property("Network", "net", "dhcp", "n", checkboxEnableDhcp, buttonNetworkApply);
            mProps.AddLast(p);

            p = new Property("Network", "net", "ip", "n", textboxIpAddress, buttonNetworkApply);
            mProps.AddLast(p);

            p = new Property("Network", "net", "subnet", "n", textboxSubnetMask, buttonNetworkApply);
            mProps.AddLast(p);

            p = new Property("Network", "net", "gateway", "n", textboxDefaultGateway, buttonNetworkApply);
            mProps.AddLast(p);

            p = new Property("Network", "net", "dns1", "n", textboxPrimaryDns, buttonNetworkApply);
            mProps.AddLast(p);

            p = new Property("Network", "net", "dns2", "n", textboxSecondaryDns, buttonNetworkApply);
            mProps.AddLast(p);
        }

        /// <summary>
        /// Reads the software-version label and returns true when it contains one of the five
        /// listed version prefixes; an empty or null label gives false, so the newer password rules
        /// apply. It reads the label directly, so it has to run on the UI thread.
        /// </summary>
        private Boolean isVersionPre1_4()
        {
            String ver = labelSoftwareVersion.Content?.ToString() ?? "";
            if (ver.Contains("1.0.0.") || ver.Contains("1.1.0.") || ver.Contains("1.1.1.") || ver.Contains("1.2.0.") || ver.Contains("1.3.0."))
            {
                return true;
            }
            return false;
        }

        private void passwordboxSystemPassword_PreviewKeyUp(Object sender, KeyEventArgs e)
        {
            // Apply is enabled once the field holds exactly four characters, the shortest length
            // either rule allows; at 65 or more a hint with the rule for the detected version
            // appears in the status bar.
            if (passwordboxSystemPassword.Password.Length == 4)
                buttonAdminApply.IsEnabled = true;
            if (passwordboxSystemPassword.Password.Length >= 65)
            {
                if (isVersionPre1_4())
                {
                    setStatus("The password can only contain digits and must be between 4 and 64 digits long");
                }
                else
                {
                    setStatus("The password can only contain alphanumerical and basic special characters and must be between 4 and 64 characters long");
                }
            }
        }

        private void passwordboxSystemPassword_MouseDown(Object sender, MouseButtonEventArgs e)
        {
            // Clicking the field empties it, so a new password is always typed from scratch.
            passwordboxSystemPassword.Password = "";
        }

        private void passwordboxReEnterSystemPassword_PreviewKeyUp(Object sender, KeyEventArgs e)
        {
            // Same four-character enable rule for the confirmation field.
            if (passwordboxReEnterSystemPassword.Password.Length == 4)
                buttonAdminApply.IsEnabled = true;
        }

        private void passwordboxReEnterSystemPassword_MouseDown(Object sender, MouseButtonEventArgs e)
        {
            passwordboxReEnterSystemPassword.Password = "";
        }

        /// <summary>
        /// Validates and sends a new admin password. An empty first field means no change; a
        /// mismatch or a value outside the version's rule shows a message and sends nothing. Older
        /// versions accept 4 to 64 digits, newer ones 4 to 64 printable ASCII characters from ! to
        /// ~, which leaves out the space. Only the MD5 hash from SimplePasswordDialog.getMd5Sum
        /// goes to the core, with set true.
        /// </summary>
        public void setPassword()
        {
            String pass1 = passwordboxSystemPassword.Password;
            String pass2 = passwordboxReEnterSystemPassword.Password;
            if (pass1.Equals(""))
            {
                return;
            }
            else if (!pass1.Equals(pass2))
            {
                if (isVersionPre1_4())
                {
                    MessageBox.Show("The entered passwords do not match. \nThe password can only contain digits and must be between 4 and 64 digits long", "Password Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show("The entered passwords do not match. \nThe password can only contain alphanumerical and basic special characters and must be between 4 and 64 characters long", "Password Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            Regex r = null;
            if (isVersionPre1_4())
            {
                r = new Regex("^([0-9]){4,64}$");
            }
            else
            {
                r = new Regex("^([!-~]){4,64}$");
            }
            if (!r.IsMatch(pass1))
            {
                if (isVersionPre1_4())
                {
                    MessageBox.Show("The password can only contain digits and must be between 4 and 64 digits long", "Invalid Password", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show("The password can only contain alphanumerical and basic special characters and must be between 4 and 64 characters long", "Invalid Password", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            CoreMessage m = new CoreMessage("sys.md5-password", SimplePasswordDialog.getMd5Sum(passwordboxSystemPassword.Password));
            mCore.send(m, true);
        }

        /// <summary>
        /// Checks the five Network fields with IPAddress.TryParse. Address, mask and gateway are
        /// required; the two DNS fields may be empty. Each valid field is rewritten in TryParse's
        /// normalized form. Bad values are collected into one text for the status bar and a message
        /// box; a bad address replaces the leading space rather than appending, so a bad address
        /// abc and a bad mask x give abc  x.
        /// </summary>
        public Boolean checkForValidIPs()
        {
            String userIp = textboxIpAddress.Text;
            String sub = textboxSubnetMask.Text;
            String gat = textboxDefaultGateway.Text;
            String dns1 = textboxPrimaryDns.Text;
            String dns2 = textboxSecondaryDns.Text;
            String badIps = " ";
            Boolean ip = true;
            Boolean subResult = true;
            Boolean gatResult = true;
            Boolean dns1Result = true;
            Boolean dns2Result = true;

            IPAddress resultip;
            if (IPAddress.TryParse(userIp, out resultip))
            {
                ip = true;
                userIp = resultip.ToString();
                textboxIpAddress.Text = userIp;
            }
            else
            {
                ip = false;
                badIps = userIp;
            }


            if (IPAddress.TryParse(sub, out resultip))
            {
                subResult = true;
                sub = resultip.ToString();
                textboxSubnetMask.Text = sub;
            }
            else
            {
                subResult = false;
                badIps = badIps + "  " + sub;
            }


            if (IPAddress.TryParse(gat, out resultip))
            {
                gatResult = true;
                gat = resultip.ToString();
                textboxDefaultGateway.Text = gat;
            }
            else
            {
                gatResult = false;
                badIps = badIps + "  " + gat;
            }


            if (dns1 != "")
            {
                if (IPAddress.TryParse(dns1, out resultip))
                {
                    dns1Result = true;
                    dns1 = resultip.ToString();
                    textboxPrimaryDns.Text = dns1;
                }
                else
                {
                    dns1Result = false;
                    badIps = badIps + "  " + dns1;
                }
            }


            if (dns2 != "")
            {
                if (IPAddress.TryParse(dns2, out resultip))
                {
                    dns2Result = true;
                    dns2 = resultip.ToString();
                    textboxSecondaryDns.Text = dns2;
                }
                else
                {
                    dns2Result = false;
                    badIps = badIps + "  " + dns2;
                }
            }

            if (ip && subResult && gatResult && dns1Result && dns2Result)
            {
                return true;
            }
            else
            {
                setStatus("Invalid IP Address " + badIps);
                MessageBox.Show("Invalid IP Address: " + badIps, "Invalid IP", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        public Boolean setBluetoothPIN()
        {
            String pin = textboxPairingPin.Text;
            // An empty PIN returns false silently, and the caller then drops the whole Bluetooth
            // apply.
            if (pin.Equals(""))
            {
                return false;
            }

            // {4,4} allows exactly four digits and nothing else.
            Regex r = new Regex("^([0-9]){4,4}$");
            if (!r.IsMatch(pin))
            {
                MessageBox.Show("The PIN can only contain digits and must be exactly four digits long.", "Invalid PIN", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        public Boolean showBluetoothWarning()
        {
            // True only on Yes; the Bluetooth apply handler sends nothing on No.
            if (MessageBox.Show("Changing Bluetooth settings will interrupt any current Bluetooth connection. Would you like to continue?", "WARNING", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public Boolean showUpgradeWarning()
        {
            // An OK-only box that blocks the calling thread until dismissed; it returns true
            // whenever OK closes it.
            if (MessageBox.Show("update waiting for active call(s) to end", "WARNING", MessageBoxButton.OK) == MessageBoxResult.OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        // Send the properties from the GUI to the core.
        // screen will filter out which tab gets sent. setters will noop unless set is true
        public void sendPropertiesForScreen(String screen, Boolean set)
        {
            // Walks all bindings for one screen and sends each widget's value under its key,
            // passing set through. Types are matched exactly with GetType, so a subclass of these
            // controls would be skipped. Labels send their Content cast to string, checkboxes
            // treat indeterminate as false, and sliders and combo boxes are converted through
            // CoreMessage helpers.
            foreach (Property p in mProps)
            {
                if (p.getScreen().Equals(screen))
                {
                    Object o = p.getObject();
                    if (o.GetType() == typeof(TextBox))
                    {
                        CoreMessage m = new CoreMessage(p.getSubAndName(), ((TextBox)o).Text);
                        mCore.send(m, set);
                    }
                    else if (o.GetType() == typeof(System.Windows.Controls.Label))
                    {
                        CoreMessage m = new CoreMessage(p.getSubAndName(), (String)((System.Windows.Controls.Label)o).Content);
                        mCore.send(m, set);
                    }
                    else if (o.GetType() == typeof(CheckBox))
                    {
                        CheckBox c = (CheckBox)o;
                        Boolean b = c.IsChecked.HasValue ? c.IsChecked.Value : false;
                        CoreMessage m = new CoreMessage(p.getSubAndName(), CoreMessage.getStringFromBoolean(b));
                        mCore.send(m, set);
                    }
                    else if (o.GetType() == typeof(Slider))
                    {
                        double val = ((Slider)o).Value;
                        CoreMessage m = new CoreMessage(p.getSubAndName(), CoreMessage.getStringFromDouble(val));
                        mCore.send(m, set);
                    }
                    else if (o.GetType() == typeof(ComboBox))
                    {
                        int val = ((ComboBox)o).SelectedIndex;
                        if (p.getType().Equals("o"))
                        {
                            // Type o adds one, so index 2 is sent as 3.
                            val += 1;
                        }
                        CoreMessage m = new CoreMessage(p.getSubAndName(), CoreMessage.getStringFromInt(val));
                        mCore.send(m, set);
                    }
                }
            }
        }

        /// <summary>
        /// Applies an incoming message to every binding whose key equals the message property, so a
        /// key bound twice updates both widgets. Each write is queued on the widget's dispatcher,
        /// and text values are re-decoded from default code page bytes as UTF-8, the same way as
        /// the paired list.
        /// </summary>
        public void setWidget(CoreMessage m)
        {
            foreach (Property p in mProps)
            {
                Object o = p.getObject();
                if (p.getSubAndName().Equals(m.getProperty()))
                {
                    if (o.GetType() == typeof(TextBox))
                    {
                        TextBox Box = (TextBox)o;
                        // Unicode handling
                        byte[] buffer = System.Text.Encoding.Default.GetBytes(m.getValue());
                        Box.Dispatcher.BeginInvoke(new Action(() => Box.Text = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length)));

                    }
                    else if (o.GetType() == typeof(System.Windows.Controls.Label))
                    {
                        System.Windows.Controls.Label Box = (System.Windows.Controls.Label)o;
                        byte[] buffer = System.Text.Encoding.Default.GetBytes(m.getValue());
                        Box.Dispatcher.BeginInvoke(new Action(() => Box.Content = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length)));
                    }
                    else if (o.GetType() == typeof(CheckBox))
                    {
                        CheckBox Box = (CheckBox)o;
                        // CheckBox, Slider and ComboBox values are converted by the CoreMessage
                        // getters when the queued action runs.
                        Box.Dispatcher.BeginInvoke(new Action(() => Box.IsChecked = m.getValueBoolean()));
                    }
                    else if (o.GetType() == typeof(Slider))
                    {
                        Slider Box = (Slider)o;
                        Box.Dispatcher.BeginInvoke(new Action(() => Box.Value = m.getValueDouble()));
                    }
                    else if (o.GetType() == typeof(ComboBox))
                    {
                        ComboBox Box = (ComboBox)o;
                        int val = m.getValueInt();
                        // We had to convert to 0 - 3 for the GUI to index ComboBoxes, so on the other way around we have to undone it.
                        if (p.getType().Equals("o"))
                        {
                            // Type o subtracts one, so a received 3 selects index 2.
                            val -= 1;
                        }
                        Box.Dispatcher.BeginInvoke(new Action(() => Box.SelectedIndex = val));
                    }
                }
            }
        }

        private void Slider_ValueChanged_Pan(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
             // PTZ sliders move the camera directly on each value change and enable Save PTZ Home
             // in full mode; a null camera skips only the move.
             if (mCamera != null)
            {
                mCamera.setPan((int)sliderPan.Value);
            }

            tabCamera.Dispatcher.BeginInvoke(new Action(() => buttonSaveAsPtzHome.IsEnabled = (noPasswordChoice) ? false : true));
        }

        private void Slider_ValueChanged_Tilt(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mCamera != null)
            {
                mCamera.setTilt((int)sliderTilt.Value);
            }

            tabCamera.Dispatcher.BeginInvoke(new Action(() => buttonSaveAsPtzHome.IsEnabled = (noPasswordChoice) ? false : true));
        }

        private void Slider_ValueChanged_Zoom(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mCamera != null)
            {
                mCamera.setZoom((int)sliderZoom.Value);
            }

            tabCamera.Dispatcher.BeginInvoke(new Action(() => buttonSaveAsPtzHome.IsEnabled = (noPasswordChoice) ? false : true));
        }

        /// <summary>
        /// During a drag, brightness changes are only queued in the core, with the queue length
        /// shown as status; the camera is set when the drag completes or the mouse button is
        /// released.
        /// </summary>
        private void Slider_ValueChanged_Brightness(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mCamera != null)
            {
                int currentSliderValue = (int)e.NewValue;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
                int QSize = mCore.getSliderValueChangedQCount();
                string message = "Q Count: " + QSize.ToString();
                setStatus(message);
            }
        }

        /// <summary>
        /// On drag completion the current value is sent straight to the camera, if it is running.
        /// </summary>
        private void Slider_onDragCompleted_Brightness(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (mCamera != null)
            {
                if (mCamera.isCameraRunning())
                {
                    int currentSliderValue = (int)sliderBrightness.Value;
                    string currentSliderText = currentSliderValue.ToString();
                    mCore.setCameraBrightness(currentSliderText);
                }
            }
        }

        /// <summary>
        /// Mouse down queues the starting value.
        /// </summary>
        private void Slider_OnMouseDown_Brightness(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null)
            {
                if (mCamera.isCameraRunning())
                {
                    int currentSliderValue = (int)sliderBrightness.Value;
                    string currentSliderText = currentSliderValue.ToString();
                    mCore.addSliderValueChangedToQ(currentSliderText);
                }
            }
        }

        /// <summary>
        /// Mouse up queues the final value, then sends whatever takeSliderValueChangedFromQ hands
        /// back.
        /// </summary>
        private void Slider_OnMouseUp_Brightness(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null)
            {
                if (mCamera.isCameraRunning())
                {
                    int currentSliderValue = (int)sliderBrightness.Value;
                    string currentSliderText = currentSliderValue.ToString();
                    mCore.addSliderValueChangedToQ(currentSliderText);
                    string newSliderText = mCore.takeSliderValueChangedFromQ();
                    mCore.setCameraBrightness(newSliderText);
                }
            }
        }

        /// <summary>
        /// Backlight is sent on every value change and again on drag completion, as long as the
        /// camera is running.
        /// </summary>
        private void Slider_onDragCompleted_Backlight(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // I don't think this one even works for Backlight, so we just set it
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderBacklight.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.setCameraBacklight(currentSliderText);
            }
        }

        private void Slider_ValueChanged_Backlight(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // I don't think this one even works for Backlight, so we just set it
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderBacklight.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.setCameraBacklight(currentSliderText);
            }
        }

        /// <summary>
        /// Backlight mouse down and up use the same queue pattern as brightness.
        /// </summary>
        private void Slider_OnMouseDown_Backlight(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderBacklight.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
            }
        }

        private void Slider_OnMouseUp_Backlight(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderBacklight.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
                string newSliderText = mCore.takeSliderValueChangedFromQ();
                mCore.setCameraBacklight(newSliderText);
            }
        }

        /// <summary>
        /// Contrast reaches the camera only on drag completion or through the queue on mouse up.
        /// </summary>
        private void Slider_onDragCompleted_Contrast(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderContrast.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.setCameraContrast(currentSliderText);
            }
        }

        private void Slider_OnMouseDown_Contrast(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderContrast.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
            }
        }

        private void Slider_OnMouseUp_Contrast(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderContrast.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
                string newSliderText = mCore.takeSliderValueChangedFromQ();
                mCore.setCameraContrast(newSliderText);
            }
        }

        /// <summary>
        /// Saturation, like contrast, reaches the camera only on drag completion or on mouse up.
        /// </summary>
        private void Slider_onDragCompleted_Saturation(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderSaturation.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.setCameraSaturation(currentSliderText);
            }
        }

        private void Slider_OnMouseDown_Saturation(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderSaturation.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
            }
        }

        private void Slider_OnMouseUp_Saturation(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderSaturation.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
                string newSliderText = mCore.takeSliderValueChangedFromQ();
                mCore.setCameraSaturation(newSliderText);
            }
        }

        /// <summary>
        /// While dragging, sharpness goes out through setCameraSharpnessLevel on every change; drag
        /// completion and mouse up use setCameraSharpness instead.
        /// </summary>
        private void Slider_ValueChanged_Sharpness(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderSharpness.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.setCameraSharpnessLevel(currentSliderText);
            }
        }

        private void Slider_onDragCompleted_Sharpness(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderSharpness.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.setCameraSharpness(currentSliderText);
            }
        }

        private void Slider_OnMouseDown_Sharpness(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderSharpness.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
            }
        }

        private void Slider_OnMouseUp_Sharpness(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderSharpness.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
                string newSliderText = mCore.takeSliderValueChangedFromQ();
                mCore.setCameraSharpness(newSliderText);
            }
        }

        /// <summary>
        /// Hue is sent on every change whenever a camera object exists, without checking that it
        /// runs; the drag and mouse handlers send it again with the running check.
        /// </summary>
        private void Slider_ValueChanged_Hue(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mCamera != null)
            {
                int currentSliderValue = (int)sliderHue.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.setCameraHue(currentSliderText);
            }
        }

        private void Slider_onDragCompleted_Hue(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderHue.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.setCameraHue(currentSliderText);
            }
        }

        private void Slider_OnMouseDown_Hue(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderHue.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
            }
        }

        private void Slider_OnMouseUp_Hue(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderHue.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
                string newSliderText = mCore.takeSliderValueChangedFromQ();
                mCore.setCameraHue(newSliderText);
            }
        }

        /// <summary>
        /// Gamma follows the same pattern as hue: sent on every change, then again on drag
        /// completion or mouse up.
        /// </summary>
        private void Slider_ValueChanged_Gamma(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mCamera != null)
            {
                int currentSliderValue = (int)sliderGamma.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.setCameraGamma(currentSliderText);
            }
        }

        private void Slider_onDragCompleted_Gamma(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderGamma.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.setCameraGamma(currentSliderText);
            }
        }

        private void Slider_OnMouseDown_Gamma(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderGamma.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
            }
        }

        private void Slider_OnMouseUp_Gamma(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int currentSliderValue = (int)sliderGamma.Value;
                string currentSliderText = currentSliderValue.ToString();
                mCore.addSliderValueChangedToQ(currentSliderText);
                string newSliderText = mCore.takeSliderValueChangedFromQ();
                mCore.setCameraGamma(newSliderText);
            }
        }

        /// <summary>
        /// Hands the chosen folder to the core for the configuration export; the folder dialog
        /// starts at the desktop.
        /// </summary>
        private void buttonExportConfiguration_Click(object sender, RoutedEventArgs e)
        {
            WinForms.FolderBrowserDialog folder = new WinForms.FolderBrowserDialog();
            folder.Description = "Please select a folder where to store the configuration file config.xml...";
            folder.ShowNewFolderButton = true;
            folder.RootFolder = Environment.SpecialFolder.Desktop;
            if (WinForms.DialogResult.OK == folder.ShowDialog())
            {
                String path = folder.SelectedPath;

                mCore.exportConfiguration(path);
            }
            return;
        }

        /// <summary>
        /// Hands the chosen XML file to the core; when the core then logs Import configuration :
        /// 100%, the receive loop runs a full sync so the widgets show the imported values.
        /// </summary>
        private void buttonImportConfiguration_Click(object sender, RoutedEventArgs e)
        {
            WinForms.OpenFileDialog fileDiag = new WinForms.OpenFileDialog();
            fileDiag.Title = "Please select a configuration file...";
            fileDiag.Filter = "Configuration Files | *.xml";
            if (WinForms.DialogResult.OK == fileDiag.ShowDialog())
            {
                String file = fileDiag.FileName;

                mCore.importConfiguration(file);
            }
            return;
        }
    }
}
