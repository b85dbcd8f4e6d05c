/*
 * Runs ModbusCommands end to end against Smc80Stub, which answers slave address 1 from a register
 * table that starts at zero. StubFixture builds one stub and one connected ModbusCommands. xUnit
 * hands that same instance to every test in CommandsTests, so values written by one test stay in
 * the table for the next. Each test therefore writes every value it later asserts, through a
 * setter or straight into the holding registers, before checking getters, command codes or
 * failures.
 */
using System;
using System.IO;
using MileDex.Exceptions;
using Stubs;
using Xunit;

namespace MileDex.Tests
{
    /// <summary>
    /// One stand-in controller, and ModbusCommands connected to it, for all tests of the commands.
    /// </summary>
    public class StubFixture : IDisposable
    {
        private readonly Smc80Stub _stub;
        private readonly ModbusCommands _commands;

        public StubFixture()
        {
            // A fresh name under the temp directory for every fixture keeps concurrent stubs from
            // deleting or reusing each other's socat links; the stub serves slave address 1,
            // matching Slave below.
            _stub = new Smc80Stub(Path.Combine(Path.GetTempPath(), "smc80-" + Guid.NewGuid().ToString("N")), 1);
            // A 300 ms timeout with one retry keeps the unanswered-slave test short: two sends
            // with a 10 ms pause, about 0.6 s in all.
            _commands = new ModbusCommands(_stub.PortName) { TimeOut = 300, Retries = 1, WaitToRetry = 10 };
            _commands.Connect();
        }

        public Smc80Stub Stub
        {
            get { return _stub; }
        }

        public ModbusCommands Commands
        {
            get { return _commands; }
        }

        public void Dispose()
        {
            _commands.Disconnect();
            _stub.Dispose();
        }
    }

    /// <summary>
    /// The library's commands, through ModbusCommands against the stand-in controller at slave address 1.
    /// </summary>
    public class CommandsTests : IClassFixture<StubFixture>
    {
        private const byte Slave = 1;

        private readonly StubFixture _fixture;
        private readonly ModbusCommands _commands;

        public CommandsTests(StubFixture fixture)
        {
            _fixture = fixture;
            _commands = fixture.Commands;
        }

        [Fact]
        public void ConnectsToTheSetPortAndDisconnects()
        {
            // No device exists at this path, so opening it fails and Connect must raise
            // ConnectionException.
            var commands = new ModbusCommands("/nonexistent/smc80");

            Assert.Throws<ConnectionException>(() => commands.Connect());

            // The port name can be changed after construction, and the following Connect opens the
            // new one.
            commands.PortName = _fixture.Stub.PortName;
            commands.Connect();
            Assert.True(commands.IsConnected);
            commands.Disconnect();
            Assert.False(commands.IsConnected);
        }

        [Fact]
        public void MotionParametersRoundTrip()
        {
            _commands.SetSpeed(Slave, 1000);
            _commands.SetStartSpeed(Slave, 1001);
            _commands.SetEndSpeed(Slave, 1002);
            _commands.SetAcceleration(Slave, 1003);
            _commands.SetDecelerationSteps(Slave, 1004);
            _commands.SetCurrent(Slave, 1005);
            _commands.SetSleepTime(Slave, 1006);
            _commands.SetSleepCurrent(Slave, 107);
            // Real current speed has no setter here, so its register 0x4006 is filled directly and
            // the getter is checked against it.
            _commands.ModbusDriver.HoldingRegister.WriteUInt16(Slave, 0x4006, 1008);

            Assert.Equal(1000, _commands.GetSpeed(Slave));
            Assert.Equal(1001, _commands.GetStartSpeed(Slave));
            Assert.Equal(1002, _commands.GetEndSpeed(Slave));
            Assert.Equal(1003, _commands.GetAcceleration(Slave));
            Assert.Equal(1004, _commands.GetDecelerationSteps(Slave));
            Assert.Equal(1005, _commands.GetCurrent(Slave));
            Assert.Equal(1006, _commands.GetSleepTime(Slave));
            Assert.Equal(107, _commands.GetSleepCurrent(Slave));
            Assert.Equal(1008, _commands.GetRealCurrentSpeed(Slave));
        }

        [Fact]
        public void CurrentEnablesAndDisables()
        {
            _commands.CurrentEnable(Slave);
            Assert.True(_commands.IsCurrentEnabled(Slave));

            _commands.CurrentDisable(Slave);
            Assert.False(_commands.IsCurrentEnabled(Slave));
        }

