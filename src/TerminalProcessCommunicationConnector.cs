/*
 * Carries framed text and control signals over one TCP connection in both directions. The
 * constructor starts a background reader thread and optionally a timer sending a keep-alive every
 * second; timer and callers share one write lock so frames never interleave. Failed reads or
 * writes go to the error callback and close the connection, which happens at most once.
 */
using Biz.Common.ClassesDefinition;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Biz.Common.TerminalProccessCommunication;

// A frame: a ControlMessage byte, then text as BinaryWriter.Write(string) writes it ("" in a control).
public class TerminalProcessCommunicationConnector
{
    public delegate void MessageRecievedCallBack(string name, string message);
    public delegate void NewConnectedCallBack(string name);
    public delegate void ControlCallBack(string name, ControlMessage control);
    public delegate void ErrorCallBack(string name, string error);

    #region private members
    private TcpClient m_Connection;
    private BinaryWriter m_Writer;
    private MessageRecievedCallBack m_MessageCallback;
    private NewConnectedCallBack m_NewConnectedCallBack;
    private ControlCallBack m_ControlCallBack;
    private ErrorCallBack m_ErrorCallBack;
    private Timer m_KeepAliveTimer;
    private bool m_IsClosed;
    #endregion

    public string Name { get; private set; }

    //Ctor
    public TerminalProcessCommunicationConnector(TcpClient connection, MessageRecievedCallBack messageCallback, NewConnectedCallBack newConnectionCallBack, ControlCallBack controlCallBack, ErrorCallBack errorCallBack, bool keepAlive)
    {
        this.m_Connection = connection;
        this.m_Writer = new BinaryWriter(connection.GetStream());
        this.m_MessageCallback = messageCallback;
        this.m_NewConnectedCallBack = newConnectionCallBack;
        this.m_ControlCallBack = controlCallBack;
        this.m_ErrorCallBack = errorCallBack;
        // Name is the peer's endpoint text and tags every callback.
        Name = connection.Client.RemoteEndPoint.ToString();
        if (keepAlive)
            m_KeepAliveTimer = new Timer(state => Write(ControlMessage.KeepAlive, ""), null, 1000, 1000);
        new Thread(Read) { IsBackground = true }.Start();
    }
    //Public Method
    public void SendNewConnectionToCallBack()
    {
        if (m_NewConnectedCallBack != null)
            m_NewConnectedCallBack(Name);
    }

    public void Send(string message)
    {
        Write(ControlMessage.None, message);
    }

    public void Close()
    {
        // Only the first caller proceeds; later calls, including those from Fail, return here.
        if (Interlocked.Exchange(ref m_IsClosed, true))
            return;
        // The Close frame is written before the socket closes so the peer's reader reports it as a
        // control rather than an error.
        Write(ControlMessage.Close, "");
        if (m_KeepAliveTimer != null)
            m_KeepAliveTimer.Dispose();
        m_Connection.Close();
    }

    private void Write(ControlMessage control, string text)
    {
        try
        {
            lock (m_Writer)
            {
                m_Writer.Write((byte)control);
                m_Writer.Write(text);
            }
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    private void Read()
    {
        try
        {
            BinaryReader reader = new BinaryReader(m_Connection.GetStream());
            while (true)
            {
                ControlMessage control = (ControlMessage)reader.ReadByte();
                string text = reader.ReadString();
                // Frames arriving after a local Close are dropped and the thread ends without
                // reporting.
                if (m_IsClosed)
                    return;
                // The message callback is called without a null check, so it must be given; any
                // other byte, KeepAlive included, goes to the control callback.
                if (control == ControlMessage.None)
                    m_MessageCallback(Name, text);
                else if (m_ControlCallBack != null)
                    m_ControlCallBack(Name, control);
                if (control == ControlMessage.Close)
                    Close();
            }
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    /// <summary>
    /// A peer vanishing without a Close frame surfaces here as an end-of-stream error; failures
    /// after Close, such as reads on the disposed socket, stay silent.
    /// </summary>
    private void Fail(Exception e)
    {
        if (!m_IsClosed && m_ErrorCallBack != null)
            m_ErrorCallBack(Name, e.ToString());
        Close();
    }
}
