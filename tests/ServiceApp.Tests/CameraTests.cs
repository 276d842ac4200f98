/*
 * Tests drive Camera over a CameraControl like the one in the window's preview, with the video
 * devices taken from the environment variable that the stub's CameraChoice reads. Each test plugs
 * in a device list before it calls StartCamera, then checks both the preview state on mControl and
 * the pan, tilt and zoom that Camera reads back. The stub keeps one simulated camera per device
 * name in a static table for the life of the process, so settings made in one test stay on that
 * name in later tests.
 */
using System;
using Camera_NET;
using Service;
using Xunit;

namespace ServiceApp.Tests
{
    // The camera job as MainWindow runs it: Camera over the CameraControl of the window's preview.
    public class CameraTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so mControl already exists when
        /// Camera is built over it.
        /// </summary>
        private readonly CameraControl mControl = new CameraControl();
        private readonly Camera mCamera;

        public CameraTests()
        {
            mCamera = new Camera(mControl);
        }

        public void Dispose()
        {
            // xUnit makes a new instance for each test and disposes it afterwards, so clearing the
            // variable here means no test inherits another test's devices.
            Environment.SetEnvironmentVariable(CameraChoice.DEVICES_SETTING, null);
        }

        private static void plugIn(string devices)
        {
            Environment.SetEnvironmentVariable(CameraChoice.DEVICES_SETTING, devices);
        }

        [Fact]
        public void StartCamera_OpensThePreviewAndDrivesPanTiltZoom()
        {
            plugIn("Webcam,CS-700 Video");

            // With the second entry present, StartCamera(false) returns 1 and opens the preview.
            // The zoom limits 100, 400 and 10 are the stub's zoom range, reported through
            // GetRange.
            Assert.Equal(1, mCamera.StartCamera(false));
            Assert.True(mControl.CameraCreated);
            Assert.True(mCamera.isCameraRunning());
            Assert.Equal(1, mCamera.IsCameraAvailable());
            Assert.Equal(100, mCamera.getZoomMin());
            Assert.Equal(400, mCamera.getZoomMax());
            Assert.Equal(10, mCamera.getZoomSteppingDelta());

            mCamera.setPan(30);
            mCamera.setTilt(-20);
            mCamera.setZoom(250);
            Assert.Equal(30, mCamera.getPan());
            Assert.Equal(-20, mCamera.getTilt());
            Assert.Equal(250, mCamera.getZoom());

            // Pan 0, tilt 0 and zoom 100 are the stub's default values.
            mCamera.setPtzDefault();
            Assert.Equal(0, mCamera.getPan());
            Assert.Equal(0, mCamera.getTilt());
            Assert.Equal(100, mCamera.getZoom());
            // The same values again move the camera back from its defaults.
            mCamera.setPan(30);
            mCamera.setTilt(-20);
            mCamera.setZoom(250);
            Assert.Equal(30, mCamera.getPan());
            Assert.Equal(-20, mCamera.getTilt());
            Assert.Equal(250, mCamera.getZoom());

            // Only the preview closes: CameraCreated turns false, but isCameraRunning stays true
            // until StopCamera.
            mCamera.CloseCameraStream();
            Assert.False(mControl.CameraCreated);
            Assert.True(mCamera.isCameraRunning());

            mCamera.StopCamera(true);
            Assert.False(mCamera.isCameraRunning());
        }

        [Fact]
        public void StartCamera_WithoutTheDevice_ReturnsZeroAndTheDefaultZoomRange()
        {
            plugIn("Webcam");

            // With only Webcam listed, StartCamera returns 0 and the zoom range falls back to 1 to
            // 400. A setPan here leaves getPan at 0.
            Assert.Equal(0, mCamera.StartCamera(false));
            Assert.Equal(0, mCamera.IsCameraAvailable());
            Assert.False(mCamera.isCameraRunning());
            Assert.False(mCamera.isCameraControlConnected());
            Assert.Equal(1, mCamera.getZoomMin());
            Assert.Equal(400, mCamera.getZoomMax());
            mCamera.setPan(30);
            Assert.Equal(0, mCamera.getPan());
        }

        [Fact]
        public void StartCamera_WhileTheDeviceStreams_OpensNoPreviewButKeepsControl()
        {
            plugIn("CS-700");

            // StartCamera(true) returns 0 and opens no preview, yet camera control is connected,
            // so a tilt of 45, inside the stub's range of -90 to 90, is set and read back.
            Assert.Equal(0, mCamera.StartCamera(true));
            Assert.False(mControl.CameraCreated);
            Assert.True(mCamera.isCameraControlConnected());

            mCamera.setTilt(45);
            Assert.Equal(45, mCamera.getTilt());
        }
    }
}
