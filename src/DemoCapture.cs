/*
 * Drives a Nikon camera through the Nikon wrapper. Init reads tuning values from .ini files beside
 * the executable, starts three NikonManager drivers, blocks until one of them reports a device,
 * and then hooks the image handler and sets camera options. capture or captureAndSplit then stores
 * the target file names in fields and triggers the shutter. The ImageReady handler reads those
 * fields, decodes the buffer, rotates and crops the picture, and writes it with a thumbnail into a
 * sibling _nail directory. The nailok flag is the hand-off: capture clears it and polls for up to
 * 5 seconds, and the handler sets it once its files are written.
 */
using Nikon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using DllTools;
using DllImageUtil;
using DllNikonImageUtil;

namespace demo_capture
{
    /// <summary>
    /// Holds one camera connection and the per-picture state that capture, captureAndSplit and the
    /// image handler share through fields. Init must run before any capture, because _device is set
    /// only there.
    /// </summary>
    public class DemoCapture
    {
        /// <summary>
        /// Signaled by whichever DeviceAdded handler stores the first device, and Init blocks on
        /// it. As an AutoResetEvent, one Set releases one WaitOne and then resets itself.
        /// </summary>
        AutoResetEvent _waitForDevice = new AutoResetEvent(false);
        /// <summary>
        /// Null until a DeviceAdded handler assigns it. The handlers assign only while it is null,
        /// so the first reported camera is kept. Init clears it before creating new managers.
        /// </summary>
        public NikonDevice _device;

        /// <summary>
        /// Target path of the next single capture. capture sets it and the image handler reads it
        /// when the picture arrives.
        /// </summary>
        string saveFileName;
        /// <summary>
        /// Thumbnail path that genThumbNailFileName derives from saveFileName.
        /// </summary>
        string saveFileName_nail;
        /// <summary>
        /// Target paths of the two halves in split mode, set by captureAndSplit.
        /// </summary>
        string saveFileName1;
        string saveFileName2;
        /// <summary>
        /// Divisor used to shrink images into thumbnails. Init overwrites it from
        /// thumbDetailStep.ini and falls back to 30.
        /// </summary>
        public int thumbDetailStep = 30;
        /// <summary>
        /// Chooses the handler's branch: true makes it cut the picture into the r1 and r2 halves.
        /// captureAndSplit sets it, and both capture and the end of the split branch clear it.
        /// </summary>
        bool splitFile = false;
        /// <summary>
        /// When true, the handler narrows each cropped image further, to the range that
        /// getBookRange finds.
        /// </summary>
        public bool autoCut = false;
        /// <summary>
        /// capture sets this on timeout and on any capture exception except _OutOfFocus. Nothing in
        /// this class sets it back to false.
        /// </summary>
        public bool needRestart = false;
        public string typeFn;
        /// <summary>
        /// Fixed crop area for single captures, in pixels of the rotated picture. A Width of 0 or
        /// less keeps the whole picture.
        /// </summary>
        public Rectangle cutRect = new Rectangle(0, 0, 0, 0);
        /// <summary>
        /// Passed to getBookRange. Init reads it from edgeWidth.ini and keeps 150 if the text does
        /// not parse.
        /// </summary>
        public int edgeWidth = 150;
        /// <summary>
        /// Cached aperture index. The initial 10 is only stored here; it reaches the camera only
        /// when the aperture setter runs.
        /// </summary>
        int _aperture = 10;

        int _wbmode;
        int _shutterSpeed = 44;
        public bool drawTestImage = false;

        /// <summary>
        /// Writes the white-balance list index to the camera when a device is connected. The cached
        /// value is updated only after the camera write succeeds, so a failed write leaves the
        /// getter returning the old index. With no device, only the cached value changes.
        /// </summary>
        public int wbMode
        {
            get
            {
                return _wbmode;
            }
            set
            {
                try
                {
                    if (_device != null)
                    {
                        NikonEnum wb = _device.GetEnum(eNkMAIDCapability.kNkMAIDCapability_WB);
                        wb.Index = value;
                        _device.Set(eNkMAIDCapability.kNkMAIDCapability_WB, wb);
                    }
                    _wbmode = value;
                }
                catch (Exception ex) { Console.WriteLine(ex.Message + ex.StackTrace); }
            }
        }

