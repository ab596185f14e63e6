using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ModbusLib.Tests
{
    /// <summary>
    /// Starts the device stand-in of stubs/ (Debian's python3-pymodbus) on 127.0.0.1 or on a serial line,
    /// a pseudo-terminal pair made by Debian's socat, and stops them on Dispose.
    /// </summary>
    sealed class Device : IDisposable
    {
        /// <summary>
        /// Every process started through Run, in start order, for Dispose to kill.
        /// </summary>
        readonly List<Process> m_listProcess = new List<Process>();
        public int Port;              // TCP port on 127.0.0.1
        public string SerialPort;     // serial line, library's end
        public string PeerSerialPort; // serial line, device's end

        /// <summary>
        /// Binding to port 0 lets the system choose an unused loopback port; the listener is
        /// stopped at once so the caller can use the number.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }

        /// <summary>
        /// The condition is checked before any sleep, so one that is already true returns at once.
        /// After that it is checked every 50 ms, and false comes back at the first failing check
        /// made after nSeconds.
        /// </summary>
        public static bool Until(Func<bool> condition, int nSeconds = 25)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(nSeconds);
            while (!condition())
            {
                if (DateTime.Now > dtEnd)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>A serial line alone: the test plays the other end</summary>
        public static Device SerialLine()
        {
            Device device = new Device();
            string sDir = Directory.CreateTempSubdirectory("modbus").FullName;
            device.SerialPort = Path.Combine(sDir, "ttyA");
            device.PeerSerialPort = Path.Combine(sDir, "ttyB");
            // socat links ttyA and ttyB in a fresh temporary directory to the two ends of a
            // pseudo-terminal pair; the links exist only once socat is running, hence the wait.
            device.Run("socat", "pty,raw,echo=0,link=" + device.SerialPort + " pty,raw,echo=0,link=" + device.PeerSerialPort);
            if (!Until(() => File.Exists(device.SerialPort) && File.Exists(device.PeerSerialPort), 10))
                throw new InvalidOperationException("socat made no serial line");
            return device;
        }

        /// <summary>The Modbus device stand-in, "tcp" or "rtu"</summary>
        public static Device Start(string sKind)
        {
            Device device;
            if (sKind == "tcp")
            {
                device = new Device();
                device.Port = FreePort();
                Process process = device.Run("/usr/bin/python3", Stub() + " tcp " + device.Port);
                // The wait also ends, with no exception, if the process has already exited.
                if (!Until(() => CanConnect(device.Port) || process.HasExited, 15))
                    throw new InvalidOperationException("the device stand-in does not listen");
            }
            else
            {
                device = SerialLine();
                Process process = device.Run("/usr/bin/python3", Stub() + " rtu " + device.PeerSerialPort);
                string sPty = new FileInfo(device.PeerSerialPort).ResolveLinkTarget(true).FullName;
                if (!Until(() => process.HasExited || Directory.GetFiles("/proc/" + process.Id + "/fd")
                        .Any(sFd => new FileInfo(sFd).ResolveLinkTarget(false)?.FullName == sPty), 15))
                    throw new InvalidOperationException("the device stand-in does not open the serial line");
                Thread.Sleep(500);
            }
            return device;
        }

        public void Initialize(Modbus modbus)
        {
            // Only SerialLine sets SerialPort, so a serial device gets 9600 baud on the library's
            // end of the line, and a TCP one gets the loopback address and its port.
            if (SerialPort != null)
                modbus.Initialize(SerialPort, 9600, "none", "1");
            else
                modbus.Initialize("127.0.0.1", Port, true);
        }

        static string Stub()
        {
            string sDir = AppContext.BaseDirectory;
            // Walks up from the build output directory until a directory holding stubs is found;
            // TrimEnd removes a trailing slash so that GetDirectoryName climbs one level instead
            // of only dropping the slash.
            while (!Directory.Exists(Path.Combine(sDir, "stubs")))
                sDir = Path.GetDirectoryName(sDir.TrimEnd('/'));
            return Path.Combine(sDir, "stubs", "modbus_device.py");
        }

        static bool CanConnect(int nPort)
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", nPort))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        Process Run(string sFile, string sArguments)
        {
            // With UseShellExecute false the file is started directly, without a shell.
            Process process = Process.Start(new ProcessStartInfo(sFile, sArguments) { UseShellExecute = false });
            m_listProcess.Add(process);
            return process;
        }

        public void Dispose()
        {
            foreach (Process process in m_listProcess)
            {
                try
                {
                    // Kill(true) also ends the process's children; the catch lets Dispose go on
                    // through the list when one process cannot be killed.
                    process.Kill(true);
                    process.WaitForExit();
                }
                catch (InvalidOperationException) { }
            }
        }
    }
}
