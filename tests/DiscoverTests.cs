/*
 * Tests board discovery. Discover opens a UDP responder, has a Modbus object send nQDiscover
 * discovery requests followed by Discover(false), and collects every DiscoveredEventArgs raised.
 * Answer builds a reply from the few bytes the tests vary, and each test compares the collected
 * events with what those replies should give.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ModbusLib.Tests
{
    /// <summary>TAC discovery over UDP, pointed at a responder on 127.0.0.1:65000 that answers as TAC boards do</summary>
    public class DiscoverTests
    {
        /// <summary>
        /// nLastMacAndIp fills the last byte of both the MAC and the IP address; with 21 the test
        /// expects a MAC ending in "15" and the IP 127.0.0.21.
        /// </summary>
        static byte[] Answer(byte nByte4, byte nType0, byte nType1, byte nInterface, byte nLastMacAndIp)
        {
            return new byte[] { 0, 0, 0, 0, nByte4, 16, nType0, nType1, nInterface, 0, 0, 0x1A, 0x2B, 0, 0, nLastMacAndIp, nLastMacAndIp, 0, 0, 127 };
        }

        static List<DiscoveredEventArgs> Discover(int nQDiscover, params byte[][] arAnswers)
        {
            List<DiscoveredEventArgs> listDiscovered = new List<DiscoveredEventArgs>();
            using (UdpClient responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 65000)))
            {
                Thread threadResponder = new Thread(() =>
                {
                    try
                    {
                        for (int i = 0; i < nQDiscover; i++)
                        {
                            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                            byte[] arRequest = responder.Receive(ref remote);
                            // Only a 10-byte request whose sixth byte is 16 gets answers, and each
                            // such request gets every frame in arAnswers.
                            if (arRequest.Length == 10 && arRequest[5] == 16)
                                foreach (byte[] arAnswer in arAnswers)
                                    responder.Send(arAnswer, arAnswer.Length, remote);
                        }
                    }
                    catch (SocketException) { }
                });
                threadResponder.Start();

                Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.TCPIP);
                // The lock keeps the handler's Add apart from any other thread touching the list.
                modbus.m_modbusEventHandler.RaiseDiscoveredEvent += (sender, e) => { lock (listDiscovered) listDiscovered.Add(e); };
                modbus.SetDiscoverAddress("127.0.0.1");
                for (int i = 0; i < nQDiscover; i++)
                    modbus.Discover(true);
                modbus.Discover(false);
                // Join waits at most 5 seconds; disposing the responder at the end of the using
                // block then ends a thread still waiting for requests.
                threadResponder.Join(5000);
            }
            return listDiscovered;
        }

        [Fact]
        public void DiscoverReportsBoardsAndRestarts()
        {
            List<DiscoveredEventArgs> listDiscovered = Discover(2, Answer(128, 0x91, 0x65, 1, 21), Answer(128, 0xB1, 0x61, 0, 22));

            // Two rounds of two answers give four events, yet the fourth still lists each board
            // once, in answer order.
            Assert.Equal(4, listDiscovered.Count);
            DiscoveredEventArgs last = listDiscovered[3];
            Assert.Equal(new object[] { "TAC5 DT", "TAC4 DT" }, last.ControlBoard.ToArray());
            Assert.Equal(new object[] { "SAT WIFI", "SAT ETHERNET" }, last.Type.ToArray());
            Assert.Equal(new object[] { "0 1A 2B 0 0 15 ", "0 1A 2B 0 0 16 " }, last.MacAddress.ToArray());
            Assert.Equal(new object[] { "127.0.0.21", "127.0.0.22" }, last.IPAdddress.ToArray());
        }

        [Fact]
        public void DiscoverIgnoresOtherAnswers()
        {
            // An answer with 127 instead of 128 in its fifth byte raises no event at all.
            Assert.Empty(Discover(1, Answer(127, 0x91, 0x65, 1, 21)));
        }
    }
}
