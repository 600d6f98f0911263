using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Xunit;

namespace COMServer.Tests
{
    public class Form1Tests
    {
        [Fact]
        public void Form1_ClosesWhenClientGoes()
        {
            // Under Mono the pipe is this socket; a Form1 of SerialFixture may still listen on it,
            // so the client would find that one before the child has bound its own.
            File.Delete("/tmp/CoreFxPipe_JavaComConnection");
            Process server = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Form1).Assembly.Location + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", "JavaComConnection", PipeDirection.InOut))
            {
                client.Connect(30000);
                StreamWriter writer = new StreamWriter(client);
                writer.WriteLine("hello from the client");
                writer.Flush();
            }
            Assert.True(server.WaitForExit(30000), "the server did not close after the client went");
            Assert.Equal(0, server.ExitCode);
            Assert.Contains("hello from the client", server.StandardOutput.ReadToEnd());
        }
    }
}
