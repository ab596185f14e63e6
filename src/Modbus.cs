using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Net.Sockets;
using System.Collections;

using System.Linq;
using System.Net.NetworkInformation;

namespace ModbusLib
{
    public class Modbus
    {
        /// <summary>
        ///  Class to create and delete Modbus or ModbusTCPIP class
        /// </summary>
        #region Static 

        #region Enum
        public enum ModbusType
        {
            UNDEFINED = 0,
            RTU,
            TCPIP,
            SIM,
        };
        #endregion




        /// <summary>
        /// UNDEFINED or any unlisted value returns null. The event handler is wired only here, so
        /// instances built directly with new have none.
        /// </summary>
        public static Modbus CreateModbus(ModbusType modbusType)
        {
            Modbus modbus = null;
            if (modbusType == ModbusType.RTU)
            {
                modbus = new ModbusRTU();
            }
            else if (modbusType == ModbusType.TCPIP)
            {
                modbus = new ModbusTCPIP();
            }
            else if (modbusType == ModbusType.SIM)
            {
                modbus = new ModbusSim(null);
            }

            if (modbus != null)
            {
                // Handlers are bound to this instance's methods so received data and write
                // confirmations update its own maps.
                modbus.m_modbusEventHandler = new ModbusEventHandler();
                modbus.m_modbusEventHandler.RaiseComDataRxEvent += new EventHandler<ComDataRxEventArgs>(modbus.modbus_ComDataRxEvent);
                modbus.m_modbusEventHandler.RaiseComWriteDoneEvent += new EventHandler<ComWriteDoneEventArgs>(modbus.modbus_ComWriteDoneEvent);
            }

            return modbus;
        }

        #endregion

        protected object m_lock = new object();
        protected Queue<byte[]> m_queueRead = new Queue<byte[]>();
        protected Queue<byte[]> m_queueWrite = new Queue<byte[]>();
        protected Queue<short> m_queueQByteToWaitRead = new Queue<short>();
        protected Queue<short> m_queueQByteToWaitWrite = new Queue<short>();
        protected ushort m_nOffsetAddress = 40001; //indice de départ des adresses de registres de mémoires interne de l'automate
        protected string m_sDiscoverAddress = "255.255.255.255"; // adresse de destination de la requête de découverte des cartes TAC
        protected bool m_bCommunicating = false;
        public ModbusType m_modbusType = ModbusType.UNDEFINED;

        public ModbusEventHandler m_modbusEventHandler;

        protected Dictionary<Int32, Int32> m_mapRegValRec = new Dictionary<Int32, Int32>(); // paires: <adresse registre, Valeur lue>
        protected Dictionary<Int32, Int32> m_mapInputValRec = new Dictionary<Int32, Int32>(); // paires: <adresse registre, Valeur lue>

        protected List<Dictionary<Int32, Int32>> m_listRegValRecSlave = new List<Dictionary<Int32, Int32>>(); // paires: <adresse registre, Valeur lue>
        protected List<Dictionary<Int32, Int32>> m_listInputValRecSlave = new List<Dictionary<Int32, Int32>>(); // paires: <adresse registre, Valeur lue>
        protected List<Dictionary<Int32, Int32>> m_listRegInSlaveTableRead = new List<Dictionary<Int32, Int32>>(); // paires: <num Register in TCP/IP Slave Table, num Register to Read asked by Master>
        protected List<Dictionary<Int32, Int32>> m_listRegInSlaveTableWrite = new List<Dictionary<Int32, Int32>>(); // paires: <num Register in TCP/IP Slave Table, num Register to Write asked by Master>

        // Registers values received by Automat
        protected Dictionary<Int32, Int32> m_mapRegValRecFromMaster = new Dictionary<Int32, Int32>(); // paires: <adresse registre, Valeur lue>
        protected Dictionary<Int32, Int32> m_mapInputValRecFromMaster = new Dictionary<Int32, Int32>(); // paires: <adresse registre, Valeur lue>

        //----------------------- Registers Value Write Management ------------
        protected Dictionary<Int32, Int16> m_mapRegisterWriting = new Dictionary<int, short>();
        protected Dictionary<Int32, Int16> m_mapRegisterWrited = new Dictionary<int, short>();

        //----------------------- Registers values asked by reading method -------------------
        protected Dictionary<Int32, Int32> m_mapRegValRequestedBeforeRead = new Dictionary<int, int>();
        /// <summary>
        /// -1 means no prior register.
        /// </summary>
        private int nRegisterToReadPrior = -1;
        public int REGISTER_PRIOR { get { return nRegisterToReadPrior; } set { nRegisterToReadPrior = value; } }

        public void ClearSlaveDataAfterRead(bool bClearSlaveDataAfterRead)
        {
            m_bClearSlaveDataAfterRead = bClearSlaveDataAfterRead;
        }

        /// <summary>
        /// Pairs a frame with the number of reply bytes to wait for.
        /// </summary>
        struct INFO_FOR_THREAD_TX
        {
            public short nQBytesToWait;
            public byte[] bufferToSend;
        }
        protected bool m_bThreadRun = false;
        protected bool m_bResetCom = false;
        protected bool m_bClearSlaveDataAfterRead = false;

        /// <summary>
        ///  Initialization
        /// </summary>
        /// <param name="infoForThreadRXTX">Object for declaration of the RX/TX thread</param>
        /// <returns>1</returns>
        protected short Initialize(object infoForThreadRXTX)
        {
            // Reset Com
            EndCom();

            // Clear Register Values Table
            m_mapRegValRec.Clear();
            m_mapInputValRec.Clear();

            // Clear Register Values Table from Master
            m_mapRegValRecFromMaster.Clear();
            m_mapInputValRecFromMaster.Clear();

            // Only received values and write tracking are cleared. Send queues, slave tables and
            // pending read requests are kept.
            m_mapRegisterWriting.Clear();
            m_mapRegisterWrited.Clear();

            // Start thread for Rx and Tx
            m_bThreadRun = true;
            // EndCom above joins any running thread and nulls m_threadTxRx, so this check always
            // passes and a new thread starts each time. m_bThreadRun is raised before Start, so
            // the new thread begins with it set.
            if(m_threadTxRx == null)
            {
                m_threadTxRx = new Thread(TxRx);
                m_threadTxRx.Start(infoForThreadRXTX);
            }

            return 1;
        }

        public virtual bool IsCommunicating()
        {
            // Both the thread flag and the communication flag must be set.
            return m_bThreadRun && m_bCommunicating;
        }

        protected Thread m_threadTxRx;

