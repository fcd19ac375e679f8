/*
 * Tests a client against a connector on the accepted socket, recording every callback as a string
 * in one queue per side and checking their order and that nothing extra arrives.
 */
using Biz.Common.TerminalProccessCommunication;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class ConnectionTests
{
    /// <summary>
    /// Port 0 lets the system pick a free loopback port.
    /// </summary>
    TcpListener m_Listener = new(IPAddress.Loopback, 0);
    BlockingCollection<string> m_Client = new(), m_Other = new();

    public ConnectionTests() => m_Listener.Start();

    void Expect(BlockingCollection<string> events, params string[] expected)
    {
        // Each expected event gets up to 5000 ms; a timeout compares against null and fails.
        foreach (string e in expected)
            Assert.Equal(e, events.TryTake(out string got, 5000) ? got : null);
    }

    TerminalProcessCommunicationClient Client() => new(((IPEndPoint)m_Listener.LocalEndpoint).Port, (n, m) => m_Client.Add(m),
        m_Client.Add, (n, c) => m_Client.Add(c.ToString()), (n, e) => m_Client.Add("error " + n), true);

    [Fact]
    public void ClientAndOtherSideTalkUntilClosed()
    {
        var client = Client();
        client.Connect();
        var other = new TerminalProcessCommunicationConnector(m_Listener.AcceptTcpClient(), (n, m) => m_Other.Add(m), null,
            (n, c) => m_Other.Add(c.ToString()), (n, e) => m_Other.Add(e), false);
        client.Send("one");
        client.Send("two");
        // The other connector has keep-alive off, so this KeepAlive must come from the client.
        Expect(m_Other, "one", "two", "KeepAlive");
        other.Send("back");
        Expect(m_Client, client.Name, "back");
        client.Close();
        Expect(m_Other, "Close");
        // The wait lets any late error or echoed Close show up before asserting both queues are
        // empty.
        Thread.Sleep(200);
        Assert.Empty(m_Client);
        Assert.Empty(m_Other);
    }

    [Fact]
    public void ErrorsGoToTheErrorCallBack()
    {
        var client = Client();
        client.Connect();
        m_Listener.AcceptTcpClient().Close();
        Expect(m_Client, client.Name, "error " + client.Name);
        var refused = Client();
        m_Listener.Stop();
        refused.Connect();
        Expect(m_Client, "error ");
        refused.Send("lost");
        refused.Close();
    }
}
