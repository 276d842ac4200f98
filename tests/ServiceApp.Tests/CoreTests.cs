/*
 * Tests Core through its public calls: blocking get and set, queued sends answered through
 * receive, button commands, the slider value queue, firmware update, configuration export and
 * import, log download, and device notifications. Results are checked in two ways, by reading
 * values back or by downloading the device log and searching it for the command lines Core sent.
 * Every wait for a message has a timeout, so a message that never comes fails the test instead of
 * hanging it. Each test instance gets its own temporary folder, which the constructor creates and
 * Dispose deletes after Core has been shut down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Service;
using Xunit;

namespace ServiceApp.Tests
{
    // Core keeps its queues in static fields and runs a foreground worker, so every Core test is in
    // this one collection, and each ends with shutdown() and waits for the worker to stop.
    [Collection("Core")]
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// Bounds every wait in receive at 10 seconds.
        /// </summary>
        private const int TIMEOUT_MS = 10000;
        // MD5 of 1234, the admin password that the README gives for tries.
        private const string ADMIN_PASSWORD_MD5 = "81aaec388138a8a2b5d0e79943c660c6";

        private readonly Core mCore = new Core();
        /// <summary>
        /// A random name under the temp path, so each test has its own folder for logs, exports and
        /// bundles.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Set by the shutdown test so that Dispose does not call shutdown a second time.
        /// </summary>
        private bool mShutDown;

        public CoreTests()
        {
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            // Any messages a test left unread are drained and dropped on the way to going-down.
            if (!mShutDown)
            {
                mCore.shutdown();
                receiveUntil("going-down", "");
            }
            Directory.Delete(mFolder, true);
        }

        private CoreMessage receive()
        {
            // Core.receive blocks until a message arrives, so it runs on a task. If Wait returns
            // false after TIMEOUT_MS, the assert fails instead of hanging. Every message read here
            // must also be of type NOTIFY.
            Task<CoreMessage> t = Task.Run(() => mCore.receive());
            Assert.True(t.Wait(TIMEOUT_MS), "no message from Core within the timeout");
            Assert.Equal(CoreMessage.NOTIFY, t.Result.getType());
            return t.Result;
        }

        // Receives up to and including the message with this property and value.
        private List<CoreMessage> receiveUntil(string property, string value)
        {
            List<CoreMessage> received = new List<CoreMessage>();
            CoreMessage m;
            do
            {
                m = receive();
                // Messages before the match are kept too, so callers can check each progress line.
                received.Add(m);
            }
            while (!(m.getProperty().Equals(property) && m.getValue().Equals(value)));
            return received;
        }

        private void assertReceived(string property, string value)
        {
            CoreMessage m = receive();
            // Property and value are joined into one string so that a failed assert shows both.
            Assert.Equal(property + " = " + value, m.getProperty() + " = " + m.getValue());
        }

        private string downloadDeviceLog()
        {
            // getLogs writes device.log into the folder, and the file is read only after the 100%
            // progress line arrives.
            mCore.getLogs(mFolder);
            receiveUntil("internal-logs", "Logs download: 100%");
            return File.ReadAllText(Path.Combine(mFolder, "device.log"));
        }

        [Fact]
        public void StartAndConnect_ReadsThePasswordHashAndTheMac()
        {
            // Core is expected to be connected as soon as it is constructed.
            Assert.True(mCore.isHid());
            Assert.False(mCore.isNotConnected());
            // The MAC is checked only for its form: six pairs of lowercase hex digits joined by
            // colons.
            Assert.Equal(ADMIN_PASSWORD_MD5, mCore.getBlocking(new CoreMessage("sys.md5-password", "")).getValue());
            CoreMessage mac = mCore.getBlocking(new CoreMessage("net.mac", ""));
            Assert.Equal("net.mac", mac.getProperty());
            Assert.Matches("^([0-9a-f]{2}:){5}[0-9a-f]{2}$", mac.getValue());
        }

        [Fact]
        public void Sync_AnswersEachGetThroughReceive()
        {
            // send with false queues a get. The replies come back through receive in the order the
            // gets were sent, and ready is answered with an empty value.
            mCore.send(new CoreMessage("sys.usb-aud-rx-status", ""), false);
            mCore.send(new CoreMessage("bt.bt-status", ""), false);
            mCore.send(new CoreMessage("ready", ""), false);

            assertReceived("sys.usb-aud-rx-status", "closed");
            assertReceived("bt.bt-status", "Enabled");
            assertReceived("ready", "");
        }

        [Fact]
        public void Apply_SetsValuesThatAreReadBack()
        {
            // send with true queues a set. net-commit has no value to read back, so its command
            // line is looked for in the device log instead.
            mCore.send(new CoreMessage("sys.systemname", "Board Room A"), true);
            mCore.send(new CoreMessage("audio.eq", "3"), true);
            mCore.send(new CoreMessage("net.ip", "127.0.0.2"), true);
            mCore.send(new CoreMessage("net-commit", ""), true);
            mCore.send(new CoreMessage("sys.systemname", ""), false);
            mCore.send(new CoreMessage("audio.eq", ""), false);
            mCore.send(new CoreMessage("net.ip", ""), false);

            assertReceived("sys.systemname", "Board Room A");
            assertReceived("audio.eq", "3");
            assertReceived("net.ip", "127.0.0.2");
            Assert.Contains("set net-commit\n", downloadDeviceLog());
        }

        [Fact]
        public void ButtonCommands_ReachTheDevice()
        {
            mCore.setBtPair("1");
            mCore.setBtPair("0");
            mCore.setBtUnpair();
            mCore.setBluetoothDisconnect();
            mCore.setCameraSaveAsDefault();
            mCore.setCameraSaveAsImageDefault();
            mCore.setResetCameraImageDefault();
            mCore.resetCamera();
            mCore.resetAll();
            mCore.setRestart();

            string log = downloadDeviceLog();
            // resetCamera gives two lines, cam-factory-reset and then cam-image-apply-defaults, so
            // they are matched as one string with the newline between them.
            foreach (string command in new string[] { "bt-pair 1", "bt-pair 0", "bt-unpair all", "bt-disconnect",
                "cam-save-as-default", "cam-image-save-as-default", "cam-factory-reset\ncam-image-apply-defaults",
                "set reset-setting camera", "set reset-setting all", "restart base" })
            {
                Assert.Contains(command + "\n", log);
            }
        }

        [Fact]
        public void ImageSliders_SendOnlyTheNewestValue()
        {
            // Three values are queued, but the take returns only the newest one, 30, and leaves
            // the queue empty. The value 20 is never sent, as the log check confirms.
            mCore.addSliderValueChangedToQ("10");
            mCore.addSliderValueChangedToQ("20");
            mCore.addSliderValueChangedToQ("30");
            mCore.setCameraBrightness(mCore.takeSliderValueChangedFromQ());
            Assert.Equal(0, mCore.getSliderValueChangedQCount());
            mCore.addSliderValueChangedToQ("7");
            mCore.setCameraContrast(mCore.takeSliderValueChangedFromQ());
            mCore.send(new CoreMessage("cam.camera-brightness", ""), false);
            mCore.send(new CoreMessage("cam.camera-contrast", ""), false);

            assertReceived("cam.camera-brightness", "30");
            assertReceived("cam.camera-contrast", "7");
            Assert.DoesNotContain("set camera-brightness 20\n", downloadDeviceLog());

            // getCameraBrightness queues a get the way send(false) does, so its reply, still 30,
            // arrives before the sharpness reply.
            mCore.setCameraSharpnessLevel("9");
            mCore.getCameraBrightness();
            mCore.send(new CoreMessage("cam.camera-sharpness", ""), false);
            assertReceived("cam.camera-brightness", "30");
            assertReceived("cam.camera-sharpness", "9");
        }

        [Fact]
        public void FirmwareUpdate_ReportsProgressOrFailure()
        {
            string bundle = Path.Combine(mFolder, "update.bundle");
            // A bundle of 20000 zero bytes is large enough to give more than one progress message
            // before 100%, and each message up to that point starts with "Firmware upload: ".
            File.WriteAllBytes(bundle, new byte[20000]);
            mCore.updatefirmware(bundle);

            List<CoreMessage> progress = receiveUntil("internal-logs", "Firmware upload: 100%");
            Assert.True(progress.Count > 1);
            Assert.All(progress, m => Assert.StartsWith("Firmware upload: ", m.getValue()));

            // A missing file gives a single failure message and no progress.
            mCore.updatefirmware(Path.Combine(mFolder, "missing.bundle"));
            assertReceived("internal-logs", "Firmware upgrade failed!");
        }

        [Fact]
        public void ExportThenImport_RestoresTheSettings()
        {
            // The name contains &, <, > and quotes, so export and import have to carry characters
            // that are special in XML. config.xml is the file the export writes into the folder.
            mCore.send(new CoreMessage("sys.systemname", "R&D <Lab> \"2\""), true);
            mCore.exportConfiguration(mFolder);
            receiveUntil("internal-logs", "Export configuration : 100%");
            // The name is overwritten after the export, so the later read-back proves the import
            // restored it.
            mCore.send(new CoreMessage("sys.systemname", "Other"), true);

            mCore.importConfiguration(Path.Combine(mFolder, "config.xml"));
            receiveUntil("internal-logs", "Import configuration : 100%");
            mCore.send(new CoreMessage("sys.systemname", ""), false);
            assertReceived("sys.systemname", "R&D <Lab> \"2\"");
        }

        [Fact]
        public void MissingFolderOrFile_ReportsEachFailure()
        {
            // This folder is never created. Each of the three calls reports its own failure, in
            // the order the calls were made.
            string missing = Path.Combine(mFolder, "missing");
            mCore.getLogs(missing);
            mCore.exportConfiguration(missing);
            mCore.importConfiguration(Path.Combine(missing, "config.xml"));

            assertReceived("internal-logs", "Logs download failed!");
            assertReceived("internal-logs", "Export config failed!");
            assertReceived("internal-logs", "Import config failed!");
        }

        [Fact]
        public void DeviceNotifications_ArriveThroughReceive()
        {
            // NotifCallback is static and takes a raw notification line whose first word is not
            // used here. The ip.changed line becomes five net messages in the order ip, dns1,
            // dns2, gateway, subnet, and dns2 is empty because the line gives none.
            Core.NotifCallback("x ip.changed ip 127.0.0.2 subnet 255.0.0.0 gateway 127.0.0.1 dns1 127.0.0.1");
            Core.NotifCallback("x call.status bt active");
            Core.NotifCallback("x sys.usb-aud-rx-status 1");
            Core.NotifCallback("x sys.usb-aud-tx-status 0");
            Core.NotifCallback("x bt.bt-connected 0");
            Core.EventCallback(3);
            Core.EventCallback(255);

            assertReceived("net.ip", "127.0.0.2");
            assertReceived("net.dns1", "127.0.0.1");
            assertReceived("net.dns2", "");
            assertReceived("net.gateway", "127.0.0.1");
            assertReceived("net.subnet", "255.0.0.0");
            assertReceived("call.status bt", "active");
            // The USB statuses 1 and 0 become open and closed, and bt-connected 0 becomes
            // disconnected. The two EventCallback calls together produce a single
            // internal-connection disconnect message.
            assertReceived("sys.usb-aud-rx-status", "open");
            assertReceived("sys.usb-aud-tx-status", "closed");
            assertReceived("bt.bt-connected", "disconnected");
            assertReceived("internal-connection", "disconnect");
        }

        [Fact]
        public void Shutdown_EndsTheReceiveLoopAndDetaches()
        {
            // Once shutdown is called, the receive loop ends with going-down, and the static
            // isConnected reports 0.
            mCore.shutdown();
            mShutDown = true;

            assertReceived("going-down", "");
            Assert.Equal(0, Core.isConnected());
        }

        [Fact]
        public void GetBlocking_Branches()
        {
            // An unknown property gives null instead of a message. call.status bt, which contains
            // a space, comes back whole with the value idle. A set of sys.bt-connected changes
            // what a get of bt.bt-connected returns: disconnected before, the address and name
            // after.
            Assert.Null(mCore.getBlocking(new CoreMessage("sys.no-such-setting", "")));
            CoreMessage call = mCore.getBlocking(new CoreMessage("call.status bt", ""));
            Assert.Equal("call.status bt = idle", call.getProperty() + " = " + call.getValue());
            Assert.Equal("disconnected", mCore.getBlocking(new CoreMessage("bt.bt-connected", "")).getValue());
            mCore.setBlocking(new CoreMessage("sys.bt-connected", "02:00:00:00:00:09 Phone"));
            Assert.Equal("02:00:00:00:00:09 Phone", mCore.getBlocking(new CoreMessage("bt.bt-connected", "")).getValue());

            // The worker skips a get that failed and goes on with the next command.
            mCore.send(new CoreMessage("sys.no-such-setting", ""), false);
            mCore.send(new CoreMessage("ready", ""), false);
            assertReceived("ready", "");
        }

        [Fact]
        public void SetBlocking_Branches()
        {
            // A bt-name containing a space is sent in quotes. cam.camera-hue.extra is read back as
            // cam.camera-hue. restart base has no dot, so it is logged as "set restart base" and
            // its value is left out.
            mCore.setBlocking(new CoreMessage("bt.bt-name", "Phone Room"));
            mCore.setBlocking(new CoreMessage("cam.camera-hue.extra", "4"));
            mCore.setBlocking(new CoreMessage("restart base", "ignored"));

            Assert.Equal("Phone Room", mCore.getBlocking(new CoreMessage("bt.bt-name", "")).getValue());
            Assert.Equal("4", mCore.getBlocking(new CoreMessage("cam.camera-hue", "")).getValue());
            string log = downloadDeviceLog();
            Assert.Contains("set bt-name \"Phone Room\"\n", log);
            Assert.Contains("set restart base\n", log);
        }

        [Fact]
        public void NotifCallback_JoinsTheValueWords()
        {
            // The words after the property make up the value, and the double space is kept. A line
            // with no value gives an empty value, and bt-connected 1 stays 1, whereas 0 turns into
            // disconnected.
            Core.NotifCallback("x bt.bt-name Room  A");
            Core.NotifCallback("x sys.base-ver");
            Core.NotifCallback("x bt.bt-connected 1");

            assertReceived("bt.bt-name", "Room  A");
            assertReceived("sys.base-ver", "");
            assertReceived("bt.bt-connected", "1");
        }
    }
}