        /// <summary>
        ///  Function run on the TX/RX thread
        /// </summary>
        /// <param name="infoForThreadTxRxObj">Object used for the initialization of thread</param>
        protected virtual void TxRx(object infoForThreadTxRxObj)
        {

        }
        /// <summary>
        /// Method to initialize a Modbus RTU interface
        /// </summary>
        /// <param name="sPortName">Port name</param>
        /// <param name="nBaudRate">Baudrate (ex:9600)</param>
        /// <param name="sParity">Sparity : NONE, ODD, EVEN, MARK, SPACE</param>
        /// <param name="sStopBits">Stopbits : NONE, ONE, ONE5, TWO</param>
        /// <param name="arSlaveAddress">Array of slave addresses in case of cascade network</param>
        /// <returns>0 if OK, -1 otherwise</returns>
        public virtual short Initialize(string sPortName, int nBaudRate, string sParity, string sStopBits, ushort[] arSlaveAddress = null)
        {
            return -1;
        }

        /// <summary>
        /// Method to initialize a Modbus TCP/IP interface
        /// </summary>
        /// <param name="sAddressHost">XXX.XXX.XXX.XXX adress</param>
        /// <param name="nPort">Socket port</param>
        /// <param name="bKeepAddress">Flag for managing offset address offset</param>
        /// <param name="arSlaveAddress">Array of slave addresses in case of cascade network</param>
        /// <returns>0 if OK, -1 otherwise</returns>
        public virtual short Initialize(string sAddressHost, int nPort, bool bKeepAddress, ushort[] arSlaveAddress = null)
        {
            return -1;
        }

        public virtual void ResetCom()
        {
            lock (m_lock)
            {
                // Only raises the flag; nothing in this class clears it.
                m_bResetCom = true;
            }
        }

        public virtual void EndCom()
        {
            lock (m_lock)
            {
                m_bThreadRun = false;
            }

            if(m_threadTxRx != null)
            {
                try
                {
                    // Join waits until TxRx returns on its thread.
                    m_threadTxRx.Join();
                }
                catch (ThreadStateException) { }
                catch (ThreadInterruptedException) { }
            }
            m_threadTxRx = null;
        }

        /// <summary>
        /// Method to read registers
        /// </summary>
        /// <param name="nAddress">Address of the device</param>
        /// <param name="nStartReg">Address of the first register to read</param>
        /// <param name="nQReg">Number of registers to read</param>
        /// <param name="nFunctionCode">Function code 3 to read a page of register, 4 to read a page of input register</param>
        /// <returns>Request Id if OK, -1 otherwise</returns>
        public virtual int ReadReg(ushort nAddress, ushort nStartReg, short nQReg, short nFunctionCode=3)
        {
            return 0;
        }

        protected virtual void UpdateReadRequestInfo(ushort nAddress, ushort nStartReg, short nQReg)
        {
            // Update of the read conditions
            for (short i = 0; i < nQReg; i++)
            {
                // Registers covered by this read are no longer pending. An nQReg of 0 or less
                // changes nothing.
                if (m_mapRegValRequestedBeforeRead.ContainsKey(GetKeyForRecVal(nAddress, nStartReg + i)))
                    m_mapRegValRequestedBeforeRead.Remove(GetKeyForRecVal(nAddress, nStartReg + i));
            }

        }

        /// <summary>
        /// Method checking communication status
        /// </summary>
        public bool IsWriting()
        {
            bool bWriting = false;
            lock (m_lock)
            {
                // Either write queue being non-empty means a write is still outstanding.
                bWriting = m_queueWrite.Count > 0 || m_queueQByteToWaitWrite.Count > 0;
            }

            return bWriting;
        }

        /// <summary>
        /// Method checking if a value of register was asked in reading
        /// </summary>
        /// <param name="nAddress">Address of the device</param>
        /// <param name="nRegister">Address of the register</param>
        /// <returns>True if register value was transfered by read method, False otherwise</returns>
        public bool IsRegisterNotYetRead(ushort nAddress, ushort nRegister)
        {
            return m_mapRegValRequestedBeforeRead.ContainsKey(GetKeyForRecVal(nAddress, nRegister));
        }

        /// <summary>
        /// Method checking if there are values of register asked by reading method
        /// </summary>
        /// <returns>True at least one value, False otherwise</returns>
        public bool IsAtLeastOneRegisterNotYetRead()
        {
            return m_mapRegValRequestedBeforeRead.Count > 0;
        }

        /// <summary>
        /// Method to collect the register address in one group
        /// </summary>
        /// <param name="nAddress">Address of the target device</param>
        /// <returns>List of the register addresses to read</returns>
        public List<ushort> GetRegValRequestedBeforeRead(ushort nAddress)
        {
            List<ushort> arReg = new List<ushort>();

            foreach (KeyValuePair<Int32, Int32> reg in m_mapRegValRequestedBeforeRead)
            {
                // The map's value holds the bare register number, so rebuilding the key with
                // nAddress keeps only this device's entries.
                if (reg.Key == GetKeyForRecVal(nAddress, reg.Value))
                {
                    arReg.Add((ushort)reg.Value);
                }
            }

            return arReg;
        }

        /// <summary>
        /// Cached groups as (first register, count), consumed from the front.
        /// </summary>
        private List<KeyValuePair<ushort, ushort>> m_arGroupRegValRequestedBeforeRead = null; // <first register, number of registers>
        private List<ushort> m_arRegValRequestedBeforeReadInTreatment = null;

