/*
 * Runs the library as a Modbus RTU slave on one end of a socat line, while the test writes raw
 * request frames to the other end with SerialPort and checks the bytes that come back. The
 * constructor starts the slave for address 1 and waits for IsCommunicating before opening the
 * test's end, and Dispose closes them in reverse order. Slave events, and exception events with
 * codes below -2, go into one queue that the tests search by type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

namespace ModbusLib.Tests
{
    /// <summary>Modbus RTU slave, the test playing the master at the other end of the serial line</summary>
    public class RtuSlaveTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the serial line exists when
        /// Initialize is called.
        /// </summary>
        readonly Device m_device = Device.SerialLine();
        readonly Modbus m_modbus = Modbus.CreateModbus(Modbus.ModbusType.RTU);
        readonly SerialPort m_serialPort;
        readonly ConcurrentQueue<EventArgs> m_queueEvents = new ConcurrentQueue<EventArgs>();

        public RtuSlaveTests()
        {
            m_modbus.m_modbusEventHandler.RaiseComDataReadFromMasterEvent += (sender, e) => m_queueEvents.Enqueue(e);
            m_modbus.m_modbusEventHandler.RaiseComWriteFromMasterEvent += (sender, e) => m_queueEvents.Enqueue(e);
            m_modbus.m_modbusEventHandler.RaiseComWriteMultiFromMasterEvent += (sender, e) => m_queueEvents.Enqueue(e);
            m_modbus.m_modbusEventHandler.RaiseComExceptionEvent += (sender, e) => { if (e.ErrorCode < -2) m_queueEvents.Enqueue(e); };
            m_modbus.Initialize(m_device.PeerSerialPort, 9600, "none", "1", new ushort[] { 1 });
            Assert.True(Device.Until(() => m_modbus.IsCommunicating()));
            // A read that gets nothing for 1.5 seconds throws TimeoutException, which Exchange
            // turns into a short answer.
            m_serialPort = new SerialPort(m_device.SerialPort, 9600) { ReadTimeout = 1500 };
            m_serialPort.Open();
        }

        public void Dispose()
        {
            m_serialPort.Close();
            m_modbus.EndCom();
            m_device.Dispose();
        }

        /// <summary>Sends a request frame (CRC added unless bBadCrc) and returns the answer, nQBytes at the most</summary>
        byte[] Exchange(int nQBytes, bool bBadCrc, params byte[] arPdu)
        {
            // The CRC covers the whole PDU from the seed 0xFFFF and is sent low byte first; XOR
            // with 0x5555 changes both bytes, so the slave's check fails.
            ushort crc = 0xFFFF;
            foreach (byte b in arPdu)
                crc = ModbusRTU.update_crc_16(crc, (char)b);
            if (bBadCrc)
                crc ^= 0x5555;
            byte[] arFrame = arPdu.Concat(new byte[] { (byte)(crc & 0xFF), (byte)(crc >> 8) }).ToArray();
            // Bytes left from an earlier answer are dropped so they cannot be taken for this one.
            m_serialPort.DiscardInBuffer();
            m_serialPort.Write(arFrame, 0, arFrame.Length);
            byte[] arAnswer = new byte[nQBytes];
            int nRead = 0;
            try
            {
                // A serial read may return fewer bytes than asked, so it repeats until nQBytes or
                // a timeout; callers ask for two more bytes than they compare, the answer's CRC.
                while (nRead < nQBytes)
                    nRead += m_serialPort.Read(arAnswer, nRead, nQBytes - nRead);
            }
            catch (TimeoutException) { }
            return arAnswer.Take(nRead).ToArray();
        }

        [Fact]
        public void SlaveAnswersReadsAndReportsWrites()
        {
            // Type 3 sets a holding register and type 4 an input register of device 1, at wire
            // addresses 5 and 6.
            m_modbus.SetRegSlaveValue(1, 5, 123, 3);
            m_modbus.SetRegSlaveValue(1, 6, 1234, 3);
            m_modbus.SetRegSlaveValue(1, 5, 321, 4);

            // Function 3 at address 5 with count 2 answers 4 bytes: 123 as 0,123 and 1234 as 4,210
            // (4 × 256 + 210).
            Assert.Equal(new byte[] { 1, 3, 4, 0, 123, 4, 210 }, Exchange(9, false, 1, 3, 0, 5, 0, 2).Take(7));
            Assert.True(Device.Until(() => m_queueEvents.OfType<ComDataReadFromMasterEventArgs>().Any(e => e.SlaveAddress == 1)));
            // 321 is 1 × 256 + 65; input register 6 was never set and reads 0,0.
            Assert.Equal(new byte[] { 1, 4, 4, 1, 65, 0, 0 }, Exchange(9, false, 1, 4, 0, 5, 0, 2).Take(7));

            // A single write is echoed back, and the event gives register 40003 and type 3 for
            // wire address 2.
            Assert.Equal(new byte[] { 1, 6, 0, 2, 0, 77 }, Exchange(8, false, 1, 6, 0, 2, 0, 77).Take(6));
            Assert.True(Device.Until(() => m_queueEvents.OfType<ComWriteFromMasterEventArgs>().Any()));
            ComWriteFromMasterEventArgs write = m_queueEvents.OfType<ComWriteFromMasterEventArgs>().First();
            Assert.Equal((1, 40003, 77, 3), (write.SlaveAddress, write.Register, write.Value, write.TypeRegisters));

            // more registers than the table line holds
            Assert.Equal(new byte[] { 1, 16, 0, 5, 0, 3 }, Exchange(8, false, 1, 16, 0, 5, 0, 3, 6, 0, 1, 0, 2, 0, 3).Take(6));
        }

        [Fact]
        public void SlaveServesTableAndTakesWriteBack()
        {
            m_modbus.BuildTableSlave(1, 40010, 3, new List<ushort> { 40020 }, new List<ushort> { 99 });
            m_modbus.BuildTableSlave(1, 40030, 2, new List<ushort>(), new List<ushort>());
            m_modbus.BuildTableSlave(1, 40040, 1, new List<ushort>(), new List<ushort>()); // completes the second line

            // The table is read at wire address 0xA410 (42000). Its three words 0x9C4A to 0x9C4C
            // are 40010, 40011 and 40012, the registers of the first BuildTableSlave call. Two
            // words at 0xA44D give 40020 (0x9C54) and 99, the register and value that call listed.
            Assert.Equal(new byte[] { 1, 3, 6, 0x9C, 0x4A, 0x9C, 0x4B, 0x9C, 0x4C }, Exchange(11, false, 1, 3, 0xA4, 0x10, 0, 3).Take(9));
            Assert.Equal(new byte[] { 1, 3, 4, 0x9C, 0x54, 0, 99 }, Exchange(9, false, 1, 3, 0xA4, 0x4D, 0, 2).Take(7));

            // Three values written at the table's address are reported against 40010 to 40012.
            Assert.Equal(new byte[] { 1, 16, 0xA4, 0x10, 0, 3 }, Exchange(8, false, 1, 16, 0xA4, 0x10, 0, 3, 6, 0, 77, 0, 88, 0, 99).Take(6));
            Assert.True(Device.Until(() => m_queueEvents.OfType<ComWriteMultiFromMasterEventArgs>().Any()));
            Assert.Equal(new Dictionary<int, int> { { 40010, 77 }, { 40011, 88 }, { 40012, 99 } },
                m_queueEvents.OfType<ComWriteMultiFromMasterEventArgs>().First().mapRegValRec);

            // After that write, the same read returns 40030, 40031 and 40040, the registers of the
            // two later BuildTableSlave calls.
            Assert.Equal(new byte[] { 1, 3, 6, 0x9C, 0x5E, 0x9C, 0x5F, 0x9C, 0x68 }, Exchange(11, false, 1, 3, 0xA4, 0x10, 0, 3).Take(9));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SlaveClearsDataAfterReadWhenAsked(bool bClearSlaveDataAfterRead)
        {
            m_modbus.ClearSlaveDataAfterRead(bClearSlaveDataAfterRead);
            m_modbus.SetRegSlaveValue(1, 5, 123, 4);

            Assert.Equal(new byte[] { 1, 4, 2, 0, 123 }, Exchange(7, false, 1, 4, 0, 5, 0, 1).Take(5));
            // With clearing on, the second read of the same input register gets 0.
            Assert.Equal(new byte[] { 1, 4, 2, 0, (byte)(bClearSlaveDataAfterRead ? 0 : 123) }, Exchange(7, false, 1, 4, 0, 5, 0, 1).Take(5));
        }

        [Fact]
        public void SlaveRejectsBadCrcAndOtherAddresses()
        {
            m_modbus.SetRegSlaveValue(1, 5, 123, 3);

            // A frame with a bad CRC gets no answer and raises code -3 instead.
            Assert.Empty(Exchange(9, true, 1, 3, 0, 5, 0, 2));
            Assert.True(Device.Until(() => m_queueEvents.OfType<ComExceptionEventArgs>().Any()));
            ComExceptionEventArgs exception = m_queueEvents.OfType<ComExceptionEventArgs>().First();
            Assert.Equal((-3, "Modbus communication error CRC error on reception"), (exception.ErrorCode, exception.Message));

            // A request for address 2 gets no answer and raises no read event, since the slave was
            // started for address 1 alone.
            Assert.Empty(Exchange(9, false, 2, 3, 0, 5, 0, 2));
            Assert.Empty(m_queueEvents.OfType<ComDataReadFromMasterEventArgs>());
        }
    }
}
