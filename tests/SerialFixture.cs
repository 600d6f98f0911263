using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace COMServer.Tests
{
    // One Form1 for the whole test process, joined to a socat pty pair as COM3 and to a pipe
    // client that stays open to the end: a closed pipe ends the process through Form1_FormClosing.
    public class SerialFixture : IDisposable
    {
        public readonly Form1 Form = new Form1();
        public readonly SerialPort Port = new SerialPort("COM3", 9600);
        public readonly StreamReader FromPipe;
        public readonly StreamWriter ToPipe;
        public readonly StreamReader FromDevice;
        public readonly StreamWriter ToDevice;
        private readonly Process socat;
        // Static, so that the client is never collected and closed before the process ends.
        private static NamedPipeClientStream client;

        public SerialFixture()
        {
            File.Delete("COM3");
            File.Delete("COM3.peer");
            this.socat = Process.Start(new ProcessStartInfo("socat", "pty,rawer,link=COM3 pty,rawer,link=COM3.peer") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists("COM3") && File.Exists("COM3.peer")); i++)
            {
                Thread.Sleep(100);
            }
            this.FromDevice = new StreamReader(new FileStream("COM3.peer", FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            this.ToDevice = new StreamWriter(new FileStream("COM3.peer", FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            this.Port.ReadTimeout = 10000;
            this.Port.Open();
            ((Collection<SerialPort>)typeof(Form1).GetField("SerialPorts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.Form)).Add(this.Port);
            client = new NamedPipeClientStream(".", "JavaComConnection", PipeDirection.InOut);
            Task connecting = Task.Run(() => client.Connect(10000));
            // A listed port that cannot be opened: Form1_Load must pass over it and still start.
            File.WriteAllText("/dev/ttyS99", "");
            try
            {
                this.Call("Form1_Load", this.Form, EventArgs.Empty);
            }
            finally
            {
                File.Delete("/dev/ttyS99");
            }
            connecting.Wait();
            this.FromPipe = new StreamReader(client);
            this.ToPipe = new StreamWriter(client) { AutoFlush = true };
        }

        public void Call(string method, params object[] args)
        {
            typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.Form, args);
        }

        public static string ReadLine(StreamReader reader)
        {
            Task<string> reading = Task.Run(() => reader.ReadLine());
            Assert.True(reading.Wait(10000), "no line arrived");
            return reading.Result;
        }

        public void Dispose()
        {
            this.socat.Kill();
        }
    }
}
