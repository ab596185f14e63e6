/*
 * Simulates a Modbus device in memory for the TCP/IP type. Register values live in a dictionary
 * keyed by full register number; Initialize loads them from par.bin in the work directory and
 * EndCom saves them back as 4-byte big-endian register/value records. ReadReg and WriteReg work
 * only on that dictionary and raise the same handler events as a real exchange, synchronously on
 * the calling thread. SetSimValue and GetSimValue let the host change or inspect the simulated
 * device, spreading 32-bit values over two consecutive registers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;

namespace ModbusLib
{
    /// <summary>
    /// Gère la communication MODBUS en TCPIP
    /// </summary>
    class ModbusSim : ModbusTCPIP
    {
        public ModbusSim(ModbusEventHandler modbusEventHandler)
        {
            m_modbusEventHandler = modbusEventHandler;
            m_modbusType = Modbus.ModbusType.TCPIP;
        }

        /// <summary>
        /// Chargement des paramètres en mode simulation
        /// </summary>
        /// <param name="sFile"></param>
        public void LoadParSim(string sFile)
        {
            // Each 4-byte record is a big-endian register number followed by its value; for
            // example, 00 0A 01 2C sets register 10 to 300. A trailing partial record ends the
            // load, and a repeated register keeps the last value read.
            using (System.IO.FileStream fileStream = new System.IO.FileStream(sFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Read, System.IO.FileShare.None))
            {
                while (true)
                {
                    byte[] data = new byte[4];
                    if (fileStream.Read(data, 0, data.Length) != data.Length)
                        break;
                    ushort key = (ushort)((data[0] << 8) + data[1]);
                    ushort val = (ushort)((data[2] << 8) + data[3]);
                    if (m_mapRegisterToValueSim.ContainsKey(key))
                        m_mapRegisterToValueSim[key] = val;
                    else
                        m_mapRegisterToValueSim.Add(key, val);
                }
            }
        }

        /// <summary>
        /// Keys are full register numbers, including m_nOffsetAddress, as ReadReg, WriteReg and the
        /// file all use them.
        /// </summary>
        private Dictionary<ushort, ushort> m_mapRegisterToValueSim = new Dictionary<ushort, ushort>();
        string m_sDirWork = "";

        /// <summary>
        /// Initialisation de la communication en mode simulation
        /// </summary>
        /// <param name="sAddressHost"></param>
        /// <param name="nPort"></param>
        /// <param name="arSlaveAddress"></param>
        /// <returns></returns>
        public short Initialize(string sAddressHost, int nPort, bool bKeepAddress,
            ushort[] arSlaveAddress = null, string sDirWork = "")
        {
            // Resets the transaction counter and rebuilds the simulated table from the file only,
            // so values set since the last EndCom are discarded. Host and port are stored only
            // when bKeepAddress is true.
            m_nTransaction = 1;
            if (bKeepAddress)
            {
                m_sAddress = sAddressHost;
                m_nPort = nPort;
            }
            m_sDirWork = sDirWork;
            m_mapRegisterToValueSim.Clear();
            LoadParSim(m_sDirWork + "\\par.bin");
            return 1;
        }

        public override short Initialize(string sAddressHost, int nPort, bool bKeepAddress, ushort[] arSlaveAddress = null)
        {
            return Initialize(sAddressHost, nPort, bKeepAddress, arSlaveAddress, "");
        }

        /// <summary>
        /// Lecture de registres : les valeurs viennent de l'équipement simulé
        /// </summary>
        public override int ReadReg(ushort nAddress, ushort nStartReg, short nQReg, short nFunctionCode = 3)
        {
            // Answers at once, with no CanSend check and no queue. The start is shifted down by
            // the offset here and shifted back inside BuildValuesToEchoRead, so the dictionary key
            // nStartReg + i answers register i. The data event is raised before this method
            // returns.
            UpdateReadRequestInfo(nAddress, nStartReg, nQReg);
            List<ushort> listVals = BuildValuesToEchoRead((ushort)(nStartReg - m_nOffsetAddress), nFunctionCode, (ushort)nQReg);
            Dictionary<int, int> mapRegValRec = new Dictionary<int, int>();
            for (short i = 0; i < nQReg; i++)
                mapRegValRec.Add(GetKeyForRecVal(nAddress, nStartReg + i), listVals[i]);
            m_modbusEventHandler.ComDataRxEvent(mapRegValRec, nFunctionCode);
            return 1;
        }

        /// <summary>
        /// Ecriture d'un registre sur l'équipement simulé, puis sa confirmation
        /// </summary>
        public override int WriteReg(ushort nAddress, ushort nReg, short nValue)
        {
            // Ecriture en attente comme dans Modbus.WriteReg (ModbusTCPIP.WriteReg n'y arrive pas sans thread)
            m_mapRegisterWriting[GetKeyForRecVal(nAddress, nReg)] = nValue;
            // The value is stored in the simulated table under nReg as given.
            // ComWriteFromMasterEvent and then ComWriteDoneEvent fire in that order; the pending
            // entry just set in m_mapRegisterWriting is not removed here.
            WriteValueSim(nReg, (ushort)nValue, nAddress);
            m_modbusEventHandler.ComWriteDoneEvent(nReg, nAddress);
            return 1;
        }

        public override void EndCom()
        {
            // Sauvegarde des valeurs
            KeyValuePair<ushort, ushort>[] arKeyVal = m_mapRegisterToValueSim.ToArray();
            // The table is copied to an array first. par.bin is then truncated and rewritten with
            // one big-endian record per entry, the format LoadParSim reads.
            using (System.IO.FileStream fileStream = new FileStream(m_sDirWork + "\\par.bin", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                foreach (KeyValuePair<ushort, ushort> keyVal in arKeyVal)
                {
                    byte[] data = new byte[4];
                    data[0] = (byte)((keyVal.Key >> 8) & 0xFF);
                    data[1] = (byte)(keyVal.Key & 0xFF);
                    data[2] = (byte)((keyVal.Value >> 8) & 0xFF);
                    data[3] = (byte)(keyVal.Value & 0xFF);
                    fileStream.Write(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Modification d'une valeur sur
        /// l'équipement réel
        /// </summary>
        /// <param name="nReg"></param>
        /// <param name="nValue"></param>
        public void SetSimValue(ushort nReg, int nValue, bool b32)
        {
            // With b32, the low 16 bits go to nReg and the high 16 bits to nReg + 1; for example,
            // 0x00012345 stores 0x2345 and 0x0001. Without b32 the high half is dropped. nReg + 1
            // is cast to ushort, so for register 65535 the high word lands in register 0.
            lock (m_lock)
            {
                ushort nLSB = (ushort)(nValue & 0xFFFF);
                ushort nMSB = (ushort)((nValue >> 16) & 0xFFFF);
                if (m_mapRegisterToValueSim.ContainsKey(nReg))
                    m_mapRegisterToValueSim[nReg] = nLSB;
                else
                    m_mapRegisterToValueSim.Add(nReg, nLSB);
                if (b32)
                {
                    if (m_mapRegisterToValueSim.ContainsKey((ushort)(nReg + 1)))
                        m_mapRegisterToValueSim[(ushort)(nReg + 1)] = nMSB;
                    else
                        m_mapRegisterToValueSim.Add((ushort)(nReg + 1), nMSB);
                }
            }
        }

        /// <summary>
        /// Lecture d'une valeurs sur
        /// l'équipement réel
        /// </summary>
        /// <param name="nReg"></param>
        /// <param name="nValue"></param>
        public int GetSimValue(ushort nReg, bool b32)
        {
            // Missing registers count as 0. The high word is shifted as an int, so a high word of
            // 0x8000 or more gives a negative result; for example, both words at 0xFFFF return -1.
            int nVal = 0;
            lock (m_lock)
            {
                ushort nLSB = 0;
                if (m_mapRegisterToValueSim.ContainsKey(nReg))
                    nLSB = m_mapRegisterToValueSim[nReg];
                if (!b32)
                    nVal = nLSB;
                else
                {
                    ushort nMSB = 0;
                    if (m_mapRegisterToValueSim.ContainsKey((ushort)(nReg + 1)))
                        nMSB = m_mapRegisterToValueSim[(ushort)(nReg + 1)];
                    nVal = nLSB + (nMSB << 16);
                }
            }
            return nVal;
        }

        /// <summary>
        /// Méthoode permettant construire la liste des valeurs à Echoer
        /// selon le nRegisterToRead à partir de la variable valToWriteToModbus
        /// </summary>
        /// <param name="nShiftedStartReg"></param>
        protected List<ushort> BuildValuesToEchoRead(ushort nShiftedStartReg, short nFunctionCode, ushort nQreg)
        {
            List<ushort> listValsToEcho = new List<ushort>();
            for (short i = 0; i < nQreg; i++)
            {
                ushort nVal = 0;
                // Adding m_nOffsetAddress rebuilds the full register number used as the key;
                // registers not in the table give 0.
                ushort nAddressReg = (ushort)(nShiftedStartReg + i + m_nOffsetAddress);
                if (m_mapRegisterToValueSim.ContainsKey(nAddressReg))
                    nVal = m_mapRegisterToValueSim[nAddressReg];
                listValsToEcho.Add(nVal);
            }
            return listValsToEcho;
        }

        /// <summary>
        /// Méthodde permettnt de retourner les valeurs lues sur le simulateur d'équipement
        /// </summary>
        /// <param name="nReg"></param>
        /// <param name="nValReg"></param>
        /// <param name="nSlaveAddress"></param>
        protected void WriteValueSim(ushort nReg, ushort nValReg, ushort nSlaveAddress)
        {
            // Only the table update is done under m_lock. The event is raised after the lock is
            // released, with 3 as its last argument.
            lock (m_lock)
            {
                if (m_mapRegisterToValueSim.ContainsKey(nReg))
                    m_mapRegisterToValueSim[nReg] = nValReg;
                else
                    m_mapRegisterToValueSim.Add(nReg, nValReg);
            }
            m_modbusEventHandler.ComWriteFromMasterEvent(nSlaveAddress, nReg, nValReg, 3);
        }
    }
}
