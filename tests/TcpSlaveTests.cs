/*
 * Runs the library as a Modbus TCP slave for unit 1 on a free loopback port, while the test plays
 * the master with raw frames. The instance Exchange opens a new connection per request, and the
 * static one sends on a stream it is given. Requests carry transaction 7, answers are checked for
 * it, and their unit and PDU are returned. Slave events collect in one queue that the tests search
 * by type, and Dispose ends the slave.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ModbusLib.Tests
{
    /// <summary>Modbus TCP/IP slave on 127.0.0.1, the test playing the master</summary>
    public class TcpSlaveTests : IDisposable
    {
        readonly int m_nPort = Device.FreePort();
        readonly Modbus m_modbus = Modbus.CreateModbus(Modbus.ModbusType.TCPIP);
        readonly ConcurrentQueue<EventArgs> m_queueEvents = new ConcurrentQueue<EventArgs>();

        public TcpSlaveTests()
        {
            m_modbus.m_modbusEventHandler.RaiseComDataReadFromMasterEvent += (sender, e) => m_queueEvents.Enqueue(e);
            m_modbus.m_modbusEventHandler.RaiseComWriteFromMasterEvent += (sender, e) => m_queueEvents.Enqueue(e);
            m_modbus.m_modbusEventHandler.RaiseComWriteMultiFromMasterEvent += (sender, e) => m_queueEvents.Enqueue(e);
            m_modbus.Initialize("127.0.0.1", m_nPort, true, new ushort[] { 1 });
        }

        public void Dispose()
        {
            m_modbus.EndCom();
        }

        /// <summary>Sends a request (unit and PDU) on a new connection and returns the answer's PDU, empty if none</summary>
        byte[] Exchange(params byte[] arUnitPdu)
        {
            TcpClient client = null;
            // The slave may still be starting, so connecting is retried for up to 10 seconds.
            Assert.True(Device.Until(() =>
            {
                try { client = new TcpClient("127.0.0.1", m_nPort); return true; }
                catch (SocketException) { return false; }
            }, 10));
            using (client)
                return Exchange(client.GetStream(), arUnitPdu);
        }

        /// <summary>Sends a request on a connection already open and returns the answer's PDU, empty if none</summary>
        static byte[] Exchange(NetworkStream stream, params byte[] arUnitPdu)
        {
            stream.ReadTimeout = 1500;
            // The header is transaction 7, protocol 0, and the length of unit plus PDU held in one
            // byte.
            byte[] arFrame = new byte[] { 0, 7, 0, 0, 0, (byte)arUnitPdu.Length }.Concat(arUnitPdu).ToArray();
            stream.Write(arFrame, 0, arFrame.Length);
            byte[] arAnswer = new byte[300];
            int nRead = 0;
            try
            {
                // One Read of up to 300 bytes takes the whole answer; a timeout after 1.5 seconds
                // surfaces as IOException and leaves nRead at 0.
                nRead = stream.Read(arAnswer, 0, arAnswer.Length);
            }
            catch (IOException) { }
            if (nRead > 0)
                Assert.Equal(new byte[] { 0, 7, 0, 0 }, arAnswer.Take(4));
            // The 6 header bytes are skipped; with nRead at 0 the count is negative and the result
            // is empty.
            return arAnswer.Skip(6).Take(nRead - 6).ToArray();
        }

        [Fact]
        public void SlaveAnswersReadsAndReportsWrites()
        {
            m_modbus.SetRegSlaveValue(1, 5, 123, 3);
            m_modbus.SetRegSlaveValue(1, 6, 1234, 3);
            m_modbus.SetRegSlaveValue(1, 5, 321, 4);

            // As over RTU, 1234 reads as 4,210, 321 as 1,65, and the unset input register as 0,0.
            Assert.Equal(new byte[] { 1, 3, 4, 0, 123, 4, 210 }, Exchange(1, 3, 0, 5, 0, 2));
            Assert.Equal(new byte[] { 1, 4, 4, 1, 65, 0, 0 }, Exchange(1, 4, 0, 5, 0, 2));
            // Both reads must have raised their event before the write is sent.
            Assert.True(Device.Until(() => m_queueEvents.OfType<ComDataReadFromMasterEventArgs>().Count(e => e.SlaveAddress == 1) == 2));

            Assert.Equal(new byte[] { 1, 6, 0, 2, 0, 77 }, Exchange(1, 6, 0, 2, 0, 77));
            Assert.True(Device.Until(() => m_queueEvents.OfType<ComWriteFromMasterEventArgs>().Any()));
            ComWriteFromMasterEventArgs write = m_queueEvents.OfType<ComWriteFromMasterEventArgs>().First();
            Assert.Equal((1, 40003, 77, 3), (write.SlaveAddress, write.Register, write.Value, write.TypeRegisters));

            // Three registers written from wire address 2 are reported as 40003 to 40005.
            Assert.Equal(new byte[] { 1, 16, 0, 2, 0, 3 }, Exchange(1, 16, 0, 2, 0, 3, 6, 0, 77, 0, 88, 0, 99));
            Assert.True(Device.Until(() => m_queueEvents.OfType<ComWriteMultiFromMasterEventArgs>().Any()));
            Assert.Equal(new Dictionary<int, int> { { 40003, 77 }, { 40004, 88 }, { 40005, 99 } },
                m_queueEvents.OfType<ComWriteMultiFromMasterEventArgs>().First().mapRegValRec);
        }

        [Fact]
        public void SlaveWithoutNumericAddressServesRequestsOnOneConnection()
        {
            m_modbus.EndCom();
            m_modbus.Initialize("", m_nPort, true, new ushort[] { 1 });
            m_modbus.SetRegSlaveValue(1, 5, 123, 3);
            Assert.Equal(new byte[] { 1, 3, 2, 0, 123 }, Exchange(1, 3, 0, 5, 0, 1));

            using (TcpClient client = new TcpClient("127.0.0.1", m_nPort))
            {
                NetworkStream stream = client.GetStream();
                Assert.Equal(new byte[] { 1, 3, 2, 0, 123 }, Exchange(stream, 1, 3, 0, 5, 0, 1));
                Thread.Sleep(1000); // the master is silent for longer than the slave's receive timeout
                Assert.Equal(new byte[] { 1, 6, 0, 2, 0, 77 }, Exchange(stream, 1, 6, 0, 2, 0, 77));
            }
            // After that connection is closed, a new one is still served.
            Assert.Equal(new byte[] { 1, 3, 2, 0, 123 }, Exchange(1, 3, 0, 5, 0, 1));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SlaveClearsDataAfterReadWhenAsked(bool bClearSlaveDataAfterRead)
        {
            m_modbus.ClearSlaveDataAfterRead(bClearSlaveDataAfterRead);
            m_modbus.SetRegSlaveValue(1, 5, 123, 3);

            Assert.Equal(new byte[] { 1, 3, 2, 0, 123 }, Exchange(1, 3, 0, 5, 0, 1));
            // With clearing on, the second read gets 0.
            Assert.Equal(new byte[] { 1, 3, 2, 0, (byte)(bClearSlaveDataAfterRead ? 0 : 123) }, Exchange(1, 3, 0, 5, 0, 1));
        }

        [Fact]
        public void SlaveIgnoresOtherUnits()
        {
            m_modbus.SetRegSlaveValue(1, 5, 123, 3);

            // Requests for unit 2 get no answer within the timeout and raise no event.
            Assert.Empty(Exchange(2, 3, 0, 5, 0, 2));
            Assert.Empty(Exchange(2, 6, 0, 2, 0, 77));
            Assert.Empty(m_queueEvents);
        }
    }
}