        /// <summary>
        /// Same pattern as wbMode, applied to the aperture list index.
        /// </summary>
        public int aperture
        {
            get
            {
                return _aperture;
            }
            set
            {
                try
                {
                    if (_device != null)
                    {
                        NikonEnum aperture1 = _device.GetEnum(eNkMAIDCapability.kNkMAIDCapability_Aperture);
                        aperture1.Index = value;
                        _device.Set(eNkMAIDCapability.kNkMAIDCapability_Aperture, aperture1);
                    }
                    _aperture = value;
                }
                catch (Exception ex)
                {
                     Console.WriteLine(ex.Message + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Only stores the value. Unlike wbMode and aperture, nothing is sent to the camera here.
        /// </summary>
        public int shutterSpeed
        {
            get
            {
                return _shutterSpeed;
            }
            set
            {
                _shutterSpeed = value;
            }
        }
        /// <summary>
        /// Completion flag shared by capture's wait loop and the image handler. Code that must set
        /// it to false writes this field directly.
        /// </summary>
        bool _nailok = false;

        /// <summary>
        /// Setting true logs a timestamp. Setting false stores false and then throws, so false can
        /// be written without an exception only through _nailok.
        /// </summary>
        public bool nailok
        {
            get
            {
                return _nailok;
            }
            set
            {
                _nailok = value;
                if (!_nailok)
                {
                    Console.WriteLine("why?who ");
                    
                    throw new Exception("who set nail ok  false?");
                }
                Console.WriteLine("have set nail ok =========================== true " + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
            }
        }

        /// <summary>
        /// Logs the text, parses it as a decimal integer and rethrows any parse error.
        /// Convert.ToInt32 gives 0 for a null string and throws FormatException for an empty or
        /// non-numeric one.
        /// </summary>
        public static int ToMyInt32(string str)
        {
            Console.WriteLine("str:" + str);
            try
            {
                return Convert.ToInt32(str);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + ex.StackTrace);
                throw ex;
            }
        }

        /// <summary>
        /// Loads the settings, connects the camera and configures it. It blocks with no timeout
        /// until a camera is reported. Only NikonException is caught here; other exceptions leave
        /// the method.
        /// </summary>
        public void Init()
        {
            try
            {
                try
                {
                    // The default is set first, so a missing or unparsable file leaves 30.
                    thumbDetailStep = 30;
                    string thumbValueFn = Application.StartupPath + "/thumbDetailStep.ini";
                    string thumbValueCount = DllFile.DllFile.loadText(thumbValueFn);
                    thumbDetailStep = Convert.ToInt32(thumbValueCount);
                }
                catch
                {
                    thumbDetailStep = 30;
                }

                try
                {
                    // On failure this keeps 200, not the field initializer of 170.
                    backColorDistance = 200;
                    string backColorDistanceFn = Application.StartupPath + "/backColorDistance.ini";
                    string backColorDistanceTxt = DllFile.DllFile.loadText(backColorDistanceFn);
                    backColorDistance = Convert.ToInt32(backColorDistanceTxt);
                }
                catch
                {
                }

                // Marks no capture as pending before the camera is used.
                nailok = true;

                string drawTestImgFileName = Application.StartupPath + "/drawTestImg.ini";
                // Only the file's presence matters; its contents are not read. drawTestImage is
                // then passed to getBookRange for single captures.
                if (DllFile.DllFile.checkFileExists(drawTestImgFileName))
                {
                    drawTestImage = true;
                }

                string edgeWidthFn = Application.StartupPath + "/edgeWidth.ini";
                Console.WriteLine(edgeWidthFn);
                string strEdgeWidth = DllFile.DllFile.loadText(edgeWidthFn);
                Console.WriteLine( strEdgeWidth);
                // A parse failure is only logged, and edgeWidth keeps its previous value, which is
                // 150 on the first call.
                try
                {
                    edgeWidth = Convert.ToInt32(strEdgeWidth);
                }
                catch (Exception ex1)
                {
                    Console.WriteLine(ex1.Message + ex1.StackTrace);
                }

                #region edge
                string edgeCountVFn = Application.StartupPath + "/edgeCountV.ini";
                // This value is read and logged; nothing below uses it.
                string strEdgeCountV = DllFile.DllFile.loadText(edgeCountVFn);
                Console.WriteLine("strEdgeCountV:" + strEdgeCountV);
                #endregion

                string rotateFn = Application.StartupPath + "/rotate.ini";

                string cutCompressLevelFn = Application.StartupPath + "/cutCompressLevel.ini";
                string cutCompressLevelTxt = DllFile.DllFile.loadText(cutCompressLevelFn);
                Console.WriteLine("cutCompressLevel:" + cutCompressLevelTxt);
                // No guard here: a non-numeric value throws, and since that is not a
                // NikonException it leaves Init before any manager is created.
                cutCompressLevel = Convert.ToInt32(cutCompressLevelTxt);

                string rotateStr = DllFile.DllFile.loadText(rotateFn);
                Console.WriteLine("rotateStr");
                // Only 90, 180 and 270 have an effect in the image handler; any other value leaves
                // the picture unrotated.
                rotate = ToMyInt32( rotateStr);

                #region manager
                // Earlier managers are shut down before new ones are created, so that calling Init
                // again to restart does not leave duplicate drivers holding the camera. The earlier
                // device is dropped too, so that the next DeviceAdded is kept and ends the wait.
                try
                {
                    if (manager != null)
                    {
                        manager.Shutdown();
                    }
                }
                catch { }

                try
                {
                    if (manager1 != null)
                    {
                        manager1.Shutdown();
                    }
                }
                catch {}

                try
                {
                    if (manager2 != null)
                    {
                        manager2.Shutdown();
                    }
                }
                catch {}

                _device = null;
                // Each manager loads one driver module. Whichever one sees a camera first supplies
                // _device through its handler.
                manager = new NikonManager("Type0006.md3");
                manager.DeviceAdded +=new DeviceAddedDelegate(manager_DeviceAdded_0006);

                manager1 = new NikonManager("Type0014.md3");
                manager1.DeviceAdded += new DeviceAddedDelegate(manager_DeviceAdded_0014);

                manager2 = new NikonManager("Type0022.md3");
                manager2.DeviceAdded += new DeviceAddedDelegate(manager_DeviceAdded_0022);
                #endregion

                Console.WriteLine("begin wait one device");

                // Blocks with no timeout until a DeviceAdded handler signals. If no camera is ever
                // reported, Init never returns.
                _waitForDevice.WaitOne();

                Console.WriteLine("WaitOne device ok");

                
                // The handlers are attached only after the wait, because _device is null until
                // then.
                _device.ImageReady += new ImageReadyDelegate(_device_ImageReady_thumbnail);

                _device.CaptureComplete += new CaptureCompleteDelegate(_device_CaptureComplete);

                _device.ThumbnailReady += new ThumbnailReadyDelegate(_device_ThumbnailReady);
                
                
                // Asks the camera to delete each picture once it has been transferred. capture
                // sets this again after a _NoMedia error.
                _device.Set(eNkMAIDCapability.kNkMAIDCapability_DeleteAfterDownload,
                    1u
                );

                // Selects entry 2 of the camera's focus-area list.
                NikonEnum focusmethod = _device.GetEnum(eNkMAIDCapability.kNkMAIDCapability_FocusArea);
                focusmethod.Index = 2;
                _device.Set(eNkMAIDCapability.kNkMAIDCapability_FocusArea, focusmethod);

                // StepValue is set to 0 only for the 0006 and 0014 drivers, judged by typeFn.
                // Every DeviceAdded handler overwrites typeFn, even when _device is already held.
                if (typeFn.IndexOf("0014") >= 0 || (typeFn.IndexOf("0006")>=0))
                {
                    _device.Set(eNkMAIDCapability.kNkMAIDCapability_StepValue,
                    0u
                );
                }

                // Pauses for one second after configuration before returning.
                Thread.Sleep(1000);
                System.Console.WriteLine("begin capture");
            }
            catch (NikonException ex)
            {
                System.Console.WriteLine("err happened:" + ex.Message + ex.StackTrace);
            }
        }

        void _device_ThumbnailReady(NikonDevice sender, NikonThumbnail thumbnail)
        {
        }

        private string genThumbNailFileName_bak(string fileName)
        {
            // Replaces the last four characters, so a/p1.jpg becomes a/p1_nail.jpg. A name shorter
            // than four characters throws.
            return fileName.Substring(0, fileName.Length - 4) + "_nail.jpg";
        }

        /// <summary>
        /// Places the thumbnail in a sibling directory by dropping the last character of the
        /// directory string and appending _nail/. Example: if getDir returns out/book/ for
        /// out/book/p1.jpg, the result is out/book_nail/ followed by the name from getSingleName.
        /// </summary>
        private string genThumbNailFileName(string fileName)
        {
            string r1 = DllPeonyString.getDir(fileName);
            r1 = r1.Substring(0, r1.Length - 1);
            r1 += "_nail/";
            string singleName = DllPeonyString.getSingleName(fileName);
            return r1 + singleName;
        }

        /// <summary>
        /// Turns live view on, starts autofocus, and polls every 100 ms until AfDrive reports 16,
        /// for about 5 seconds at most. It then writes 1 and always turns live view off again,
        /// even if focusing fails.
        /// </summary>
        void liveViewFocus()
        {
            if (!_device.LiveViewEnabled)
            {
                _device.LiveViewEnabled = true;
            }
            try
            {
                _device.Set(eNkMAIDCapability.kNkMAIDCapability_AfDrive, 0u);
                uint focusState = (uint)_device.Get(eNkMAIDCapability.kNkMAIDCapability_AfDrive);
                System.Console.WriteLine("focus result:" + focusState);
                // Loop trace: polls passes the check with the values 0 to 49, so at most 50 sleeps
                // of 100 ms run. Whatever state is reached, AfDrive is then set to 1.
                int polls = 0;
                while (focusState != 16u && polls++ < 50)
                {
                    Thread.Sleep(100);
                    focusState = (uint)_device.Get(eNkMAIDCapability.kNkMAIDCapability_AfDrive);
                    System.Console.WriteLine("focus result :" + focusState);
                }
                _device.Set(eNkMAIDCapability.kNkMAIDCapability_AfDrive, 1u);
                System.Console.WriteLine("focus ok ");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message + ex.StackTrace);
            }

            _device.LiveViewEnabled = false;

        }


        /// <summary>
        /// Takes one picture and waits up to 5 seconds for the handler to write it to fileName and
        /// its thumbnail to the _nail path. Errors do not reach the caller; they are logged and
        /// reported through needRestart. The target names go into shared fields, so a second call
        /// made before the handler starts would redirect the first picture's files.
        /// </summary>
        public void capture(string fileName)
        {
            try
            {
                string dir = DllTools.DllPeonyString.getDir(fileName);
                // Creates the directory of the target file before shooting.
                DllFile.DllFile.mkDir(dir);

                saveFileName = fileName;
                saveFileName_nail = genThumbNailFileName(fileName);



                System.Console.WriteLine("begin capture picture" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

                // The flag is cleared through the field because assigning false through the
                // property throws. It is cleared before Capture(), so an image handler that
                // finishes quickly is not missed; a throw sets it back in the catch.
                _nailok = false;

                _device.Capture();

                Console.WriteLine("begin wait one " + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

                DateTime begint = DateTime.Now;
                TimeSpan usedt = DateTime.Now.Subtract(begint);

                // Polls every 1 ms. The 5-second limit is measured from just after Capture()
                // returns.
                while (!nailok && usedt.TotalSeconds<=5)
                {
                    System.Threading.Thread.Sleep(1);
                    usedt = DateTime.Now.Subtract(begint);
                }
                Console.WriteLine("finish wait one " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

                // On timeout, nailok is set back to true so the next capture starts from a
                // finished state, and needRestart is raised.
                if (!nailok)
                {
                    Console.WriteLine("wait take photo overtime");
                    Console.WriteLine("nailfail");

                    nailok = true;

                    needRestart = true;
                }

                // Split mode is cleared here, so every call to capture works as a single-page
                // capture even if an earlier split capture left the flag set.
                splitFile = false;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("capture failed!!!");
                System.Console.WriteLine(ex.Message + ex.StackTrace);


                System.Console.WriteLine("nailfail");
                System.Console.WriteLine("filefail");

                nailok = true;

                System.Console.WriteLine(ex.Message + ex.StackTrace);
                // The error type is found by searching the exception message for a substring. An
                // out-of-focus failure returns without setting needRestart.
                if (ex.Message.IndexOf("_OutOfFocus") >= 0)
                {
                    return;
                }

                if (ex.Message.IndexOf("_NoMedia") >= 0)
                {
                    // Deletion after download is requested again before a restart is flagged.
                    _device.Set(eNkMAIDCapability.kNkMAIDCapability_DeleteAfterDownload,
                        1u
                    );
                    needRestart = true;
                    return;
                }



                if (ex.Message.IndexOf("_FileRemoved") >= 0)
                {
                    if (_device != null)
                    {
                        // Switches the camera to entry 0 of its operation-mode list before
                        // flagging a restart.
                        NikonEnum mode = _device.GetEnum(eNkMAIDCapability.kNkMAIDCapability_OperationMode);
                        mode.Index = 0;
                        _device.Set(eNkMAIDCapability.kNkMAIDCapability_OperationMode, mode);
                    }

                    needRestart = true;
                    return;
                }

                // Any other error also flags a restart.
                needRestart = true;
                return;

            }
        }


        /// <summary>
        /// Takes one picture and has the handler cut it into the rectangles r1 and r2. The halves
        /// are saved to fn1 and fn2, with thumbnails in their _nail directories. The rectangles are
        /// in pixels of the picture after rotation.
        /// </summary>
        public void captureAndSplit(string fn1, string fn2, Rectangle r1, Rectangle r2)
        {

            this.saveFileName1 = fn1;
            this.saveFileName2 = fn2;
            this.r1 = r1;
            this.r2 = r2;
            

            splitFile = true;

            System.Console.WriteLine("begin capture picture"+System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

            // Unlike capture, this method does not wait for the image. nailok is set right away,
            // so the caller can continue while the handler is still processing the split.
            _device.Capture();
            nailok = true;
        }

        /// <summary>
        /// Reads EXIF tag 274 (Orientation) and returns true only when its first value byte is 6. A
        /// missing tag counts as 0 and gives false.
        /// </summary>
        private static bool needRectify(Image image)
        {
            bool r = false;

            byte propertyValue = 0;
            List<PropertyItem> orientationList = image.PropertyItems.Where(o => o.Id == 274).ToList();
            if (orientationList != null && orientationList.Count() > 0)
                propertyValue = orientationList[0].Value[0];
            if (propertyValue == 6)//90
            {
                r = true;
                return r;
            }

            return r;
        }

        /// <summary>
        /// Uses the same orientation test as needRectify, reports the result through tf, and
        /// returns the same Image object it was given.
        /// </summary>
        private static Image dealwith(Image image, out bool tf)
        {
            tf = false;

            byte propertyValue = 0;
            List<PropertyItem> orientationList = image.PropertyItems.Where(o => o.Id == 274).ToList();
            if (orientationList != null && orientationList.Count() > 0)
                propertyValue = orientationList[0].Value[0];
            if (propertyValue == 6)//90
            {
                tf = true;
                Console.WriteLine("image need correct");
                image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                image.RotateFlip(RotateFlipType.Rotate270FlipNone);
            }

            return image;
        }


        /// <summary>
        /// 只保存图片
        /// </summary>
        void _device_ImageReady_onlyGetRawImg(NikonDevice sender, NikonImage image)
        {
            // Writes the camera buffer unchanged to saveFileName, then sets nailok. It also
            // creates a temp folder under the startup path, but the picture is written to
            // saveFileName.
            System.Console.WriteLine("_device_ImageReady" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
            System.Console.WriteLine(saveFileName);
            System.Console.WriteLine("begin save file:" + saveFileName);
            string dir = Application.StartupPath + "/temp/";
            DllFile.DllFile.mkDir(dir);
            using (FileStream f2 = new FileStream(saveFileName, FileMode.Create, FileAccess.Write))
            {
                f2.Write(image.Buffer, 0, image.Buffer.Length);
                System.Console.WriteLine("image size:" + f2.Length);
            }

            System.Console.WriteLine("save file ok" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

            nailok = true;
            System.Console.WriteLine("fileok");

        }


        /// <summary>
        /// Divides every coordinate by the step using integer division. With step 30, (300, 600,
        /// 3000, 1500) becomes (10, 20, 100, 50). A step of 0 throws DivideByZeroException.
        /// </summary>
        Rectangle changeRectSize(Rectangle rect,int thumbDetailStep)
        {
            rect = new Rectangle(rect.Left / thumbDetailStep, rect.Top / thumbDetailStep,
              rect.Width / thumbDetailStep, rect.Height / thumbDetailStep);
            return rect;
        }

        /// <summary>
        /// Shrinks the bitmap by thumbDetailStep through changeImageSize_fast. Callers dispose the
        /// returned bitmap separately from the source.
        /// </summary>
        Bitmap genThumb(System.Drawing.Bitmap bmp)
        {
            System.Console.WriteLine("before gen thumbnail" + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

            Bitmap ret = DllImageUtil.ImageUtil.changeImageSize_fast(bmp, thumbDetailStep);
            System.Console.WriteLine("after gen thumbnail" + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
            return ret;
        }

        /// <summary>
        /// Returns a copy of the given region of src, made with Bitmap.Clone.
        /// </summary>
        static Bitmap img_tailor(Bitmap src, Rectangle range)
        {
            return src.Clone(range, System.Drawing.Imaging.PixelFormat.Undefined);
        }

        /// <summary>
        /// Runs when the camera delivers a picture. It decodes the buffer and applies the
        /// configured rotation. It then either crops and saves a single image with its thumbnail,
        /// or cuts and saves two halves. In both cases it sets nailok to release the wait in
        /// capture.
        /// </summary>
        void _device_ImageReady_thumbnail(NikonDevice sender, NikonImage image)
        {
            // File names are copied on entry, so a capture call that overwrites the fields while
            // this handler runs does not redirect its output.
            string fileName1 = saveFileName;
            string fileName2 = saveFileName1;
            string fileName3 = saveFileName2;
            string fileName1_nail = saveFileName_nail;

            #region prepare raw bitmap data
            System.Console.WriteLine("_device_ImageReady " + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
            System.Console.WriteLine(saveFileName);
            System.Console.WriteLine("begin save file:" + saveFileName);

            System.Console.WriteLine("bein stream to btimap" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
            System.IO.Stream imageStream = new System.IO.MemoryStream(image.Buffer);
            // The stream has to stay open while the bitmap is in use, because Image.FromStream
            // needs it for the image's lifetime. The two are disposed together at the end.
            System.Drawing.Bitmap img = (Bitmap)Image.FromStream(imageStream);

            string virtualFn = Application.StartupPath + "/virtual.jpg";
            // When virtual.jpg exists beside the executable, it replaces the camera picture for
            // all processing below.
            if (DllFile.DllFile.checkFileExists(virtualFn))
            {
                img.Dispose();
                img = (Bitmap)Image.FromFile(virtualFn);
            }

            System.Console.WriteLine("finish stream to btimap" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
            #endregion

            System.Console.WriteLine("-------------------begin deal with large image -------------------------------");

            System.Console.WriteLine("cutRect:" + cutRect);

            System.Console.WriteLine("rotate" + rotate);

            System.Console.WriteLine("before rotate " + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

            // Rotation happens before cropping, so cutRect, r1, r2 and bookRect are all in rotated
            // coordinates.
            if (rotate != 0)
            {
                if (rotate == 180)
                {
                    img = DllImageUtil.ImageUtil.KiRotate(img, RotateFlipType.Rotate180FlipNone);
                }
                else if (rotate == 90)
                {
                    img = DllImageUtil.ImageUtil.KiRotate(img, RotateFlipType.Rotate90FlipNone);
                }
                else if (rotate == 270)
                {
                    img = DllImageUtil.ImageUtil.KiRotate(img, RotateFlipType.Rotate270FlipNone);
                }
            }

            Console.WriteLine("after rotate " + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

            Console.WriteLine("width:" + img.Width + " height:" + img.Height);

            if (!splitFile)
            {


                Rectangle cutPos = new Rectangle(0, 0, img.Width, img.Height);
                if (cutRect.Width > 0)
                {
                    cutPos = new Rectangle(cutRect.Left, cutRect.Top,
                     cutRect.Width, cutRect.Height);
                }

                System.Console.WriteLine("cut position:" + cutPos.ToString());

                System.Console.WriteLine("before zip image:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

                Bitmap lbmp = null;
                Bitmap sbmp = null;
                // Cropping is skipped when cutPos covers the whole picture. In that case the
                // rotated image is saved directly and lbmp stays null.
                if ((cutPos.Width != img.Width) || (cutPos.Height != img.Height))
                {
                    System.Console.WriteLine("begin cut.....");
                    System.Console.WriteLine("auto cut:" + autoCut);

                    System.Console.WriteLine("begin cut ,rect:" + cutPos);

                    
                    #region 剪切图像
                    System.Console.WriteLine("begin cropping:" + System.DateTime.Now.ToString("yyyy-MMM-dd hh:mm:ss fff"));
                    if (autoCut)
                    {
                        Console.WriteLine("begin getBookRange:" + System.DateTime.Now.ToString("yyyy-MMM-dd hh:mm:ss fff"));

                        // bookRect is static and is computed only while its width is 0. The first
                        // auto-cut capture therefore searches the cropped picture, and every later
                        // one, in any instance, reuses that range.
                        if (bookRect.Width == 0)
                        {
                            Console.WriteLine("get bookRange,slow");
                            lbmp = DllImageUtil.ImageUtil.copyImage(img, cutPos);
                            bookRect = DllNikonImageUtil.ImageUtil.getBookRange(lbmp, drawTestImage,
                                  10,
                                  edgeWidth,
                                  200
                                  );
                            Bitmap cutImg = lbmp;
                            lbmp = DllImageUtil.ImageUtil.copyImage(cutImg, bookRect);
                            cutImg.Dispose();
                        }
                        else
                        {
                            Console.WriteLine("use old bookrange,fast");
                            // bookRect was found inside the cutPos crop, so it is shifted by the
                            // origin of cutPos to address the full picture. Example: cutPos at
                            // (100, 50) and bookRect (20, 30, 800, 600) copy (120, 80, 800, 600).
                            Rectangle realRect =
                                new Rectangle(cutPos.X + bookRect.X,
                        cutPos.Y + bookRect.Y,
                        bookRect.Width,
                        bookRect.Height
                        );
                            lbmp = DllImageUtil.ImageUtil.copyImage(img, realRect);
                        }

                        Console.WriteLine("bookRange:" + bookRect);

                        Console.WriteLine("finish getBookRange:" + System.DateTime.Now.ToString("yyyy-MMM-dd hh:mm:ss fff"));

                        Console.WriteLine("lbmp width :" + lbmp.Width);
                        Console.WriteLine("lbmp height :" + lbmp.Height);

                        Console.WriteLine("finish copy BookRange Image:" + System.DateTime.Now.ToString("yyyy-MMM-dd hh:mm:ss fff"));
                    }
                    else
                    {
                        Console.WriteLine("no auto cut");
                        lbmp = DllImageUtil.ImageUtil.copyImage(img, cutPos);
                    }

                    System.Console.WriteLine("finish cropping:" + System.DateTime.Now.ToString("yyyy-MMM-dd hh:mm:ss fff"));
                    #endregion

                    System.Console.WriteLine("before save " + System.DateTime.Now.ToString("yyyy-MMM-dd hh:mm:ss fff"));
                    // Saved at cutCompressLevel, which Init reads from cutCompressLevel.ini. The
                    // split branch uses a fixed 70 instead.
                    DllImageUtil.ImageUtil.zipBitmap(lbmp, fileName1, cutCompressLevel);
                    System.Console.WriteLine("finish save " + System.DateTime.Now.ToString("yyyy-MMM-dd hh:mm:ss fff"));

                    System.Console.WriteLine("begin gen thumb:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
                    sbmp = genThumb(lbmp);
                    System.Console.WriteLine("after gen thumb:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
                    sbmp.Save(fileName1_nail);
                    System.Console.WriteLine("after save thumb:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

                    System.Console.WriteLine("nailok");

                    // Signals the waiting capture call once both the image and the thumbnail have
                    // been saved.
                    nailok = true;
                }
                else
                {
                    System.Console.WriteLine("no cut.....");

                    DllImageUtil.ImageUtil.zipBitmap(img, fileName1, cutCompressLevel); System.Console.WriteLine("begin gen thumb:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
                    sbmp = genThumb(img);
                    System.Console.WriteLine("after gen thumb:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
                    sbmp.Save(fileName1_nail);
                    System.Console.WriteLine("after save thumb:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

                    System.Console.WriteLine("nailok");

                    nailok = true;
                }
                System.Console.WriteLine("save file to bmp ,then change name to jpg");

                System.Console.WriteLine("after save image:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
                System.Console.WriteLine(" save file ok,fileName:" + saveFileName);

                System.Console.WriteLine("before check sunlight:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
                // The sunlight value is only logged; adding 30 affects nothing else here.
                int sunlightPosition = DllImageUtil.ImageUtil.getSunlight_RGB(
                    img,
                    100,
                    22
                    );
                sunlightPosition += 30;
                System.Console.WriteLine("after check sunlight:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

                System.Console.WriteLine("fileok");
                System.Console.WriteLine("sunlight:" + sunlightPosition);

                // lbmp is null when no crop was made. img itself is disposed at the end of the
                // handler.
                if (lbmp != null)
                    lbmp.Dispose();
                sbmp.Dispose();
            }
            else
            {
                #region 通过镜头拍摄同时剪切分别保存两张图片
                System.Console.WriteLine("split image to two Image------------------");
                // Each half is cut from the rotated picture and, with autoCut, narrowed by its own
                // getBookRange search. That search is not cached in bookRect and does no test
                // drawing. The half is then saved at level 70, with a thumbnail written by
                // zipBitmap at the same level.
                Bitmap bitmap1 = DllImageUtil.ImageUtil.copyImage(img, r1);

                if (autoCut)
                {

                    Rectangle bookRange1 = DllNikonImageUtil.ImageUtil.getBookRange(
                        bitmap1,
                        false,
                        10,
                    edgeWidth,
                    200
                    );

                    Bitmap whole1 = bitmap1;
                    bitmap1 = DllImageUtil.ImageUtil.copyImage(whole1, bookRange1);
                    whole1.Dispose();

                    DllImageUtil.ImageUtil.zipBitmap(bitmap1, fileName2, 70);
                    Bitmap nail1 = genThumb(bitmap1);
                    string nailFn1 = genThumbNailFileName(fileName2);
                    DllImageUtil.ImageUtil.zipBitmap(nail1, nailFn1, 70);
                    nail1.Dispose();

                }
                else
                {
                    DllImageUtil.ImageUtil.zipBitmap(bitmap1, fileName2, 70);
                    Bitmap nail1 = genThumb(bitmap1);
                    string nailFn1 = genThumbNailFileName(fileName2);
                    DllImageUtil.ImageUtil.zipBitmap(nail1, nailFn1, 70);
                    nail1.Dispose();
                }
                bitmap1.Dispose();


                // The second half repeats the same steps with r2 and fileName3.
                Bitmap bitmap2 = DllImageUtil.ImageUtil.copyImage(img, r2);

                if (autoCut)
                {

                    Rectangle bookRange2 = DllNikonImageUtil.ImageUtil.getBookRange(
                        bitmap2,
                         false,
                        10,
                    edgeWidth,
                    200
                    );

                    Bitmap whole2 = bitmap2;
                    bitmap2 = DllImageUtil.ImageUtil.copyImage(whole2, bookRange2);
                    whole2.Dispose();
                    DllImageUtil.ImageUtil.zipBitmap(bitmap2, fileName3, 70);

                    Bitmap nail2 = genThumb(bitmap2);
                    string nailFn2 = genThumbNailFileName(fileName3);
                    DllImageUtil.ImageUtil.zipBitmap(nail2, nailFn2, 70);
                    nail2.Dispose();
                }
                else
                {
                    DllImageUtil.ImageUtil.zipBitmap(bitmap2, fileName3, 70);

                    Bitmap nail2 = genThumb(bitmap2);
                    string nailFn2 = genThumbNailFileName(fileName3);
                    DllImageUtil.ImageUtil.zipBitmap(nail2, nailFn2, 70);
                    nail2.Dispose();
                }
                bitmap2.Dispose();

                System.Console.WriteLine(" save file ok,fileName:" + saveFileName);

                System.Console.WriteLine("before check sunlight:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
                // Uses getSunLine instead of getSunlight_RGB; the value is only logged.
                int sunlightPosition = DllImageUtil.ImageUtil.getSunLine(img, 100);
                System.Console.WriteLine("after check sunlight:" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));

                System.Console.WriteLine("fileok");
                System.Console.WriteLine("nailok");
                // captureAndSplit has already set nailok right after Capture(), so this sets it
                // true again once both halves are written.
                nailok = true;
                System.Console.WriteLine("sunlight:" + sunlightPosition);

                // Returns the handler to single mode for the next picture.
                splitFile = false;
                #endregion
            }
            img.Dispose();
            imageStream.Dispose();
        }

        void _device_CaptureComplete(NikonDevice sender, int data)
        {
        }

        /// <summary>
        /// Each DeviceAdded handler records its driver code in typeFn, keeps the device only if
        /// none is held yet, and then signals the wait in Init.
        /// </summary>
        void manager_DeviceAdded_0006(NikonManager sender, NikonDevice device)
        {
            typeFn = "0006";
            if (_device == null)
            {
                _device = device;
                System.Console.WriteLine("got a device");

                _waitForDevice.Set();
            }
        }

        void manager_DeviceAdded_0014(NikonManager sender, NikonDevice device)
        {
            typeFn = "0014";
            if (_device == null)
            {
                _device = device;
                System.Console.WriteLine("got a device");

                _waitForDevice.Set();
            }
        }

        void manager_DeviceAdded_0022(NikonManager sender, NikonDevice device)
        {
            typeFn = "0022";
            if (_device == null)
            {
                _device = device;
                System.Console.WriteLine("got a device");

                _waitForDevice.Set();
            }
        }

        /// <summary>
        /// Level handed to zipBitmap for single captures. Init replaces 200 with the value from
        /// cutCompressLevel.ini.
        /// </summary>
        public int cutCompressLevel=200;

        /// <summary>
        /// Degrees of rotation applied in the image handler, read from rotate.ini by Init.
        /// </summary>
        public int rotate = 0;

        /// <summary>
        /// Init replaces 170 with 200 or with the value from backColorDistance.ini.
        /// </summary>
        public int backColorDistance = 170;

        /// <summary>
        /// Static cache of the book range inside cutPos, shared by all instances. A width of 0
        /// makes the next auto-cut capture search again, so assigning a zero-width rectangle forces
        /// a new search.
        /// </summary>
        public static Rectangle bookRect = new Rectangle(0,0,0,0);

        /// <summary>
        /// Split rectangles in pixels of the rotated picture, set by captureAndSplit and read by
        /// the image handler.
        /// </summary>
        public Rectangle r1;

        public Rectangle r2;

        /// <summary>
        /// Kept in fields so that a later Init can shut these managers down before it creates new
        /// ones.
        /// </summary>
        public NikonManager manager;
        public NikonManager manager1;
        public NikonManager manager2;
    }
}
