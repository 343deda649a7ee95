/*
 * Samples the peak levels of the default playback device and sends the left and right levels as
 * text over a serial port, then waits a user-chosen delay before sampling again. Main starts
 * RunPogram, which first asks for a port, opening it in GetPortName, and then for a delay in
 * GetDelay. Only after that does it attach the receive handler and enter the sampling loop. The
 * static port and delay are shared with port_DataReceived, which echoes whatever the device sends
 * back.
 */
using System;
using System.Linq;
using System.IO.Ports;
using NAudio;
using NAudio.CoreAudioApi;
using System.Threading;
namespace soundLevel
{
    class Program
    {
        static SerialPort port;
        static string portName;
        /// <summary>
        /// Milliseconds from 0 to 32767, used both as the loop pause and as the wait before reading
        /// incoming data.
        /// </summary>
        static short delay;
    
        static bool write = true;
        void RunPogram()
        {
            
            Console.WriteLine("============= PORT ==============");
        
            GetPortName();
            Console.WriteLine("\nPort "+portName+" is open\n");
            GetDelay();
            Console.Clear();

            Console.WriteLine("============= MAIN ==============");

            var enumerator = new MMDeviceEnumerator();
            // Render with Multimedia selects the default output endpoint, so the levels reflect
            // sound being played, not recorded.
            var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            while (write == true)
            {
                short masterPeakValue = VolToInt(device.AudioMeterInformation.MasterPeakValue);
                short leftPeakValue = VolToInt(device.AudioMeterInformation.PeakValues[0]);
                short rightPeakValue = VolToInt(device.AudioMeterInformation.PeakValues[1]);
            

                Console.WriteLine("\nWriting: m=" + masterPeakValue + " l=" + leftPeakValue + " r=" + rightPeakValue + " , To "+ portName+"            \n");
                Console.WriteLine("Press CTRL+C to quit");
                // Each frame is "left:right." with the period ending it; levels 42 and 7 are sent
                // as "42:7.".
                string vol = leftPeakValue + ":" + rightPeakValue + ".";
                port.Write(vol);



                // The two WriteLine calls move the cursor down four lines (blank, text, blank,
                // prompt), so stepping back four redraws the same block each pass; the trailing
                // spaces erase leftovers from longer earlier text.
                Console.SetCursorPosition(0, (Console.CursorTop - 4));
                Thread.Sleep(delay);
            
            }

         
        }
        /// <summary>
        /// Scales a 0–1 peak to 0–100 and rounds to nearest, so 0.734 becomes 73.
        /// </summary>
        short VolToInt(float vol)
        {
        
            vol *= 100.0f;
            return Convert.ToInt16(vol);
        }
        void GetPortName()
        {
            Console.WriteLine("Avaliable ports:");
            if (SerialPort.GetPortNames().Count() > 0)
            {
                foreach (string s in SerialPort.GetPortNames())
                {
                    Console.WriteLine(s);

                }
            }
            else
            {
                Console.WriteLine("No Ports available, press any key to exit.");
                Console.ReadLine();
                Environment.Exit(1);
            }
     

           Console.WriteLine("\nChoose a port (E.G COM1):");
            portName = Console.ReadLine();

            // The upper-cased name is used to open the port at 19200 baud, while portName keeps
            // the typed form for messages.
            port = new SerialPort(portName.ToUpper(), 19200);
            try
            {
                port.Open();
            }
            catch
            {
                Console.Clear();
                Console.WriteLine("============= PORT ==============");
                Console.WriteLine("Error opening "+portName+ ", Try another");
                // Any open failure asks again recursively, replacing port until one opens.
                GetPortName();
            }
        }
        void GetDelay()
        {
            Console.WriteLine("Write delay in miliseconds, Recomended is between 5-25, A greater number increases smoothing but less sound gets sampled.");
            try
            {
                // A value that is no number, or outside 0 to 32767, is asked for again; Thread.Sleep
                // refuses a negative delay other than -1, which waits for ever.
                delay = Convert.ToInt16(Console.ReadLine());
                if (delay < 0)
                    throw new OverflowException();
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                Console.Clear();
                Console.WriteLine("Invalid, Must be a number");
                GetDelay();
            }
        }
        /// <summary>
        /// Raised on a SerialPort worker thread; sleeping first lets more bytes arrive so
        /// ReadExisting prints larger chunks.
        /// </summary>
        static void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Thread.Sleep(delay);
            Console.WriteLine(port.ReadExisting());
        }
        static void Main(string[] args)
        {
            Program p = new Program();
            p.RunPogram();
        }
    }
}
