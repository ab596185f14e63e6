/*
 * Builds and runs Modbus TCP traffic, in one of two modes chosen by whether slave addresses reach
 * Initialize. As a master, ReadReg and WriteReg build 12-byte framed requests and pass them to
 * DataToSend with the reply length to wait for. The TxRx worker loop connects, takes frames from
 * the write queue before the read queue, sends each, collects the reply and checks its
 * transaction, protocol, address and function before raising data, write-done or error events. As
 * a slave, TxRx listens, accepts one master at a time, decodes requests, answers from the slave
 * register lists and sends the reply at the start of its next pass. Discover runs a separate
 * thread that sends one UDP query and reports each decoded answer through DiscoveredEvent; m_lock
 * guards the queues and run flag shared with the worker.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
// ModbusTCPIP adds TCPIP protocol to the existing ModbusLib
// TCPIP protocol features
//   1. TCPIP protocol requires no CRC encoding/decoding
//   2. TCPIP protocol works on the OSI transport layer (level 4) and network layer (level 3)
//   3. TCPIP protocol uses an additional protocol identifier in the Application layer (level 7)
#pragma warning disable 1591
namespace ModbusLib
{
    /// <summary>
    /// Master or slave behaviour is fixed per Initialize call; the same instance changes role only
    /// by being initialized again with or without slave addresses.
    /// </summary>
    class ModbusTCPIP : Modbus
    {
        /// <summary>
        /// Stored only when Initialize gets bKeepAddress true; TxRx never reads these fields and
        /// uses the copies packed into INFO_FOR_THREAD_TX_RX_TCPIP instead.
        /// </summary>
        protected int m_nPort;
        protected string m_sAddress;
        /// <summary>
        /// Joined before a new discovery starts and in the finalizer; DiscoverThread ends once its
        /// UDP receive times out, so a join waits at most for that.
        /// </summary>
        protected System.Threading.Thread m_threadDiscoverThread;

        /// <summary>
        /// Stays in 1..0xFFFF: ReadReg and WriteReg post-increment it per request and wrap 0x10000
        /// back to 1, so after a reset zero is never sent. At 0xFFFF the frame carries FF FF and
        /// the counter becomes 1.
        /// </summary>
        protected int m_nTransaction = 1; // устанавливается на 1 при открытии сокета

        /// <summary>
        /// Settings passed to TxRx as one boxed object; a null arSlaveAddress makes TxRx run as
        /// master, otherwise it listens and answers only the listed addresses.
        /// </summary>
        struct INFO_FOR_THREAD_TX_RX_TCPIP
        {
            public string sAddressHost;
            public int nPort;
            public ModbusEventHandler modbusEventHandler;
            public UInt16[] arSlaveAddress;
        }
        /// <summary>
        /// The Modbus TCP header takes six bytes (transaction, protocol identifier, length, two
        /// bytes each), so the unit address sits at index 6 and the function code at index 7 in
        /// every frame handled here.
        /// </summary>
        private static int INDEX_DEVICE_ADDRESS = 6;

        /// <summary>
        /// Created anew on each outer pass of TxRx; as master it is the connected socket, as slave
        /// it is the listening socket.
        /// </summary>
        private System.Net.Sockets.Socket m_socket;
        /// <summary>
        /// Socket that Send and Receive go through: the same object as m_socket for a master, and
        /// for a slave until a master is accepted, after which it holds the accepted connection.
        /// </summary>
        private System.Net.Sockets.Socket m_socketClient;
        /// <summary>
        /// Read only by EndCom, to decide whether an accepted connection needs closing in addition
        /// to the listener.
        /// </summary>
        private bool m_bSlave;

        public ModbusTCPIP()
        {
            // Tags the instance so code working on the base type can tell the transport apart.
            m_modbusType = Modbus.ModbusType.TCPIP;
        }
        ~ModbusTCPIP()
        {
            // Waits for a running discovery; DiscoverThread finishes on its own after its 500 ms
            // receive timeout.
            if (m_threadDiscoverThread != null) m_threadDiscoverThread.Join();
        }

        public override Int16 Initialize(string sAddressHost, Int32 nPort, Boolean bKeepAddress, UInt16[] arSlaveAddress = null)
        {
            // Each Initialize restarts the transaction numbering, so the first request after it
            // always carries transaction 1.
            m_nTransaction = 1;

            // With bKeepAddress false the previously kept host and port are left untouched while
            // the new ones still go to the worker through the struct.
            if (bKeepAddress)
            {
                this.m_sAddress = sAddressHost;
                this.m_nPort = nPort;
            }

            var infoForThreadTxRxTCPIP = new INFO_FOR_THREAD_TX_RX_TCPIP();
            infoForThreadTxRxTCPIP.sAddressHost = sAddressHost;
            infoForThreadTxRxTCPIP.nPort = nPort;
            infoForThreadTxRxTCPIP.modbusEventHandler = this.m_modbusEventHandler;
            infoForThreadTxRxTCPIP.arSlaveAddress = arSlaveAddress;

            // TxRx tests arSlaveAddress for null instead, so an empty but non-null array makes
            // TxRx listen while this flag stays false.
            m_bSlave = (arSlaveAddress != null && arSlaveAddress.Length > 0);

            // Hands the packed settings to the base class overload; TxRx casts its object argument
            // back to this struct. The result is always 1.
            Initialize(infoForThreadTxRxTCPIP);
            return 1;
        }

        public override int ReadReg(UInt16 nAddress, UInt16 nStartReg, Int16 nQReg, Int16 nFunctionCode = 3)
        {
            // CanSend's zero or negative result is passed straight back and no frame is built or
            // queued.
            Int16 retVal = CanSend();
            if (retVal <= 0) return retVal;
            UpdateReadRequestInfo(nAddress, nStartReg, nQReg);
            // The wire address is the caller's register minus m_nOffsetAddress; TxRx adds the
            // offset back when reporting. With offset 1, register 40 goes out as 39 and is
            // reported again as 40.
            int nStartAddress = nStartReg - m_nOffsetAddress;

            // Six header bytes, unit address, function code, start register (2) and register count
            // (2) give exactly 12 bytes.
            Byte[] msg = new byte[12];

            Int16 nIndxInBuf = 0;
            // Both transaction bytes come from the same value, because the increment happens only
            // after LowByte's argument is read: counter 0x0102 yields bytes 01 02 and leaves
            // 0x0103.
            msg[nIndxInBuf++] = HighByte((UInt16)m_nTransaction);
            msg[nIndxInBuf++] = LowByte((UInt16)m_nTransaction++);
			if (m_nTransaction > 0xFFFF) m_nTransaction = 1;
            // Protocol identifier 0, then length 6 for the unit address, function code and four
            // data bytes that follow.
            msg[nIndxInBuf++] = 0x00;
            msg[nIndxInBuf++] = 0x00;
            msg[nIndxInBuf++] = 0x00;
            msg[nIndxInBuf++] = 0x06;
            // The unit address and function code are cut to one byte each; only the low byte of a
            // larger value goes out.
            msg[nIndxInBuf++] = (byte)nAddress;
            msg[nIndxInBuf++] = (byte)nFunctionCode; // Function code 
            msg[nIndxInBuf++] = HighByte((UInt16)nStartAddress);
            msg[nIndxInBuf++] = LowByte((UInt16)nStartAddress);
            msg[nIndxInBuf++] = HighByte((UInt16)nQReg);
            msg[nIndxInBuf++] = LowByte((UInt16)nQReg);

            // The expected reply is 6 header bytes, unit address, function code and byte count (9
            // in all) plus two bytes per register, so 10 registers give 29. TxRx sizes its master
            // receive buffer from this number.
            DataToSend(msg, false, (Int16)(9 + (2 * nQReg)));
            
            return 1;
        }

        public override int WriteReg(UInt16 nAddress, UInt16 nReg, Int16 nValue)
        {
            Int16 retVal = CanSend();
            if (retVal <= 0) return retVal;
            // Called only after CanSend allows the send, before the write frame is built.
            base.WriteReg(nAddress, nReg, nValue);
            int nStartAddress = nReg - m_nOffsetAddress;

            Byte[] msg = new byte[12];

            Int16 nIndxInBuf = 0;
            msg[nIndxInBuf++] = HighByte((UInt16)m_nTransaction);
            msg[nIndxInBuf++] = LowByte((UInt16)m_nTransaction++);
			if (m_nTransaction > 0xFFFF) m_nTransaction = 1;
            msg[nIndxInBuf++] = 0x00;
            msg[nIndxInBuf++] = 0x00;
            msg[nIndxInBuf++] = 0x00;
            msg[nIndxInBuf++] = 0x06;
            msg[nIndxInBuf++] = (byte)nAddress;
            // Only single-register writes are built here; the function code is fixed whatever the
            // caller needs.
            msg[nIndxInBuf++] = 0x06; // Function code (write)

            msg[nIndxInBuf++] = HighByte((UInt16)nStartAddress);
            msg[nIndxInBuf++] = LowByte((UInt16)nStartAddress);

            // The signed value goes out as its raw 16-bit pattern, so -1 is sent as FF FF.
            msg[nIndxInBuf++] = HighByte((UInt16)nValue);
            msg[nIndxInBuf++] = LowByte((UInt16)nValue);

            // A single-register write is answered by an echo of the request, so the reply to wait
            // for is the same 12 bytes.
            DataToSend(msg, true, 12);

            return 1;
        }

        public override byte[] EchoReadReg(UInt16 nAddress, Int16 nFunctionCode, List<UInt16> listRegVal, Int16 nTransaction)
        {
            // Two bytes per register; the header length below counts this byte count plus 3 for
            // unit address, function code and the count byte itself.
            Byte cByteSensor = (Byte)(listRegVal.Count * 2);
            // Two registers give a byte count of 4, a length field of 7 and a 13-byte frame.
            Byte[] msg = new byte[9 + cByteSensor];
            Int16 nIndxInBuf = 0;
            // The transaction comes from the request being answered, not from m_nTransaction, so
            // the master can pair the reply with its request.
            msg[nIndxInBuf++] = HighByte((UInt16)nTransaction);
            msg[nIndxInBuf++] = LowByte((UInt16)nTransaction);
            msg[nIndxInBuf++] = 0;
            msg[nIndxInBuf++] = 0;
            msg[nIndxInBuf++] = 0;
            msg[nIndxInBuf++] = (byte)(cByteSensor + 3);

            msg[nIndxInBuf++] = (byte)nAddress;
            msg[nIndxInBuf++] = (byte)nFunctionCode; // Function code 
            msg[nIndxInBuf++] = cByteSensor;

            foreach (UInt16 u in listRegVal)
            {
                msg[nIndxInBuf++] = HighByte(u);
                msg[nIndxInBuf++] = LowByte(u);
            }

            return msg;
        }
        public override byte[] EchoWriteReg(UInt16 nAddress, UInt16 nTypeWriteFunction, Int16 nTransaction, UInt16 nRegister, UInt16 nValue)
        {
            // The frame copies the request's header layout; TxRx passes the request's transaction
            // number so the reply matches, and for function 16 it passes the register count as
            // nValue.
            Byte[] msg = new byte[12];

            Int16 nIndxInBuf = 0;
            msg[nIndxInBuf++] = HighByte((UInt16)nTransaction);
            msg[nIndxInBuf++] = LowByte((UInt16)nTransaction);
            msg[nIndxInBuf++] = 0x00;
            msg[nIndxInBuf++] = 0x00;
            msg[nIndxInBuf++] = 0x00;
            msg[nIndxInBuf++] = 0x06; // Length
            msg[nIndxInBuf++] = (byte)nAddress;
            msg[nIndxInBuf++] = (byte)nTypeWriteFunction;// Function code (write)
            msg[nIndxInBuf++] = HighByte(nRegister);
            msg[nIndxInBuf++] = LowByte(nRegister);
            msg[nIndxInBuf++] = HighByte(nValue); // value (06) or number of registers (16)
            msg[nIndxInBuf++] = LowByte(nValue);

            return msg;
        }

        public override void EndCom()
        {
            // Cleared under m_lock; TxRx checks the flag between steps, so its loops end at their
            // next check.
            lock (m_lock)
            {
                this.m_bThreadRun = false;
            }
            // Closing the socket makes a blocking Connect, Accept or Receive in the worker fail,
            // and TxRx catches that and leaves its loops.
            if (this.m_socket != null && this.m_socket.Blocking)
            {
                try
                {
                    this.m_socket.Close();
                }
                catch (System.PlatformNotSupportedException) { System.Diagnostics.Debug.Assert(false, "Ошибка внутри класса Socket"); }
                catch (System.ObjectDisposedException) { }
                catch (System.Net.Sockets.SocketException) { }
            }
            // Closed separately only when it is an accepted connection; when it is the same object
            // as m_socket it was already closed above.
            if (this.m_bSlave && this.m_socketClient != null && this.m_socketClient != this.m_socket && this.m_socketClient.Blocking)
            {
                try
                {
                    this.m_socketClient.Close();
                }
                catch (System.PlatformNotSupportedException) { System.Diagnostics.Debug.Assert(false, "Ошибка внутри класса Socket"); }
                catch (System.ObjectDisposedException) { }
                catch (System.Net.Sockets.SocketException) { }
            }
            // The base shutdown runs after both sockets are closed.
            base.EndCom();
        }

        protected override void TxRx(object infoForThreadTxRxObj)
        {
            INFO_FOR_THREAD_TX_RX_TCPIP infoForThreadTxRxTCPIP = (INFO_FOR_THREAD_TX_RX_TCPIP)infoForThreadTxRxObj;
            ModbusEventHandler modbusEventHandler = infoForThreadTxRxTCPIP.modbusEventHandler;
            UInt16[] arSlaveAddress = infoForThreadTxRxTCPIP.arSlaveAddress;
            // Pause in milliseconds after a failed send: 30 for a master, none for a slave.
            int nTimeSleepForRW = (arSlaveAddress == null) ? 30 : 0; // mc
            bool bIsClientConnected = false;
            // Together with nTimeDelayMsForAnswerRcv this spaces sends at least 2 * 4 = 8 ms
            // apart, measured from the end of the previous send attempt.
            DateTime dtLastTimeSend = DateTime.Now;
            int nTimeDelayMsForAnswerRcv = 4; // Числом кратным 2, доп. интервал ms для задержки отправки MODBUS кадров
            // A slave reply built while reading a request is parked here and sent at the top of
            // the next inner pass, before anything new is read.
            Byte[] answer_from_previous_cycle = null;
            // Each outer pass creates a socket, connects or listens, runs the inner exchange loop
            // until it breaks, then tears both sockets down; EndCom clearing m_bThreadRun ends it.
            while (m_bThreadRun && !bIsClientConnected)
            {
                // Cleared for every new socket; when it is set during the exchange, the inner loop
                // breaks and the connection is rebuilt.
                m_bResetCom = false;
                m_socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                // The run flag is rechecked after each setup step so that EndCom can stop the loop
                // before a blocking call starts.
                if (!m_bThreadRun) break;
                m_socketClient = m_socket;
                if (!m_bThreadRun) break;
                m_socket.ReceiveTimeout = (arSlaveAddress == null) ? 5000 : 500; // таймаут на приём сообщения в master и slave - m_Socket и на приём запроса на установление связи в slave - m_SocketClient
                if (!m_bThreadRun) break;
                m_socket.SendTimeout = 5000;
                if (!m_bThreadRun) break;

                string error = "";
                // Stays -2 unless set: 1 on success, -10 to -15 for the master connect failures
                // and -16 or -17 for the slave listen failures, each passed on through
                // ComExceptionEvent.
                int status = -2;
                if (arSlaveAddress == null)  // если мы - клиент или мастер
                {
                    try
                    {
                        m_socket.Connect(infoForThreadTxRxTCPIP.sAddressHost, infoForThreadTxRxTCPIP.nPort); // Этот вызов также определяет, является ли этот сокет клиентом или сервером
                        status = 1;
                    }
                    catch (System.ArgumentNullException excArgNull)
                    {
                        error = "Connection error " + excArgNull.Message;
                        status = -10;
                    }
                    catch (System.ArgumentOutOfRangeException excArgOutOfRange)
                    {
                        error = "Connection error " + excArgOutOfRange.Message;
                        status = -11;
                    }
                    catch (System.Net.Sockets.SocketException excSocket)
                    {
                        error = "Connection error " + excSocket.Message;
                        status = -12;
                    }
                    catch (System.ObjectDisposedException excObjectDisposed)
                    {
                        error = "Connection error " + excObjectDisposed.Message;
                        status = -13;
                    }
                    catch (System.NotSupportedException excNotSupported)
                    {
                        error = "Connection error " + excNotSupported.Message;
                        status = -14;
                    }
                    catch (System.InvalidOperationException excInvalidOperation)
                    {
                        error = "Connection error " + excInvalidOperation.Message;
                        status = -15;
                    }
                }
                else // если мы - сервер или слэйв
                {
                    try
                    {
                        System.Net.IPAddress localhostAddressInList = new System.Net.IPAddress(0);
                        if (!System.Net.IPAddress.TryParse(infoForThreadTxRxTCPIP.sAddressHost, out localhostAddressInList))
                            localhostAddressInList = new System.Net.IPAddress(0); // not a numeric address: listen on all interfaces
                        var localEndPoint = new System.Net.IPEndPoint(localhostAddressInList, infoForThreadTxRxTCPIP.nPort);
                        // Bind and Listen only prepare the listener; a master is accepted later,
                        // inside the read section.
                        m_socket.Bind(localEndPoint);
                        m_socket.Listen(Int32.MaxValue);

                        status = 1;
                    }
                    catch (System.Net.Sockets.SocketException excSocket)
                    {
                        error = "Listenning eror " + excSocket.Message;
                        status = -16;
                    }
                    catch (System.ObjectDisposedException excObjectDisposed)
                    {
                        error = "Listenning eror " + excObjectDisposed.Message;
                        status = -17;
                    }
                }

                // A failed setup is reported here and also logged just below; the inner loop still
                // runs and retries the connection for a master.
                if (status < 0)
                    modbusEventHandler.ComExceptionEvent(error, (Int16)status);

                if ((!m_socket.Connected && arSlaveAddress == null) || !m_socket.IsBound)
                    modbusEventHandler.ComLogEvent(DateTime.Now.ToLongTimeString()
                        + " " + error + "\n");
                // Stays true to keep the inner loop going; a send SocketException sets it false,
                // and a receive SocketException keeps it true only for a slave whose read timed
                // out.
                bool bResetTcpConnection = true;
                m_bCommunicating = false;
                // A master keeps looping while it is not connected, so the block below can retry;
                // a slave loops only while its listener is bound.
                while (m_bThreadRun && bResetTcpConnection && (arSlaveAddress == null || m_socket.IsBound))
                {
                    // Reconnect attempt for a master whose connection is down; the error text is
                    // kept for the log line below.
                    if ((!m_socket.Connected && arSlaveAddress == null) || !m_socket.IsBound)
                    {
                        try
                        {
                            m_socket.Connect(infoForThreadTxRxTCPIP.sAddressHost, infoForThreadTxRxTCPIP.nPort); // Please note: this call also determines whether this socket is client or server
                        }
                        catch (System.ArgumentNullException excArgNull)
                        {
                            error = "Connection error " + excArgNull.Message;
                        }
                        catch (System.ArgumentOutOfRangeException excArgOutOfRange)
                        {
                            error = "Connection error " + excArgOutOfRange.Message;
                        }
                        catch (System.Net.Sockets.SocketException excSocket)
                        {
                            error = "Connection error " + excSocket.Message;
                        }
                        catch (System.ObjectDisposedException excObjectDisposed)
                        {
                            error = "Connection error " + excObjectDisposed.Message;
                        }
                        catch (System.NotSupportedException excNotSupported)
                        {
                            error = "Connection error " + excNotSupported.Message;
                        }
                        catch (System.InvalidOperationException excInvalidOperation)
                        {
                            error = "Connection error " + excInvalidOperation.Message;
                        }
                    }

                    // Still not usable after the retry: log and break out to the outer loop, which
                    // closes this socket and builds a new one.
                    if ((!m_socket.Connected && arSlaveAddress == null) || !m_socket.IsBound)
                    {
                        modbusEventHandler.ComLogEvent(DateTime.Now.ToLongTimeString()
        + " " + error + "\n");
                        break;
                    }

                    if (m_bResetCom)
                        break;

                    // Set once a usable connection exists; it is cleared again whenever the inner
                    // loop is left.
                    m_bCommunicating = true;
                    #region write section
                    Byte[] arrByteForWrite = null;
                    Int16 nQByteToWait = 0;
                    error = "";
                    status = -2; // -1-Transaction error, -2-transfer to waiting for response

                    // A master writes every pass; a slave writes only when a reply from the
                    // previous pass is waiting.
                    if (arSlaveAddress == null || answer_from_previous_cycle != null)
                    {
                        if (arSlaveAddress == null)
                        {
                            // Frame and expected reply length come from two parallel queues and
                            // are dequeued together under m_lock, so a queued write always goes
                            // out before any queued read.
                            lock (m_lock)
                            {
                                if (m_queueWrite.Count > 0) arrByteForWrite = m_queueWrite.Dequeue();
                                if (m_queueQByteToWaitWrite.Count > 0)
                                    nQByteToWait = m_queueQByteToWaitWrite.Dequeue();
                            }
                        }
                        else
                        {
                            arrByteForWrite = answer_from_previous_cycle;
                            answer_from_previous_cycle = null;
                        }

                        if (arSlaveAddress == null)
                        {
                            if (arrByteForWrite == null || arrByteForWrite.Length == 0)
                            {
                                lock (m_lock)
                                {
                                    // Reached only when no write frame was queued; a negative
                                    // expected length from the read queue is replaced by 512, the
                                    // slave buffer size.
                                    if (m_queueRead.Count > 0)
                                        arrByteForWrite = m_queueRead.Dequeue();
                                    if (m_queueQByteToWaitRead.Count > 0)
                                    {
                                        nQByteToWait = m_queueQByteToWaitRead.Dequeue();
                                        if (nQByteToWait < 0) nQByteToWait = 512;
                                    }
                                }
                            }
                        }

                        if (arSlaveAddress != null)
                            if (arrByteForWrite == null || arrByteForWrite.Length == 0)
                            {
                                System.Threading.Thread.Sleep(nTimeSleepForRW);
                                continue;
                            }

                        if (arrByteForWrite != null && arrByteForWrite.Length > 0)
                        {
                            try
                            {
                                // Spins with Sleep(0) until at least 8 ms have passed since the
                                // previous send; EndCom clearing the run flag also ends the wait.
                                while (m_bThreadRun && arrByteForWrite != null && arrByteForWrite.Length > 0)
                                {
                                    TimeSpan intervalFromLastSend = DateTime.Now - dtLastTimeSend;
                                    if (intervalFromLastSend.TotalMilliseconds >= 2 * nTimeDelayMsForAnswerRcv)
                                        break;
                                    System.Threading.Thread.Sleep(0);
                                }
                                m_socketClient.Send(arrByteForWrite);

                                // Each byte is logged as hex without zero padding, so 0x05 appears
                                // as "5" and 0x1A as "1A".
                                string message = "TX: ";
                                for (Int16 i = 0; i < arrByteForWrite.Length; i++)
                                {
                                    string item = string.Format("{0:X}", arrByteForWrite[i]);
                                    message += item + " ";
                                }
                                modbusEventHandler.ComLogEvent(message + "\n");

                                status = 1;
                            }
                            catch (System.ArgumentNullException excArgNull)
                            {
                                error = "Command Write error " + excArgNull.Message;
                            }
                            catch (System.Net.Sockets.SocketException excSocket)
                            {
                                error = "Command Write error " + excSocket.Message;
                                // A socket error on send ends the inner loop, so the outer loop
                                // reconnects; the other errors keep the connection.
                                bResetTcpConnection = false;
                            }
                            catch (System.ObjectDisposedException excObjectDisposed)
                            {
                                error = "Command Write error " + excObjectDisposed.Message;
                            }
                            if (status < 0) modbusEventHandler.ComExceptionEvent(error, (Int16)status);
                            // Updated even when the send failed, so the next attempt is still
                            // spaced 8 ms apart.
                            dtLastTimeSend = DateTime.Now;
                            // On a failed send the read section is skipped: the worker pauses and
                            // starts the next inner pass.
                            if (status <= 0)
                            {
                                System.Threading.Thread.Sleep(nTimeSleepForRW);
                                continue;
                            }
                        }
                    }
                    #endregion write section
                    #region read section
                    int qbyte_rcvd = 0;
                    // A master receive buffer is exactly the expected reply length; a slave uses a
                    // fixed 512-byte buffer for any request.
                    Byte[] arrByteFromPort = (arSlaveAddress == null) ?
                            new Byte[nQByteToWait]
                        : new Byte[512];

                    status = -2; // -1-Transaction error, -2-transfer to waiting for response
                    if (arSlaveAddress != null)
                    {
                        // A slave first reads header, unit address and function code (8 bytes),
                        // enough to choose how many bytes remain.
                        nQByteToWait = (Int16)(INDEX_DEVICE_ADDRESS + 2);
                        try
                        {
                            // Poll with zero timeout returns at once; a readable listener means
                            // another master is waiting to connect.
                            if (m_socketClient != m_socket && m_socket.Poll(0, System.Net.Sockets.SelectMode.SelectRead)) // another master is waiting: it takes over
                            {
                                m_socketClient.Close();
                                m_socketClient = m_socket;
                            }
                            if (m_socketClient == m_socket) // no master connected: wait for one, else keep reading the connected one
                                m_socketClient = m_socket.Accept(); // NB this is blocking method. A handler is created for communicating with the client.
                            // Marks that a connection exists; the read loop below uses a
                            // non-negative status to tell a closed connection apart from a failed
                            // read.
                            status = 1;
                        }
                        catch (System.Net.Sockets.SocketException excSocket)
                        {
                            error = "Accept error " + excSocket.Message;
                        }
                        catch (System.ObjectDisposedException excObjectDisposed)
                        {
                            error = "Accept error " + excObjectDisposed.Message;
                        }
                        catch (System.InvalidOperationException excInvalidOperation)
                        {
                            error = "Accept error " + excInvalidOperation.Message;
                        }
                    }
                    try
                    {
                        int nReadedQByte = 0;
                        // TCP may deliver a frame in pieces, so reads continue at the next free
                        // offset until nQByteToWait bytes arrive or a read returns 0. A 29-byte
                        // reply might come as 20 and then 9 bytes.
                        do
                        {
                            qbyte_rcvd = m_socketClient.Receive(arrByteFromPort, nReadedQByte, (nQByteToWait - nReadedQByte), System.Net.Sockets.SocketFlags.None);
                            if (qbyte_rcvd <= 0)
                            {
                                // status is still negative only for a master, reset at the top of
                                // this section, or a slave whose accept failed.
                                if (status < 0)
                                    error = "Read Answer Error ";
                                else if (arSlaveAddress != null) // the master closed its connection: accept the next one
                                {
                                    m_socketClient.Close();
                                    m_socketClient = m_socket;
                                }
                                // In a do-while this jumps to the condition, which is false
                                // because qbyte_rcvd is not positive, so the loop ends.
                                continue;
                            }
                            // status changes from a marker into a count: a master starts from 0
                            // and ends at the number of bytes received, while a slave starts from
                            // 1 set after the accept and ends one above it.
                            if (status < 0) status = 0;
                            status = status + qbyte_rcvd;
                            nReadedQByte += qbyte_rcvd;
                        } while (nReadedQByte < nQByteToWait && qbyte_rcvd > 0);

                    }
                    catch (System.ArgumentNullException excArgNull)
                    {
                        error = "Command Receive error " + excArgNull.Message;
                    }
                    catch (System.Net.Sockets.SocketException excSocket)
                    {
                        error = "Command Receive error " + excSocket.Message;
                        // Any other receive SocketException, and for a master also a timeout, ends
                        // the inner loop and forces a reconnect.
                        bResetTcpConnection = (arSlaveAddress != null && excSocket.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut); // slave: the connected master has sent nothing yet
                    }
                    catch (System.ObjectDisposedException excObjectDisposed)
                    {
                        error = "Command Receive error " + excObjectDisposed.Message;
                    }
                    catch (System.ArgumentOutOfRangeException excArgOutOfRange)
                    {
                        error = "Command Receive error " + excArgOutOfRange.Message;
                    }
                    catch (System.Security.SecurityException excSecurity)
                    {
                        error = "Command Receive error " + excSecurity.Message;
                    }

                    if (status >= 6) // 6 байт от заголовка
                    {
                        // Transaction number of the received frame, big-endian: bytes 01 02 give
                        // 258. Values from 0x8000 up turn negative in Int16, but the Echo builders
                        // cast back to UInt16, so 0xFFFF is still sent as FF FF.
                        Int16 counter = (short)((arrByteFromPort[0] * 256) + (arrByteFromPort[1]));
                        if (arSlaveAddress == null)
                        {
                            // A master accepts only the reply whose transaction bytes match the
                            // request just sent.
                            if (arrByteFromPort[0] != arrByteForWrite[0] || arrByteFromPort[1] != arrByteForWrite[1])
                            {
                                error = "Modbus communication error: transaction number mismatch";
                                status = -1;
                            }
                        }
                        if (status != -1)
                        {
                            // The protocol identifier must be zero.
                            if (arrByteFromPort[2] != 0 || arrByteFromPort[3] != 0)
                            {
                                error = "Modbus communication error: bad protocol identifier";
                                status = -1;
                            }
                        }
                        UInt16 nQByteFromAnswerAfterHeader = (ushort)(arrByteFromPort[4] * 256 + arrByteFromPort[5]);

                        if (status >= 0)
                        {
                            if (arSlaveAddress == null)
                            {
                                int AddressDeviceInPack = arrByteForWrite[INDEX_DEVICE_ADDRESS];
                                int AddressDeviceRespondInPack = arrByteFromPort[INDEX_DEVICE_ADDRESS];
                                int functionCodeInPack = arrByteForWrite[INDEX_DEVICE_ADDRESS + 1];
                                int functionCodeInPackIncomeAnswer = arrByteFromPort[INDEX_DEVICE_ADDRESS + 1];
                                // Data is taken only when both unit address and function code
                                // match the request.
                                if (status != -1 && AddressDeviceInPack == AddressDeviceRespondInPack && functionCodeInPack == functionCodeInPackIncomeAnswer)
                                {
                                    switch (functionCodeInPack)
                                    {
                                        case 3:
                                        case 4: // discovery
                                            // Byte count at index 8, register data from index 9;
                                            // the start register comes from bytes 8 and 9 of the
                                            // request sent.
                                            Int32 nByteAfterNQByte = arrByteFromPort[INDEX_DEVICE_ADDRESS + 2];
                                            int nStartRegInByteArray = arrByteForWrite[INDEX_DEVICE_ADDRESS + 2] * 256 + arrByteForWrite[INDEX_DEVICE_ADDRESS + 3];

                                            Dictionary<int, int> readed_vals = new Dictionary<int, int>(); // register -> value
                                            // The second bound stops at the end of the buffer. Two
                                            // registers give a byte count of 4 and a 13-byte
                                            // buffer; nCntByte takes 0 and 2, reading bytes 9 to
                                            // 12 as registers start and start + 1.
                                            for (Int32 nCntByte = 0; nCntByte < nByteAfterNQByte && nCntByte + INDEX_DEVICE_ADDRESS + 4 < arrByteFromPort.Length; nCntByte += 2)
                                            {
                                                int nVal = arrByteFromPort[INDEX_DEVICE_ADDRESS + 3 + nCntByte] * 256
                                                        + arrByteFromPort[INDEX_DEVICE_ADDRESS + 3 + nCntByte + 1];
                                               
                                                // The offset is added back, so keys use the caller's
                                                // register numbering, combined with the unit address
                                                // from the request.
                                                int keyForRecVal = Modbus.GetKeyForRecVal(arrByteForWrite[INDEX_DEVICE_ADDRESS],
                                                m_nOffsetAddress + nStartRegInByteArray + nCntByte / 2);
                                                readed_vals.Add(keyForRecVal, nVal);
                                            }
                                            // A master passes -1 for the server address and
                                            // transaction, which slave-side events fill in.
                                            modbusEventHandler.ComDataRxEvent(readed_vals, (Int16)functionCodeInPack, -1, -1);
                                            break;
                                        case 6:
                                            // Confirms a single-register write using the register
                                            // from the request, converted back to the caller's
                                            // numbering.
                                            UInt16 nWritedReg = (UInt16)(arrByteForWrite[INDEX_DEVICE_ADDRESS + 2] * 256 + arrByteForWrite[INDEX_DEVICE_ADDRESS + 3]);
                                            modbusEventHandler.ComWriteDoneEvent((UInt16)(nWritedReg + m_nOffsetAddress), (UInt16)AddressDeviceInPack);
                                            break;
                                    }
                                }
                                else if (status != -1 && functionCodeInPack + 0x80 == functionCodeInPackIncomeAnswer)
                                {
                                    error = "Modbus communication error: " + Modbus.GetExceptionCode(arrByteFromPort[INDEX_DEVICE_ADDRESS + 2]);
                                    status = -4;
                                }
                                else
                                {
                                    error = "Modbus communication error: Unexcpected reception";
                                    status = -1;
                                }
                                // The whole buffer is logged; for a master it is sized to the
                                // expected reply, so bytes that never arrived show as 0.
                                string message = "RX: ";
                                for (Int16 i = 0; i < arrByteFromPort.Length; i++)
                                {
                                    string item = string.Format("{0:X}", arrByteFromPort[i]);
                                    message += item + " ";
                                }
                                modbusEventHandler.ComLogEvent(DateTime.Now.ToLongTimeString() + message + "\n");
                            }
                            else if (status >= nQByteToWait && arSlaveAddress != null)
                            {
                                Int16 nServerAddress = -1;
                                // Entries equal to 0 never match; the first listed address equal
                                // to the request's unit address is served.
                                foreach (UInt16 x in arSlaveAddress)
                                    if (x > 0 && x == arrByteFromPort[INDEX_DEVICE_ADDRESS])
                                    {
                                        nServerAddress = (Int16)x;
                                        break;
                                    }
                                // Requests for other addresses get no reply and no event; the loop
                                // goes on to the next read.
                                if (nServerAddress < 0) continue;

                                int AddressDeviceInPack = arrByteFromPort[INDEX_DEVICE_ADDRESS];
                                int functionCodeInPack = arrByteFromPort[INDEX_DEVICE_ADDRESS + 1];
                                switch (functionCodeInPack)
                                {
                                    case 3: // запись данных без флэша
                                    case 4: // запись данных с флэшем
                                        // The read writes from index status, which is 9 after
                                        // eight bytes, one past the bytes already held, so request
                                        // byte 8 onward lands from index 9. That is why start and
                                        // count are read at INDEX_DEVICE_ADDRESS + 3 onward.
                                        try
                                        {
                                            status = m_socketClient.Receive(arrByteFromPort, status, arrByteFromPort.Length - status, System.Net.Sockets.SocketFlags.None);
                                        }
                                        catch (System.ArgumentNullException excArgNull)
                                        {
                                            error = "Command Receive error " + excArgNull.Message;
                                            status = -1;
                                        }
                                        catch (System.Net.Sockets.SocketException excSocket)
                                        {
                                            error = "Command Receive error " + excSocket.Message;
                                            status = -1;
                                        }
                                        catch (System.ObjectDisposedException excObjectDisposed)
                                        {
                                            error = "Command Receive error " + excObjectDisposed.Message;
                                            status = -1;
                                        }
                                        catch (System.ArgumentOutOfRangeException excArgOutOfRange)
                                        {
                                            error = "Command Receive error " + excArgOutOfRange.Message;
                                            status = -1;
                                        }
                                        catch (System.Security.SecurityException excSecurity)
                                        {
                                            error = "Command Receive error " + excSecurity.Message;
                                            status = -1;
                                        }
                                        if (status < 0) break;

                                        UInt16 nStartRegInByteArray, nQReg;
                                        nStartRegInByteArray = (UInt16)(arrByteFromPort[INDEX_DEVICE_ADDRESS + 3] * 256 + arrByteFromPort[INDEX_DEVICE_ADDRESS + 4]);
                                        nQReg = (UInt16)(arrByteFromPort[INDEX_DEVICE_ADDRESS + 5] * 256 + arrByteFromPort[INDEX_DEVICE_ADDRESS + 6]);
                                        Dictionary<int, int> recvalForSlave = null;
                                        lock (m_lock)
                                        {
                                            // Function 3 uses the first holding snapshot when one
                                            // exists and otherwise falls back to the first input
                                            // snapshot; function 4 always uses the input list.
                                            // With m_bClearSlaveDataAfterRead the used snapshot is
                                            // removed, so the next read gets the following one.
                                            if (functionCodeInPack != 4 && m_listRegValRecSlave.Count > 0) // если считывание по 03 функции и список уже готов, то посылаемые
                                            {
                                                recvalForSlave = m_listRegValRecSlave[0];
                                                if (m_bClearSlaveDataAfterRead) m_listRegValRecSlave.RemoveAt(0);
                                            }
                                            else if (m_listInputValRecSlave.Count > 0)
                                            {
                                                recvalForSlave = m_listInputValRecSlave[0];
                                                if (m_bClearSlaveDataAfterRead) m_listInputValRecSlave.RemoveAt(0);
                                            }
                                        }
                                        List<UInt16> list = new List<UInt16>();
                                        // Registers missing from the chosen snapshot, or all of
                                        // them when none exists, are answered as 0.
                                        for (Int16 iCntRegOfAns = 0; iCntRegOfAns < nQReg; iCntRegOfAns++)
                                        {
                                            UInt16 value = 0x0;
                                            int keyForRecVal = Modbus.GetKeyForRecVal((UInt16)nServerAddress, nStartRegInByteArray + iCntRegOfAns);
                                            if (recvalForSlave != null && recvalForSlave.ContainsKey(keyForRecVal))
                                            {
                                                value = (UInt16)recvalForSlave[keyForRecVal];
                                            }
                                            list.Add(value);
                                        }

                                        // The reply echoes the request's transaction and is sent
                                        // at the start of the next inner pass, not here.
                                        answer_from_previous_cycle = EchoReadReg((UInt16)nServerAddress, (Int16)functionCodeInPack, list, counter);
                                        modbusEventHandler.ComDataReadFromMasterEvent(nServerAddress);

                                        break;

                                    case 6:
                                        try
                                        {
                                            status = m_socketClient.Receive(arrByteFromPort, status, arrByteFromPort.Length - status, System.Net.Sockets.SocketFlags.None);
                                        }
                                        catch (System.ArgumentNullException excArgNull)
                                        {
                                            error = "Command Receive error " + excArgNull.Message;
                                            status = -1;
                                        }
                                        catch (System.Net.Sockets.SocketException excSocket)
                                        {
                                            error = "Command Receive error " + excSocket.Message;
                                            status = -1;
                                        }
                                        catch (System.ObjectDisposedException excObjectDisposed)
                                        {
                                            error = "Command Receive error " + excObjectDisposed.Message;
                                            status = -1;
                                        }
                                        catch (System.ArgumentOutOfRangeException excArgOutOfRange)
                                        {
                                            error = "Command Receive error " + excArgOutOfRange.Message;
                                            status = -1;
                                        }
                                        catch (System.Security.SecurityException excSecurity)
                                        {
                                            error = "Command Receive error " + excSecurity.Message;
                                            status = -1;
                                        }
                                        if (status < 0) break;

                                        // The same one-past placement puts the register at indexes
                                        // 9-10 and the value at 11-12.
                                        UInt16 nStartReg = (UInt16)(arrByteFromPort[INDEX_DEVICE_ADDRESS + 3] * 256 + arrByteFromPort[INDEX_DEVICE_ADDRESS + 4]);
                                        Dictionary<int, int> recvals = new Dictionary<int, int>();
                                        UInt16 nValue = (UInt16)(arrByteFromPort[INDEX_DEVICE_ADDRESS + 5] * 256 + arrByteFromPort[INDEX_DEVICE_ADDRESS + 6]);
                                        // The reply echoes register and value, as a
                                        // single-register write requires.
                                        answer_from_previous_cycle = EchoWriteReg((UInt16)nServerAddress, (UInt16)functionCodeInPack, counter, nStartReg, nValue);

                                        // The key here is the register plus offset only, without
                                        // the unit address that function 16 keys pass through
                                        // GetKeyForRecVal.
                                        recvals.Add(m_nOffsetAddress + nStartReg, nValue);
                                        modbusEventHandler.ComDataRxEvent(recvals, 6, nServerAddress, counter);
                                        break;

                                    case 16:
                                        try
                                        {
                                            // Five more bytes: start register, register count and
                                            // the byte count, landing at indexes 9 to 13.
                                            status = m_socketClient.Receive(arrByteFromPort, status, 5, System.Net.Sockets.SocketFlags.None);
                                        }
                                        catch (System.ArgumentNullException excArgNull)
                                        {
                                            error = "Command Receive error " + excArgNull.Message;
                                            status = -1;
                                        }
                                        catch (System.Net.Sockets.SocketException excSocket)
                                        {
                                            error = "Command Receive error " + excSocket.Message;
                                            status = -1;
                                        }
                                        catch (System.ObjectDisposedException excObjectDisposed)
                                        {
                                            error = "Command Receive error " + excObjectDisposed.Message;
                                            status = -1;
                                        }
                                        catch (System.ArgumentOutOfRangeException excArgOutOfRange)
                                        {
                                            error = "Command Receive error " + excArgOutOfRange.Message;
                                            status = -1;
                                        }
                                        catch (System.Security.SecurityException excSecurity)
                                        {
                                            error = "Command Receive error " + excSecurity.Message;
                                            status = -1;
                                        }
                                        if (status < 0) break;

                                        UInt16 nStartReg16 = (UInt16)(arrByteFromPort[INDEX_DEVICE_ADDRESS + 3] * 256 + arrByteFromPort[INDEX_DEVICE_ADDRESS + 4]);

                                        Dictionary<int, int> recvals16 = new Dictionary<int, int>();
                                        // Byte count of the register data, two per register, read
                                        // from index 13.
                                        Int16 width = arrByteFromPort[INDEX_DEVICE_ADDRESS + 7];

                                        // The buffer is rebuilt so that register data starts at
                                        // index 7. Indexes 0 to 6 take unit address, function
                                        // code, the unused byte at 8, start register and register
                                        // count, so indexes 5-6 hold the count echoed back.
                                        // Writing two registers gives width 4 and a 13-byte
                                        // buffer.
                                        byte[] newarrByteFromPort = new byte[7 + width + 2];
                                        for (Int16 i = 0; i <= 6; i++)
                                        {
                                            newarrByteFromPort[i] = arrByteFromPort[INDEX_DEVICE_ADDRESS + i];
                                        }
                                        arrByteFromPort = newarrByteFromPort;

                                        try
                                        {
                                            status = m_socketClient.Receive(arrByteFromPort, 7, width + 2, System.Net.Sockets.SocketFlags.None);
                                        }
                                        catch (System.ArgumentNullException excArgNull)
                                        {
                                            error = "Command Receive error " + excArgNull.Message;
                                            status = -1;
                                        }
                                        catch (System.Net.Sockets.SocketException excSocket)
                                        {
                                            error = "Command Receive error " + excSocket.Message;
                                            status = -1;
                                        }
                                        catch (System.ObjectDisposedException excObjectDisposed)
                                        {
                                            error = "Command Receive error " + excObjectDisposed.Message;
                                            status = -1;
                                        }
                                        catch (System.ArgumentOutOfRangeException excArgOutOfRange)
                                        {
                                            error = "Command Receive error " + excArgOutOfRange.Message;
                                            status = -1;
                                        }
                                        catch (System.Security.SecurityException excSecurity)
                                        {
                                            error = "Command Receive error " + excSecurity.Message;
                                            status = -1;
                                        }

                                        if (status >= 0) // если транспортный уровень не дал сбоку
                                        {
                                            answer_from_previous_cycle = EchoWriteReg((UInt16)nServerAddress, (UInt16)functionCodeInPack, counter, nStartReg16, (UInt16)(arrByteFromPort[5] * 256 + arrByteFromPort[6]));
                                            // Each byte pair becomes one register, numbered from
                                            // the start register plus the offset; width 4 yields
                                            // registers start and start + 1.
                                            for (Int16 iCntRegOfAns = 0; iCntRegOfAns < width; iCntRegOfAns += 2)
                                            {
                                                UInt16 reg = (UInt16)(arrByteFromPort[7 + iCntRegOfAns] * 256
                                                        + arrByteFromPort[7 + iCntRegOfAns + 1]);
                                                int keyForRecVal = Modbus.GetKeyForRecVal((UInt16)nServerAddress,
                                                    m_nOffsetAddress + nStartReg16 + iCntRegOfAns / 2);
                                                recvals16.Add(keyForRecVal, reg);
                                            }
                                            modbusEventHandler.ComDataRxEvent(recvals16, 16, nServerAddress, counter);
                                        }
                                        break;
                                }
                            }
                            #endregion read section
                            // Runs for every frame with at least 6 bytes, so ComExceptionEvent
                            // also fires on success, carrying the byte count as status and an
                            // empty message.
                            if (status < 0)
                                modbusEventHandler.ComLogEvent(DateTime.Now.ToLongTimeString() + " " + error + "\n");
                            modbusEventHandler.ComExceptionEvent(error, (Int16)status); // передача последней ошибки
                        }
                    }


                }
                // Errors while disconnecting are ignored because both sockets are closed next in
                // any case.
                try
                {
                    if (m_socket.Connected)
                    {
                        m_socket.Disconnect(false);
                        m_socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                    }
                    if (m_socketClient != m_socket && m_socketClient != null && m_socketClient.Connected)
                    {
                        m_socketClient.Disconnect(false);
                        m_socketClient.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                    }
                }
                catch (System.PlatformNotSupportedException) { System.Diagnostics.Debug.Assert(false, "Ошибка внутри класса Socket"); }
                catch (System.ObjectDisposedException) { }
                catch (System.Net.Sockets.SocketException) { }
                try
                {
                    m_socket.Close();
                    // The accepted connection is closed only when it differs from the listener, so
                    // one socket is never closed twice here.
                    if (m_socketClient != m_socket && m_socketClient != null)
                    {
                        m_socketClient.Close();
                    }
                }
                catch (System.PlatformNotSupportedException) { System.Diagnostics.Debug.Assert(false, "Ошибка внутри класса Socket"); }
                catch (System.ObjectDisposedException) { }
                catch (System.Net.Sockets.SocketException) { }
                // Cleared before the next outer pass creates and connects a fresh socket.
                m_bCommunicating = false;
            }
        }
        public override void Discover(bool bStartOrStop)
        {
            // Waits for any running discovery first; with false nothing new starts, so the call
            // only waits.
            if (m_threadDiscoverThread != null) m_threadDiscoverThread.Join();
            if (bStartOrStop)
            {
                m_threadDiscoverThread = new System.Threading.Thread(this.DiscoverThread);
                // The handler object is passed as the thread argument and cast back in
                // DiscoverThread.
                m_threadDiscoverThread.Start(m_modbusEventHandler);
            }
        }

        private void DiscoverThread(object modbusEventHandlerObj) // discovering thread function
        {
            // Four parallel lists that grow across all answers, one entry per accepted reply at
            // the same index.
            System.Collections.ArrayList aliasName = new System.Collections.ArrayList(), interfaceName = new System.Collections.ArrayList(), MACAddress = new System.Collections.ArrayList(), IPAddress = new System.Collections.ArrayList();
            System.Net.Sockets.UdpClient discoverUDPclient = null;
            System.Collections.ArrayList UDPanswers = new System.Collections.ArrayList();

            try
            {
                Byte[] bytesDiscoverUDP = new byte[10];
                Int16 i = 0;
                bytesDiscoverUDP[i++] = 0;
                bytesDiscoverUDP[i++] = 0;
                bytesDiscoverUDP[i++] = 0;
                bytesDiscoverUDP[i++] = 0;
                bytesDiscoverUDP[i++] = 0;
                bytesDiscoverUDP[i++] = 16;
                bytesDiscoverUDP[i++] = 0;
                bytesDiscoverUDP[i++] = 0;
                bytesDiscoverUDP[i++] = 0;
                bytesDiscoverUDP[i++] = 0;

                discoverUDPclient = new System.Net.Sockets.UdpClient();
                // Receive blocks at most 500 ms, and that timeout is what ends the collection loop
                // below.
                discoverUDPclient.Client.ReceiveTimeout = 500; // msec
                discoverUDPclient.Send(bytesDiscoverUDP, bytesDiscoverUDP.Length, m_sDiscoverAddress, 65000);

                System.Net.IPEndPoint RemoteIpEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                // Left only through an exception: a receive timeout throws SocketException, caught
                // below, so answers are gathered until 500 ms pass with none.
                while (true)
                {
                    UDPanswers.Add(discoverUDPclient.Receive(ref RemoteIpEndPoint));
                }
            }
            catch (System.Net.Sockets.SocketException) { }
            if (discoverUDPclient != null) discoverUDPclient.Close();
            foreach (Byte[] b in UDPanswers)
                if (b != null)
                {
                    // Answers shorter than 20 bytes, or with other values at bytes 4 and 5, are
                    // skipped.
                    if (b.Length < 20 || b[4] != 128) continue;
                    if (b[5] != 16) continue;
                    string sAlias = "", sInterface = "", Mac = "", Address = "";
                    ModbusEventHandler modbusEventHandler;
                    // Bytes 6 and 7 are turned into hex text such as "B1 61 " and matched against
                    // the table below; a pair not in the table keeps that hex text as its alias.
                    for (Int16 j = 6; j <= 7; j++) sAlias += string.Format("{0:X} ", b[j]);
                    if (sAlias == "B1 61 ") sAlias = "TAC4 DT";
                    else if (sAlias == "BB 61 ") sAlias = "TAC4 DM";
                    else if (sAlias == "A8 61 ") sAlias = "TAC4 DG";
                    else if (sAlias == "AA 61 ") sAlias = "TAC4 F";
                    else if (sAlias == "B6 61 ") sAlias = "TAC4 SC";
                    else if (sAlias == "91 65 ") sAlias = "TAC5 DT";
                    else if (sAlias == "92 65 ") sAlias = "TAC5 DM";
                    else if (sAlias == "90 65 ") sAlias = "TAC5 DG";
                    else if (sAlias == "93 65 ") sAlias = "TAC5 F";
                    else if (sAlias == "94 65 ") sAlias = "TAC5 SC";
                    else if (sAlias == "95 65 ") sAlias = "TAC5 DR";
                    else if (sAlias == "96 65 ") sAlias = "TAC6";
                    else if (sAlias == "97 65 ") sAlias = "TAC7";
                    // Bytes 8 and 9 equal to 1 and 0 select one interface label, and every other
                    // pair selects the other.
                    if (b[8] == 1 && b[9] == 0) sInterface = "SAT WIFI";
                    else sInterface = "SAT ETHERNET";
                    // Bytes 10 to 15 as unpadded hex, each followed by a space.
                    for (Int16 j = 10; j < 16; j++) Mac += string.Format("{0:X} ", b[j]);
                    for (Int16 j = 16; j < 20; j++)
                    {
                        if (j < 19) Address = string.Format(".{0}", b[j]) + Address;
                        else Address = string.Format("{0}", b[j]) + Address;
                    }
                    aliasName.Add(sAlias);
                    interfaceName.Add(sInterface);
                    MACAddress.Add(Mac);
                    IPAddress.Add(Address);
                    // DiscoveredEvent fires after each accepted answer and each time carries every
                    // device gathered so far, not only the new one.
                    modbusEventHandler = (ModbusEventHandler)modbusEventHandlerObj;
                    if (modbusEventHandler != null)
                        modbusEventHandler.DiscoveredEvent(aliasName, interfaceName, MACAddress, IPAddress);
                }
        }
    }
}
