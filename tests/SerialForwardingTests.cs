/*
 * Checks the forwarding that the shared SerialFixture wires up: a framed line from the device
 * reaches the pipe client tagged with its port, and a tagged line from the client reaches that
 * port's device.
 */
using Xunit;

namespace COMServer.Tests
{
    public class SerialForwardingTests : IClassFixture<SerialFixture>
    {
        private readonly SerialFixture com;

        public SerialForwardingTests(SerialFixture com)
        {
            this.com = com;
        }

        [Fact]
        public void Sp_DataReceived_PipesFramedLinesOnly()
        {
            this.com.ToDevice.Write("not framed\r\n");
            // The handler is invoked with the fixture's port as sender. The unframed line must
            // yield nothing, so the next pipe line read is the framed one.
            this.com.Call("Sp_DataReceived", this.com.Port, null);
            this.com.ToDevice.Write("JAVA:12:30:EAVA\r\n");
            this.com.Call("Sp_DataReceived", this.com.Port, null);
            Assert.Equal("[COM3]:12:30", SerialFixture.ReadLine(this.com.FromPipe));
        }

        [Fact]
        public void Form1_Load_WritesClientLinesToTheirPort()
        {
            // COM7 is not among the form's ports. The COM3 line after it must still arrive at the
            // device, stripped of its tag.
            this.com.ToPipe.WriteLine("[COM7]:not open");
            this.com.ToPipe.WriteLine("[COM3]:12:30");
            Assert.Equal("12:30", SerialFixture.ReadLine(this.com.FromDevice));
        }
    }
}
