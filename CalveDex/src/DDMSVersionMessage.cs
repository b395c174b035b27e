/*
 * Wraps a version query from a peer at a given IP and port, and keeps the sender's address and the
 * dialog ID read from the payload.
 */
using System;

namespace CalveDex
{
  public class DDMSVersionMessage : MessageBase
  {
    private string m_sIPAddress;
    private int m_nPort;
    private short m_nDialogID;
    public static MsgHandle m_Handler;
    public override MsgHandle Handler
    {
      get { return m_Handler; }
    }

    public string IPAddress
    {
      get { return m_sIPAddress; }
    }

    public int Port
    {
      get { return m_nPort; }
    }

    public short DialogID
    {
      get { return m_nDialogID; }
    }

    public DDMSVersionMessage(string sIP, int port, byte[] aData) : base(null, MessageID.DDMS_VERSION_QUERY)
    {
      m_sIPAddress = sIP;
      m_nPort = port;

      // Reads a 16-bit value at offset 1 in machine byte order; a payload shorter than 3 bytes
      // makes BitConverter throw, and the raw bytes are not kept because the base receives null.
      m_nDialogID = BitConverter.ToInt16(aData, 1);
    }
  }
}
