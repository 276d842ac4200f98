/*
 * Finds one particular video capture device among the DirectShow devices by name, shows its
 * preview through a Camera_NET CameraControl, and opens the same device a second time in its own
 * filter graph to reach its IAMCameraControl interface for pan, tilt and zoom. StartCamera has to
 * run first, because it sets mCamDevice and mIcc. Until then, and after disconnectCameraControl or
 * a failed first read, the PTZ getters return fixed fallbacks and the setters do nothing. mZoom,
 * mPan and mTilt hold the last value written or first read, so a setter skips the device call when
 * the value has not changed.
 */
using System;
using System.Windows;
using DirectShowLib;
using Camera_NET;

namespace Service
{
    class Camera
    {
        /// <summary>
        /// Preview surface supplied by the caller; only SetCamera and CloseCamera are called on it.
        /// </summary>
        private CameraControl mCameraControl;
        /// <summary>
        /// Device chosen by StartCamera; isCameraRunning reports whether it is non-null, and
        /// StopCamera or a throwing CloseCameraStream clears it.
        /// </summary>
        private DsDevice mCamDevice;

        /// <summary>
        /// Null whenever camera control is unavailable; every PTZ method checks it before touching
        /// the device.
        /// </summary>
        private IAMCameraControl mIcc;
        /// <summary>
        /// The getters read the device directly and never update these caches, so a change made
        /// outside this class can leave a setter wrongly skipping its write.
        /// </summary>
        private int mZoom;
        private int mPan;
        private int mTilt;

        public Camera(CameraControl control)
        {
            mCameraControl = control;
        }

        public void setPan(int pan)
        {
            if (mIcc == null)
                return;
            // With the cache at 0, setPan(0) sends nothing, while setPan(5) writes 5 in manual
            // mode and then caches it.
            if (mPan != pan)
            {
                mIcc.Set(CameraControlProperty.Pan, pan, CameraControlFlags.Manual);
                mPan = pan;
            }
        }

        public void setTilt(int tilt)
        {
            if (mIcc == null)
                return;
            if (mTilt != tilt)
            {
                mIcc.Set(CameraControlProperty.Tilt, tilt, CameraControlFlags.Manual);
                mTilt = tilt;
            }
        }

        public void setZoom(int zoom)
        {
            if (mIcc == null)
                return;
            if (mZoom != zoom)
            {
                mIcc.Set(CameraControlProperty.Zoom, zoom, CameraControlFlags.Manual);
                mZoom = zoom;
            }
        }
        
        /// <summary>
        /// Returns the live device value rather than the cache, or 0 when there is no control
        /// interface.
        /// </summary>
        public int getPan()
        {
            if (mIcc == null)
                return 0;
            int val;
            CameraControlFlags flg;
            mIcc.Get(CameraControlProperty.Pan, out val, out flg);
            return val;
        }

        public int getTilt()
        {
            if (mIcc == null)
                return 0;
            int val;
            CameraControlFlags flg;
            mIcc.Get(CameraControlProperty.Tilt, out val, out flg);
            return val;
        }

        public int getZoom()
        {
            if (mIcc == null)
                return 0;
            int val;
            CameraControlFlags flg;
            mIcc.Get(CameraControlProperty.Zoom, out val, out flg);
            return val;
        }

        /// <summary>
        /// Without a control interface the zoom range falls back to 1 through 400 in steps of 1, so
        /// callers still get usable bounds.
        /// </summary>
        public int getZoomMin()
        {
            if (mIcc == null)
                return 1;
            int min, max, step, defv;
            CameraControlFlags flg;
            mIcc.GetRange(CameraControlProperty.Zoom, out min, out max, out step, out defv, out flg);
            return min;
        }

        public int getZoomMax()
        {
            if (mIcc == null)
                return 400;
            int min, max, step, defv;
            CameraControlFlags flg;
            mIcc.GetRange(CameraControlProperty.Zoom, out min, out max, out step, out defv, out flg);
            return max;
        }

        public int getZoomSteppingDelta()
        {
            if (mIcc == null)
                return 1;
            int min, max, step, defv;
            CameraControlFlags flg;
            mIcc.GetRange(CameraControlProperty.Zoom, out min, out max, out step, out defv, out flg);
            return step;
        }

