// Stand-in for the Nikon SDK wrapper and the tethered camera, a device driven through native
// Windows drivers (Type0006.md3, Type0014.md3, Type0022.md3) that these machines lack. It only
// lets the program run: the camera is attached to the module named by the environment variable
// NIKON_CAMERA_MODULE (Type0006.md3 when unset), settings are stored as they are set, and a capture
// delivers a plain 640x480 mid-grey JPEG frame. Events come on background threads. When
// NIKON_CAMERA_OUT_OF_FOCUS is set, the camera never reports that it has focused.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace Nikon
{
    public delegate void DeviceAddedDelegate(NikonManager sender, NikonDevice device);
    public delegate void ImageReadyDelegate(NikonDevice sender, NikonImage image);
    public delegate void CaptureCompleteDelegate(NikonDevice sender, int data);
    public delegate void ThumbnailReadyDelegate(NikonDevice sender, NikonThumbnail thumbnail);

    public enum eNkMAIDCapability
    {
        kNkMAIDCapability_Focusresult,
        kNkMAIDCapability_AfDrive,
        kNkMAIDCapability_MF,
        kNkMAIDCapability_WB,
        kNkMAIDCapability_Aperture,
        kNkMAIDCapability_DeleteAfterDownload,
        kNkMAIDCapability_FocusArea,
        kNkMAIDCapability_StepValue,
        kNkMAIDCapability_OperationMode
    }

    public class NikonException : Exception
    {
        public NikonException(string message) : base(message) { }
    }

    public class NikonEnum
    {
        public int Index { get; set; }
    }

    public class NikonImage
    {
        public byte[] Buffer { get; set; }
    }

    public class NikonThumbnail
    {
    }

    public class NikonManager
    {
        NikonDevice device;

        public event DeviceAddedDelegate DeviceAdded;

        public NikonManager(string module)
        {
            if (module != (Environment.GetEnvironmentVariable("NIKON_CAMERA_MODULE") ?? "Type0006.md3"))
            {
                return;
            }
            device = new NikonDevice();
            NikonDevice.later(device, () => DeviceAdded?.Invoke(this, device));
        }

        public void Shutdown()
        {
            if (device != null)
            {
                device.shutDown = true;
            }
        }
    }

    public class NikonDevice
    {
        readonly Dictionary<eNkMAIDCapability, object> values = new Dictionary<eNkMAIDCapability, object>();
        internal bool shutDown;

        public event ImageReadyDelegate ImageReady;
        public event CaptureCompleteDelegate CaptureComplete;
#pragma warning disable 67 // a thumbnail is never sent
        public event ThumbnailReadyDelegate ThumbnailReady;
#pragma warning restore 67

        public bool LiveViewEnabled { get; set; }

        public void Set(eNkMAIDCapability cap, object value)
        {
            lock (values) values[cap] = value;
        }

        /// <summary>
        /// What was set, 0u when nothing; the focus result reads 16 (focused) while live view is on,
        /// unless the camera is out of focus.
        /// </summary>
        public object Get(eNkMAIDCapability cap)
        {
            if (cap == eNkMAIDCapability.kNkMAIDCapability_Focusresult && LiveViewEnabled
                && Environment.GetEnvironmentVariable("NIKON_CAMERA_OUT_OF_FOCUS") == null)
            {
                return 16u;
            }
            lock (values) return values.TryGetValue(cap, out object value) ? value : 0u;
        }

        public NikonEnum GetEnum(eNkMAIDCapability cap)
        {
            return Get(cap) as NikonEnum ?? new NikonEnum();
        }

        public void Capture()
        {
            later(this, () =>
            {
                using (Bitmap frame = new Bitmap(640, 480))
                using (MemoryStream jpeg = new MemoryStream())
                {
                    using (Graphics g = Graphics.FromImage(frame)) g.Clear(Color.Gray);
                    frame.Save(jpeg, ImageFormat.Jpeg);
                    ImageReady?.Invoke(this, new NikonImage { Buffer = jpeg.ToArray() });
                }
                CaptureComplete?.Invoke(this, 0);
            });
        }

        /// <summary>
        /// Runs an event about 100 ms later on a background thread, unless the device was shut down
        /// by then; a handler's exception is printed.
        /// </summary>
        internal static void later(NikonDevice device, Action raise)
        {
            new Thread(() =>
            {
                Thread.Sleep(100);
                try
                {
                    if (!device.shutDown) raise();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + ex.StackTrace);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