        [Fact]
        public void EachCommandWritesItsCodeToRegister5()
        {
            // Each command is paired with the code it must leave in the low byte of holding
            // register 5. Stop's code 0 equals the register's starting value, so placing it right
            // after Move shows that 0 was actually written.
            var commands = new (Action<byte> Command, byte Code)[]
            {
                (_commands.Move, 1), (_commands.Stop, 0), (_commands.MoveNumberOfSteps, 2),
                (_commands.MoveToStepInput, 3), (_commands.MoveToDirInput, 4), (_commands.SetAdcInputSpeed, 5),
                (_commands.Revers, 8), (_commands.MoveToIn1, 9), (_commands.MoveToIn2, 10),
                (_commands.MoveToHome, 11), (_commands.Reset, 12), (_commands.MoveNumberOfStepsToIn1, 13),
                (_commands.MoveNumberOfStepsToIn2, 14), (_commands.MoveNumberOfStepsToHome, 15),
                (_commands.MoveNumberOfStepsToStepInput, 16), (_commands.MoveNumberOfStepsToDirInput, 17),
                (_commands.MakeStep, 18), (_commands.SaveParametersToMemory, 0x13)
            };

            foreach (var (command, code) in commands)
            {
                command(Slave);
                Assert.Equal(code, _commands.ModbusDriver.HoldingRegister.ReadByte(Slave, 5));
            }
        }

        [Fact]
        public void DeviceConfigurationRoundTrips()
        {
            _commands.SetDirection(Slave, 1);
            _commands.SetDeviceBaudRate(Slave, 2);
            _commands.SetOutput(Slave, 3);
            _commands.SetMicrostep(Slave, 4);
            _commands.SetInterruptionEnabled(Slave, 5);
            _commands.SetReversInputInterruptionMode(Slave, 6);

            Assert.Equal(1, _commands.GetDirection(Slave));
            Assert.Equal(2, _commands.GetDeviceBaudRate(Slave));
            Assert.Equal(3, _commands.GetOutput(Slave));
            Assert.Equal(4, _commands.GetMicrostep(Slave));
            Assert.Equal(5, _commands.GetInterruptionEnabled(Slave));
            Assert.Equal(6, _commands.GetReversInputInterruptionMode(Slave));
        }

        [Fact]
        public void StepsPositionAndCountersAreRead()
        {
            var holdingRegister = _commands.ModbusDriver.HoldingRegister;
            _commands.SetNumberOfSteps(Slave, 100000);
            // The unchecked cast stores -5 as 0xFFFFFFFB across registers 0x8002 and 0x8003;
            // GetPosition must give those bits back as the signed -5, while the counters stay
            // unsigned.
            holdingRegister.WriteUInt32(Slave, 0x8002, unchecked((uint)-5));
            holdingRegister.WriteUInt32(Slave, 0x8004, 70000);
            holdingRegister.WriteUInt32(Slave, 0x8008, 80000);
            holdingRegister.WriteUInt32(Slave, 0x800A, unchecked((uint)-90000));
            holdingRegister.WriteUInt16(Slave, 0x4009, 42);

            Assert.Equal(100000u, _commands.GetNumberOfSteps(Slave));
            Assert.Equal(-5, _commands.GetPosition(Slave));
            Assert.Equal(70000u, _commands.GetRemainingSteps(Slave));
            Assert.Equal(80000u, _commands.GetReversInterruptionCounter(Slave));
            Assert.Equal(-90000, _commands.GetEncoderPosition(Slave));
            Assert.Equal(42, _commands.GetEnabledCounter(Slave));
        }

        [Fact]
        public void UnansweredOrUnconnectedCommandFails()
        {
            // The stub ignores every slave address but its own, so slave 7 gets no answer, and
            // after the retries the error must begin with the command's own message.
            var unanswered = Assert.Throws<ControllerCommandException>(() => _commands.SetSpeed(7, 1000));
            Assert.StartsWith("Can't set speed.", unanswered.Message);

            // A ModbusCommands that was never connected fails the same way.
            var unconnected = Assert.Throws<ControllerCommandException>(() => new ModbusCommands("/nonexistent/smc80").GetSpeed(Slave));
            Assert.StartsWith("Can't read target speed.", unconnected.Message);
        }

        [Fact]
        public void WideValueIsTwoRegistersHighWordFirstAndByteIsLowByte()
        {
            var holdingRegister = _commands.ModbusDriver.HoldingRegister;
            // 0x00012345 is split high word first: 0x0001 into 0x8000 and 0x2345 into 0x8001.
            _commands.SetNumberOfSteps(Slave, 0x00012345);
            // Writing 0x1234 to register 6 and getting 0x34 from GetOutput shows that a byte value
            // is the register's low 8 bits.
            holdingRegister.WriteUInt16(Slave, 6, 0x1234);

            Assert.Equal(0x0001, holdingRegister.ReadUInt16(Slave, 0x8000));
            Assert.Equal(0x2345, holdingRegister.ReadUInt16(Slave, 0x8001));
            Assert.Equal(0x34, _commands.GetOutput(Slave));
        }
    }
}
