using System;
using System.Diagnostics;

namespace RalvoVia.ThinkGear
{
    public class EKGPersonalizationEventArgs : System.EventArgs
    {
        private int status;
        private Object data;
        /// <summary>
        /// Constructor for event arguments.
        /// </summary>
        /// <param name="status">status code</param>
        /// <param name="data">data attached to the event</param>
        public EKGPersonalizationEventArgs(int status, Object data)
        {
            this.status = status;
            this.data = data;
        }
        /// <summary>
        /// status message
        /// </summary>
        public int statusMessage
        {
            get { return status; }
            set { status = value; }
        }
        /// <summary>
        /// data message
        /// </summary>
        public Object dataMessage
        {
            get { return data; }
            set { data = value; }
        }
    }

    public class CircBuf
    {

        int next; /* index of next write */
        int last; /* position of last valid entry */
        int cnt;  /* number of valid entries */
        int len;
        short[] buf;

        // only used for logging
        Connector myConnector;

        public CircBuf(int length, Connector myConnector)
        {
            this.myConnector = myConnector;
            buf = new short[length];
            Reset();
        }

        public void Reset()
        {
            next = 0;
            cnt = 0;
        }

        public void Add(short sample)
        {
            buf[next++] = sample;
            if (next >= buf.Length) { next = 0; }
            if (cnt <= buf.Length) { cnt++; }
        }
              
        public int CopyOut(short[] outbuf, int count)
        {
            if (count > outbuf.Length) {
                System.Console.WriteLine("\t\t\t DEBUG:assert error CircBuf: CopyOut ignored: data requested is larger then the destination array");
                myConnector.writeToLog("Debug", "assert error CircBuf: CopyOut ignored: data requested is larger then the destination array");
                return 0; }
            if (count > buf.Length) {
                System.Console.WriteLine("\t\t\t DEBUG:assert error CircBuf: CopyOut ignored: data request is to large, req: "+ count+ " max size: "+buf.Length);
                myConnector.writeToLog("Debug", "assert error CircBuf: CopyOut ignored: data request is to large, req: " + count + " max size: " + buf.Length);
                return 0; }
            if (count > cnt) {return 0;} /* not enough valid data in store? */

            int pos = this.next - count; // this is the position *before* next

            if (pos < 0)
            {
                //   this.next
                //   |
                //  [xx        xxxxx]
                //        |    
                //       pos
                // copy in two steps. 
                Array.Copy(buf, buf.Length + pos,outbuf, 0, Math.Abs(pos));
                Array.Copy(buf, 0, outbuf, Math.Abs(pos), count + pos);
            }
            else
            {
                Array.Copy(buf, pos, outbuf, 0, count);
            }

            return count;
        }

  }
}
