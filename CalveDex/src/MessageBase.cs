/*
 * Base for incoming messages: each subclass exposes its own static handler delegate through
 * Handler. HandleMessage runs the given delegate on the message and returns its result, or returns
 * a NotSupportedException object rather than throwing one when no delegate is given.
 */
using System;

namespace CalveDex
{
    public abstract class MessageBase
    {
        public delegate object MsgHandle(MessageBase msg);
        public abstract MsgHandle Handler
        {
            get;
        }
        // Member variables
        byte[] m_pData;
        MessageID m_nMessageID;

        public MessageID nMessageID
        {
            set { m_nMessageID = value; }
            get { return m_nMessageID; }
        }
        public byte[] pData
        {
            set { m_pData = value; }
            get { return m_pData; }
        }

        public MessageBase(byte[] pData, MessageID MsgId)
        {
            m_pData = pData;
            m_nMessageID = MsgId;
        }

        public object HandleMessage(MsgHandle Handler)
        {
          if (Handler != null)
          {
            // With several subscribers, a multicast delegate returns only the last one's result.
            return Handler(this);
          }
          else
          {
            return new NotSupportedException();
          }
        }
    } //MessageBase
} //CalveDex
