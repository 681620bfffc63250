/*
 * Each test starts the capture program as its own process from a fresh copy of its build output,
 * writes commands to its standard input and checks the lines it prints and the JPEG files it
 * leaves. RunningProgram owns one such process: it copies the build output into a numbered temp
 * folder, starts the program there, gathers every output line under a lock and returns only after
 * "begin capture". WaitFor polls those gathered lines and counts matches, so an answer printed
 * twice must be awaited with a count of two. Dispose closes the program and kills it if it
 * lingers; one test calls getBookRange directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Every start of the program kills all other running copies, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace demo_capture.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Capture_WritesPageAndThumbnail()
        {
            using (RunningProgram program = new RunningProgram())
            {
                string page = program.BookDir + "/001.jpg";
                program.Send(page);
                program.WaitFor("nailok");
                program.WaitFor("fileok");
                Assert.Equal(new Size(640, 480), SizeOf(page));
                Assert.Equal(new Size(640 / 30, 480 / 30), SizeOf(program.BookDir + "_nail/001.jpg"));

                // a page whose name holds "aa" is a page like any other
                program.Send(program.BookDir + "/aa02.jpg");
                // Output lines are never cleared, so the first page's "fileok" still counts; the
                // second page is awaited as the second match.
                program.WaitFor("fileok", 2);
                Assert.True(File.Exists(program.BookDir + "/aa02.jpg"));
            }
        }

        [Fact]
        public void Capture_FailureAnswersNailfailAndRestartsTheCamera()
        {
            using (RunningProgram program = new RunningProgram())
            {
                // A bare name with no folder part makes the save fail; the test expects both
                // failure answers and then a second "begin capture", counted with the one from
                // startup.
                program.Send("no-folder.jpg");
                program.WaitFor("nailfail");
                program.WaitFor("filefail");
                program.Send("typename:test");
                program.WaitFor("begin capture", 2);
                program.WaitFor("typenameok");
            }
        }

        [Fact]
        public void Crop_KeepsTheRectangleUntilStopCut()
        {
            using (RunningProgram program = new RunningProgram())
            {
                // The rectangle cuts the 640x480 frame to 640x200 and stays in force for later
                // pictures.
                program.Send("left:0,top:100,width:640,height:200");
                program.Send(program.BookDir + "/001.jpg");
                program.WaitFor("fileok");
                Assert.Equal(new Size(640, 200), SizeOf(program.BookDir + "/001.jpg"));

                // After stopCut the next picture is the full frame again.
                program.Send("stopCut");
                program.Send(program.BookDir + "/002.jpg");
                program.WaitFor("fileok", 2);
                Assert.Equal(new Size(640, 480), SizeOf(program.BookDir + "/002.jpg"));
            }
        }

        [Fact]
        public void AutoCut_FindsThePageInsideTheCrop()
        {
            using (RunningProgram program = new RunningProgram())
            {
                // A 300x200 light page on a dark 1200x900 picture; the expected size below only
                // fits this page, not the uniform grey camera frame.
                SavePage(program.Dir + "/virtual.jpg", 1200, 900, new Rectangle(450, 350, 300, 200));
                program.Send("left:100,top:0,width:1100,height:900");
                program.Send("autoCut");
                program.Send(program.BookDir + "/001.jpg");
                program.WaitFor("fileok");
                // the page grown by the default edge width of 150 on every side
                Size size = SizeOf(program.BookDir + "/001.jpg");
                // 300 + 2*150 = 600 and 200 + 2*150 = 500; the page's grown box (300..900,
                // 200..700) lies inside the crop, so nothing is clipped, and the range allows for
                // JPEG blur and sampling.
                Assert.InRange(size.Width, 590, 610);
                Assert.InRange(size.Height, 490, 510);
            }
        }

        [Fact]
        public void Rotate_TurnsTheNextPictureAndIsSaved()
        {
            using (RunningProgram program = new RunningProgram())
            {
                // The angle is written to rotate.ini in the program folder, and the next 640x480
                // frame comes out turned to 480x640.
                program.Send("rotate:90");
                program.WaitFor("rotateok");
                Assert.Equal("90", File.ReadAllText(program.Dir + "/rotate.ini"));
                program.Send(program.BookDir + "/001.jpg");
                program.WaitFor("fileok");
                Assert.Equal(new Size(480, 640), SizeOf(program.BookDir + "/001.jpg"));
            }
        }

        [Fact]
        public void SplitImage_WritesTwoPagesAndTwoThumbnails()
        {
            using (RunningProgram program = new RunningProgram())
            {
                string p1 = program.BookDir + "/p1.jpg", p2 = program.BookDir + "/p2.jpg";
                // The constructor makes only the "_nail" folder beside BookDir, not BookDir
                // itself.
                Directory.CreateDirectory(program.BookDir);
                // Fields are split by "::": path, "x,y,width,height", then the second path and
                // rectangle; the second rectangle is 300 wide, so p2 is 300x480.
                program.Send("splitImage::" + p1 + "::0,0,320,480::" + p2 + "::320,0,300,480");
                program.WaitFor("fileok");
                Assert.Equal(new Size(320, 480), SizeOf(p1));
                Assert.Equal(new Size(300, 480), SizeOf(p2));
                Assert.True(File.Exists(program.BookDir + "_nail/p1.jpg"));
                Assert.True(File.Exists(program.BookDir + "_nail/p2.jpg"));
            }
        }

        [Fact]
        public void ChangeImgDirection_TurnsBothPictures()
        {
            using (RunningProgram program = new RunningProgram())
            {
                string p1 = program.BookDir + "/p1.jpg", p2 = program.BookDir + "/p2.jpg";
                Directory.CreateDirectory(program.BookDir);
                SavePage(p1, 200, 100, new Rectangle(10, 10, 50, 50));
                SavePage(p2, 200, 100, new Rectangle(10, 10, 50, 50));
                // Both 200x100 pictures are turned by -90 degrees and rewritten in place as
                // 100x200.
                program.Send("changeImgDirection," + p1 + "," + p2 + ",-90");
                program.WaitFor("changeImgDirectionOk");
                Assert.Equal(new Size(100, 200), SizeOf(p1));
                Assert.Equal(new Size(100, 200), SizeOf(p2));
            }
        }

        [Fact]
        public void ShutterSpeed_IsSaved()
        {
            using (RunningProgram program = new RunningProgram())
            {
                program.Send("shutterSpeed:25");
                program.WaitFor("shutter Speed set ok");
                Assert.Equal("25", File.ReadAllText(program.Dir + "/shutterSpeed.ini"));
            }
        }

        [Fact]
        public void FocusThenManualFocusSteps_Answer()
        {
            using (RunningProgram program = new RunningProgram())
            {
                // Only lines printed after this point are searched for "Exception", so startup
                // output cannot fail the test.
                int start = program.Lines().Count;
                program.Send("focus");
                program.WaitFor("focus finished");
                program.Send("mfadd");
                program.Send("mfsub");
                // The manual focus steps print no awaited answer; typenameok shows the program
                // still answers after them.
                program.Send("typename:test");
                program.WaitFor("typenameok");
                Assert.DoesNotContain(program.Lines().Skip(start), line => line.Contains("Exception"));
            }
        }

        [Fact]
        public void Focus_GivesUpWhenTheCameraCannotFocus()
        {
            using (RunningProgram program = new RunningProgram(outOfFocus: true))
            {
                program.Send("focus");
                program.Send("typename:test");
                program.WaitFor("typenameok");
            }
        }

        [Fact]
        public void Restart_FindsTheCameraAgain()
        {
            using (RunningProgram program = new RunningProgram())
            {
                program.Send("restart");
                // The second "begin capture" follows the restart; a capture after it must still
                // work.
                program.WaitFor("begin capture", 2);
                program.Send(program.BookDir + "/001.jpg");
                program.WaitFor("fileok");
                Assert.True(File.Exists(program.BookDir + "/001.jpg"));
            }
        }

        [Fact]
        public void Close_EndsTheProgram()
        {
            using (RunningProgram program = new RunningProgram())
            {
                program.Send("close");
                // Exit code 0 shows a normal end rather than the Dispose kill.
                Assert.True(program.Process.WaitForExit(20000));
                Assert.Equal(0, program.Process.ExitCode);
            }
        }

        [Fact]
        public void InputFile_CommandIsRun()
        {
            using (RunningProgram program = new RunningProgram())
            {
                // The command goes into input.txt in the program folder; "fileok" then comes from
                // that file, not from standard input.
                File.WriteAllText(program.Dir + "/input.txt", program.BookDir + "/001.jpg");
                program.Send("typename:test");
                program.WaitFor("fileok");
                Assert.True(File.Exists(program.BookDir + "/001.jpg"));
            }
        }

        [Fact]
        public void Start_EndsOtherCopiesAndInitCamera2()
        {
            using (RunningProgram first = new RunningProgram())
            {
                // /bin/sleep copied under the name InitCamera2 gives a process with that name that
                // would run 60 seconds; starting the second copy must end it and the first copy.
                File.Copy("/bin/sleep", first.Dir + "/InitCamera2");
                Process initCamera2 = Process.Start(first.Dir + "/InitCamera2", "60");
                using (RunningProgram second = new RunningProgram())
                {
                    Assert.True(first.Process.WaitForExit(10000));
                    Assert.True(initCamera2.WaitForExit(10000));
                }
            }
        }

        [Fact]
        public void BookRange_IsTheWholeImageWithoutABook()
        {
            using (Bitmap empty = new Bitmap(200, 100))
            {
                // A new bitmap is uniformly transparent black, so no pixel differs from the border
                // mean and the whole image is returned.
                Assert.Equal(new Rectangle(0, 0, 200, 100), DllNikonImageUtil.ImageUtil.getBookRange(empty, false, 10, 5, 200));
            }
        }

        static Size SizeOf(string fileName)
        {
            // Disposing the image releases the file so the program can write it again.
            using (Image image = Image.FromFile(fileName))
            {
                return image.Size;
            }
        }

        /// <summary>
        /// A dark background with a light page on it.
        /// </summary>
        static void SavePage(string fileName, int width, int height, Rectangle page)
        {
            using (Bitmap bmp = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Dark grey against WhiteSmoke gives a colour distance far above any threshold on
                // these pictures.
                g.Clear(Color.FromArgb(30, 30, 30));
                g.FillRectangle(Brushes.WhiteSmoke, page);
                bmp.Save(fileName, ImageFormat.Jpeg);
            }
        }
    }

    /// <summary>
    /// The program started as the README starts it, from a fresh copy of its build output, with a
    /// book folder and its thumbnail folder beside it; ready once it prints "begin capture". The
    /// camera can be one that never focuses.
    /// </summary>
    class RunningProgram : IDisposable
    {
        /// <summary>
        /// Shared by all instances; each run gets its own numbered folder, which works because
        /// tests run one at a time.
        /// </summary>
        static int count;
        readonly List<string> lines = new List<string>();
        public readonly string Dir;
        public readonly string BookDir;
        public readonly Process Process;

        public RunningProgram(bool outOfFocus = false)
        {
            string testDir = AppDomain.CurrentDomain.BaseDirectory;
            // From ".../tests/demo_capture.Tests/bin/Debug/net48/" five ".." reach the repository
            // root, giving "src/bin/Debug/net48", the same configuration as the tests.
            string output = Path.GetFullPath(Path.Combine(testDir, "../../../../../src/bin",
                new DirectoryInfo(testDir).Parent.Name, "net48"));
            string root = Path.Combine(Path.GetTempPath(), "demo_capture_tests", (++count).ToString());
            // A folder left by an earlier test run with the same number is removed first.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Dir = root + "/program";
            BookDir = root + "/book";
            Directory.CreateDirectory(Dir);
            Directory.CreateDirectory(BookDir + "_nail");
            foreach (string file in Directory.GetFiles(output))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }

            // The working folder is Dir, so relative files such as rotate.ini, shutterSpeed.ini
            // and input.txt land there.
            ProcessStartInfo start = new ProcessStartInfo(Dir + "/demo_capture", "demo_capture.exe")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all lets Mono accept backslashes and differing letter case in paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (outOfFocus) start.EnvironmentVariables["NIKON_CAMERA_OUT_OF_FOCUS"] = "1";
            Process = Process.Start(start);
            // Output events arrive on another thread, hence the lock; a null line marks the end of
            // the stream and is dropped.
            Process.OutputDataReceived += (sender, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
            Process.BeginOutputReadLine();
            WaitFor("begin capture");
        }

        public List<string> Lines()
        {
            // A copy lets callers search without holding the lock while the reader thread adds
            // lines.
            lock (lines) return lines.ToList();
        }

        public void Send(string command)
        {
            Process.StandardInput.WriteLine(command);
        }

        /// <summary>
        /// Waits until the program has printed the line `text` `times` times.
        /// </summary>
        public void WaitFor(string text, int times = 1)
        {
            // 150 polls of 100 ms give about 15 seconds; lines are trimmed, so trailing spaces or
            // carriage returns do not stop a match.
            for (int i = 0; i < 150; i++)
            {
                if (Lines().Count(line => line.Trim() == text) >= times) return;
                Thread.Sleep(100);
            }
            // The message carries all output so far, to show what the program printed instead.
            throw new TimeoutException("no '" + text + "' in:\n" + string.Join("\n", Lines()));
        }

        public void Dispose()
        {
            // A program already ended, as after "close", is left alone.
            if (!Process.HasExited)
            {
                Send("close");
                if (!Process.WaitForExit(10000)) Process.Kill();
            }
        }
    }
}
