/*
 * Tests a TcpListener and TcpClient built over SocketLocalCreator, using loopback connections. One
 * test sends bytes from the client to the accepted server side and checks they arrive. It then
 * checks that closing the client stream ends a read that is still blocked, returning 0. The other
 * test checks that connecting to a port whose listener was stopped throws.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ZenroNo;
using ZenroNo.Wrapper;
using Xunit;

namespace EFTServer.Tests
{
    public class ZenroNoTests
    {
        [Fact]
        public async Task LoopbackRoundTripAndCloseEndsAPendingRead()
        {
            var creator = new SocketLocalCreator();
            // Port 0 lets the listener take a free port, which is read back after Start.
            var listener = new TcpListener(creator, IPAddress.Parse("127.0.0.1"), 0);
            listener.Start();
            try
            {
                var port = ((IPEndPoint) listener.LocalEndpoint).Port;
                // The accept is started before connecting and awaited only once the client has
                // connected.
                var accept = listener.AcceptTcpClientAsync();
                using (var client = new TcpClient(creator))
                {
                    await client.ConnectAsync("127.0.0.1", port);
                    using (var server = await accept)
                    {
                        var payload = Encoding.ASCII.GetBytes("ping");
                        await client.GetStream().WriteAsync(payload, 0, payload.Length);
                        var buffer = new byte[16];
                        var read = await server.GetStream().ReadAsync(buffer, 0, buffer.Length);
                        Assert.Equal("ping", Encoding.ASCII.GetString(buffer, 0, read));

                        Stream stream = client.GetStream();
                        // The blocking Read runs on another thread so the test can close the
                        // stream while it waits. Nothing is sent, so only the close can end it.
                        var pending = Task.Run(() => stream.Read(buffer, 0, buffer.Length));
                        await Task.Delay(200);
                        stream.Close();
                        // If the read hangs, the 5000 ms delay wins the race and the assert fails
                        // instead of blocking the test.
                        Assert.Same(pending, await Task.WhenAny(pending, Task.Delay(5000)));
                        Assert.Equal(0, await pending);
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task ConnectToAClosedPortFails()
        {
            var listener = new TcpListener(new SocketLocalCreator(), IPAddress.Parse("127.0.0.1"), 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            // Stopping the listener leaves the port with nothing listening. ThrowsAnyAsync accepts
            // any exception type.
            listener.Stop();
            using (var client = new TcpClient(new SocketLocalCreator()))
                await Assert.ThrowsAnyAsync<System.Exception>(() => client.ConnectAsync(IPAddress.Parse("127.0.0.1"), port));
        }
    }
}
