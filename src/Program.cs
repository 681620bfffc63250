/*
 * Runs a console-hosted camera capture service. At startup it checks for a mandatory update, kills
 * other copies of itself and any InitCamera2 process, and waits for Dcam to be closed. It then
 * starts a listener thread and creates and initializes the shared DemoCapture on the main thread.
 * The listener takes one text command per pass, from input.txt when that file's content has
 * changed or else from standard input. It dispatches each command by substring match to camera
 * settings, focus, crop, image rotation, restart, close or capture calls, and both threads share
 * the static demo field, which restart replaces.
 */
using System;
using System.IO;

using System.Runtime.InteropServices;
using Nikon;
using System.Drawing;

using System.Threading;
using DllImageUtil;
using System.Diagnostics;
using DllFile;
using DllTools;
using AutoUpdaterDotNET;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace demo_capture
{
    class Program
    {


        /// <summary>
        /// Set by Main and replaced by restart. The listener thread reads it, and most command
        /// branches use it without a null check.
        /// </summary>
        static DemoCapture demo = null;
        /// <summary>
        /// Starts 300 seconds in the past, so the first accepted command finds more than 100
        /// seconds elapsed and triggers an auto focus.
        /// </summary>
        static DateTime lastFocusTime = DateTime.Now.Subtract(new TimeSpan(0,0,0,300));
        static void Main(string[] args)
        {
            Console.WriteLine("begin check update");

            // Update downloads go to the same temp folder that Main later creates and empties
            // before initializing the camera.
            AutoUpdater.DownloadPath = System.Windows.Forms.Application.StartupPath + "/temp/";


            AutoUpdater.Mandatory = true;
            AutoUpdater.Start("https://cameraupdate.example/update.xml");
            Console.WriteLine("finish check update");

            Process currentProcess = Process.GetCurrentProcess();
            // The list includes this process too, so a count above 1 means other copies are
            // running.
            List<Process> lists = Process.GetProcessesByName("demo_capture").ToList();
            if (lists.Count > 1)
            {
                Console.WriteLine("mulit demo_capture is running ,kill others");
            }
            else
            {
                Console.WriteLine("not found demo_capture is running");
            }
            // Every demo_capture process except the current one is killed.
            for (int i = 0; i < lists.Count; i++)
            {
                Process p = lists[i];
                if (p.Id == currentProcess.Id)
                {
                    continue;
                }
                else
                {
                    p.Kill();
                }
            }


            // Every InitCamera2 process is killed; none is spared.
            lists = Process.GetProcessesByName("InitCamera2").ToList();

            if (lists.Count > 0)
            {
                Console.WriteLine(" initCamera2 is running ,kill others");
                for (int i = 0; i < lists.Count; i++)
                {
                    lists[i].Kill();
                }
            }
            else
            {
                Console.WriteLine("not found InitCamera2");
            }


            // Runs at most five passes. While a Dcam process is found, a modal message box asks
            // the user to close it, and the check repeats after the box is dismissed. After the
            // fifth box, startup continues whether or not Dcam is still running.
            for (int i=0;i < 5; i++)
            {
                lists = Process.GetProcessesByName("Dcam").ToList();
                if (lists.Count > 0)
                {
                    MessageBox.Show("检测到Dcam.exe 正在运行，请将其关闭，再连接相机，避免互相影响");
                }
                else
                {
                    break;
                }
            }


            // A new Thread is a foreground thread by default, so the process keeps running on the
            // listener loop after Main returns.
            Thread stdinListener = new Thread(StartStdioListener);
            stdinListener.Start();

            {
                try
                {
                    string tempDir = System.Windows.Forms.Application.StartupPath + "/temp/";
                    // The temp folder is created if needed and then emptied, which also removes
                    // the GUID-named copies that changeImgDirection leaves there.
                    DllFile.DllFile.mkDir(tempDir);
                    DllFile.DllFile.deleteFilesInDir(tempDir, "*.*");
                    Console.WriteLine("welcome! ver 2023-5-19-1749");
                    demo = new DemoCapture();
                    demo.Init();
                }
                catch (Exception e)
                {
                    // An Init failure is only logged. The listener keeps running, and later
                    // commands see whatever state demo was left in.
                    Console.WriteLine(e.Message + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Called from the listener thread, either when demo.needRestart is set or on a "restart"
        /// command. It shuts down all three managers and builds and initializes a fresh
        /// DemoCapture.
        /// </summary>
        static void restart()
        {

            Console.WriteLine("restart the camera......................................................................");
            Console.WriteLine("restart the camera......................................................................");
            Console.WriteLine("restart the camera......................................................................");
            Console.WriteLine("restart the camera......................................................................");
            Console.WriteLine("restart the camera......................................................................");
            Console.WriteLine("restart the camera......................................................................");
            // Each Shutdown has its own empty catch, so a failing or null manager, or a null demo,
            // does not stop the remaining shutdowns or the re-creation below.
            try
            { demo.manager1.Shutdown(); }
            catch { }
            try
            { demo.manager2.Shutdown(); }
            catch { }
            try
            { demo.manager.Shutdown(); }
            catch { }

            if(demo!=null)
            {
                // The old instance's device reference is dropped before demo is replaced.
                demo._device = null;
                demo = null;    
            }
            demo = new DemoCapture();
            demo.Init();
        }

        /// <summary>
        /// Enables live view, writes 0 to Focusresult, then polls that capability until it reads 16
        /// or about 5 seconds pass. It then writes 1, restores the saved live view state and
        /// finally sets live view to false. Any camera exception is logged and swallowed, so the
        /// focus branch of the listener still goes on to its AF call.
        /// </summary>
        static void liveViewFocus()
        {
            try
            {
                bool live = demo._device.LiveViewEnabled;
                demo._device.LiveViewEnabled = true;
                
                demo._device.Set(eNkMAIDCapability.kNkMAIDCapability_Focusresult, 0u);
                UInt32 result= (UInt32) demo._device.Get(eNkMAIDCapability.kNkMAIDCapability_Focusresult);
                Console.WriteLine("focus result:"+ result);
                // Polls every 100 ms, for about 5 seconds at most. It leaves when the camera reports
                // 16 or the time is up, and a Get that throws ends up in the catch below.
                int polls = 0;
                while (result != 16 && polls++ < 50)
                {
                    Thread.Sleep(100);
                    result = (UInt32)demo._device.Get(eNkMAIDCapability.kNkMAIDCapability_Focusresult);
                    Console.WriteLine("focus result:" + result);
                }
                demo._device.Set(eNkMAIDCapability.kNkMAIDCapability_Focusresult, 1u);
                demo._device.LiveViewEnabled = live;
                Console.WriteLine("focus finished ");
                demo._device.LiveViewEnabled = false;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs forever, handling one command per pass. Any exception from a command is logged by
        /// the catch at the end of the pass, and the loop continues.
        /// </summary>
        static void StartStdioListener()
        {
            string lastTxt = null;
            while (true)
            {
                try
                {
                    // The restart flag is checked only at the top of a pass. A restart requested
                    // while ReadLine is blocked waits until the next line arrives.
                    if (demo != null && demo.needRestart)
                    {
                        restart();
                    }
                    string from_file = System.Windows.Forms.Application.StartupPath + "\\input.txt";

                    string text_from_file = DllFile.DllFile.loadText(from_file);
                    // An unchanged file is ignored. For example, if input.txt still holds
                    // "restart" from the previous pass, text_from_file becomes null and the pass
                    // waits on standard input instead. New content is remembered in lastTxt and
                    // run once.
                    if (text_from_file != null && text_from_file.Trim().Length > 0)
                    {
                        if (lastTxt == text_from_file)
                        {
                            text_from_file = null;
                        }
                        else
                        {
                            lastTxt = text_from_file;
                        }
                    }
                    string txt = null;
                    Console.WriteLine("wait input:----------------------------------------");
                    // ReadLine blocks this thread until a line arrives, so a change to input.txt
                    // is only noticed on the next pass.
                    if (text_from_file == null || text_from_file.Trim().Length == 0)
                        txt = Console.ReadLine();
                    else
                    {
                        txt = text_from_file;
                    }
                    // Standard input is closed: wait, then look at input.txt again.
                    if (txt == null)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    Console.WriteLine("accept info time :" + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"));
                    Console.WriteLine("accept info 2022-10-1 :" + txt);


                    // Auto focus runs before the command itself when more than 100 seconds have
                    // passed since the last one. Commands containing "typename" neither trigger it
                    // nor reset the timer. The AF drive is sent only when typeFn contains 0014 or
                    // 0006.
                    double totalSeconds = DateTime.Now.Subtract(lastFocusTime).TotalSeconds;
                    if (totalSeconds > 100)
                    {
                        if (txt.IndexOf("typename") < 0)
                        {
                            Console.WriteLine("auto execute focus");
                            lastFocusTime = DateTime.Now;
                            //正在对焦
                            if (demo != null && demo.typeFn != null)
                                if ((demo.typeFn.IndexOf("0014") >= 0 || demo.typeFn.IndexOf("0006") >= 0)) 
                                demo._device.Set(eNkMAIDCapability.kNkMAIDCapability_AfDrive, 0u);//AF
                        }
                    }
                    else
                    {
                        Console.WriteLine("no execute focus");
                    }

                    // Commands are matched by IndexOf in this order, and the first match wins. Any
                    // text containing an earlier keyword, including a capture path, is handled as
                    // that command.
                    if (txt.IndexOf("close") >= 0)
                    {
                        Console.WriteLine("execute:close");
                        // typeFn selects which of the three managers to shut down. A typeFn
                        // matching none of the three shuts none down before the process exits.
                        if (demo.typeFn == "0006")
                            demo.manager.Shutdown();
                        if (demo.typeFn == "0014")
                            demo.manager1.Shutdown();
                        if (demo.typeFn == "0022")
                            demo.manager2.Shutdown();
                        System.Windows.Forms.Application.ExitThread();
                        System.Environment.Exit(0);
                        Console.WriteLine("thread has closed");
                    }
                    else if (txt.IndexOf("changeImgDirection") >= 0)
                    {
                        // The expected form is "changeImgDirection,path1,path2,dir", with both
                        // images rotated the same way and written back over their original paths.
                        string[] v = txt.Split(',');
                        string path1 = v[1];
                        string path2 = v[2];
                        string dir = v[3];

                        {
                            //1创建origin图片的副本，
                            string file = System.Windows.Forms.Application.StartupPath + "/temp/" + System.Guid.NewGuid() + ".jpg";
                            // The image is loaded from a temp copy because Image.FromFile keeps
                            // its source file locked until disposed. Loading the copy lets
                            // zipBitmap write back to path1.
                            DllFile.DllFile.CopyFile(path1, file);
                            System.Drawing.Bitmap bitmap = (Bitmap)Image.FromFile(file);
                            // "90" rotates clockwise and "-90" uses Rotate270, which is a quarter
                            // turn counter-clockwise. Any other value leaves the orientation
                            // unchanged, but the image is still rewritten through zipBitmap.
                            if (dir == "90")
                            {
                                bitmap = DllImageUtil.ImageUtil.KiRotate(bitmap, RotateFlipType.Rotate90FlipNone);
                            }
                            else if (dir == "-90")
                            {
                                bitmap = DllImageUtil.ImageUtil.KiRotate(bitmap, RotateFlipType.Rotate270FlipNone);
                            }
                            DllImageUtil.ImageUtil.zipBitmap(bitmap, path1, 70L);
                            bitmap.Dispose();
                        }

                        {
                            //1创建origin图片的副本，
                            string file = System.Windows.Forms.Application.StartupPath + "/temp/" + System.Guid.NewGuid() + ".jpg";
                            // Same copy, rotate and write-back steps as above, applied to the
                            // second path.
                            DllFile.DllFile.CopyFile(path2, file);
                            System.Drawing.Bitmap bitmap = (Bitmap)Image.FromFile(file);
                            if (dir == "90")
                            {
                                bitmap = DllImageUtil.ImageUtil.KiRotate(bitmap, RotateFlipType.Rotate90FlipNone);
                            }
                            else if (dir == "-90")
                            {
                                bitmap = DllImageUtil.ImageUtil.KiRotate(bitmap, RotateFlipType.Rotate270FlipNone);
                            }
                            DllImageUtil.ImageUtil.zipBitmap(bitmap, path2, 70L);
                            bitmap.Dispose();
                        }

                        Console.WriteLine("changeImgDirectionOk");
                    }
                    else if (txt.IndexOf("restart") >= 0)
                    {
                        restart();
                    }
                    else if (txt.IndexOf("shutterSpeed:") >= 0)
                    {
                        // Index 13 is the length of "shutterSpeed:", so "shutterSpeed:250" yields
                        // "250". The raw text is saved to shutterSpeed.ini, and the parsed value
                        // goes to demo.
                        string txt1 = txt.Substring(13);
                        demo.shutterSpeed = DemoCapture.ToMyInt32(txt1);
                        {
                            string from_file1 = System.Windows.Forms.Application.StartupPath + "/shutterSpeed.ini";
                            DllFile.DllFile.writeNew(txt1, from_file1);
                        }
                        Console.WriteLine("shutter Speed set ok");
                    }
                    else if (txt.IndexOf("stopCut") >= 0)
                    {
                        // A zero-sized rectangle is what this command stores as the crop area,
                        // replacing any rectangle set by a "left:" command.
                        demo.cutRect = new Rectangle(0, 0, 0, 0);
                    }
                    else if (txt.IndexOf("autoCut") >= 0)
                    {
                        // IndexOf is case-sensitive, so "stopAutoCut" does not contain "autoCut"
                        // and falls through to the next branch.
                        demo.autoCut = true;
                    }
                    else if (txt.IndexOf("stopAutoCut") >= 0)
                    {
                        demo.autoCut = false;
                    }
                    else if (txt.IndexOf("focus") >= 0)
                    {
                        // After the polled live view focus, an AF drive is sent for 0014 and 0006
                        // models. That line sits outside liveViewFocus's try, so an error there is
                        // logged by the loop's catch.
                        liveViewFocus();

                        if ((demo.typeFn.IndexOf("0014") >= 0 || demo.typeFn.IndexOf("0006") >= 0))
                            demo._device.Set(eNkMAIDCapability.kNkMAIDCapability_AfDrive, 0u);//AF

                    }
                    else if (txt.IndexOf("mfadd") >= 0)
                    {
                        try
                        {
                            // mfadd writes 1 and mfsub writes 0 to the MF capability. Each has its
                            // own try, so a camera error is logged without reaching the outer
                            // catch.
                            demo._device.Set(eNkMAIDCapability.kNkMAIDCapability_MF, 1u);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message + ex.StackTrace);
                        }
                    }
                    else if (txt.IndexOf("mfsub") >= 0)
                    {
                        try
                        {
                            demo._device.Set(eNkMAIDCapability.kNkMAIDCapability_MF, 0u);

                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message + ex.StackTrace);
                        }  
                    }
                    else if (txt.IndexOf("rotate:") >= 0)
                    {
                        // Index 7 is the length of "rotate:", so "rotate:90" yields "90". The
                        // value is parsed into demo.rotate and saved as text in rotate.ini.
                        string txt1 = txt.Substring(7);
                        demo.rotate = DemoCapture.ToMyInt32(txt1);
                        {
                            string from_file1 = System.Windows.Forms.Application.StartupPath + "/rotate.ini";
                            DllFile.DllFile.writeNew(txt1, from_file1);
                        }
                        Console.WriteLine("rotateok");
                    }
                    else if (txt.IndexOf("typename:") >= 0)
                    {
                        
                        // Only acknowledged here. The effect of "typename" in a command is that it
                        // skips the auto focus step above.
                        Console.WriteLine("typenameok");
                    }
                    else if (txt.IndexOf("left:") >= 0)
                    {
                        // Clears the static bookRect, then parses four comma fields after
                        // stripping prefixes of 5, 4, 6 and 7 characters. For example,
                        // "left:10,top:20,width:300,height:400" gives Rectangle(10, 20, 300, 400).
                        DemoCapture.bookRect = new Rectangle(0,0,0,0);
                        string[] v = txt.Split(',');
                        string txt1 = v[0].Substring(5);
                        int x = DemoCapture.ToMyInt32(txt1);
                        txt1 = v[1].Substring(4);
                        int y = DemoCapture.ToMyInt32(txt1);

                        txt1 = v[2].Substring(6);
                        int width = DemoCapture.ToMyInt32(txt1);
                        txt1 = v[3].Substring(7);
                        int height = DemoCapture.ToMyInt32(txt1);
                        demo.cutRect = new Rectangle(x, y, width, height);
                    }
                    else if (txt.IndexOf("splitImage::") >= 0)
                    {
                        // The expected form is "splitImage::path1::x,y,w,h::path2::x,y,w,h", split
                        // on "::". It runs only when demo.nailok is true; otherwise it prints
                        // "busy" and the command is dropped.
                        if (demo.nailok)
                        {
                            Console.WriteLine("deal with split info------------------");
                            string[] v = txt.Split(new string[] { "::" }, StringSplitOptions.None);
                            string path1 = v[1];
                            string path1Rect = v[2];
                            Rectangle rect1 = strToRect(path1Rect);

                            string path2 = v[3];
                            string path2Rect = v[4];
                            Rectangle rect2 = strToRect(path2Rect);

                            demo.captureAndSplit(path1, path2, rect1, rect2);
                        }
                        else
                        {
                            Console.WriteLine("busy");
                        }
                    }

                    else if (txt.Trim() == "aa")
                    {
                        // The exact command "aa" captures to a fixed path and, unlike the default
                        // branch, does not check nailok.
                        txt = "d:/temp/a.jpg";
                        
                        demo.capture(txt);
                    }
                    else
                    {
                        // Any unmatched text is taken as the file path for a capture. While nailok
                        // is false, the request is answered with "busy" and not queued.
                        if (demo.nailok)
                            demo.capture(txt);
                        else
                            Console.WriteLine("busy");
                    }
                }
                catch(Exception ex)
                {
                    Console.WriteLine(ex.Message + ex.StackTrace);
                }

            }
        }

        /// <summary>
        /// Parses "x,y,w,h" through ToMyInt32, so "10,20,300,400" becomes Rectangle(10, 20, 300,
        /// 400). With fewer than four fields, indexing throws, and the listener's catch logs the
        /// error.
        /// </summary>
        private static Rectangle strToRect(string strRect)
        {
            string[] v1 = strRect.Split(',');

            int x = DemoCapture.ToMyInt32(v1[0]);

            int y = DemoCapture.ToMyInt32(v1[1]);

            int w =  DemoCapture.ToMyInt32(v1[2]);

            int h =  DemoCapture.ToMyInt32(v1[3]);

            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// Overwrites obj if it already exists, because the overwrite argument is true.
        /// </summary>
        public static void CopyFile(string src, string obj)
        {
            File.Copy(src, obj, true);
        }
    }

}
