/*
 * Queues messages from any thread and runs them one at a time on a single worker loop in
 * ThreadStart, which calls each message's own handler through HandleMessage. A lock on the queue
 * guards enqueue and dequeue, and a manual-reset event wakes the worker, which resets it only
 * after finding the queue empty. Every two seconds or so the same loop also drives the timeout
 * routines of the ARS query, authentication and radio activity managers. A ServiceStopMessage,
 * handled on the worker, ends the loop and drops the managers.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CalveDex
{
    public class ServiceStopMessage : MessageBase
    {
        /// <summary>
        /// Static, so all ServiceStopMessage instances share one delegate, which the dispatcher's
        /// constructor subscribes to.
        /// </summary>
        public static MsgHandle m_Handler;

        public override MsgHandle Handler
        {
            get { return m_Handler; }
        }

        public ServiceStopMessage() : base(null, CalveDex.MessageID.SERVICE_STOP)
        {
        }
    }


    /// <summary>
    /// Dispatcher messages to thier message classes
    /// </summary>
    [CLSCompliant(false)]
    public class FentevexMessageDispatcher
    {
        /// <summary>
        /// Counts every message ever queued; it is incremented under the queue lock and never
        /// decremented.
        /// </summary>
        private static int m_nReceivedMsgCount = 0;
        private ManualResetEvent m_eMsgAvailableEvent; // set when a new message is queued, wakes up the message handler thread
        private static Object m_oSingletonLock = new Object();
        private static volatile FentevexMessageDispatcher m_oMessageDispatcher = null;
        
        private Queue<MessageBase> m_pMsgQueue = new Queue<MessageBase>();
	
	// running state, when false exit threadstart.
	private bool	m_bRun = true ;

        private FentevexARSQuery m_oARSQueryManager;
        private EvrerixAuthentication m_oAuthManager;
        private EvrerixNonARS m_oNonARSManager;
        private EvrerixRadioActivity m_oRadioActivity;

        public int HandlingMessageID;

        /// <summary>
        /// Singleton style
        /// </summary>
        /// <returns></returns>
        public static FentevexMessageDispatcher getInstance()
        {
            // Double-checked locking: the volatile field lets callers skip the lock once the
            // instance exists, and the second check inside the lock stops two threads from both
            // constructing it.
            if (m_oMessageDispatcher == null)
            {
                lock (m_oSingletonLock)
                {
                    if (m_oMessageDispatcher == null)
                    {
                        m_oMessageDispatcher = new FentevexMessageDispatcher();
                    }
                }
            }
            return m_oMessageDispatcher;
        }

        private FentevexMessageDispatcher()
        {
            m_eMsgAvailableEvent = new ManualResetEvent(false);
            m_eMsgAvailableEvent.Reset();

            m_oARSQueryManager = new FentevexARSQuery();
            m_oAuthManager = new EvrerixAuthentication();
            m_oNonARSManager = new EvrerixNonARS();

            m_oRadioActivity = EvrerixRadioActivity.getInstance();

            // The constructor runs only once through getInstance, so the stop handler is
            // subscribed once.
            ServiceStopMessage.m_Handler += HandleServiceStop;
        }

        /// <summary>
        /// Runs on the worker thread; clearing m_bRun ends ThreadStart after this pass. A
        /// SendMessage after this finds the event null and only queues the message.
        /// </summary>
        Object HandleServiceStop(MessageBase msg)
        {
            m_bRun = false;

            m_eMsgAvailableEvent = null;
            m_oARSQueryManager = null;
            m_oAuthManager = null;
            m_oNonARSManager = null;

            ServiceStopMessage.m_Handler = null;

            return 0;
        }

        /// <summary>
        /// Queue the message
        /// </summary>
        /// <param name="msg"></param>
        public void SendMessage(MessageBase msg)
        {
            lock (m_pMsgQueue)
            {
                m_nReceivedMsgCount++;
                m_pMsgQueue.Enqueue(msg);
            }

            // Copied to a local so that a stop handler nulling the field between the check and Set
            // cannot cause a null dereference.
            ManualResetEvent eMsgAvailableEvent = m_eMsgAvailableEvent;
            if (eMsgAvailableEvent != null)
            {
                eMsgAvailableEvent.Set();
            }
        }


        /// <summary>
        /// Poll header called from task host's actual thread
        /// </summary>
        public void ThreadStart()
        {
            TimeSpan WaitTimeOut = new TimeSpan(0, 0, 2);
            DateTime WakeUpTime = DateTime.MinValue;

	    // when m_bRun is false, break the loop, end the thread.
            while (m_bRun)
            {
                MessageBase msg;
                msg = null;
                // The one-second limit keeps the loop turning while idle, so the timeout pass
                // below still runs when no messages arrive.
                m_eMsgAvailableEvent.WaitOne(1000, false);

                lock (m_pMsgQueue)
                {
                    if (m_pMsgQueue.Count > 0) 
                    { 
                        msg = m_pMsgQueue.Dequeue(); 
                    }
                    else
                    {
                        // Resetting only under the lock with an empty queue means a message
                        // enqueued afterwards is followed by its own Set, so the worker wakes for
                        // it; while messages remain, the event stays set and each pass takes one.
                        m_eMsgAvailableEvent.Reset();
                    }
                }

                if (msg != null)
                {
                    HandlingMessageID = (int)msg.HandleMessage(msg.Handler);
                }
                    
                // m_bRun is checked again because a stop message handled just above has nulled the
                // managers.
                if (m_bRun && WakeUpTime <= EvrerixUtil.DateTimeNow())
                {
                    m_oARSQueryManager.timeOut();
                    m_oAuthManager.TimeOut();
                    m_oRadioActivity.Timeout();
                    // WakeUpTime starts at MinValue, so the first pass runs the timeouts at once;
                    // a pass at 10:00:00 schedules the next for 10:00:02.
                    WakeUpTime = EvrerixUtil.DateTimeNow() + WaitTimeOut;
                }
            }
        }

        public Object GetMessageCount()
        {
            return m_pMsgQueue.Count;
        }

        public MessageBase GetFirstMessage()
        {
            // Queue.Dequeue throws InvalidOperationException when the queue is empty.
            return m_pMsgQueue.Dequeue();
        }

        public EvrerixAuthentication GetAuthManager()
        {
            return m_oAuthManager;
        }

        public EvrerixNonARS GetNonARSManager() { return m_oNonARSManager; }
    }
}
