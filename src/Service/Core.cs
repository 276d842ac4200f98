/*
 * Wraps a native device library behind blocking queues so callers never call it directly. Public
 * methods queue commands, and a worker thread started in the constructor runs them one at a time.
 * It turns each message type into a native CLI, logs, config or firmware call. Replies,
 * notifications from native callbacks and progress texts all land in a second queue that receive
 * reads. The constructor must run first, because it creates the static queues and attaches to the
 * device; shutdown queues the message that ends the worker. A third queue holds slider values so
 * that only the newest one is applied.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace Service
{
    public class Core
    {
        public const string DLL_NAME = "core.dll";

        /// <summary>
        /// The delegates passed to the native library are kept in static fields so they stay
        /// reachable while the library may still call them.
        /// </summary>
        private static DebugCallBackType debugCallback = DebugCallback;
        private static EventCallBackType eventCallback = EventCallback;
        private static NotifCallBackType notifCallback = NotifCallback;
        private static UpdateFwCallBackType updateFwCallback = UpdateFwCallback;
        private static DownloadLogsCallBackType downloadLogsCallback = DownloadLogsCallback;
        private static ExportConfigCallBackType exportConfigCallback = ExportConfigCallback;
        private static ImportConfigCallBackType importConfigCallback = ImportConfigCallback;
        /// <summary>
        /// Inbound queue read by receive: notifications, GET replies, echoed going-down and ready
        /// messages, and internal-logs progress texts.
        /// </summary>
        private static BlockingCollection<CoreMessage> mNotifyFromCoreQueue;
        /// <summary>
        /// Outbound queue drained in FIFO order by the worker thread alone, so native command calls
        /// never overlap.
        /// </summary>
        private static BlockingCollection<CoreMessage> mCommandToCoreQueue;
        /// <summary>
        /// Holds raw slider strings; takeSliderValueChangedFromQ collapses a burst of them into the
        /// last one.
        /// </summary>
        private static BlockingCollection<string> mSliderValueChangedQueue;

        private static int mConnectionCode;

        [DllImport(DLL_NAME)]
        public static extern int isConnected();

        [DllImport(DLL_NAME)]
        public static extern int devAttach(int mode, DebugCallBackType debugCb, EventCallBackType eventCb);

        [DllImport(DLL_NAME)]
        public static extern void devDetach();

        /// <summary>
        /// The reply is written into the StringBuilder up to the given capacity; every caller here
        /// treats a nonzero return as failure.
        /// </summary>
        [DllImport(DLL_NAME)]
        public static extern int coreCliCmd([MarshalAs(UnmanagedType.LPStr)] string cmd, System.Text.StringBuilder rsp, int len);

        [DllImport(DLL_NAME)]
        public static extern int notifCtrl(int mode, NotifCallBackType notifCb);

        [DllImport(DLL_NAME)]
        public static extern int updateFirmware([MarshalAs(UnmanagedType.LPStr)] string bundle, UpdateFwCallBackType updateFwCb);

        [DllImport(DLL_NAME)]
        public static extern int downloadLogs([MarshalAs(UnmanagedType.LPStr)] string filepath, DownloadLogsCallBackType downloadLogsCb);

        [DllImport(DLL_NAME)]
        public static extern int importConfig([MarshalAs(UnmanagedType.LPStr)] string filepath, ImportConfigCallBackType importConfigCb);

        [DllImport(DLL_NAME)]
        public static extern int exportConfig([MarshalAs(UnmanagedType.LPStr)] string config, ExportConfigCallBackType exportConfigCb);

        public delegate void ImportConfigCallBackType(int nPercent, string filepath);
        public delegate void ExportConfigCallBackType(int nPercent, string filepath);
        /// <summary>
        /// The import progress percentage goes both to the inbound queue, as an internal-logs
        /// message, and to the file log; the text argument is ignored.
        /// </summary>
        public static void ImportConfigCallback(int percent, string message)
        {
            sendLog("Import configuration : " + percent + "%");
            Log.Logit("Import config %" + percent);
            GC.KeepAlive(importConfigCallback);
        }

        /// <summary>
        /// Does the same as the import callback for exportConfig progress, and also ignores the
        /// text argument.
        /// </summary>
        public static void ExportConfigCallback(int percent, string message)
        {
            sendLog("Export configuration : " + percent + "%");
            Log.Logit("Export config %" + percent);
            GC.KeepAlive(exportConfigCallback);
        }

        public delegate void DebugCallBackType(string message);
        /// <summary>
        /// Native debug text is only written to the file log and never reaches the inbound queue.
        /// </summary>
        public static void DebugCallback(string message)
        {
            Log.Logit(message);
            GC.KeepAlive(debugCallback);
        }

        public delegate void EventCallBackType(int type);
        
        /// <summary>
        /// Only event 255 produces a queued message, an internal-connection/disconnect pair; every
        /// event is logged. This does not change mConnectionCode.
        /// </summary>
        public static void EventCallback(int type)
        {
            if (type == 255)
            {
                CoreMessage m = new CoreMessage("internal-connection", "disconnect");
                mNotifyFromCoreQueue.Add(m);
            }
            Log.Logit("event " + type);
            GC.KeepAlive(eventCallback);
        }

        public delegate void NotifCallBackType(string message);
        /// <summary>
        /// Splits the notification on single spaces, skips the first word and takes the second as
        /// the property, so it expects at least two words (at least three for the status, call and
        /// bt branches). Each branch below turns the rest into one or more property/value messages
        /// on the inbound queue.
        /// </summary>
        public static void NotifCallback(string message)
        {
            string[] words = message.Split(' ');
            string property = words[1];
            string value = "";

            // A third word of 0 becomes closed and any other word becomes open; for example, words
            // [w0, sys.usb-aud-tx-status, 1] queue (sys.usb-aud-tx-status, open).
            if (property.Equals("sys.usb-aud-rx-status") || property.Equals("sys.usb-aud-tx-status"))
            {
                if (words[2].Equals("0")) 
                {
                    value = "closed";
                }
                else 
                {
                    value = "open";
                }
                CoreMessage e = new CoreMessage(property, value);
                mNotifyFromCoreQueue.Add(e);
            }
            else if (property.Equals("call.status"))
            {
                // The third word joins the property and the fourth is the value; for example,
                // words [w0, call.status, 2, idle] give property "call.status 2" and value "idle".
                property = property + " " + words[2];
                value = words[3];
                CoreMessage e = new CoreMessage(property, value);
                mNotifyFromCoreQueue.Add(e);
            }
            else if (property.Equals("ip.changed"))
            {
                String ip = "";
                String dns1 = "";
                String dns2 = "";
                String subnet = "";
                String gateway = "";
                // Scans key/value pairs from index 2 and stops before the last word, so words[i +
                // 1] is always in range. A key that is absent leaves its field empty, and a
                // repeated key keeps its last value.
                for (int i = 2; i < words.Length - 1; i++)
                {
                    if (words[i].Equals("ip"))
                    {
                        ip = words[i + 1];
                    }
                    if (words[i].Equals("dns1"))
                    {
                        dns1 = words[i + 1];
                    }
                    if (words[i].Equals("dns2"))
                    {
                        dns2 = words[i + 1];
                    }
                    if (words[i].Equals("subnet"))
                    {
                        subnet = words[i + 1];
                    }
                    if (words[i].Equals("gateway"))
                    {
                        gateway = words[i + 1];
                    }
                }
                // All five net.* messages are queued on every ip.changed, even when some fields
                // are empty.
                CoreMessage e = new CoreMessage("net.ip", ip);
                mNotifyFromCoreQueue.Add(e);
                e = new CoreMessage("net.dns1", dns1);
                mNotifyFromCoreQueue.Add(e);
                e = new CoreMessage("net.dns2", dns2);
                mNotifyFromCoreQueue.Add(e);
                e = new CoreMessage("net.gateway", gateway);
                mNotifyFromCoreQueue.Add(e);
                e = new CoreMessage("net.subnet", subnet);
                mNotifyFromCoreQueue.Add(e);
            }
            else
            {
                // Joins the words from index 2 onward with single spaces; for example, [w0, p, a,
                // b, c] gives "a b c", and a two-word message leaves value empty.
                int i = 2;
                for (; i < words.Length - 1; i++)
                {
                    value = value + words[i] + " ";
                }
                // After the loop, i is the last index when a third word exists, so the final word
                // is added without a trailing space.
                if (i < words.Length)
                {
                    value += words[i];
                }
                // A bt.bt-connected value that starts with 0 is replaced by disconnected.
                if (property.Equals("bt.bt-connected") && words[2].Equals("0"))
                {
                    value = "disconnected";
                }
                CoreMessage e = new CoreMessage(property, value);
                mNotifyFromCoreQueue.Add(e);
            }
            GC.KeepAlive(notifCallback);
        }

        /// <summary>
        /// Progress and failure texts reach the UI side through the same queue as device
        /// notifications, tagged with the internal-logs property.
        /// </summary>
        private static void sendLog(String log)
        {
            CoreMessage e = new CoreMessage("internal-logs", log);
            mNotifyFromCoreQueue.Add(e);
        }

        public delegate void UpdateFwCallBackType(int percent);
        /// <summary>
        /// Firmware progress percentages are both queued as internal-logs text and written to the
        /// file log.
        /// </summary>
        public static void UpdateFwCallback(int percent)
        {
            sendLog("Firmware upload: " + percent + "%");
            Log.Logit("FW upload %" + percent);
            GC.KeepAlive(eventCallback);
        }

        public delegate void DownloadLogsCallBackType(int percent);
        /// <summary>
        /// Log download progress takes the same two routes as firmware progress.
        /// </summary>
        public static void DownloadLogsCallback(int percent)
        {
            sendLog("Logs download: " + percent + "%");
            Log.Logit("Logs %" + percent);
            GC.KeepAlive(eventCallback);
        }

        /// <summary>
        /// Queues and connection code are static, so constructing another instance replaces them
        /// for every instance. Attach and notification setup run before the worker starts.
        /// </summary>
        public Core()
        {
            Log.Logit("Logs Started");

            mNotifyFromCoreQueue = new BlockingCollection<CoreMessage>();
            mCommandToCoreQueue = new BlockingCollection<CoreMessage>();
            mSliderValueChangedQueue = new BlockingCollection<string>();
            // The return code sets the connection mode read by isNotConnected, isHid and isBulk: 0
            // means not connected, 1 means HID and 2 means bulk. A failure to enable notifications
            // below also forces it to 0.
            mConnectionCode = devAttach(0, debugCallback, eventCallback);
            // Notifications are enabled with mode 1 and routed to NotifCallback; a nonzero return
            // is treated as failure.
            int r = notifCtrl(1, notifCallback);
            if (r != 0) 
            {
                Log.Logit("failed to enable notifs");
                mConnectionCode = 0;
            }
            // thread to service the outbound CoreMessages
            Thread t1 = new Thread(delegate () {
                // Loops until a going-down message arrives; a new Thread is foreground by default,
                // so the process keeps running until then.
                while (true)
                {
                    // Take blocks while the queue is empty.
                    CoreMessage m = mCommandToCoreQueue.Take();
                    // The property is checked before the type, so going-down and ready are handled
                    // whatever type they carry.
                    if (m.getProperty().Equals("going-down"))
                    {
                        // The message is echoed to the inbound queue so a receive loop also sees
                        // the shutdown.
                        mNotifyFromCoreQueue.Add(m);
                        return;
                    }
                    else if (m.getProperty().Equals("ready"))
                    {
                        // Ready is passed straight back, so a caller can learn that every command
                        // queued before it has been run.
                        mNotifyFromCoreQueue.Add(m);
                        continue;
                    }
                    else if (m.getType() == CoreMessage.SET_RAW)
                    {
                        String cmd = m.getProperty();
                        Log.Logit(cmd);
                        // The 512-character reply buffer is filled but never read on this path.
                        System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
                        int rc = coreCliCmd(cmd, sb, sb.Capacity);
                        if (rc != 0)
                        {
                            Log.Logit("failed to set in core");
                        }
                    }
                    else if (m.getType() == CoreMessage.SET)
                    {
                        // SET messages are rebuilt into a set command by setBlocking.
                        setBlocking(m);
                    }
                    else if (m.getType() == CoreMessage.GET)
                    {
                        // A failed GET returns null, and nothing is queued, so the caller gets no
                        // reply for it.
                        CoreMessage cr = getBlocking(m);
                        if (cr != null)
                        {
                            mNotifyFromCoreQueue.Add(cr);
                        }
                    }
                    else if (m.getType() == CoreMessage.LOGS)
                    {
                        if (downloadLogs(m.getProperty(), downloadLogsCallback) != 0)
                        {
                            sendLog("Logs download failed!");
                        }
                    }
                    else if (m.getType() == CoreMessage.EXPORT_CONFIG)
                    {
                        if (exportConfig(m.getProperty(), exportConfigCallback) != 0)
                        {
                            sendLog("Export config failed!");
                        }
                    }
                    else if (m.getType() == CoreMessage.IMPORT_CONFIG)
                    {
                        if (importConfig(m.getProperty(), importConfigCallback) != 0)
                        {
                            sendLog("Import config failed!");
                        }
                    }
                    else
                    {
                        // Every type not matched above, including UPGRADE, reaches this branch,
                        // and the property is passed as the firmware bundle path.
                        if (updateFirmware(m.getProperty(), updateFwCallback) != 0)
                        {
                            sendLog("Firmware upgrade failed!");
                        }
                    }
                }
            });
            t1.Start();
        }

        /// <summary>
        /// Going-down runs only after the commands already queued ahead of it.
        /// </summary>
        public void shutdown()
        {
            CoreMessage m = new CoreMessage("going-down", "");
            mCommandToCoreQueue.Add(m);

            // Detach is called at once on the calling thread and does not wait for the worker to
            // reach going-down.
            devDetach();
        }

        /// <summary>
        /// Queues the full command text as SET_RAW, so the worker passes it to coreCliCmd
        /// unchanged; the other reset and camera-stream methods work the same way.
        /// </summary>
        public void resetAudio()
        {
            CoreMessage m = new CoreMessage("set reset-setting audio", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void resetBluetooth()
        {
            CoreMessage m = new CoreMessage("set reset-setting bluetooth", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void resetCamera()
        {
            CoreMessage m = new CoreMessage("set reset-setting camera", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void resetNetwork()
        {
            CoreMessage m = new CoreMessage("set reset-setting network", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void resetAll()
        {
            CoreMessage m = new CoreMessage("set reset-setting all", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void closeCameraStreamViaCli()
        {
            CoreMessage m = new CoreMessage("report camera-stream closed", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }
        public void openCameraStreamViaCli()
        {
            CoreMessage m = new CoreMessage("report camera-stream open", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }
        /// <summary>
        /// Sent as SET_RAW, so the reply buffer is not read and nothing is queued for receive.
        /// </summary>
        public void getCameraStreamViaCli()
        {
            CoreMessage m = new CoreMessage("get camera-stream", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        /// <summary>
        /// The connection checks read the code fixed by the constructor; a later disconnect event
        /// does not change it.
        /// </summary>
        public bool isBulk()
        {
            if (mConnectionCode == 2)
            {
                return true;
            }
            return false;
        }
        public bool isHid()
        {
            if (mConnectionCode == 1)
            {
                return true;
            }
            return false;
        }
        public bool isNotConnected()
        {
            if (mConnectionCode == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Blocks until a message is available and stamps it NOTIFY whatever its source, so callers
        /// tell messages apart by property.
        /// </summary>
        public CoreMessage receive()
        {
            CoreMessage m = mNotifyFromCoreQueue.Take();
            m.setType(CoreMessage.NOTIFY);
            Log.Logit(m.getType() + " " + m.getProperty() + " " + m.getValue());
            return m;
        }

        /// <summary>
        /// The property is expected in group.name form, for example sys.systemname; the true or
        /// false flag picks SET or GET.
        /// </summary>
        public void send(CoreMessage m, bool set)
        {
            if (set == true)
            {
                m.setType(CoreMessage.SET);
                mCommandToCoreQueue.Add(m);
            }
            else
            {
                m.setType(CoreMessage.GET);
                mCommandToCoreQueue.Add(m);
            }
        }

        /// <summary>
        /// For property sys.systemname with value "Room A", the command is set systemname "Room A";
        /// for net.x with value 5 it is set x 5. Any text after a second dot is dropped.
        /// </summary>
        public void setBlocking(CoreMessage m)
        {
            String[] words = m.getProperty().Split('.');
            String cmd = "";
            if (words.Length > 1)
            {
                cmd = "set " + words[1] + " " + m.getValue();
                // Only these two names get their value wrapped in double quotes, so it can contain
                // spaces.
                if (words[1].Equals("systemname") || words[1].Equals("bt-name"))
                {
                    cmd = "set " + words[1] + " \"" + m.getValue() + "\"";
                }
                Log.Logit(m.getType() + " " + words[1] + " " + m.getValue());
            }
            else // not a set property:value like "restart base"
            {
                // Without a dot the value is ignored; for example, property "camera-sharpness 7"
                // gives set camera-sharpness 7.
                cmd = "set " + words[0];
                Log.Logit(m.getType() + " " + words[0]);
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
            int r = coreCliCmd(cmd, sb, sb.Capacity);
            if (r != 0)
            {
                Log.Logit("failed to set in core");
            }
        }

        /// <summary>
        /// The text is queued as SET_RAW, so it goes to coreCliCmd as "restart base" with no set
        /// prefix.
        /// </summary>
        public void setRestart()
        {
            CoreMessage m = new CoreMessage("restart base", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void setBtPair(String onoff)
        {
            CoreMessage m = new CoreMessage("bt-pair " + onoff, "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void setBluetoothDisconnect()
        {
            CoreMessage m = new CoreMessage("bt-disconnect", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void setCameraSaveAsDefault()
        {
            CoreMessage m = new CoreMessage("cam-save-as-default", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void setCameraApplyDefault()
        {
            CoreMessage m = new CoreMessage("cam-apply-defaults", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void setCameraSaveAsImageDefault()
        {
            CoreMessage m = new CoreMessage("cam-image-save-as-default", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void setCameraApplyImageDefault()
        {
            CoreMessage m = new CoreMessage("cam-image-apply-defaults", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        /// <summary>
        /// The two commands are queued in this order, and the FIFO worker runs the factory reset
        /// before apply-defaults.
        /// </summary>
        public void setResetCameraImageDefault()
        {
            CoreMessage m = new CoreMessage("cam-factory-reset", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);

            String cmd = "cam-image-apply-defaults";
            CoreMessage cm = new CoreMessage(cmd, "");
            cm.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(cm);
        }

        public void setCameraBacklight(String val)
        {
            CoreMessage m = new CoreMessage("set camera-backlight " + val, "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        // q ops for camera controls
        public int getSliderValueChangedQCount()
        {
            // Count is a snapshot; other threads may add to the queue right after it is read.
            return mSliderValueChangedQueue.Count;
        }
        /// <summary>
        /// Adding never blocks, since the collection was created without a bound.
        /// </summary>
        public void addSliderValueChangedToQ(String val)
        {
            mSliderValueChangedQueue.Add(val);
        }
        /// <summary>
        /// Blocks until at least one value exists, then drains whatever is queued and returns the
        /// newest; for example, queued 10, 20, 30 returns 30 and leaves the queue empty.
        /// </summary>
        public string takeSliderValueChangedFromQ()
        {
            string retVal = mSliderValueChangedQueue.Take();
            if (mSliderValueChangedQueue.Count > 0)
            {
                retVal = mSliderValueChangedQueue.Take();
            }
            while (mSliderValueChangedQueue.Count > 0)
            {
                retVal = mSliderValueChangedQueue.Take();
            }
            return retVal;
        }
        public void setCameraBrightness(String val)
        {
            CoreMessage m = new CoreMessage("set camera-brightness " + val, "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }
        /// <summary>
        /// Only the newest slider value is sent, so a burst of slider changes becomes a single
        /// brightness command.
        /// </summary>
        public void readBrightnessQ()
        {
            String val = takeSliderValueChangedFromQ();
            setCameraBrightness(val);
        }
        /// <summary>
        /// The GET reply arrives later through receive as cam.camera-brightness; the returned 100
        /// is a constant, not the device value.
        /// </summary>
        public int getCameraBrightness()
        {
            CoreMessage m = new CoreMessage("cam.camera-brightness", "");
            m.setType(CoreMessage.GET);
            mCommandToCoreQueue.Add(m);
            return 100;
        }

        public void setCameraContrast(String val)
        {
            CoreMessage m = new CoreMessage("set camera-contrast " + val, "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void setCameraSaturation(String val)
        {
            CoreMessage m = new CoreMessage("set camera-saturation " + val, "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void setCameraSharpness(String val)
        {
            // Uses SET with a dotless property, so setBlocking builds set camera-sharpness
            // followed by the value.
            CoreMessage m = new CoreMessage("camera-sharpness " + val, "");
            m.setType(CoreMessage.SET);
            mCommandToCoreQueue.Add(m);
        }

        /// <summary>
        /// The command it queues is the same one setCameraSharpness queues.
        /// </summary>
        public void setCameraSharpnessLevel(String val)
        {
            CoreMessage m = new CoreMessage("camera-sharpness " + val, "");
            m.setType(CoreMessage.SET);
            mCommandToCoreQueue.Add(m);
        }

        public void setCameraHue(String val)
        {
            CoreMessage m = new CoreMessage("set camera-hue " + val, "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void setCameraGamma(String val)
        {
            CoreMessage m = new CoreMessage("set camera-gamma " + val, "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        /// <summary>
        /// Sent as SET_RAW, so the reply text is not read and nothing is queued for receive.
        /// </summary>
        public void getUpgradeStatus()
        {
            CoreMessage m = new CoreMessage("get upgrade-status", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        public void setBtUnpair()
        {
            CoreMessage m = new CoreMessage("bt-unpair all", "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }

        /// <summary>
        /// UPGRADE has no branch of its own in the worker, so it reaches the default branch, which
        /// calls updateFirmware with the file name.
        /// </summary>
        public void updatefirmware(String filename)
        {
            CoreMessage m = new CoreMessage(filename, "");
            m.setType(CoreMessage.UPGRADE);
            mCommandToCoreQueue.Add(m);
        }

        /// <summary>
        /// The folder travels in the property field and is passed to downloadLogs as the file path.
        /// </summary>
        public void getLogs(String folder)
        {
            CoreMessage m = new CoreMessage(folder, "");
            m.setType(CoreMessage.LOGS);
            mCommandToCoreQueue.Add(m);
        }

        /// <summary>
        /// Needs a dotted property, such as bt.bt-connected, because words[1] is read without a
        /// length check; any text after a second dot is not used.
        /// </summary>
        public CoreMessage getBlocking(CoreMessage m)
        {
            String[] words = m.getProperty().Split('.');
            String cmd = "get " + words[1];
            System.Text.StringBuilder sb = new System.Text.StringBuilder( 512 );
            int r = coreCliCmd(cmd, sb, sb.Capacity);
            if (r != 0)
            {
                Log.Logit("failed to get from core");
                return null;
            }
            else
            {
                // The reply's second word names the property and is prefixed with the request's
                // group; for example, request bt.bt-connected with reply [w0, bt-connected, 0]
                // returns (bt.bt-connected, disconnected).
                string[] split = sb.ToString().Split(' ');
                string property = words[0] + "." + split[1];
                string value = "";
                // A call.status reply needs at least four words; the third joins the property and
                // the fourth becomes the value.
                if (property.Equals("call.status"))
                {
                    property = property + " " + split[2];
                    value = split[3];
                    CoreMessage e = new CoreMessage(property, value);
                    return e;
                }
                if (property.Equals("sys.usb-aud-rx-status") || property.Equals("sys.usb-aud-tx-status"))
                {
                    if (split[2].Equals("0"))
                    {
                        value = "closed";
                    }
                    else
                    {
                        value = "open";
                    }
                    CoreMessage e = new CoreMessage(property, value);
                    return e;
                }
                else
                {
                    // Same joining rule as in NotifCallback: the words from index 2 are joined by
                    // single spaces, and a two-word reply gives an empty value.
                    int j = 2;
                    for (; j < split.Length - 1; j++)
                    {
                        value = value + split[j] + " ";
                    }
                    if (j < split.Length)
                    {
                        value += split[j];
                    }
                    if (property.Equals("bt.bt-connected") && split[2].Equals("0"))
                    {
                        value = "disconnected";
                    }
                    CoreMessage e = new CoreMessage(property, value);
                    return e;
                }
            }
        }

        /// <summary>
        /// The folder is passed as the config argument of exportConfig; progress and failure come
        /// back as internal-logs messages.
        /// </summary>
        public void exportConfiguration(String folder)
        {
            CoreMessage m = new CoreMessage(folder, "");
            m.setType(CoreMessage.EXPORT_CONFIG);
            mCommandToCoreQueue.Add(m);
        }

        /// <summary>
        /// The file name is passed to importConfig; progress and failure come back as internal-logs
        /// messages.
        /// </summary>
        public void importConfiguration(String filename)
        {
            CoreMessage m = new CoreMessage(filename, "");
            m.setType(CoreMessage.IMPORT_CONFIG);
            mCommandToCoreQueue.Add(m);
        }

        /// <summary>
        /// The flag is sent as 1 or 0, for example set require-https 1.
        /// </summary>
        public void setRequireHttps(bool on)
        {
            int onOff = 0;
            if (on) onOff = 1;
            CoreMessage m = new CoreMessage("set require-https " + onOff, "");
            m.setType(CoreMessage.SET_RAW);
            mCommandToCoreQueue.Add(m);
        }
    }
}
