// Part of the stand-in for the SMC80v2.2 controller: two linked virtual serial ports made by socat.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Pair of linked virtual serial ports made by socat: the caller's end, and the device end, which is kept open.
    /// </summary>
    public class VirtualPortPair : IDisposable
    {
        private readonly string _portName;
        private readonly SerialPort _device;
        private readonly Process _socat;

        /// <summary>
        /// Starts socat with the caller's end at portName and the device end beside it, and opens the device end.
        /// </summary>
        public VirtualPortPair(string portName)
        {
            _portName = portName;
            var devicePortName = portName + ".device";
            File.Delete(portName);
            File.Delete(devicePortName);
            // In a session of its own, so that a Ctrl+C in the terminal reaches only the stand-in, which ends socat.
            _socat = Process.Start("setsid", new[] { "socat", "pty,raw,echo=0,link=" + portName, "pty,raw,echo=0,link=" + devicePortName });
            for (var i = 0; i < 100 && !(File.Exists(portName) && File.Exists(devicePortName)); i++)
            {
                Thread.Sleep(50);
            }
            _device = new SerialPort(devicePortName);
            _device.Open();
        }

        /// <summary>
        /// Gets the caller's end.
        /// </summary>
        public string PortName
        {
            get { return _portName; }
        }

        /// <summary>
        /// Gets the open device end.
        /// </summary>
        public SerialPort Device
        {
            get { return _device; }
        }

        /// <summary>
        /// Closes the device end and ends socat.
        /// </summary>
        public void Dispose()
        {
            _device.Close();
            _socat.Kill();
            _socat.WaitForExit();
        }
    }
}
