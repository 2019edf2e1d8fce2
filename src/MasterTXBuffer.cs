/*
 * Queues master transmit messages in a fixed-size ring buffer. Add writes at msg_in and get reads
 * at msg_out, each wrapping to zero at bufsize, and empty reports whether the two indexes are
 * equal. The current method returns whatever element get last removed.
 */
namespace I2CClass
{
    class TX_MSG_ELEMENT
    {
        public byte Address;
        public byte[] TxData;
        public short TxLength;
        public short TxPos;
        public byte RxOffset;
        public byte RxLengthPosition;
        public short RxLength;
        public byte RequestLength;
        public bool HoldBus;
    }
    class MasterTXBuffer
    {
        public bool busy = false;

        private TX_MSG_ELEMENT[] buf;
        /// <summary>
        /// Set only by get, so current returns null until get has been called once.
        /// </summary>
        private TX_MSG_ELEMENT currentbuf;
        private int bufsize;
        private int msg_out = 0;
        private int msg_in = 0;

        /// <summary>
        /// Refuses the message and returns false when bufsize-1 messages are unread, since one more
        /// would make msg_in equal msg_out and the buffer look empty.
        /// </summary>
        public bool Add(TX_MSG_ELEMENT TXMsg)
        {
            if ((msg_in + 1) % bufsize == msg_out)
                return false;
            buf[msg_in] = TXMsg;
            msg_in = msg_in + 1;
            if (msg_in == bufsize)
                msg_in = 0;
            return true;
        }
        public TX_MSG_ELEMENT current()
        {
            return currentbuf;
        }
        /// <summary>
        /// Precondition: empty is false, since get performs no check of its own.
        /// </summary>
        public TX_MSG_ELEMENT get()
        {
            currentbuf = buf[msg_out];
            msg_out = msg_out + 1;
            if (msg_out == bufsize)
                msg_out = 0;
            return currentbuf;
        }
        public bool empty()
        {
            if (msg_out != msg_in)
                return false;
            else
                return true;
        }



        /// <summary>
        /// With size 1, Add always refuses, because (0+1)%1 is 0, which equals msg_out; size 4
        /// holds three messages.
        /// </summary>
        public MasterTXBuffer(int size)
        {
            bufsize = size;
            buf = new TX_MSG_ELEMENT[size];
        }
    }
}
