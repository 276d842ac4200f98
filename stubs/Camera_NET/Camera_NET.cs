// Stand-in for the camera libraries DirectShowLib and Camera_NET, and through them for the PC's video
// capture devices, which cannot be had here. It holds only the members that Camera.cs and MainWindow
// use. The devices present are named, comma-separated, in the environment variable
// SERVICEAPP_VIDEO_DEVICES (unset means none); each is a simulated camera with pan, tilt and zoom.
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace DirectShowLib
{
    public enum CameraControlProperty
    {
        Pan = 0,
        Tilt = 1,
        Zoom = 3
    }

    [Flags]
    public enum CameraControlFlags
    {
        None = 0,
        Manual = 2
    }

    public interface IBaseFilter
    {
    }

    public interface IAMCameraControl
    {
        int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags flags);
        int Set(CameraControlProperty property, int value, CameraControlFlags flags);
        int Get(CameraControlProperty property, out int value, out CameraControlFlags flags);
    }

    public interface IFilterGraph2
    {
        int AddSourceFilterForMoniker(SimulatedCamera moniker, object bindContext, string filterName, out IBaseFilter filter);
    }

    /// <summary>
    /// A simulated video capture device. Its camera control keeps each value within the range that
    /// GetRange reports, and refuses a value outside it as DirectShow does.
    /// </summary>
    public class SimulatedCamera : IBaseFilter, IAMCameraControl
    {
        public const int E_INVALIDARG = unchecked((int)0x80070057);

        // min, max, stepping delta and default for pan, tilt and zoom
        private static readonly Dictionary<CameraControlProperty, int[]> mRanges = new Dictionary<CameraControlProperty, int[]>
        {
            { CameraControlProperty.Pan, new int[] { -180, 180, 1, 0 } },
            { CameraControlProperty.Tilt, new int[] { -90, 90, 1, 0 } },
            { CameraControlProperty.Zoom, new int[] { 100, 400, 10, 100 } }
        };
        private readonly Dictionary<CameraControlProperty, int> mValues = new Dictionary<CameraControlProperty, int>();

        public SimulatedCamera()
        {
            foreach (KeyValuePair<CameraControlProperty, int[]> range in mRanges)
            {
                mValues[range.Key] = range.Value[3];
            }
        }

        public int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags flags)
        {
            int[] range = mRanges[property];
            min = range[0];
            max = range[1];
            steppingDelta = range[2];
            defaultValue = range[3];
            flags = CameraControlFlags.Manual;
            return 0;
        }

        public int Set(CameraControlProperty property, int value, CameraControlFlags flags)
        {
            int[] range = mRanges[property];
            if (value < range[0] || value > range[1])
            {
                return E_INVALIDARG;
            }
            mValues[property] = value;
            return 0;
        }

        public int Get(CameraControlProperty property, out int value, out CameraControlFlags flags)
        {
            value = mValues[property];
            flags = CameraControlFlags.Manual;
            return 0;
        }
    }

    public class DsDevice
    {
        public DsDevice(string name, SimulatedCamera camera)
        {
            Name = name;
            Mon = camera;
        }

        public string Name { get; private set; }

        public SimulatedCamera Mon { get; private set; }
    }

    public class FilterGraph : IFilterGraph2
    {
        public int AddSourceFilterForMoniker(SimulatedCamera moniker, object bindContext, string filterName, out IBaseFilter filter)
        {
            filter = moniker;
            return 0;
        }
    }
}

namespace Camera_NET
{
    using DirectShowLib;

    public class Resolution
    {
        public Resolution(int width, int height)
        {
        }
    }

    public class CameraChoice
    {
        public const string DEVICES_SETTING = "SERVICEAPP_VIDEO_DEVICES";

        // A device keeps its camera settings for as long as the process runs, as a real one does.
        private static readonly Dictionary<string, SimulatedCamera> mCameras = new Dictionary<string, SimulatedCamera>();

        public List<DsDevice> Devices { get; } = new List<DsDevice>();

        public void UpdateDeviceList()
        {
            Devices.Clear();
            string names = Environment.GetEnvironmentVariable(DEVICES_SETTING) ?? "";
            foreach (string entry in names.Split(','))
            {
                string name = entry.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                lock (mCameras)
                {
                    if (!mCameras.ContainsKey(name))
                    {
                        mCameras[name] = new SimulatedCamera();
                    }
                    Devices.Add(new DsDevice(name, mCameras[name]));
                }
            }
        }
    }

    /// <summary>
    /// The preview of one device: SetCamera opens it at a resolution, and SetCamera with a null
    /// resolution or CloseCamera closes it.
    /// </summary>
    public class CameraControl
    {
        private Resolution mResolution;

        public bool CameraCreated
        {
            get { return mResolution != null; }
        }

        public void SetCamera(SimulatedCamera moniker, Resolution resolution)
        {
            mResolution = resolution;
        }

        public void CloseCamera()
        {
            mResolution = null;
        }
    }
}

namespace Camera_NET.Public
{
    public class CameraControlWpf : UserControl
    {
        public Camera_NET.CameraControl CameraControl { get; } = new Camera_NET.CameraControl();
    }
}
