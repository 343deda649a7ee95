/*
 * Runs the serial meter client as a separate process under script and unshare, and answers its
 * console prompts by writing to its redirected input. The tests check how the client behaves when
 * a port can be chosen and when none can. In the first test a Linux pseudo-terminal plays the part
 * of the device. Background threads copy the console output and the bytes written to the device
 * into two string builders. The test thread polls those builders under their locks to answer
 * prompts and cursor queries, to reply as the device, and finally to assert.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace SoundLevelSerial.Tests
{
    public class ProgramTests
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        /// <summary>
        /// The program runs in a terminal (script gives it one), asks for the port and the delay,
        /// then writes the played file's peaks as frames to a pseudo-terminal that stands for the
        /// device, and prints what the device sends back.
        /// </summary>
        [Fact]
        public void WritesPeakFramesAndPrintsReplies()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // WriteWav holds each channel at one fixed sample for a whole second; the m=42 l=42
            // r=7 text and the 42:7. frames asserted below are what the client must show for these
            // two values.
            WriteWav(Path.Combine(folder, "tone.wav"), 13763, 2294);

            // Opens the master side of a new pseudo-terminal; grantpt and unlockpt must both
            // return 0 before the slave named by ptsname can be opened, so any failure stops the
            // test here.
            int master = posix_openpt(2 | 0x100);
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            // The link named COM1 sits in the program's working folder, so the relative path COM1
            // opened from there reaches the pseudo-terminal's slave side.
            File.CreateSymbolicLink(Path.Combine(folder, "COM1"), Marshal.PtrToStringAnsi(ptsname(master)));
            // The handle owns the descriptor, so disposing device also closes the master; a buffer
            // size of 1 turns off FileStream buffering, so the reply written below reaches the
            // pseudo-terminal at once.
            FileStream device = new FileStream(new SafeFileHandle(new IntPtr(master), true), FileAccess.ReadWrite, 1);

            // With /sys/class hidden, .NET lists the serial devices in /dev, so the program finds a
            // port whether or not the machine lists one.
            Process program = Start(folder, "/sys/class");

            StringBuilder console = new StringBuilder();
            StringBuilder frames = new StringBuilder();
            // Background threads let a read that is still blocked when the test ends not keep the
            // test host alive; each builder is shared with the polling loop and only touched under
            // its own lock.
            new Thread(() => Collect(program.StandardOutput.BaseStream, console)) { IsBackground = true }.Start();
            new Thread(() => Collect(device, frames)) { IsBackground = true }.Start();
            try
            {
                // The collected text is the whole output so far and keeps matching, so answered
                // counts the cursor queries already replied to and the flags make each prompt
                // answer and the device reply happen once.
                int answered = 0;
                bool port = false, delay = false, replied = false;
                Stopwatch clock = Stopwatch.StartNew();
                // Polls every 50 ms for up to 60 seconds; on timeout the loop simply ends and the
                // assertions below report what never arrived.
                while (clock.Elapsed < TimeSpan.FromSeconds(60))
                {
                    string text;
                    lock (console)
                        text = console.ToString();
                    // The console asks the terminal where its cursor is; answer each question.
                    for (int asked = Count(text, "\u001b[6n"); answered < asked; answered++)
                        Send(program, "\u001b[20;1R");
                    if (!port && text.Contains("Choose a port"))
                        port = Send(program, "COM1\n");
                    if (!delay && text.Contains("Write delay"))
                        delay = Send(program, "20\n");
                    string written;
                    lock (frames)
                        written = frames.ToString();
                    // The device replies only after at least three frames carrying the expected
                    // peaks, so the client has been writing for a while when the reply comes in.
                    if (!replied && Count(written, "42:7.") >= 3)
                    {
                        device.Write(Encoding.ASCII.GetBytes("reply from meter\n"));
                        replied = true;
                    }
                    if (replied && text.Contains("reply from meter"))
                        break;
                    Thread.Sleep(50);
                }
                string shown;
                lock (console)
                    shown = console.ToString();
                Assert.Contains("m=42 l=42 r=7 , To COM1", shown);
                Assert.Contains("reply from meter", shown);
                // The pattern is anchored only at the start: the first bytes written must be whole
                // number:number. frames, and anything after them is not checked.
                lock (frames)
                    Assert.Matches(@"^(\d+:\d+\.)+", frames.ToString());
            }
            finally
            {
                // Kill(true) ends the whole process tree started by script before the master is
                // closed and the folder holding the link and WAV file is removed.
                program.Kill(true);
                device.Dispose();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// With no port listed, the program exits at the key press and asks for no delay.
        /// </summary>
        [Fact]
        public void ExitsWhenNoPortIsListed()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // An empty /sys/class/tty lists no port.
            Process program = Start(folder, "/sys/class/tty");
            StringBuilder console = new StringBuilder();
            new Thread(() => Collect(program.StandardOutput.BaseStream, console)) { IsBackground = true }.Start();
            try
            {
                string text = "";
                Stopwatch clock = Stopwatch.StartNew();
                // Waits up to 60 seconds for the prompt; the newline is sent even if the prompt
                // never appeared, and WaitForExit then fails the test if the program is still
                // running after 30 seconds.
                while (!text.Contains("press any key") && clock.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Thread.Sleep(50);
                    lock (console)
                        text = console.ToString();
                }
                Send(program, "\n");
                Assert.True(program.WaitForExit(30000));
                lock (console)
                    Assert.DoesNotContain("Write delay", console.ToString());
            }
            finally
            {
                program.Kill(true);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Starts the program in a terminal made by script, with an empty folder mounted over the
        /// given part of /sys (needs root).
        /// </summary>
        private static Process Start(string folder, string hidden)
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test output folder to the one holding SoundLevel.sln; if no folder
            // above holds it, root becomes null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "SoundLevel.sln")))
                root = Path.GetDirectoryName(root);
            // script -qfc runs the command in a new pseudo-terminal and flushes its output to the
            // redirected stdout, logging to /dev/null; unshare -m gives sh its own mount
            // namespace, so the tmpfs over hidden is seen only by the program, and exec lets
            // dotnet replace sh; --no-build needs the project already built.
            ProcessStartInfo start = new ProcessStartInfo("script", "-qfc \"unshare -m sh -c 'mount -t tmpfs none " + hidden
                + " && exec dotnet run --no-build --project " + Path.Combine(root, "SoundLevel/src/SoundLevelSerial")
                + "'\" /dev/null");
            start.WorkingDirectory = folder;
            // tone.wav is the file WriteWav put into the working folder set just above.
            start.Environment["PLAYBACK_WAV"] = "tone.wav";
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        /// <summary>
        /// Counts occurrences, overlapping ones included, because each search restarts one
        /// character after the last hit: Count("aaa", "aa") is 2.
        /// </summary>
        private static int Count(string text, string part)
        {
            int count = 0;
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1))
                count++;
            return count;
        }

        /// <summary>
        /// Flushes at once so the program sees the answer while the caller keeps polling; it always
        /// returns true, so a call can set a once-only flag.
        /// </summary>
        private static bool Send(Process program, string text)
        {
            program.StandardInput.Write(text);
            program.StandardInput.Flush();
            return true;
        }

        /// <summary>
        /// Appends each chunk read from stream to text under its lock until the end of the stream;
        /// an IOException also ends collection, quietly.
        /// </summary>
        private static void Collect(Stream stream, StringBuilder text)
        {
            byte[] buffer = new byte[4096];
            int count;
            try
            {
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    lock (text)
                        text.Append(Encoding.UTF8.GetString(buffer, 0, count));
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// One second of 16-bit stereo PCM holding the given left and right samples.
        /// </summary>
        private static void WriteWav(string fileName, short left, short right)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(fileName)))
            {
                // The RIFF size counts everything after this field: 36 header bytes plus 8000
                // frames of 4 bytes gives 32036.
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + 8000 * 4);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // The fmt chunk holds 16 bytes: PCM format 1, 2 channels, 8000 Hz, a byte rate of
                // 8000 × 4 = 32000, a block align of 4 for two 16-bit samples, and 16 bits per
                // sample; BinaryWriter writes them little-endian, as WAV needs.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)2);
                writer.Write(8000);
                writer.Write(8000 * 4);
                writer.Write((short)4);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(8000 * 4);
                // 8000 frames make one second at 8000 Hz, each frame writing the left sample
                // before the right.
                for (int i = 0; i < 8000; i++)
                {
                    writer.Write(left);
                    writer.Write(right);
                }
            }
        }
    }
}