        /// <summary>
        /// Function making group of register values needing to be read
        /// </summary>
        /// <param name="nAddress">Drop address of register values</param>
        /// <param name="bRead">Flag managing reading of first group</param>
        /// <param name="nStartRegister">First address of the group</param>
        /// <param name="nQRegisters">Number of registers in the group</param>
        /// <returns>True if there is still at least one register group, False otherwise</returns>
        public bool TreatGroupRegValRequestedBeforeRead(ushort nAddress, bool bRead, ref ushort nStartRegister, ref short nQRegisters)
        {
            // If there is a bloc not taken into account
            if (m_arGroupRegValRequestedBeforeRead == null || m_arGroupRegValRequestedBeforeRead.Count == 0)
            {
                m_arGroupRegValRequestedBeforeRead = new List<KeyValuePair<ushort, ushort>>();
                List<ushort> arRegVal = GetRegValRequestedBeforeRead(nAddress);

                // Ascending order, since groups are built by stretching forward from the lowest
                // register.
                arRegVal.Sort(delegate (ushort x, ushort y)
                {
                    if (x == y)
                        return 0;
                    else if (x.CompareTo(y) > 0)
                        return 1;
                    return -1;
                });

                // Only the registers still requested for this device
                m_arRegValRequestedBeforeReadInTreatment = arRegVal;
                for (short i = 0; i < m_arRegValRequestedBeforeReadInTreatment.Count; i++)
                {
                    // A new group starts when the register is in a different hundred than the
                    // group's first register, or on the other side of the 40 mark within the same
                    // hundred. Otherwise the group is stretched to end at this register, gaps
                    // included. Example: requests 101, 105, 139, 140, 205 give groups (101, 39),
                    // (140, 1) and (205, 1).
                    if (m_arGroupRegValRequestedBeforeRead.Count == 0 ||
                        (m_arGroupRegValRequestedBeforeRead[m_arGroupRegValRequestedBeforeRead.Count - 1].Key / 100 != m_arRegValRequestedBeforeReadInTreatment[i] / 100) ||
                        (m_arGroupRegValRequestedBeforeRead[m_arGroupRegValRequestedBeforeRead.Count - 1].Key / 100 == m_arRegValRequestedBeforeReadInTreatment[i] / 100 && ( 
                         (m_arGroupRegValRequestedBeforeRead[m_arGroupRegValRequestedBeforeRead.Count - 1].Key % 100 < 40 && m_arRegValRequestedBeforeReadInTreatment[i] % 100 >= 40) ||
                         (m_arGroupRegValRequestedBeforeRead[m_arGroupRegValRequestedBeforeRead.Count - 1].Key % 100 >= 40 && m_arRegValRequestedBeforeReadInTreatment[i] % 100 < 40)
                         )
                        )
                    )
                    {
                        m_arGroupRegValRequestedBeforeRead.Add(new KeyValuePair<ushort, ushort>(m_arRegValRequestedBeforeReadInTreatment[i], 1));
                    }
                    else
                    {
                        // Length is counted from the group's first register, so 101 then 105 gives
                        // 105 + 1 - 101 = 5 registers, covering 102 to 104 even though they were
                        // not requested.
                        m_arGroupRegValRequestedBeforeRead[m_arGroupRegValRequestedBeforeRead.Count - 1] = new KeyValuePair<ushort, ushort>(m_arGroupRegValRequestedBeforeRead[m_arGroupRegValRequestedBeforeRead.Count - 1].Key, (ushort)(m_arRegValRequestedBeforeReadInTreatment[i] + 1 - m_arGroupRegValRequestedBeforeRead[m_arGroupRegValRequestedBeforeRead.Count - 1].Key));
                    }
                }
            }

            // If there is still register groups to be sent (group needs to be read first before read all other requests)
            if (m_arGroupRegValRequestedBeforeRead == null || m_arGroupRegValRequestedBeforeRead.Count == 0)
            {
                return false;
            }
            // When a prior register is set, the group containing it is moved to the front so it is
            // served next. The marker is cleared after every call, whether or not a group matched.
            for(short i = 0; REGISTER_PRIOR >= 0 && i < m_arGroupRegValRequestedBeforeRead.Count; i++)
            {   
                if(REGISTER_PRIOR >= m_arGroupRegValRequestedBeforeRead[i].Key)
                {
                    if (REGISTER_PRIOR < m_arGroupRegValRequestedBeforeRead[i].Key + m_arGroupRegValRequestedBeforeRead[i].Value)
                    {
                        KeyValuePair<ushort, ushort> infoRegIdx = new KeyValuePair<ushort, ushort>(m_arGroupRegValRequestedBeforeRead[i].Key, m_arGroupRegValRequestedBeforeRead[i].Value);
                        m_arGroupRegValRequestedBeforeRead.RemoveAt(i);
                        m_arGroupRegValRequestedBeforeRead.Insert(0, infoRegIdx);
                        break;
                    }
                }
            }
            REGISTER_PRIOR = -1;
            nStartRegister = m_arGroupRegValRequestedBeforeRead[0].Key;
            nQRegisters = (short)m_arGroupRegValRequestedBeforeRead[0].Value;
            if (bRead)
            {
                ReadReg(nAddress, nStartRegister, nQRegisters);
            }
            // The group is dropped even when bRead is false, so the caller gets its bounds exactly
            // once.
            m_arGroupRegValRequestedBeforeRead.RemoveAt(0);

            return true;
        }

