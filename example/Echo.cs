/*
 * Runs a loopback echo: a keep-alive client sends each command-line argument to a connector that
 * writes every received message back, printing all events.
 */
#:project ../src/Biz.Common.csproj
using Biz.Common.TerminalProccessCommunication;
using System.Net;
using System.Net.Sockets;

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
var client = new TerminalProcessCommunicationClient(((IPEndPoint)listener.LocalEndpoint).Port, (n, m) => Print("client", m),
    n => Print("client connected", n), (n, c) => Print("client", c), (n, e) => Print("client", e), true);
client.Connect();
// Declared first so the echo lambda can capture it.
TerminalProcessCommunicationConnector echo = null!;
echo = new TerminalProcessCommunicationConnector(listener.AcceptTcpClient(), (n, m) => { Print("echo", m); echo.Send(m); },
    null, (n, c) => Print("echo", c), (n, e) => Print("echo", e), false);
foreach (string arg in args)
    client.Send(arg);
// Gives time for echoes and a first keep-alive frame.
Thread.Sleep(1500);
client.Close();
Thread.Sleep(200);

static void Print(string who, object what) => Console.WriteLine($"{who}: {what}");
