/*
 * Checks the exact frames the driver sends and how it treats answers, with each test playing the
 * device end of its own socat pair, since xUnit builds a new WireTests instance for every test.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using MileDex.Exceptions;
using Stubs;
using Xunit;

namespace MileDex.Tests
{
    /// <summary>
    /// What the driver sends and how it takes answers, with the test itself as the raw device end.
    /// </summary>
    public class WireTests : IDisposable
    {
        private readonly VirtualPortPair _ports;
        private readonly SerialPort _peer;
        private readonly ModbusCommands _commands;

        public WireTests()
        {
            _ports = new VirtualPortPair(Path.Combine(Path.GetTempPath(), "smc80-" + Guid.NewGuid().ToString("N")));
            _peer = _ports.Device;
            _peer.ReadTimeout = 2000;
            // With no retries, each unanswered request goes out exactly once and fails after 100
            // ms.
            _commands = new ModbusCommands(_ports.PortName) { TimeOut = 100, Retries = 0, WaitToRetry = 10 };
            _commands.Connect();
        }

        public void Dispose()
        {
            _commands.Disconnect();
            _ports.Dispose();
        }

        [Fact]
        public void RequestFramesCarryCrc()
        {
            Assert.ThrowsAny<Exception>(() => _commands.ModbusDriver.HoldingRegister.ReadUInt16(1, 0));
            // Slave 1, function 3, register 0, count 1, then the CRC low byte first.
            Assert.Equal("01-03-00-00-00-01-84-0A", Read(8));

            Assert.Throws<ControllerCommandException>(() => _commands.SetSpeed(1, 1000));
            Assert.Equal("01-06-40-01-03-E8-CD-74", Read(8));

            Assert.Throws<ControllerCommandException>(() => _commands.SetNumberOfSteps(1, 100000));
            // 100000 is 0x000186A0, sent as function 0x10 to register 0x8000: two registers, four
            // bytes, high word first.
            Assert.Equal("01-10-80-00-00-02-04-00-01-86-A0-A1-B1", Read(13));
        }

        [Fact]
        public async Task ExceptionAnswerFailsWithoutRetries()
        {
            _commands.Retries = 3;
            _commands.TimeOut = 1000;
            // The call blocks while it waits, so it runs on another task while the test answers.
            var call = Task.Run(() => Assert.Throws<ControllerCommandException>(() => _commands.GetSpeed(1)));

            Assert.Equal("01-03-40-01-00-01-C0-0A", Read(8));
            // An exception answer to function 3 (0x83) with code 2 and a valid CRC.
            _peer.Write(new byte[] { 0x01, 0x83, 0x02, 0xC0, 0xF1 }, 0, 5);

            Assert.Contains("exception code 2", (await call).Message);
            // Nothing more was sent: an exception answer ends the call even with Retries at 3.
            Assert.Equal(0, _peer.BytesToRead);
        }

        [Fact]
        public void UnansweredRequestIsSentOncePlusRetries()
        {
            _commands.Retries = 2;

            Assert.Throws<ControllerCommandException>(() => _commands.GetSpeed(1));

            var request = "01-03-40-01-00-01-C0-0A";
            Assert.Equal(request + "-" + request + "-" + request, Read(24));
            Assert.Equal(0, _peer.BytesToRead);
        }

        private string Read(int count)
        {
            var buffer = new byte[count];
            // SerialPort.Read can return fewer bytes than asked, so this loops until count bytes
            // arrive; the 2 s ReadTimeout throws instead of hanging.
            for (var offset = 0; offset < count; )
            {
                offset += _peer.Read(buffer, offset, count - offset);
            }
            return BitConverter.ToString(buffer);
        }
    }
}