        /// <summary>
        /// Function checking if a group of register value was collected in read data
        /// </summary>
        /// <param name="nAddress">Address of device</param>
        /// <param name="nStartReg">First register of the group</param>
        /// <param name="nQReg">Number of registers</param>
        /// <returns>True if value of the group are not collected, False otherwise</returns>
        public bool IsGroupNotYetRead(ushort nAddress, ushort nStartReg, short nQReg)
        {
            // True as soon as any register in the range is still pending.
            for (short i = 0; i < nQReg; i++)
            {
                if (m_mapRegValRequestedBeforeRead.ContainsKey(GetKeyForRecVal(nAddress, nStartReg + i)))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Method to write one register 
        /// </summary>
        /// <param name="nAddress">Device adress</param>
        /// <param name="nReg">Register adress</param>
        /// <param name="nValue">Value to write</param>
        public virtual int WriteReg(ushort nAddress, ushort nReg, short nValue)
        {
            // A new value replaces any pending one and clears the written copy, so a check with
            // bCheckWriting returns the value still in flight. Always returns 0 here.
            int nKeyRegister = GetKeyForRecVal(nAddress, nReg);
            if (!m_mapRegisterWriting.ContainsKey(nKeyRegister))
                m_mapRegisterWriting.Add(nKeyRegister, nValue);
            else
                m_mapRegisterWriting[nKeyRegister] = nValue;

            if (m_mapRegisterWrited.ContainsKey(nKeyRegister))
                m_mapRegisterWrited.Remove(nKeyRegister);

            return 0;
        }

        /// <summary>
        /// Function to send the response of modbus function 3(or 4) for the TCP/IP
        /// </summary>
        /// <param name="nAddress">Address of the modbus slave</param>
        /// <param name="nFunctionCode">Function code of the mobus function</param>
        /// <param name="listRegVal">List of values to return</param>
        /// <param name="nTransaction">Value for transaction identificator</param>
        public virtual byte[] EchoReadReg(ushort nAddress, short nFunctionCode, List<ushort> listRegVal, short nTransaction)
        {
            return null;
        }

        public virtual byte[] EchoWriteReg(ushort nAddress, ushort nTypeWriteFunction, short nTransaction, ushort nRegister, ushort nValue)
        {
            return null;
        }
        protected byte LowByte(ushort nWord)
        {
            // Example: 0x1234 gives 0x34 here and 0x12 from HighByte.
            return (byte)(nWord & 0xFF);
        }

        protected byte HighByte(ushort nWord)
        {
            return (byte)(nWord >> 8);
        }

        /// <summary>
        /// Method to change offset address of the register
        /// </summary>
        /// <param name="nOffsetAddress">New offset address</param>
        public void SetOffsetAddress(ushort nOffsetAddress)
        {
            m_nOffsetAddress = nOffsetAddress;
        }

        /// <summary>
        /// Method to change the address the discovery request is sent to
        /// </summary>
        /// <param name="sDiscoverAddress">New destination address (default 255.255.255.255)</param>
        public void SetDiscoverAddress(string sDiscoverAddress)
        {
            m_sDiscoverAddress = sDiscoverAddress;
        }


        /// <summary>
        ///  Get register value 
        /// </summary>
        /// <param name="nAddress">Address of the Device (or Slave device on cascade)</param>
        /// <param name="nRegister">Register Address</param>
        /// <param name="nValue">Register Value</param>
        /// <param name="bFromMaster">Specify to get the value of regoster from master when it's a slave</param>
        /// <param name="bCheckWriting">Specify if you want to check if the register was writing or writed</param>
        /// <returns>TRUE if the register value exists and it's non null ; FALSE otherwise</returns>
        public bool GetRegisterValueReceived(ushort nAddress, ushort nRegister, ref short nValue, bool bFromMaster=false, bool bCheckWriting=false)
        {
            bool bRegisterValueReceived = true;
            lock (m_lock)
            {
                // Lookup order is values read from the device, then values written by the master,
                // then pending writes, then confirmed writes; only the first hit is used. A stored
                // zero still counts as received.
                if (!bFromMaster && m_mapRegValRec.ContainsKey(GetKeyForRecVal(nAddress, nRegister)))
                    nValue = (short)m_mapRegValRec[GetKeyForRecVal(nAddress, nRegister)];
                else if (bFromMaster && m_mapRegValRecFromMaster.ContainsKey(GetKeyForRecVal(nAddress, nRegister)))
                    nValue = (short)m_mapRegValRecFromMaster[GetKeyForRecVal(nAddress, nRegister)];
                else if (bCheckWriting &&
                         m_mapRegisterWriting.ContainsKey(GetKeyForRecVal(nAddress, nRegister)))
                    nValue = m_mapRegisterWriting[GetKeyForRecVal(nAddress, nRegister)];
                else if (bCheckWriting &&
                         m_mapRegisterWrited.ContainsKey(GetKeyForRecVal(nAddress, nRegister)))
                    nValue = m_mapRegisterWrited[GetKeyForRecVal(nAddress, nRegister)];
                else
                    bRegisterValueReceived = false;
            }
            // Filling list of registers to sen in read request for first treating of data from slave
            if (! bRegisterValueReceived &&
                ! m_mapRegValRequestedBeforeRead.ContainsKey(GetKeyForRecVal(nAddress, nRegister)))
            {
                // A miss is recorded as a request so a later group read covers it. The entry stays
                // until UpdateReadRequestInfo removes it.
                m_mapRegValRequestedBeforeRead.Add(GetKeyForRecVal(nAddress, nRegister), nRegister);
            }
            return bRegisterValueReceived;
        }

        /// <summary>
        /// Fonction returning a dictionnary of received register value between address range  
        /// </summary>
        /// <param name="nAddress">Device address</param>
        /// <param name="nRegisterStart">First register address</param>
        /// <param name="nQregisters">Number of registers to return</param>
        /// <returns>Dictionnary (REGISTER_ADDRESS, REGISTER_VALUE), null if a value is missing</returns>
        public Dictionary<int, int> GetValuesRange(ushort nAddress, ushort nRegisterStart, ushort nQregisters)
        {
            Dictionary<Int32, Int32> dRegisterValue = new Dictionary<Int32, Int32>();
            lock (m_lock)
            {
                for (short i = 0; i < nQregisters; i++)
                {
                    // One missing register discards the whole result and returns null. Result keys
                    // are plain register numbers, not device keys. An nQregisters of 0 returns an
                    // empty dictionary.
                    if (!m_mapRegValRec.ContainsKey(GetKeyForRecVal(nAddress, nRegisterStart + i)))
                    {
                        dRegisterValue = null;
                        break;
                    }
                    dRegisterValue.Add(nRegisterStart + i, m_mapRegValRec[GetKeyForRecVal(nAddress, nRegisterStart + i)]);
                }
            }

            return dRegisterValue;
        }

        /// <summary>
        /// Function saving register Value for requests from master
        /// </summary>
        /// <param name="nAddress">Address of the modbus device</param>
        /// <param name="nRegister">Register to address</param>
        /// <param name="nValue">Register value</param>
        public void RegisterValueFromMaster(ushort nAddress, ushort nRegister, ushort nValue)
        {
            int nKeyRegister = GetKeyForRecVal(nAddress, nRegister);

            if (!m_mapRegValRecFromMaster.ContainsKey(nKeyRegister))
                m_mapRegValRecFromMaster.Add(nKeyRegister, nValue);
            else
                m_mapRegValRecFromMaster[nKeyRegister] = nValue;
        }
        /// <summary>
        /// Function saving register input value for requests from master
        /// </summary>
        /// <param name="nAddress">Address of the modbus device</param>
        /// <param name="nRegister">Register to address</param>
        /// <param name="nValue">Register input value</param>
        public void InputValueFromMaster(ushort nAddress, ushort nRegister, ushort nValue)
        {
            int nKeyRegister = GetKeyForRecVal(nAddress, nRegister);

            if (!m_mapInputValRecFromMaster.ContainsKey(nKeyRegister))
                m_mapInputValRecFromMaster.Add(nKeyRegister, nValue);
            else
                m_mapInputValRecFromMaster[nKeyRegister] = nValue;
        }

        public void RemoveRegisterValueReceived(ushort nAddress, ushort nRegister)
        {
            int nKeyRegister = GetKeyForRecVal(nAddress, nRegister);

            if (m_mapRegValRec.ContainsKey(nKeyRegister))
                m_mapRegValRec.Remove(nKeyRegister);
        }

        /// <summary>
        /// Get Input value 
        /// </summary>
        /// <param name="nAddress">Address of the Device (or Slave device on cascade)</param>
        /// <param name="nRegister">Input Address</param>
        /// <param name="nValue">Input Value</param>
        /// <param name="bFromMaster">Specify to get the value of regoster from master</param>
        /// <returns>TRUE if the input value exists and it's non null ; FALSE otherwise</returns>
        public bool GetInputValueReceived(ushort nAddress, ushort nRegister, ref short nValue, bool bFromMaster=false)
        {
            // This lookup runs without taking m_lock.
            if (!bFromMaster && m_mapInputValRec.ContainsKey(GetKeyForRecVal(nAddress, nRegister)))
            {
                nValue = (short)m_mapInputValRec[GetKeyForRecVal(nAddress, nRegister)];
                return true;
            }
            else if (bFromMaster && m_mapInputValRecFromMaster.ContainsKey(GetKeyForRecVal(nAddress, nRegister)))
            {
                nValue = (short)m_mapInputValRecFromMaster[GetKeyForRecVal(nAddress, nRegister)];
                return true;
            }
            // Filling list of registers to sen in read request for first treating of data from slave
            else if (!m_mapRegValRequestedBeforeRead.ContainsKey(GetKeyForRecVal(nAddress, nRegister)))
            {
                // Input misses go into the same request map as holding registers, keyed the same
                // way.
                m_mapRegValRequestedBeforeRead.Add(GetKeyForRecVal(nAddress, nRegister), nRegister);
            }
            return false;
        }

        public void RemoveInputValueReceived(ushort nAddress, ushort nRegister)
        {
            int nKeyRegister = GetKeyForRecVal(nAddress, nRegister);

            if (m_mapInputValRec.ContainsKey(nKeyRegister))
                m_mapInputValRec.Remove(nKeyRegister);
        }

        /// <summary>
        /// Clear Send and Receive queues
        /// </summary>
        public void ResetDataQueues()
        {
            lock (m_lock)
            {
                m_queueWrite.Clear();
                m_queueQByteToWaitWrite.Clear();

                m_queueRead.Clear();
                m_queueQByteToWaitRead.Clear();
            }
            ResetReceivedValues();
        }

        /// <summary>
        /// Clear dictionnaries of values received from slaves
        /// </summary>
        public void ResetReceivedValues()
        {
            lock (m_lock)
            {
                m_mapRegValRec.Clear();
                m_mapInputValRec.Clear();

                m_mapRegisterWriting.Clear();
                m_mapRegisterWrited.Clear();

                // Tableau de valeurs reçu pour le serveur
                m_listInputValRecSlave.Clear();
                m_listRegValRecSlave.Clear();

                // Table and Map connecting 42/IN000 table of TCP/IP Slave REgister address and Register address requested by Master
                m_listRegInSlaveTableRead.Clear();
                m_listRegInSlaveTableWrite.Clear();
            }
        }

        /// <summary>
        /// Build key for value of Map Input/ Holding Register indexed by device address and register address
        /// </summary>
        /// <param name="nAddressModbusDevice">Address of the modbus device</param>
        /// <param name="nRegister">Address of the register</param>
        public static int GetKeyForRecVal(ushort nAddressModbusDevice, int nRegister)
        {
            // Each device gets its own block of 65536 keys, with the register in the low part.
            // Example: device 1, register 100 gives key 100; device 2, register 100 gives 65536 +
            // 100 = 65636. Device address 0 gives a negative key.
            return (nAddressModbusDevice-1)*65536 + nRegister; //si on a nAddressModbusDevice=1 alors KEY=0000+Register
        }

        /// <summary>
        /// Method to get errore modbus description
        /// </summary>
        /// <param name="nCodeModbusException">Error code</param>
        public static string GetExceptionCode(int nCodeModbusException)
        {
            String strCodeException = "";
            // Standard Modbus exception codes. Any other code, such as 7 or 9, returns an empty
            // string.
            switch (nCodeModbusException)
            {
                case 1: strCodeException = "ILLEGAL FUNCTION"; break;
                case 2: strCodeException = "ILLEGAL DATA ADDRESS"; break;
                case 3: strCodeException = "ILLEGAL DATA VALUE"; break;
                case 4: strCodeException = "SERVER DEVICE FAILURE"; break;
                case 5: strCodeException = "ACKNOWLEDGE"; break;
                case 6: strCodeException = "SERVER DEVICE BUSY"; break;
                case 8: strCodeException = "MEMORY PARITY ERROR"; break;
                case 10: strCodeException = "GATEWAY PATH UNAVAILABLE"; break;
                case 11: strCodeException = "GATEWAY TARGET DEVICE FAILED TO RESPOND"; break;
            }

            return strCodeException;
        }

        /// <summary>
        /// Function to test if the the RX/TX thread exists 
        /// </summary>
        /// <returns>0 if the thread does not exist, 1 otherwise</returns>
        public short CanSend()
        {
            // Only checks that the thread object exists, not that it is running.
            if (this.m_threadTxRx == null)
            {
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// bReadOrWrite false selects the read queue and true the write queue. A null or empty
        /// buffer is dropped.
        /// </summary>
        protected void DataToSend(Byte[] bufferToSend, bool bReadOrWrite, short nQBytesToWait)
        {
            if (bufferToSend == null || bufferToSend.Length == 0)
                return;

            // Get param
            INFO_FOR_THREAD_TX dataToSend;
            dataToSend.bufferToSend = bufferToSend;
            dataToSend.nQBytesToWait = nQBytesToWait;

            // Enqueued here, in the order of the calls
            if(!bReadOrWrite)
                EnqueueReadDataToSend(dataToSend);
            else
                EnqueueWriteDataToSend(dataToSend);
        }

        protected void EnqueueReadDataToSend(object dataToSendObj)
        {
            INFO_FOR_THREAD_TX dataToSend = (INFO_FOR_THREAD_TX)dataToSendObj;

            lock (m_lock)
            {                
                bool bIsTraceToResend = false;
                foreach (Byte[] refTrame in m_queueRead)
                {
                    bIsTraceToResend = refTrame.Length == dataToSend.bufferToSend.Length;
                    // For non-RTU frames the comparison starts at byte 2. Frames differing only in
                    // their first two bytes (the Modbus TCP transaction identifier) therefore
                    // count as the same request, and the new one is not queued.
                    for (short j = (short)((m_modbusType == ModbusType.RTU) ? 0 : 2); bIsTraceToResend && j < refTrame.Length; j++)
                        bIsTraceToResend &= refTrame[j] == dataToSend.bufferToSend[j];
                    if (bIsTraceToResend)
                        break;
                }
                if (!bIsTraceToResend)
                {
                    // The frame and its expected byte count are enqueued together so the two
                    // queues stay in step, entry for entry.
                    m_queueRead.Enqueue(dataToSend.bufferToSend);
                    m_queueQByteToWaitRead.Enqueue(dataToSend.nQBytesToWait);
                }
            }             
        }

        protected void EnqueueWriteDataToSend(object dataToSendObj)
        {
            INFO_FOR_THREAD_TX dataToSend = (INFO_FOR_THREAD_TX)dataToSendObj;

            lock (m_lock)
            {
                bool bIsTraceToResend = false;
                foreach (Byte[] refTrame in m_queueWrite)
                {
                    bIsTraceToResend = refTrame.Length == dataToSend.bufferToSend.Length;
                    // Same duplicate rule as the read queue.
                    for (int j = (m_modbusType == ModbusType.RTU) ? 0 : 2; bIsTraceToResend && j < refTrame.Length; j++)
                        bIsTraceToResend &= refTrame[j] == dataToSend.bufferToSend[j];
                    if (bIsTraceToResend)
                        break;
                }
                if (!bIsTraceToResend)
                {
                    m_queueWrite.Enqueue(dataToSend.bufferToSend);
                    m_queueQByteToWaitWrite.Enqueue(dataToSend.nQBytesToWait);
                }
            }
        }


        //-----------------------------------------------------
        // Methods to manage slave devices values
        //-----------------------------------------------------
        #region Manage Register values for Slave Modbus

        // Event handler from API
        // Received a response of "Write reg" from server etc.
        void modbus_ComDataRxEvent(Object sender, ComDataRxEventArgs e)
        {
            ushort nFunctionCode = 0x03;
            // Function code 4 updates input values. Every other code, including 6 and 0x10, works
            // on holding registers and reports nFunctionCode 3 in the events.
            Dictionary<int, int> mapRegValRecToRead = this.m_mapRegValRec;

            if (e.FunctionCode == 0x04)
            {
                mapRegValRecToRead = this.m_mapInputValRec;
                nFunctionCode = 0x04;
            }

            // For RTU ((Master reading registers to slave) OR (Slave receiving registers from master))
            if (e.SlaveAddress <= 0)
            {
                foreach (KeyValuePair<int, int> reg in e.mapRegValRec)
                {
                    if (!mapRegValRecToRead.ContainsKey(reg.Key))
                        mapRegValRecToRead.Add(reg.Key, reg.Value);
                    else
                        mapRegValRecToRead[reg.Key] = reg.Value;
                }
            }
            else
            {
                // If RTU/TCP/IP Master asking for writing/reading registers to device with address e.SlaveAddress
                if (e.FunctionCode == 0x03 || e.FunctionCode == 0x04)
                {
                    int nStartReg = 0;
                    short nQReg = 0;
                    // Only the first pair is used: the key modulo 65536 gives the start register
                    // and the value gives the count.
                    foreach (KeyValuePair<int, int> reg in e.mapRegValRec)
                    {
                        nStartReg = reg.Key % 65536;
                        nQReg = (short)reg.Value;
                        break;
                    }
                    List<UInt16> arRegsVal = new List<UInt16>();

                    for (short j = 0; j < nQReg; j++)
                    {
                        // Registers never received read as 0.
                        UInt16 nRegVal = 0x0000;
                        int nRegIdx = GetKeyForRecVal((ushort)e.SlaveAddress, nStartReg + j);
                        if (mapRegValRecToRead.ContainsKey(nRegIdx))
                            nRegVal = (UInt16)mapRegValRecToRead[nRegIdx];

                        arRegsVal.Add(nRegVal);
                    }
                }
                // If RTU/TCP/IP Master asking for writing registers to device with address e.SlaveAddress
                else if (e.FunctionCode == 0x06)
                {
                    ushort nReg = 0x0000;
                    ushort nRegVal = 0x0000;

                    foreach (KeyValuePair<int, int> reg in e.mapRegValRec)
                    {
                        // Keys are stored as received, without the slave address applied. The
                        // event reports the last pair.
                        nReg = (ushort)reg.Key;
                        nRegVal = (ushort)reg.Value;
                        if (!mapRegValRecToRead.ContainsKey(reg.Key))
                            mapRegValRecToRead.Add(reg.Key, reg.Value);
                        else
                            mapRegValRecToRead[reg.Key] = reg.Value;                        
                    }
                    m_modbusEventHandler.ComWriteFromMasterEvent((ushort)e.SlaveAddress, nReg, nRegVal, nFunctionCode);
                }
                // If RTU/TCP/IP Master asking for writing registers to device with address e.SlaveAddress
                else if (e.FunctionCode == 0x10)
                {
                    foreach (KeyValuePair<int, int> reg in e.mapRegValRec)
                    {
                        // Here keys are bare register numbers, and the slave address is applied
                        // before storing.
                        int nKeyRegVal = GetKeyForRecVal((ushort)e.SlaveAddress, reg.Key);
                        if (!mapRegValRecToRead.ContainsKey(nKeyRegVal))
                            mapRegValRecToRead.Add(nKeyRegVal, reg.Value);
                        else
                            mapRegValRecToRead[nKeyRegVal] = reg.Value;                        
                    }
                    // The event receives a copy, so handlers don't share the dictionary with the
                    // caller.
                    m_modbusEventHandler.ComWriteMultiFromMasterEvent((ushort)e.SlaveAddress, new Dictionary<int,int>(e.mapRegValRec), nFunctionCode);
                }
            }
        }

        /// <summary>
        /// Event raised on function ComWriteDoneEventArgs
        /// Indicates that the value of register is correctly written in device
        /// </summary>
        /// <param name="sender">Object raising the event</param>
        /// <param name="e">ComWriteDoneEventArgs object containing the address of the writing register and its value</param>
        void modbus_ComWriteDoneEvent(object sender, ComWriteDoneEventArgs e)
        {
            // A confirmed write moves the pending value into the written map and into the received
            // values, so readers see it before the device is polled again.
            int nKeyRegisterWrited = GetKeyForRecVal(e.Address, e.Register);
            if (m_mapRegisterWriting.ContainsKey(nKeyRegisterWrited))
            {
                if (!m_mapRegisterWrited.ContainsKey(nKeyRegisterWrited))
                {
                    try
                    {
                        m_mapRegisterWrited.Add(nKeyRegisterWrited, m_mapRegisterWriting[nKeyRegisterWrited]);
                    }
                    catch (IndexOutOfRangeException) { return; }
                }
                else
                    m_mapRegisterWrited[nKeyRegisterWrited] = m_mapRegisterWriting[nKeyRegisterWrited];

                if (!m_mapRegValRec.ContainsKey(nKeyRegisterWrited))
                    m_mapRegValRec.Add(nKeyRegisterWrited, m_mapRegisterWriting[nKeyRegisterWrited]);
                m_mapRegValRec[nKeyRegisterWrited] = m_mapRegisterWriting[nKeyRegisterWrited];

                m_mapRegisterWriting.Remove(nKeyRegisterWrited);
            }

            // Set even when no write was pending, so the next call to
            // TreatGroupRegValRequestedBeforeRead serves this register's group first.
            REGISTER_PRIOR = e.Register;
        }

        /// <summary>
        /// Method to delete register value in pending list of registers to write in device or server
        /// </summary>
        /// <param name="nAddress">Address of the device</param>
        /// <param name="nRegister">Address of the register</param>
        public void WriteTimeout(ushort nAddress, ushort nRegister)
        {
            // The pending value is copied into the received values only if none is there yet, so a
            // value already read from the device is kept.
            lock (m_lock)
            {
                int nRegisterKey = GetKeyForRecVal(nAddress, nRegister);
                if (m_mapRegisterWriting.ContainsKey(nRegisterKey))
                {
                    if (!m_mapRegValRec.ContainsKey(nRegisterKey))
                        m_mapRegValRec.Add(nRegisterKey, m_mapRegisterWriting[nRegisterKey]);

                    m_mapRegisterWriting.Remove(nRegisterKey);
                }
            }
        }
        #endregion

        #region Methods implemented for discovering of slave modbus devices

        /// <summary>
        /// Method to discover slave devices behind modbus connection - this functions needs to be overriden in heritant classes for adding treatment method or discover methods appropriate of interface type
        /// </summary>
        /// <param name="bStartOrStop">Flag to start or stop the discovering</param>
        public virtual void Discover(bool bStartOrStop)
        {
        }
        #endregion

        #region Method to make the Master think he is communicating with 4 slaves (42001-42060 are the slaves Input Registers)
        public void SetRegSlaveValue(ushort nSlaveAddress, ushort nRegister, ushort nValue, ushort nTypeReg)
        {
            // nTypeReg 4 selects input registers and any other value selects holding registers.
            // Values always go into table 0, which is created on first use.
            List<Dictionary<int, int>> listRegSlaveVal = (nTypeReg == 4) ? m_listInputValRecSlave : m_listRegValRecSlave;

            Dictionary<int, int> mapRegValRec = null;

            if (listRegSlaveVal.Count == 0)
            {
                mapRegValRec = new Dictionary<int, int>();
                listRegSlaveVal.Add(mapRegValRec);
            }
            mapRegValRec = listRegSlaveVal[0];

            if(mapRegValRec.ContainsKey(GetKeyForRecVal(nSlaveAddress, nRegister)))
                mapRegValRec[GetKeyForRecVal(nSlaveAddress, nRegister)] = nValue;
            else
                mapRegValRec.Add(GetKeyForRecVal(nSlaveAddress, nRegister), nValue);
        }

        /// <summary>
        /// Function to build table of correspondance between addresses of registers read or writed by slave and addresses of Server table 4/IN and 42/IN registers
        /// The Table of correspondance is built by function SetRegSlaveValue()
        /// Method used by "EchoReadReg" and "EchoWriteReg" for sending return to Master
        /// </summary>
        public void BuildTableSlave(ushort nSlaveAddress, ushort nStartRegisterToRead, short nQRegisterToRead,
                                    List<ushort> arRegsNumWriteToMaster, List<ushort> arRegsValWriteToMaster)
        {
            Dictionary<ushort, ushort> mapRegValRecToMaster = new Dictionary<ushort, ushort>();
            short nCptBulkRead = 0;
            short nQRead = 0;
            
            // At most 61 reads fit in the block 42000 to 42060. Registers already mapped by any
            // existing read table are left out, so nQRead counts only the new ones.
            for (short i=0; i < nQRegisterToRead  && i < 61; i++)
            {
                ushort nReg = (ushort)(nStartRegisterToRead + i);
                bool bRegisterNumInClientRequest = false;
                lock (m_lock)
                {
                    for (short k = 0; ! bRegisterNumInClientRequest && k < m_listRegInSlaveTableRead.Count; k++)
                        bRegisterNumInClientRequest = m_listRegInSlaveTableRead[k].ContainsKey(nReg);
                }

                if (! bRegisterNumInClientRequest)
                {
                    // Example: start 100, count 3, none already mapped, gives 42000 = 100, 42001 =
                    // 101, 42002 = 102 and nQRead 3.
                    mapRegValRecToMaster.Add((ushort)(42000 + nCptBulkRead++), nReg);
                    nQRead++;
                }
            }
            
            // Fill internal read register to 0
            for (short j = nCptBulkRead;  j < 61; j++)
            {
                mapRegValRecToMaster.Add((ushort)(42000 + j), 0);
                nCptBulkRead++;
            }

            // Fill write table
            short nCptBulkWrite=0;
            short nQWrite = 0;
            // Each write takes two slots, register number then value. arRegsValWriteToMaster must
            // be at least as long as arRegsNumWriteToMaster. Example: writing 5 to register 200
            // gives 42061 = 200 and 42062 = 5, then padding fills 42063 to 42121.
            for (short j = 0; j < arRegsNumWriteToMaster.Count; j++)
            {
                mapRegValRecToMaster.Add((ushort)(42061 + (nCptBulkWrite++)), arRegsNumWriteToMaster[j]);
                mapRegValRecToMaster.Add((ushort)(42061 + (nCptBulkWrite++)), arRegsValWriteToMaster[j]);
                nQWrite++;
            }

            // Fill end with empty registers
            for (short j = nCptBulkWrite; j < 61; j++)
            {
                mapRegValRecToMaster.Add((ushort)(42061 + j), 0);
                nCptBulkWrite++;
            }

            // Type 3 targets the holding-register tables.
            SetRegSlaveValueBulk(nSlaveAddress, mapRegValRecToMaster, 3, nQRead, nQWrite);
        }

        /// <summary>
        /// Function to build Table 42/IN and table of correspondance between addresses of registers read and writed by slave and addresses of Server table 4/IN and 42/IN registers
        /// Method used by "EchoReadReg" and "EchoWriteReg" for sending return to Master
        /// </summary>
        /// <param name="nSlaveAddress">Address of the device in the cascade</param>
        /// <param name="mapRegValRecToMaster">Entry <key, value> Keys represent the read register on Server table 4/IN and Values represent the address of the register in Modbus Device </param>
        /// <param name="nTypeReg">4 for Input Register, otherwise Holding Register</param>
        /// <param name="nQRead">Number of Read registers</param>
        /// <param name="nQWrite">Number of Write registers</param>
        public void SetRegSlaveValueBulk(ushort nSlaveAddress, Dictionary<ushort, ushort> mapRegValRecToMaster, ushort nTypeReg, short nQRead, short nQWrite)
        {
            // With nothing to read or write, every table is left unchanged.
            if (nQRead == 0 && nQWrite == 0)
                return;
            Dictionary<int, int> mapRegValRec = new Dictionary<int, int>();
            foreach (KeyValuePair<ushort, ushort> keyVal in mapRegValRecToMaster)
            {
                if (mapRegValRec.ContainsKey(GetKeyForRecVal(nSlaveAddress, keyVal.Key)))
                    mapRegValRec[GetKeyForRecVal(nSlaveAddress, keyVal.Key)] = keyVal.Value;
                else
                    mapRegValRec.Add(GetKeyForRecVal(nSlaveAddress, keyVal.Key), keyVal.Value);
            }

            lock (m_lock)
            {
                List<Dictionary<int, int>> listRegSlaveVal = (nTypeReg == 4) ? m_listInputValRecSlave : m_listRegValRecSlave;

                // Add in the line 0 the number of register to read by the master and the number of register to write in the master
                short nCptReadRef = 0;
                short nCptWriteRef = 0;

                // Index 0 is skipped. Entry i of the correspondence lists is paired with entry i
                // of the value list, and a table's free read slots start at the count of registers
                // it already maps.
                for (short i = 1; i < m_listRegInSlaveTableRead.Count; i++)
                {
                    Dictionary<int, int> mapRegValRecSlave = listRegSlaveVal[i];
                    Dictionary<int, int> mapRegRefTable = m_listRegInSlaveTableRead[i];
                    for (short j = (short)mapRegRefTable.Count; j < 61 && nCptReadRef < nQRead; j++)
                    {
                        // Reads are taken from the end of the new block and zeroed there, so the
                        // ones left stay contiguous from 42000 and the zero scan below still finds
                        // them. Example: with nQRead 3 and a table already mapping 59 reads, slots
                        // 59 and 60 receive the registers held at 42002 and 42001, leaving only
                        // 42000 in the new block.
                        mapRegValRecSlave[GetKeyForRecVal(nSlaveAddress, 42000 + j)] = mapRegValRec[GetKeyForRecVal(nSlaveAddress, 42000 + (nQRead - 1 - (nCptReadRef++)))];
                        mapRegValRec[GetKeyForRecVal(nSlaveAddress, 42000 + (nQRead - 1 - (nCptReadRef - 1)))] = 0;
                        if (!mapRegRefTable.ContainsKey(mapRegValRecSlave[GetKeyForRecVal(nSlaveAddress, 42000 + j)]))
                        {
                            mapRegRefTable.Add(mapRegValRecSlave[GetKeyForRecVal(nSlaveAddress, 42000 + j)], 0);
                        }
                    }
                }

                for (short i = 1; i < m_listRegInSlaveTableWrite.Count; i++)
                {
                    Dictionary<int, int> mapRegValRecSlave = listRegSlaveVal[i];
                    Dictionary<int, int> mapRegRefWriteTable = m_listRegInSlaveTableWrite[i];
                    // Write slots come in pairs (register, value), so the first free slot is twice
                    // the number of registers already mapped.
                    for (short j = (short)(2 * mapRegRefWriteTable.Count); j < 61 && nCptWriteRef < nQWrite; j += 2)
                    {
                        mapRegValRecSlave[GetKeyForRecVal(nSlaveAddress, 42061 + j)] = mapRegValRec[GetKeyForRecVal(nSlaveAddress, 42061 + 2 * (nQWrite - 1 - (nCptWriteRef ++)))];
                        mapRegValRecSlave[GetKeyForRecVal(nSlaveAddress, 42061 + j + 1)] = mapRegValRec[GetKeyForRecVal(nSlaveAddress, 42061 + 2 * (nQWrite - 1 - (nCptWriteRef - 1)) + 1)];
                        mapRegValRec[GetKeyForRecVal(nSlaveAddress, 42061 + 2 * (nQWrite - 1 - (nCptWriteRef - 1)))] = 0;
                        mapRegValRec[GetKeyForRecVal(nSlaveAddress, 42061 + 2 * (nQWrite - 1 - (nCptWriteRef - 1)) + 1)] = 0;

                        if (!mapRegRefWriteTable.ContainsKey(mapRegValRecSlave[GetKeyForRecVal(nSlaveAddress, 42061 + j)]))
                        {
                            mapRegRefWriteTable.Add(mapRegValRecSlave[GetKeyForRecVal(nSlaveAddress, 42061 + j)], mapRegValRecSlave[GetKeyForRecVal(nSlaveAddress, 42061 + j + 1)]);
                        }
                        else
                        {
                            mapRegRefWriteTable[mapRegValRecSlave[GetKeyForRecVal(nSlaveAddress, 42061 + j)]] = mapRegValRecSlave[GetKeyForRecVal(nSlaveAddress, 42061 + j + 1)];
                        }
                    }
                }

                // The new block is appended as a further table only when not every read was placed
                // in an existing table (or none were placed), and the same holds for writes.
                if((nCptReadRef == 0 || nQRead == 0) || (nCptReadRef < nQRead))
                {
                    if((nCptWriteRef == 0 || nQWrite == 0 || nCptWriteRef < nQWrite))
                    {
                        // Add the 42000 & 42001 registers to the server MEmory
                        listRegSlaveVal.Add(mapRegValRec);

                        // Table of correspondance between internal Modbus slave register and register asked by Master
                        Dictionary<int, int> mapRegToRead = new Dictionary<int, int>();
                        Dictionary<int, int> mapRegToWrite= new Dictionary<int, int>();

                        // ElementAt(i) reaches the i-th entry added in BuildTableSlave: 0 to 60
                        // are the read slots and 61 to 121 the write pairs. This relies on
                        // enumeration following insertion order. A value of 0 marks the end of the
                        // used slots, so a register number 0 also ends the scan.
                        for(short i=0; i < 61; i++)
                        {
                            if(mapRegValRec.ElementAt(i).Value == 0)
                                break;
                            mapRegToRead.Add(mapRegValRec.ElementAt(i).Value, 0);
                        }
                        // Each pair maps a register number to its value; a repeated register keeps
                        // the last value.
                        for (short i = 61; i < 122; i+=2)
                        {
                            if (mapRegValRec.ElementAt(i).Value == 0)
                                break;
                            if (mapRegToWrite.ContainsKey(mapRegValRec.ElementAt(i).Value))
                                mapRegToWrite[mapRegValRec.ElementAt(i).Value] = mapRegValRec.ElementAt(i + 1).Value;
                            else
                                mapRegToWrite.Add(mapRegValRec.ElementAt(i).Value, mapRegValRec.ElementAt(i + 1).Value);
                        }
                        m_listRegInSlaveTableRead.Add(mapRegToRead);
                        m_listRegInSlaveTableWrite.Add(mapRegToWrite);
                    }
                }
            }
        }
        #endregion
    }
}
