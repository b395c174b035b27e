/*
 * Circular byte buffer that collects received bytes and hands out whole length-prefixed frames. sp
 * is the read position, ep the write position and size the stored byte count; positions wrap
 * modulo maxlen, and every access locks buff. Add appends, Peek copies without consuming, Get
 * consumes, and GetCompleteSv2Message returns a frame only once its prefix and body are both
 * present.
 */
using System;
using System.Net.Sockets;

namespace CalveDex
{
    public class MessageBuffer
    {
        private int maxlen;

        int sp;
        int ep;
        protected byte[] buff;
        protected int size;

        /// <summary>
        /// The index is relative to sp; with maxlen 10, sp 8 and i 3, the byte comes from buff[1].
        /// </summary>
        public byte this[int i]
        {
            get
            {
                lock (buff)
                {
                    if (i >= size || i < 0)//must check for negative values...
                        throw new ArgumentOutOfRangeException("Attempt to reach out outside of the buffer");

                    if (i + sp < maxlen)
                        return buff[i + sp];
                    else
                        return buff[i + sp - maxlen];

                } //lock
            }
        }

        public MessageBuffer(int maxlen)
        {
            this.maxlen = maxlen;
            buff = new byte[maxlen];
        }

        public void Add(byte[] msgPart, int length)
        {
            if (msgPart == null || length < 1) //zero length can happen
                return;

            lock (buff)
            {
                // A part that does not fit throws instead of overwriting unread bytes.
                if ((maxlen - size) < length)
                    throw new ApplicationException("Message won't fit in buffer.");

                // Copies up to the end of the array, then wraps the rest to the front. With maxlen
                // 10, ep 8 and length 5, 2 bytes go to 8-9, 3 go to 0-2, and ep becomes 3.
                Array.Copy(msgPart, 0, buff, ep, (maxlen - ep) > length ? length : (maxlen - ep));

                if ((maxlen - ep) < length)
                    Array.Copy(msgPart, (maxlen - ep), buff, 0, length - (maxlen - ep));

                ep = (ep + length) % maxlen;
                size += length;
            }
        }

        public void Add(byte[] msgPart)
        {
            
            Add(msgPart, msgPart.Length);
        }

        public byte[] Peek(int length)
        {
            lock (buff)
            {
                // Unlike Get, too little data returns null instead of throwing.
                if ((length > size) || (length < 0))
                    return null;

                byte[] m = new byte[length];

                Array.Copy(buff, sp, m, 0, (sp + length) > maxlen ? (maxlen - sp) : length);
                if ((sp + length) > maxlen)
                {
                    int tmp = length - (maxlen - sp);
                    Array.Copy(buff, 0, m, (maxlen - sp), tmp);
                }

                return m;
            }
        }

        public byte[] Get(int length)
        {
            lock (buff)
            {
                if ((length > size) || (length < 0))
                    throw new ApplicationException("not enough data in the buffer");

                byte[] m = new byte[length];

                Array.Copy(buff, sp, m, 0, (sp + length) > maxlen ? (maxlen - sp) : length);
                if ((sp + length) > maxlen)
                {
                    int tmp = length - (maxlen - sp);
                    Array.Copy(buff, 0, m, (maxlen - sp), tmp);

                    // After a wrapped read, the next unread byte sits just past the part taken
                    // from the front.
                    sp = tmp;
                }
                else
                {
                    sp = sp + length;
                    sp %= maxlen;
                }

                size = size - length;

                return m;

            }
        } //Get()


        public byte[] GetCompleteSv2Message()
        {
            // Monitor locks are re-entrant, so the nested Peek and Get calls on the same thread do
            // not block.
            lock (buff)
            {
                // Nothing is returned until at least 5 bytes are stored, even if a shorter frame
                // is already complete.
                if (size < 5)
                {
                    return null;
                }

                //get length from message..
                ushort msgLength = BitConverter.ToUInt16(this.Peek(2), 0);

                if (size < (msgLength + 2))
                {
                    return null;
                }

                return this.Get(msgLength + 2);
            }
        } //GetCompleteSv2Message
    }
}
