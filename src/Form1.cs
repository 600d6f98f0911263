/*
 * Relays lines between every serial port and a single named-pipe client. On load the hidden form
 * blocks until a client connects, then opens each available port at 9600 baud. Port lines framed
 * by "JAVA:" and ":EAVA\r" go to the pipe tagged with the port name. A background thread reads
 * "[PORT]:text" lines from the pipe and writes the text to that port. The writer is used from
 * serial event threads and the reader only from that thread; pipe loss or a read failure runs
 * Form1_FormClosing, which releases everything and exits the process.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO.Pipes;

namespace COMServer
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Allows one server instance, so a second client cannot connect while this one exists.
        /// </summary>
        private NamedPipeServerStream PipeServer = new NamedPipeServerStream("JavaComConnection", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        private StreamWriter sw;
        private StreamReader sr;
        private Collection<SerialPort> SerialPorts = new Collection<SerialPort>();
        private Thread t;

        public Form1()
        {
            this.InitializeComponent();
            // The writer and the reader share the one pipe stream; AutoFlush is turned on only
            // after a client connects.
            this.sw = new StreamWriter(this.PipeServer);
            this.sr = new StreamReader(this.PipeServer);
        }

        private void Sp_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            String name = sp.PortName;
            // ReadLine waits for SerialPort.NewLine, "\n" by default, so a trailing "\r" stays in
            // the data, as the suffix test expects.
            String data = sp.ReadLine();
            if (data.StartsWith("JAVA:") && data.EndsWith(":EAVA\r")){
                try{
                    // The 11 is the 5 characters of "JAVA:" plus the 6 of ":EAVA\r".
                    Console.WriteLine("Piping : " + data.Substring(5, data.Length - 11) + " from " + name);
                    // All the text between "JAVA:" and ":EAVA\r" is forwarded, colons included.
                    // "JAVA:12:30:EAVA\r" on COM3 becomes "[COM3]:12:30".
                    this.sw.WriteLine("[" + name + "]:" + data.Substring(5, data.Length - 11));
                }
                catch{
                    try{
                        // The old pipe still holds the one allowed instance, so this throws and
                        // the program shuts down, as when the client goes.
                        this.PipeServer = new NamedPipeServerStream("JavaComConnection", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    }
                    catch{
                        Form1_FormClosing(null, null);
                    }
                }
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            this.Hide();
            // Blocks the UI thread, so ports are opened only once a client is connected.
            this.PipeServer.WaitForConnection();
            // Each WriteLine reaches the client at once instead of waiting in the buffer.
            this.sw.AutoFlush = true;
            foreach (String comport in SerialPort.GetPortNames())
            {
                SerialPort sp = new SerialPort(comport, 9600);
                sp.DataReceived += this.Sp_DataReceived;
                // A port that cannot be opened, such as one held by another program, is skipped.
                try
                {
                    sp.Open();
                    // Only opened ports are kept, so only these can be targeted from the pipe and
                    // closed on shutdown.
                    SerialPorts.Add(sp);
                }
                catch
                {
                }
            }
            t = new Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    try
                    {
                        string line = this.sr.ReadLine();
                        // Null means the client closed its end of the pipe.
                        if (line == null)
                        {
                            Form1_FormClosing(null, null);
                        }
                        if (line.StartsWith("[COM"))
                        {
                            Console.WriteLine("Sending : " + line.Split(new[] { ':' }, 2)[1] + " to " + line.Split(':')[0].Trim('[',']'));
                            // For "[COM3]:hi:x", port is "COM3" and info is "hi:x", because only
                            // the first colon splits.
                            String port = line.Split(':')[0].Trim('[', ']');
                            String info = line.Split(new[] { ':' }, 2)[1];
                            SerialPort[] ports = SerialPorts.Where(spo => spo.PortName == port).ToArray();
                            // Text for a port that is not open, or not matched exactly once, is
                            // dropped.
                            if (ports.Length == 1)
                            {
                                ports[0].WriteLine(info);
                            }
                        }
                        Console.WriteLine(line);
                    }
                    catch
                    {
                        Form1_FormClosing(null, null);
                    }
                }
            }));
            t.Start();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When shutdown runs on this thread itself, it is left to end through
            // Environment.Exit.
            if (this.t.IsAlive && this.t != Thread.CurrentThread)
            {
                this.t.Abort();
            }
            try
            {
                this.sw.Close();
            }
            catch
            {
            }
            try
            {
                this.sr.Close();
            }
            catch
            {
            }
            try
            {
                this.PipeServer.Close();
            }
            catch
            {
            }
            // Only ports that opened successfully are in this list.
            foreach (SerialPort sp in SerialPorts)
            {
                sp.Close();
                sp.Dispose();
            }
            Environment.Exit(0);//silly but gets the job done...
        }
    }
}