        /// <summary>
        /// Asks each axis for its default, writes the three defaults in manual mode, then refreshes
        /// the caches so later setters compare against the new positions.
        /// </summary>
        public void setPtzDefault()
        {
            if (mIcc == null)
                return;
            // min, max, step and flg are overwritten by each GetRange call; only the per-axis
            // default is kept.
            int min, max, step, panDef, tiltDef, zoomDef;
            CameraControlFlags flg;
            mIcc.GetRange(CameraControlProperty.Pan, out min, out max, out step, out panDef, out flg);
            mIcc.GetRange(CameraControlProperty.Tilt, out min, out max, out step, out tiltDef, out flg);
            mIcc.GetRange(CameraControlProperty.Zoom, out min, out max, out step, out zoomDef, out flg);
            mIcc.Set(CameraControlProperty.Pan, panDef, CameraControlFlags.Manual);
            mIcc.Set(CameraControlProperty.Tilt, tiltDef, CameraControlFlags.Manual);
            mIcc.Set(CameraControlProperty.Zoom, zoomDef, CameraControlFlags.Manual);
            mPan = panDef;
            mTilt = tiltDef;
            mZoom = zoomDef;
        }


        /// <summary>
        /// Returns 1 only when a matching device is found and the preview starts. The control
        /// interface is still opened for the first match even when the result is 0, and no further
        /// device is checked after that.
        /// </summary>
        public Int32 StartCamera(bool cameraIsStreaming)
        {
            Int32 ret = 0;
            // Every preview started here uses a fixed 640x360 resolution.
            Camera_NET.Resolution res = new Resolution(640, 360);

            CameraChoice cc = new CameraChoice();
            cc.UpdateDeviceList();
            for (Int32 i = 0; i < cc.Devices.Count; ++i)
            {
                String devName = cc.Devices[i].Name;
                // Two fixed device names are accepted; the first match in enumeration order is
                // used.
                if (devName.Equals("CS-700") || devName.Equals("CS-700 Video"))
                {
                    mCamDevice = cc.Devices[i];
                    if (mCamDevice != null)
                    {
                        ret = 1;
                        try
                        {
                            // If the device matched the first name and the caller reports it as
                            // already streaming, the preview is skipped and the result is 0.
                            // mCamDevice stays set, so isCameraRunning still returns true.
                            if(devName.Equals("CS-700") && cameraIsStreaming)
                                ret = 0;
                            else
                                mCameraControl.SetCamera(mCamDevice.Mon, res);
                        }
                        catch (Exception)
                        {
                            ret = 0;
                        }

                        // If the filter does not expose IAMCameraControl, mIcc is null and the
                        // first Get below throws. The catch then leaves PTZ disabled.
                        IFilterGraph2 tGraph = new FilterGraph() as IFilterGraph2;
                        IBaseFilter bFilter = null;
                        tGraph.AddSourceFilterForMoniker(cc.Devices[i].Mon, null, cc.Devices[i].Name, out bFilter);
                        mIcc = bFilter as IAMCameraControl;
                        try
                        {
                            CameraControlFlags flg;
                            // Seeds the caches from the device; a failure on any of the three
                            // reads disables PTZ entirely.
                            mIcc.Get(CameraControlProperty.Zoom, out mZoom, out flg);
                            mIcc.Get(CameraControlProperty.Pan, out mPan, out flg);
                            mIcc.Get(CameraControlProperty.Tilt, out mTilt, out flg);
                        }
                        catch
                        {
                            mIcc = null;
                        }

                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Runs the same name search as StartCamera but opens nothing, returning 1 on a match and 0
        /// otherwise.
        /// </summary>
        public Int32 IsCameraAvailable()
        {
            Int32 ret = 0;

            CameraChoice cc = new CameraChoice();
            cc.UpdateDeviceList();
            for (Int32 i = 0; i < cc.Devices.Count; ++i)
            {
                String devName = cc.Devices[i].Name;
                if (devName.Equals("CS-700") || devName.Equals("CS-700 Video"))
                {
                    DsDevice camDev = cc.Devices[i];
                    if (camDev != null)
                    {
                        ret = 1;
                        break;
                    }
                    break;
                }
            }
            return ret;
        }


        /// <summary>
        /// Drops only the PTZ interface; the preview and mCamDevice are untouched, so
        /// isCameraRunning keeps returning true.
        /// </summary>
        public void disconnectCameraControl()
        {
            mIcc = null;
        }

        public bool isCameraControlConnected()
        {
            return (mIcc != null);
        }

        public bool isCameraRunning()
        {
            return (mCamDevice != null);
        }

        /// <summary>
        /// With cameraPreview false the device is only forgotten and the preview surface is left as
        /// it is.
        /// </summary>
        public void StopCamera(bool cameraPreview)
        {
            if (mCamDevice != null)
            {
                if(cameraPreview)
                    mCameraControl.CloseCamera();
                mCamDevice = null;
            }
        }

        /// <summary>
        /// Rebinds the preview to the same device with a null resolution. The device reference
        /// survives on success and is cleared only when SetCamera throws.
        /// </summary>
        public void CloseCameraStream()
        {
            if (mCamDevice != null)
            {
                try
                {
                    mCameraControl.SetCamera(mCamDevice.Mon, (Resolution)null);
                }
                catch (Exception)
                {
                    mCamDevice = null;
                }
            }
        }
    }
}
