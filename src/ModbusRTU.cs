/*
 * Implements Modbus RTU over a serial port, as master or as slave, with one worker loop (TxRx)
 * doing all port I/O. As master, ReadReg and WriteReg build CRC-terminated request frames and pass
 * them, with the expected reply length, to DataToSend. TxRx then sends queued writes before queued
 * reads, reads each reply and raises data, write-done or error events on the handler. Given a
 * slave address list, TxRx instead listens for requests, answers functions 3, 4, 6 and 16 from
 * snapshot tables shared under m_lock, and sends each prepared reply on its next pass.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;
using System.Linq;

namespace ModbusLib
{
    /// <summary>
    /// Gère la communication MODBUS en RTU
    /// </summary>
    class ModbusRTU : Modbus
    {
        /// <summary>
        /// Only tags the instance as RTU; port settings and the worker parameters arrive later
        /// through Initialize.
        /// </summary>
        public ModbusRTU()
        {
            m_modbusType = Modbus.ModbusType.RTU;
        }

        /// <summary>
        /// Packs the serial settings, the event handler and the optional slave list into the struct
        /// that TxRx casts back from its object argument. The handler reference is copied at this
        /// moment, so the worker keeps the handler that was assigned before this call. A null
        /// arSlaveAddress selects master behaviour in TxRx; a non-null array makes the worker
        /// answer as a slave for the listed addresses.
        /// </summary>
        public override short Initialize(string sPortName, int nBaudRate, string sParity, string sStopBits, ushort[] arSlaveAddress = null)
        {
            INFO_FOR_THREAD_TX_RX_RTU infoForThread = new INFO_FOR_THREAD_TX_RX_RTU();
            infoForThread.sPortName = sPortName;
            infoForThread.nBaudRate = nBaudRate;
            infoForThread.sParity = sParity;
            infoForThread.sStopBits = sStopBits;
            infoForThread.modbusEventHandler = m_modbusEventHandler;
            infoForThread.arSlaveAddress = arSlaveAddress;
            // The return value of the struct overload is passed straight back to the caller.
            return Initialize(infoForThread);
        }

        /// <summary>
        /// Builds an 8-byte read request: slave address, function code, start register, register
        /// count, then the CRC low byte first. A CanSend result of zero or below is returned
        /// unchanged, and nothing is queued in that case.
        /// </summary>
        public override int ReadReg(ushort nAddress, ushort nStartReg, short nQReg, short nFunctionCode = 3)
        {
            short index = CanSend();
            if (index <= 0)
                return index;

            // Called with the caller's unshifted register number, before the frame is built.
            UpdateReadRequestInfo(nAddress, nStartReg, nQReg);

            // The register sent on the wire is nStartReg minus m_nOffsetAddress. With an offset of
            // 100, register 105 goes out as 5. The difference is computed as int and cast to
            // ushort, so a register below the offset wraps modulo 65536.
            ushort nShiftedStartReg = (ushort)(nStartReg - m_nOffsetAddress);
            byte[] buffer = new byte[8];
            short nQByteToSend = 0;
            // The (byte) casts keep only the low 8 bits of the address and the function code.
            buffer[nQByteToSend++] = (byte)nAddress;
            buffer[nQByteToSend++] = (byte)nFunctionCode;
            buffer[nQByteToSend++] = HighByte(nShiftedStartReg);
            buffer[nQByteToSend++] = LowByte(nShiftedStartReg);
            buffer[nQByteToSend++] = HighByte((ushort)nQReg);
            buffer[nQByteToSend++] = LowByte((ushort)nQReg);
            // The CRC starts at 0xFFFF and covers the six bytes written so far. It is appended low
            // byte first, the reverse of the big-endian register fields.
            ushort crc = 0xFFFF;
            for (short i = 0; i < nQByteToSend; i++)
            {
                crc = update_crc_16(crc, (char)buffer[i]);
            }
            buffer[nQByteToSend++] = LowByte(crc);
            buffer[nQByteToSend++] = HighByte(crc);
            // A normal reply is address, function, byte count, two bytes per register and a 2-byte
            // CRC, so 5 + 2 * nQReg bytes are expected; for 10 registers TxRx waits for 25. A
            // 5-byte exception reply is accepted separately by ReadSerialPort.
            DataToSend(buffer, false, (short)(5 + 2 * nQReg));
            return 1;
        }

        /// <summary>
        /// Sends a function 6 (write single register) request. After CanSend succeeds and the base
        /// class has handled the write, any value cached in m_mapRegValRec for the same slave and
        /// register is removed. As a result, an earlier reading of that register is no longer kept
        /// there.
        /// </summary>
        public override int WriteReg(ushort nAddress, ushort nReg, short nValue)
        {
            short index = CanSend();
            if (index <= 0)
                return index;

            base.WriteReg(nAddress, nReg, nValue);
            int nKey = GetKeyForRecVal(nAddress, nReg);
            if (m_mapRegValRec.ContainsKey(nKey))
                m_mapRegValRec.Remove(nKey);
            // Same offset rule as ReadReg: the register goes out with m_nOffsetAddress subtracted,
            // wrapped to 16 bits.
            ushort nShiftedRegList = (ushort)(nReg - m_nOffsetAddress);

            byte[] bytesToSend = new byte[8];
            short nQByteToSend = 0;
            bytesToSend[nQByteToSend++] = (byte)nAddress;
            bytesToSend[nQByteToSend++] = 6;
            bytesToSend[nQByteToSend++] = HighByte(nShiftedRegList);
            bytesToSend[nQByteToSend++] = LowByte(nShiftedRegList);
            // A negative nValue goes out as its 16-bit two's-complement pattern; for example, -1
            // is sent as FF FF.
            bytesToSend[nQByteToSend++] = HighByte((ushort)nValue);
            bytesToSend[nQByteToSend++] = LowByte((ushort)nValue);
            ushort crc = 0xFFFF;
            for (short i = 0; i < nQByteToSend; i++)
            {
                crc = update_crc_16(crc, (char)bytesToSend[i]);
            }
            bytesToSend[nQByteToSend++] = LowByte(crc);
            bytesToSend[nQByteToSend++] = HighByte(crc);
            // The reply to function 6 echoes the 8-byte request, so TxRx waits for exactly 8
            // bytes.
            DataToSend(bytesToSend, true, 8);
            return 1;
        }

        /// <summary>
        /// Builds the slave's reply to a read: address, function, byte count, each value high byte
        /// first, then the CRC low byte first. For example, two values 0x1234 and 0x0001 give 9
        /// bytes: address, function, 4, 12 34 00 01, CRC. TxRx only stores the result and writes it
        /// on its next pass.
        /// </summary>
        public override byte[] EchoReadReg(ushort nAddress, short nFunctionCode, System.Collections.Generic.List<ushort> listRegVal, short nTransaction)
        {
            //  Fonction ou global pour ECHO d'un read Register
            byte[] bufferTx = new byte[5 + listRegVal.Count * 2];
            short nQByteToSend = 0;
            bufferTx[nQByteToSend++] = (byte)nAddress;
            bufferTx[nQByteToSend++] = (byte)nFunctionCode;
            byte nBytes = (byte)(listRegVal.Count * 2);
            bufferTx[nQByteToSend++] = nBytes;
            foreach (ushort nwVal in listRegVal)
            {
                bufferTx[nQByteToSend++] = HighByte(nwVal);
                bufferTx[nQByteToSend++] = LowByte(nwVal);
            }
            ushort crc = 0xFFFF;
            for (short i = 0; i < nQByteToSend; i++)
            {
                crc = update_crc_16(crc, (char)bufferTx[i]);
            }
            bufferTx[nQByteToSend++] = LowByte(crc);
            bufferTx[nQByteToSend++] = HighByte(crc);
            return bufferTx;
        }

        /// <summary>
        /// Builds the fixed 8-byte acknowledgement for writes: address, function, register, one
        /// 16-bit field and the CRC. For function 6, TxRx passes the received value, which makes
        /// the reply identical to the request. For function 16 it passes the register count from
        /// the request.
        /// </summary>
        public override byte[] EchoWriteReg(ushort nAddress, ushort nTypeWriteFunction, short nTransaction, ushort nRegister, ushort nValue)
        {
            byte[] bufferOut = new byte[8];
            short nByteOut = 0;
            bufferOut[nByteOut++] = (byte)nAddress;
            bufferOut[nByteOut++] = (byte)nTypeWriteFunction;
            bufferOut[nByteOut++] = HighByte(nRegister);
            bufferOut[nByteOut++] = LowByte(nRegister);
            bufferOut[nByteOut++] = HighByte(nValue); // valeur (06) ou nombre de registres (16)
            bufferOut[nByteOut++] = LowByte(nValue);
            ushort crc = 0xFFFF;
            for (short i = 0; i < nByteOut; i++)
            {
                crc = update_crc_16(crc, (char)bufferOut[i]);
            }
            bufferOut[nByteOut++] = LowByte(crc);
            bufferOut[nByteOut++] = HighByte(crc);
            return bufferOut;
        }

        /// <summary>
        /// Vérification CRC
        /// </summary>
        /// <param name="crc"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        public static ushort update_crc_16(ushort crc, char c)
        {
            // One table-driven step of the reflected CRC-16 used by Modbus (polynomial 0xA001).
            // The low byte of crc XOR the data byte selects a table entry, which is XORed with crc
            // shifted right by 8. For example, starting from 0xFFFF with byte 0xFE, the index is
            // 0x01 and the result is 0x00FF ^ 0xC0C1 = 0xC03E.
            ushort tmp;
            ushort short_c;

            // Only the low 8 bits of the char are used, which is why callers can pass a byte cast
            // to char.
            short_c = (ushort)(0xff & c);

            // The table is built on first use; crc_tab16_init stays 0 until that has happened.
            if (crc_tab16_init == 0) init_crc16_tab();

            tmp = (ushort)(crc ^ short_c);
            crc = (ushort)((crc >> 8) ^ crc_tab16[tmp & 0xff]);

            return crc;
        }

        /// <summary>
        /// Vérification CRC
        /// </summary>
        public static void init_crc16_tab()
        {
            // Fills crc_tab16 with the CRC of each single byte value. Each entry takes eight right
            // shifts, XORing 0xA001 whenever the low bit of crc ^ c is set. For i = 1 the steps
            // give 0xA001, 0xF001, 0xD801, 0xCC01, 0xC601, 0xC301, 0xC181 and finally 0xC0C1; for
            // i = 0 the entry stays 0.
            ushort i;
            ushort j;
            ushort crc;
            ushort c;

            for (i = 0; i < 256; i++)
            {
                crc = 0;
                c = i;

                for (j = 0; j < 8; j++)
                {
                    if (((crc ^ c) & 0x0001) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else crc = (ushort)(crc >> 1);
                    c >>= 1;
                }

                crc_tab16[i] = crc;
            }
            // Set only after all 256 entries have been written.
            crc_tab16_init = 1;
        }

        /// <summary>
        /// Both fields are static, so one table serves every instance; it depends only on the
        /// polynomial.
        /// </summary>
        private static int crc_tab16_init = 0;
        private static ushort[] crc_tab16 = new ushort[256];
        /// <summary>
        /// Carries the Initialize arguments into the worker. TxRx reads every field and treats a
        /// null arSlaveAddress as master mode.
        /// </summary>
        private struct INFO_FOR_THREAD_TX_RX_RTU
        {
            public string sPortName;
            public int nBaudRate;
            public string sParity;
            public string sStopBits;
            public ModbusEventHandler modbusEventHandler;
            public ushort[] arSlaveAddress;
        }

        /// <summary>
        /// Méthode Executée par un thread pour gérer la réception dans un port RS485 en mode RTU
        /// </summary>
        /// <param name="parameters"></param>
        protected override void TxRx(object infoForThreadTxRxObj)
        {
            // The outer loop runs while m_bThreadRun is set. Each pass builds and opens a new
            // SerialPort, then runs the exchange loop until the thread is stopped, m_bResetCom is
            // raised or the port is no longer open, and finally closes the port. Raising
            // m_bResetCom therefore forces a close and reopen with the same settings. A failed
            // open leaves the port closed, so the exchange loop is skipped and the next pass tries
            // again.
            INFO_FOR_THREAD_TX_RX_RTU infoForThreadTxRx = (INFO_FOR_THREAD_TX_RX_RTU)infoForThreadTxRxObj;
            ModbusEventHandler modbusEventHandler = infoForThreadTxRx.modbusEventHandler;
            ushort[] arSlaveAddress = infoForThreadTxRx.arSlaveAddress;

            SerialPort serialPort = null;
            while (m_bThreadRun)
            {
                // Cleared at the start of each pass, so one reset request leads to one reopen.
                m_bResetCom = false;
                // -------------------------------------------
                // 1) Configuration et Ouverture du port
                // -------------------------------------------
                serialPort = new SerialPort();
                serialPort.Parity = Parity.None;
                // Parity names are matched regardless of case. Any other text, including "none",
                // keeps Parity.None.
                if (infoForThreadTxRx.sParity.ToLower() == "even")
                    serialPort.Parity = Parity.Even;
                else if (infoForThreadTxRx.sParity.ToLower() == "odd")
                    serialPort.Parity = Parity.Odd;
                else if (infoForThreadTxRx.sParity.ToLower() == "mark")
                    serialPort.Parity = Parity.Mark;
                else if (infoForThreadTxRx.sParity.ToLower() == "space")
                    serialPort.Parity = Parity.Space;

                serialPort.StopBits = StopBits.One;
                // Both "1,5" and "1.5" mean 1.5 stop bits, and "2" means two. Any other text gives
                // one stop bit.
                if (infoForThreadTxRx.sStopBits == "1,5" || infoForThreadTxRx.sStopBits == "1.5")
                    serialPort.StopBits = StopBits.OnePointFive;
                else if (infoForThreadTxRx.sStopBits == "2")
                    serialPort.StopBits = StopBits.Two;

                serialPort.PortName = infoForThreadTxRx.sPortName;
                serialPort.BaudRate = infoForThreadTxRx.nBaudRate;
                // A per-baud time unit in whole milliseconds. At 9600 baud, 32000/9600 + 1 = 4.33,
                // truncated to 4; at 19200 baud it is 2. It sets the slave read timeout and the
                // minimum gap between two transmissions.
                int nTransmissionTime = (int)((32000.0 / serialPort.BaudRate) + 1);
                // A master waits up to 1000 ms for a reply. A slave uses ten units (40 ms at 9600
                // baud), so on a quiet bus its 8-byte read times out quickly and the loop returns
                // often to check its stop flags.
                serialPort.ReadTimeout = (arSlaveAddress == null) ? 1000 : 10 * nTransmissionTime;
                // Pause after each handled receive or failed send: 30 ms as master, 90 ms as
                // slave.
                int nSleepTime = (arSlaveAddress == null) ? 30 : 90;

                // Used only by a slave: the reply prepared from the last request, written at the
                // top of the next pass.
                byte[] bufferToWriteWhenMaster = null;
                // Open result: 1 on success, or -10 to -14 depending on the exception type, passed
                // to ComExceptionEvent as the status.
                int nStatus = 0;
                string sErrorMsg = "";
                // Ouvrir le port
                try
                {
                    serialPort.Open();
                    nStatus = 1;
                }
                catch (InvalidOperationException except)
                {
                    sErrorMsg = "Modbus Open serial port error " + except.Message;
                    nStatus = -10;
                }
                catch (ArgumentOutOfRangeException except)
                {
                    // ArgumentOutOfRangeException derives from ArgumentException, so it has to be
                    // caught before it to keep its own code, -11.
                    sErrorMsg = "Modbus Open serial port error " + except.Message;
                    nStatus = -11;
                }
                catch (ArgumentException except)
                {
                    sErrorMsg = "Modbus Open serial port error " + except.Message;
                    nStatus = -12;
                }
                catch (System.IO.IOException except)
                {
                    sErrorMsg = "Modbus Open serial port error " + except.Message;
                    nStatus = -13;
                }
                catch (UnauthorizedAccessException except)
                {
                    sErrorMsg = "Modbus Open serial port error " + except.Message;
                    nStatus = -14;
                }

                if (nStatus < 0)
                    modbusEventHandler.ComExceptionEvent(sErrorMsg, (short)nStatus);

                // Time of the last transmission attempt, initially the moment of opening. Each
                // send waits until 2 * nTransmissionTime ms have passed since this time.
                DateTime dtNow = DateTime.Now;
                // -------------------------------------------
                // 2) Boucle principale du thread
                // -------------------------------------------
                m_bCommunicating = false;
                // m_bCommunicating is true only while this loop is running on an open port.
                while (m_bThreadRun && !m_bResetCom && serialPort != null && serialPort.IsOpen)
                {
                    m_bCommunicating = true;
                    byte[] valsToSend = null;
                    short nQByteToWaitAfterSend = 0;
                    // The send phase runs on every master pass, but for a slave only when a reply
                    // is pending. A slave with nothing pending goes straight to listening.
                    if (arSlaveAddress == null || bufferToWriteWhenMaster != null)
                    {
                        // 2.1) Préparer la liste valsToSend avec
                        //      a) si Master, la prochaine écriture de la file, sinon la prochaine lecture
                        //      b) si Slave, la réponse à la requête de l'équipement Master
                        if (arSlaveAddress == null)
                        {
                            // Writes take priority: the read queue is consulted only when no write
                            // frame was dequeued. Each frame queue is paired with a queue of
                            // expected reply lengths, and both are dequeued in the same locked
                            // step. The code relies on each frame and its reply length having been
                            // enqueued together.
                            lock (m_lock)
                            {
                                if (m_queueWrite.Count > 0)
                                    valsToSend = m_queueWrite.Dequeue();
                                if (m_queueQByteToWaitWrite.Count > 0)
                                    nQByteToWaitAfterSend = m_queueQByteToWaitWrite.Dequeue();
                            }
                        }
                        else
                        {
                            // Modbus esclave
                            valsToSend = bufferToWriteWhenMaster;
                            // Cleared at once, so each prepared reply is sent a single time.
                            bufferToWriteWhenMaster = null;
                        }

                        if (arSlaveAddress == null)
                        {
                            if (valsToSend == null || valsToSend.Length == 0)
                            {
                                lock (m_lock)
                                {
                                    if (m_queueRead.Count > 0)
                                        valsToSend = m_queueRead.Dequeue();
                                    if (m_queueQByteToWaitRead.Count > 0)
                                        nQByteToWaitAfterSend = m_queueQByteToWaitRead.Dequeue();
                                }
                            }
                        }

                        // 2.2) Si il y a LIEU Emettre et pas de données à emettre, on sort
                        if (arSlaveAddress != null)
                        {
                            // A slave only gets here with a pending reply, since the enclosing
                            // test requires one.
                            if (valsToSend == null || valsToSend.Length == 0)
                            {
                                Thread.Sleep(nSleepTime);
                                continue;
                            }
                        }

                        // idEmit <= 0 pour erreur
                        sErrorMsg = "";
                        // The status stays -2 if the write throws, which makes the failure branch
                        // below run.
                        nStatus = -2;
                        // 2.3) Il y a à emettre, l'émettre sur le port
                        if (valsToSend != null && valsToSend.Length > 0)
                        {
                            try
                            {
                                // Busy-waits, yielding with Sleep(0), until 2 * nTransmissionTime
                                // ms have passed since the last send, or until the loop is asked
                                // to stop. At 9600 baud that is at least 8 ms between frames.
                                while (m_bThreadRun && !m_bResetCom &&
                                    valsToSend != null && valsToSend.Length > 0 &&
                                    (DateTime.Now - dtNow).TotalMilliseconds < (2 * nTransmissionTime))
                                    Thread.Sleep(0);
                                serialPort.Write(valsToSend, 0, valsToSend.Length);
                                nStatus = 1;
                            }
                            catch (System.IO.IOException exc)
                            {
                                sErrorMsg = exc.Message;
                            }
                            catch (System.ArgumentNullException exc)
                            {
                                sErrorMsg = "The buffer passed is null " + exc.Message;
                            }
                            catch (System.InvalidOperationException exc)
                            {
                                sErrorMsg = "The specified port is not open " + exc.Message;
                            }
                            catch (System.ArgumentOutOfRangeException exc)
                            {
                                sErrorMsg = "The offset or count parameters are outside a valid region of the buffer being passed. Either offset or count is less than zero " + exc.Message;
                            }
                            catch (System.ArgumentException exc)
                            {
                                // ArgumentNullException and ArgumentOutOfRangeException are caught
                                // above because both derive from ArgumentException.
                                sErrorMsg = "offset plus count is greater than the length of the buffer " + exc.Message;
                            }
                            catch (System.TimeoutException exc)
                            {
                                sErrorMsg = exc.Message;
                            }

                            if (nStatus < 0)
                                modbusEventHandler.ComExceptionEvent(sErrorMsg, (short)nStatus);
                            // dtNow is reset after every write attempt, failed or not, so the next
                            // send is spaced from this one.
                            dtNow = DateTime.Now;
                            // A failed write skips the receive phase. A frame the master already
                            // dequeued is not put back in its queue.
                            if (nStatus <= 0)
                            {
                                Thread.Sleep(nSleepTime);
                                continue;
                            }
                        } // Fin if(valsToSend != null)
                    }

                    // An idle master reaches this point with nothing sent and
                    // nQByteToWaitAfterSend at 0. ReadSerialPort rejects the empty buffer with -2,
                    // so no event fires and the pass ends without sleeping.
                    sErrorMsg = "";
                    nStatus = -2;
                    // A slave always reads 8 bytes first. That is a whole request for functions 3,
                    // 4 and 6, and for function 16 the seven header bytes plus the first data
                    // byte.
                    if (arSlaveAddress != null)
                        nQByteToWaitAfterSend = 8;
                    byte[] bufferRx = new byte[nQByteToWaitAfterSend];
                    // Returns the number of bytes read, or -2 on a failed or short read. A 5-byte
                    // exception reply is kept as 5.
                    nStatus = ReadSerialPort(serialPort, nQByteToWaitAfterSend, bufferRx, 0, ref sErrorMsg);
                    // Only a successful read reaches the decoding below and the event at the end
                    // of this block.
                    if (nStatus >= 0)
                    {
                        //  Cas d'une Réponse MODBUS à un Write : adresse|10 ou 16 ou 06|....
                        //                                          ou : adresse|90 ou 80 ou 86|codeErr|....
                        if (nStatus >= 3 && arSlaveAddress == null)
                        {
                            //  le nouveau : adresse|10 ou 06....     
                            int nAddressOut = valsToSend[0];
                            // The reply is matched to the request just sent by slave address and
                            // function code.
                            int nAddressIn = bufferRx[0];
                            int nCodeFunctionOut = valsToSend[1];
                            int nCodeFunctionIn = bufferRx[1];
                            if ((nAddressOut == nAddressIn) && (nCodeFunctionOut == nCodeFunctionIn))
                            {
                                // The received CRC is in the last two bytes read, low byte first.
                                // The computed CRC covers every byte before them; for a 25-byte
                                // reply that is bytes 0 to 22, checked against bytes 23 and 24.
                                ushort crcReceived = (ushort)((bufferRx[nStatus - 1] * 256) + bufferRx[nStatus - 2]);
                                ushort crc = 0xFFFF;
                                crc = update_crc_16(crc, (char)bufferRx[0]);
                                for (short i = 1; i < nStatus - 2; i++)
                                    crc = update_crc_16(crc, (char)bufferRx[i]);
                                if (crc != crcReceived)
                                {
                                    sErrorMsg = "Modbus communication error CRC error on reception";
                                    nStatus = -3;
                                }
                                else
                                {
                                    // Only function codes 3, 4 and 6 raise a data event; any other
                                    // matching code passes silently to the final status event.
                                    switch (nCodeFunctionIn)
                                    {
                                        // Pour Read Register
                                        // Pour Read Input Register
                                        case 3:
                                        case 4:
                                            {
                                                // les données arrive dans l'ordre.
                                                ushort nQByte = bufferRx[2];
                                                // A read reply carries only a byte count, so the
                                                // start register is taken from the request and
                                                // m_nOffsetAddress is added back. With offset 100
                                                // and request start 5, the words of a 2-register
                                                // reply are keyed as registers 105 and 106 of that
                                                // slave.
                                                int nAdrReg = (valsToSend[2] * 256) + valsToSend[3];
                                                Dictionary<int, int> mapRegisterToValueRx = new Dictionary<int, int>();
                                                // nQByte is a byte count, so the loop steps by 2 and
                                                // i / 2 is the register index.
                                                for (short i = 0; i < nQByte; i += 2)
                                                {
                                                    ushort val = (ushort)((bufferRx[3 + i] * 256) + bufferRx[3 + i + 1]);
                                                    int nKey = Modbus.GetKeyForRecVal(valsToSend[0], m_nOffsetAddress + nAdrReg + (i / 2));
                                                    mapRegisterToValueRx.Add(nKey, val);
                                                }
                                                // Raised once per reply, with all of its registers
                                                // together.
                                                modbusEventHandler.ComDataRxEvent(mapRegisterToValueRx, (short)nCodeFunctionIn);
                                                break;
                                            }
                                        // Pour write register
                                        case 6:
                                            {
                                                // La confirmation arrive dans l'ordre pour un équipement donné
                                                // Pour l'identifier complètement, on renvoie le registre
                                                // et l'identifiant de l'équipement
                                                ushort nAdrReg = (ushort)((valsToSend[2] * 256) + valsToSend[3]);
                                                // Reports the full register number and the slave
                                                // address taken from the request. The value echoed
                                                // in the reply is not compared with the value sent.
                                                modbusEventHandler.ComWriteDoneEvent((ushort)(nAdrReg + m_nOffsetAddress), valsToSend[0]);
                                                break;
                                            }
                                        default:
                                            break;
                                    } // Fin Switch
                                }
                            } // Cas normal de retour plus la CRC
                            else
                            {
                                // erreur gestionnaire Modbus
                                // Echo : |90|code
                                if (nCodeFunctionIn == (nCodeFunctionOut + 128))
                                {
                                    // An exception reply carries the request's function code plus
                                    // 128, with the exception code in byte 2.
                                    sErrorMsg = "Modbus communication error: " + GetExceptionCode(bufferRx[2]);
                                    nStatus = -4;
                                }
                                else
                                {
                                    // Any other mismatch in address or function gives status -1.
                                    sErrorMsg = String.Format("Modbus communication error: " +
                                        "Unexcpected reception. Received address = {0}, received code = {1}", nAddressIn, nCodeFunctionIn);
                                    nStatus = -1;
                                }
                            }
                        }

                        // Slave decoding runs only when the full 8 bytes were read.
                        if (nStatus >= nQByteToWaitAfterSend && arSlaveAddress != null)
                        {
                            // Only addresses listed in arSlaveAddress and greater than 0 are
                            // answered. A frame for any other address, including 0, is dropped
                            // without a reply.
                            short nSlaveAddress = -1;
                            foreach (ushort sa in arSlaveAddress)
                            {
                                if (sa > 0 && sa == bufferRx[0])
                                {
                                    nSlaveAddress = (short)sa;
                                    break;
                                }
                            }
                            // continue skips the status event and the sleep, and goes straight
                            // back to listening.
                            if (nSlaveAddress < 0)
                                continue;

                            int nCodeFunction = bufferRx[1];
                            switch (nCodeFunction)
                            {
                                case 3:
                                case 4:     // Read Register
                                    {
                                        // Bytes 2-3 hold the start register exactly as received;
                                        // bytes 4-5 hold the number of registers requested.
                                        ushort nStartAddress = (ushort)((bufferRx[2] * 256) + bufferRx[3]);
                                        ushort nQByte = (ushort)((bufferRx[4] * 256) + bufferRx[5]);
                                        // The CRC covers bytes 0 to 5 and arrives in bytes 6 (low)
                                        // and 7 (high).
                                        ushort crcReceived = (ushort)((bufferRx[7] * 256) + bufferRx[6]);
                                        ushort crc = 0xFFFF;
                                        crc = update_crc_16(crc, (char)bufferRx[0]);
                                        for (short i = 1; i <= 5; i++)
                                            crc = update_crc_16(crc, (char)bufferRx[i]);
                                        if (crc != crcReceived)
                                        {
                                            sErrorMsg = "Modbus communication error CRC error on reception";
                                            nStatus = -3;
                                            // break leaves the switch without preparing a reply,
                                            // so the master gets no answer. The -3 status is
                                            // reported by the event after the switch.
                                            break;
                                        }

                                        List<ushort> listValuesToEcho = new List<ushort>();
                                        Dictionary<int, int> mapRegToAddressRead = null;
                                        // Picks the oldest snapshot table under m_lock. Function 3
                                        // uses the first entry of m_listRegValRecSlave when there
                                        // is one; otherwise, as for function 4, it uses the first
                                        // entry of m_listInputValRecSlave. The table is consumed
                                        // only when m_bClearSlaveDataAfterRead is set; otherwise
                                        // the same table answers every later read.
                                        lock (m_lock)
                                        {
                                            if (nCodeFunction != 4 && m_listRegValRecSlave.Count > 0)
                                            {
                                                mapRegToAddressRead = m_listRegValRecSlave[0];
                                                if (m_bClearSlaveDataAfterRead)
                                                    m_listRegValRecSlave.RemoveAt(0);
                                            }
                                            else if (m_listInputValRecSlave.Count > 0)
                                            {
                                                mapRegToAddressRead = m_listInputValRecSlave[0];
                                                if (m_bClearSlaveDataAfterRead)
                                                    m_listInputValRecSlave.RemoveAt(0);
                                            }
                                        }
                                        // Registers missing from the table, or every register when
                                        // there is no table, are answered with 0. Keys use the
                                        // start register as received, without m_nOffsetAddress.
                                        // For start 10 and count 3, the keys are for registers 10,
                                        // 11 and 12 of the matched slave.
                                        for (short i = 0; i < nQByte; i++)
                                        {
                                            ushort valReg = 0;
                                            int nKeyReg = Modbus.GetKeyForRecVal((ushort)nSlaveAddress, nStartAddress + i);
                                            if (mapRegToAddressRead != null && mapRegToAddressRead.ContainsKey(nKeyReg))
                                                valReg = (ushort)mapRegToAddressRead[nKeyReg];
                                            listValuesToEcho.Add(valReg);
                                        }

                                        // The reply is only stored here; the next pass writes it
                                        // once the minimum gap has passed.
                                        bufferToWriteWhenMaster = EchoReadReg((ushort)nSlaveAddress, (short)nCodeFunction, listValuesToEcho, -1);
                                        modbusEventHandler.ComDataReadFromMasterEvent(nSlaveAddress);
                                        break;
                                    }
                                case 6:     // Write Register
                                    {
                                        int nStartAddress = (bufferRx[2] * 256) + bufferRx[3];
                                        Dictionary<int, int> mapRegToValueReceived = new Dictionary<int, int>();
                                        // The value is taken from bytes 4-5, and the CRC check
                                        // below follows the same layout as for functions 3 and 4.
                                        ushort nRegVal = (ushort)((bufferRx[4] * 256) + bufferRx[5]);
                                        ushort crcReceived = (ushort)((bufferRx[7] * 256) + bufferRx[6]);
                                        ushort crc = 0xFFFF;
                                        crc = update_crc_16(crc, (char)bufferRx[0]);
                                        for (short i = 1; i <= 5; i++)
                                            crc = update_crc_16(crc, (char)bufferRx[i]);
                                        if (crc != crcReceived)
                                        {
                                            sErrorMsg = "Modbus communication error CRC error on reception";
                                            nStatus = -3;
                                            break;
                                        }

                                        // The echo repeats the request fields, so the reply is
                                        // identical to the request. The event map is keyed by the
                                        // plain register number plus m_nOffsetAddress, not by a
                                        // GetKeyForRecVal key as in the read path.
                                        bufferToWriteWhenMaster = EchoWriteReg((ushort)nSlaveAddress, (ushort)nCodeFunction, 0, (ushort)nStartAddress, nRegVal);
                                        // Utilisation de l'adresse reçu complète : 40XXX ou 30XXX ou toute autre
                                        mapRegToValueReceived.Add(m_nOffsetAddress + nStartAddress, nRegVal);
                                        // Liste telle que 16 ou 6
                                        modbusEventHandler.ComDataRxEvent(mapRegToValueReceived, 6, nSlaveAddress);
                                        break;
                                    }
                                //Cas d'un 16 qui equivaut à la configuration de nQByte 
                                case 16:
                                    {
                                        // Utilisation de l'adresse reçu complète : 40XXX ou 30XXX ou toute autre
                                        Dictionary<int, int> mapRegisterToValueRx = new Dictionary<int, int>();
                                        // Byte 6 of a function 16 request is the data byte count.
                                        // Only the first data byte is among the 8 bytes already
                                        // read.
                                        int nBytes = bufferRx[6];
                                        // S'il n'y a pas encore les Bytes écrits en partie de 16 : il faut poursuivre le 
                                        // read pour être complet.
                                        // Reste à lire : les données et la CRC, moins l'octet déjà reçu
                                        {
                                            // The rest is the data plus the CRC, minus the one
                                            // data byte already read. With nBytes = 4 that is 5
                                            // more bytes, for 13 bytes in total.
                                            byte[] bufferRead2 = new byte[nBytes + 2 - 1];
                                            nStatus = ReadSerialPort(serialPort, (short)bufferRead2.Length, bufferRead2, 0, ref sErrorMsg);
                                            // On a failed or short second read, break leaves
                                            // without a reply. The status reported is -2, and the
                                            // message is replaced by a fixed text.
                                            if (nStatus < 0)
                                            {
                                                sErrorMsg = "Master 0x10 error";
                                                break;
                                            }

                                            // Rassembler les données totales:
                                            byte[] bufferReadTotal = new byte[bufferRx.Length + bufferRead2.Length];
                                            // Joins both reads so that the data and CRC offsets
                                            // below index the whole frame from byte 0.
                                            for (short i = 0; i < bufferRx.Length; i++)
                                                bufferReadTotal[i] = bufferRx[i];
                                            for (short i = 0; i < bufferRead2.Length; i++)
                                                bufferReadTotal[i + bufferRx.Length] = bufferRead2[i];
                                            bufferRx = bufferReadTotal;

                                            // The CRC covers every byte except the last two, which
                                            // hold it low byte first.
                                            ushort crcReceived = (ushort)((bufferRx[bufferRx.Length - 1] * 256) + bufferRx[bufferRx.Length - 2]);
                                            ushort crc = 0xFFFF;
                                            crc = update_crc_16(crc, (char)bufferRx[0]);
                                            for (short i = 1; i <= bufferRx.Length - 3; i++)
                                                crc = update_crc_16(crc, (char)bufferRx[i]);
                                            if (crc != crcReceived)
                                            {
                                                sErrorMsg = "Modbus communication error CRC error on reception";
                                                nStatus = -3;
                                                break;
                                            }

                                            // Si on arrive ici, on a bien reçu tout le message 
                                            // du maitre : on renvoie le echo
                                            bufferToWriteWhenMaster = EchoWriteReg((ushort)nSlaveAddress, (ushort)nCodeFunction, 0,
                                                (ushort)((bufferRx[2] * 256) + bufferRx[3]), (ushort)((bufferRx[4] * 256) + bufferRx[5]));

                                            Dictionary<int, int> mapRegToAdrRead = null;
                                            // A function 16 request always consumes the oldest
                                            // snapshot, whatever m_bClearSlaveDataAfterRead says.
                                            // It also drops the first entry of
                                            // m_listRegInSlaveTableRead and
                                            // m_listRegInSlaveTableWrite. Because nCodeFunction is
                                            // 16 here, the register list is used whenever it is
                                            // not empty, and the input list otherwise.
                                            lock (m_lock)
                                            {
                                                if (nCodeFunction != 4 && m_listRegValRecSlave.Count > 0)
                                                {
                                                    mapRegToAdrRead = m_listRegValRecSlave[0];
                                                    m_listRegValRecSlave.RemoveAt(0);
                                                }
                                                else if (m_listInputValRecSlave.Count > 0)
                                                {
                                                    mapRegToAdrRead = m_listInputValRecSlave[0];
                                                    m_listInputValRecSlave.RemoveAt(0);
                                                }
                                                if (m_listRegInSlaveTableRead.Count > 0)
                                                    m_listRegInSlaveTableRead.RemoveAt(0);
                                                if (m_listRegInSlaveTableWrite.Count > 0)
                                                    m_listRegInSlaveTableWrite.RemoveAt(0);
                                            }
                                            // Ecrire les données dans MOdbus avec register - offset ou -
                                            for (short i = 0; mapRegToAdrRead != null && i < nBytes && i / 2 < mapRegToAdrRead.Count; i += 2)
                                            {
                                                // Word i / 2 starts at byte 7 + i, high byte first.
                                                // It is stored under the register number held in the
                                                // Value of the snapshot entry at position i / 2, in
                                                // the dictionary's enumeration order. The loop stops
                                                // at the end of the data or of the snapshot, and
                                                // does nothing when there is no snapshot.
                                                ushort val = (ushort)((bufferRx[7 + i] * 256) + bufferRx[7 + i + 1]);
                                                // Eviter les répétitions : par exemple si un équipement utilise
                                                // 2 fois la même remonté : va lire le même registre qui est écrit 2 fois !!!
                                                if (!mapRegisterToValueRx.ContainsKey(mapRegToAdrRead.ElementAt(i / 2).Value))
                                                    mapRegisterToValueRx.Add(mapRegToAdrRead.ElementAt(i / 2).Value, val);
                                                // A received word is kept only for the first entry
                                                // naming a register, but a write-done confirmation
                                                // is raised for every qualifying entry, repeats
                                                // included. m_nOffsetAddress is added to the
                                                // register number reported.
                                                ushort nAdr = (ushort)mapRegToAdrRead.ElementAt(i / 2).Value;
                                                if (nAdr > 0 &&
                                                    ((mapRegToAdrRead.ElementAt(i / 2).Key % 65536) >= 42061))
                                                    modbusEventHandler.ComWriteDoneEvent((ushort)(nAdr + m_nOffsetAddress), (ushort)nSlaveAddress);        // Confirmation d'écriture valeur
                                            }
                                            // Raised even when the map is empty, for example when
                                            // no snapshot was available.
                                            modbusEventHandler.ComDataRxEvent(mapRegisterToValueRx, 16, nSlaveAddress);     // Valeurs lues pour l'equipement
                                        }
                                        break;
                                    }
                                default:
                                    break;
                            }   // Fin Switch
                        } // Fin if(messageReceived)

                        // Raised after every successful read, including success, in which case
                        // sErrorMsg is empty. The status is then the byte count: 8 for a slave
                        // request, 25 for a 10-register reply, or the length of the second read
                        // for function 16. After a decoding error the status is -1, -2, -3 or -4.
                        modbusEventHandler.ComExceptionEvent(sErrorMsg, (short)nStatus);
                        Thread.Sleep(nSleepTime);
                    }
                }// fin while (m_bThreadRun && !m_bResetCom && serialPort.IsOpen)
                 // Fermer le port
                if (serialPort != null)
                    serialPort.Close();
                // Cleared after the close, so it is false from here until the exchange loop
                // restarts.
                m_bCommunicating = false;
            } // fin while(m_bThreadRun)
        }

        /// <summary>
        /// Read Serial port.
        /// La méthode serialPort.ReadTimeout = nReadTimeout; corrige un bug de .NET 2.0
        /// par rapport au timeout de lecture sur port com
        /// </summary>
        /// <param name="serialPort"></param>
        /// <param name="nQBytesToWait"></param>
        /// <param name="bufferRx"></param>
        /// <param name="nStart"></param>
        /// <param name="sErrorMsg"></param>
        /// <param name="nReadTimeout"></param>
        /// <returns></returns>
        private int ReadSerialPort(SerialPort serialPort, short nQBytesToWait, byte[] bufferRx,
            int nStart, ref string sErrorMsg, int nReadTimeout = -1)
        {
            // Reads until bufferRx holds nQBytesToWait bytes counted from nStart, and returns the
            // number of bytes read by this call, or -2. An exception ends the loop and leaves its
            // message in sErrorMsg. For example, a timeout after 3 of 8 bytes leaves 3 bytes in
            // the buffer and a result of -2. A non-negative nReadTimeout replaces the port timeout
            // for this call only.
            if (serialPort == null || bufferRx == null || bufferRx.Length == 0)
                return -2;
            int nStatus = 0;
            // Saved so the port timeout can be restored afterwards; none of the catch blocks
            // rethrows.
            int nInitialReadTimeout = serialPort.ReadTimeout;
            //  correction du bug de .net
            if (nReadTimeout >= 0)
                serialPort.ReadTimeout = nReadTimeout;
            try
            {
                do
                {
                    // Read may return fewer bytes than asked for, so each call asks only for what
                    // is still missing.
                    int nQBytesRead = serialPort.Read(bufferRx, nStart, nQBytesToWait - nStart);
                    nStatus += nQBytesRead;
                    nStart += nQBytesRead;
                } while (nStart < nQBytesToWait);
            }
            catch (System.ArgumentNullException exc)
            {
                sErrorMsg = "The buffer passed is null " + exc.Message;
            }
            catch (System.InvalidOperationException exc)
            {
                sErrorMsg = "The specified port is not open " + exc.Message;
            }
            catch (System.ArgumentOutOfRangeException exc)
            {
                sErrorMsg = "The offset or count parameters are outside a valid region of the buffer being passed. Either offset or count is less than zero " + exc.Message;
            }
            catch (System.ArgumentException exc)
            {
                sErrorMsg = "offset plus count is greater than the length of the buffer " + exc.Message;
            }
            catch (System.IO.IOException exc)
            {
                sErrorMsg = exc.Message;
            }
            catch (System.TimeoutException exc)
            {
                // The message is set only while bytes are still missing.
                if (nStart < nQBytesToWait)
                    sErrorMsg = "reception timeout " + exc.Message;
            }
            try
            {
                serialPort.ReadTimeout = nInitialReadTimeout;
            }
            catch (System.IO.IOException exc)
            {
                sErrorMsg = exc.Message;
                nStatus = -2;
            }
            // A short read fails unless exactly 5 bytes arrived with a function byte of 0x80 or
            // above, the size of a Modbus exception reply. A master that expected 25 bytes then
            // gets 5, but only after the full read timeout has passed.
            if (nStart < nQBytesToWait && !(nStart == 5 && bufferRx[1] >= 0x80)) // une réponse d'exception (5 octets) est plus courte
                nStatus = -2;
            return nStatus;
        }
    }
}
