/*
 * Tests tray_ipc_client_thread, the tray end of the IPC link, with a TcpListener standing in for
 * the service and raw frames read off the accepted socket. Each frame is a 12-byte header
 * (signature, message type, payload length) followed by the payload. BitConverter reads these
 * fields in host byte order.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using tray.Commands;
using tray.Services;
using Xunit;

namespace tray.Tests
{
    public class IpcClientTests
    {
        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;
        }

        private static (int Type, byte[] Payload) ReadFrame(NetworkStream stream)
        {
            byte[] header = ReadExactly(stream, 12);
            // Every frame has to start with this fixed signature.
            Assert.Equal(0x6F6E6974u, BitConverter.ToUInt32(header, 0));
            // The third header field gives how many payload bytes to read next.
            return (BitConverter.ToInt32(header, 4), ReadExactly(stream, (int)BitConverter.ToUInt32(header, 8)));
        }

        [Fact]
        public void SendsFramedMessagesToTheService()
        {
            var service = new TcpListener(IPAddress.Loopback, 0);
            service.Start();
            var client = new tray_ipc_client_thread(new WebServiceStateCoordinator(), "127.0.0.1", ((IPEndPoint)service.LocalEndpoint).Port);
            try
            {
                // Connect can run before AcceptTcpClient because the listener queues the incoming
                // connection until it is accepted.
                client.Connect();
                using TcpClient connection = service.AcceptTcpClient();
                NetworkStream stream = connection.GetStream();

                Assert.True(client.connectClient());
                Assert.True(client.logoutUser());
                Assert.True(client.SendTrayCommandResponse("OK - é"));

                // The service knows the messages by their wire values: CONNECT_CLIENT 3,
                // LOGOUT_USER 5, TRAY_COMMAND_RESPONSE 7.
                var (type, payload) = ReadFrame(stream);
                Assert.Equal(3, type);
                Assert.Empty(payload);
                (type, payload) = ReadFrame(stream);
                Assert.Equal(5, type);
                Assert.Empty(payload);
                (type, payload) = ReadFrame(stream);
                Assert.Equal(7, type);
                // A string payload is a uint byte count followed by UTF-8 bytes: "OK - é" is 6
                // characters but 7 bytes, because é takes two.
                Assert.Equal(7u, BitConverter.ToUInt32(payload, 0));
                Assert.Equal("OK - é", Encoding.UTF8.GetString(payload, 4, payload.Length - 4));
            }
            finally
            {
                client.Close();
                service.Stop();
            }
        }

        [Fact]
        public void SendWithoutAConnectionReturnsFalse()
        {
            // Connect is never called, so a send has to return false rather than throw.
            var client = new tray_ipc_client_thread(new WebServiceStateCoordinator(), "127.0.0.1", 1);

            Assert.False(client.connectClient());
        }
    }
}
