/*
 * Opens a TCP connection to a local or given address and port, and hands the socket to a
 * TerminalProcessCommunicationConnector together with the four callbacks given at construction.
 * Connect must run before Send; until it succeeds, Send discards messages. The connector's Name is
 * copied here once the new-connection notice has been sent.
 */
using System;
using System.Net.Sockets;


namespace Biz.Common.TerminalProccessCommunication
{
    public class TerminalProcessCommunicationClient
    {

        #region private members
        private TerminalProcessCommunicationConnector m_Connector;
        private TerminalProcessCommunicationConnector.MessageRecievedCallBack m_MessageCallback;
        private TerminalProcessCommunicationConnector.NewConnectedCallBack m_NewConnectedCallBack;
        private TerminalProcessCommunicationConnector.ControlCallBack m_ControlCallBack;
        private TerminalProcessCommunicationConnector.ErrorCallBack m_ErrorCallBack;
        /// <summary>
        /// Passed unchanged to the connector on each Connect.
        /// </summary>
        private bool m_KeepAlive;
        private int m_Port;
        private string m_Address;
        private bool m_IsConnected;
        #endregion

        public string Name { get; private set; }

        //Ctor
        public TerminalProcessCommunicationClient(int port, TerminalProcessCommunicationConnector.MessageRecievedCallBack messageCallback, TerminalProcessCommunicationConnector.NewConnectedCallBack newConnectionCallBack, TerminalProcessCommunicationConnector.ControlCallBack controlCallBack, TerminalProcessCommunicationConnector.ErrorCallBack errorCallBack, bool keepAlive = false, string address = "127.0.0.1")
        {
            this.m_MessageCallback = messageCallback;
            this.m_NewConnectedCallBack = newConnectionCallBack;
            this.m_ControlCallBack = controlCallBack;
            this.m_ErrorCallBack = errorCallBack;
            this.m_KeepAlive = keepAlive;
            this.m_Port = port;
            this.m_Address = address;
        }
        //Public Method
        public void Connect()
        {
            // Cleared first so that a failed attempt leaves Send discarding messages.
            m_IsConnected = false;
            TcpClient Connection = null;
            try
            {
                // This TcpClient constructor connects at once and throws if the host cannot be
                // reached.
                Connection = new TcpClient(m_Address, m_Port);
            
                m_Connector = new TerminalProcessCommunicationConnector(Connection, m_MessageCallback, m_NewConnectedCallBack, m_ControlCallBack, m_ErrorCallBack, m_KeepAlive);
                // The flag is set before the new-connection callback runs, so sends from that
                // point on reach the connector.
                m_IsConnected = true;
                m_Connector.SendNewConnectionToCallBack();
                Name = m_Connector.Name;
            }
            catch (Exception e)
            {
                // If the failure came before the copy of Name below, Name still holds its earlier
                // value, which is null on a first attempt.
                if (m_ErrorCallBack != null)
                    m_ErrorCallBack(Name, e.ToString());

                // Whatever was opened gets closed, so a failed attempt does not keep an open
                // socket.
                if (m_Connector != null)
                    m_Connector.Close();
                else if (Connection != null)
                    Connection.Client.Close();
            }



        }

        public void Send(string message)
        {
            // When not connected, the message is dropped without error.
            if (m_IsConnected)
                m_Connector.Send(message);
        }

        public void Close()
        {
            // Does nothing if Connect never built a connector.
            m_Connector?.Close();
        }
    }
}
