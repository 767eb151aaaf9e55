/*
 * Shared base for the client worker loops. It holds the client, the start, end and last-publish
 * times, and the flags that one thread sets and a worker's Run loop reads. StopPublish raises the
 * shutdown flag that derived loops check, and _WaitUntil paces a loop against an absolute target
 * time.
 */
using System;
using NLog;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core 
{
    /// <summary>
    /// Define base thread functionality.
    /// </summary>
    internal class BasicThread
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

	    protected CscsmpClient m_client;
		/// <summary>
		/// Volatile so that a worker loop reading it sees a StopPublish made on another thread.
		/// </summary>
		protected volatile bool m_shutdownFlag;
		protected DateTime m_startTime;
		protected DateTime m_endTime;
		protected DateTime m_lastPubTime;
	    protected volatile bool m_isPublishing;
	    protected volatile bool m_donePublishing;
	    protected long m_xaSize;
	    protected long m_xaRollbackInterval;
	    protected bool m_skipFinalCommit;

        public bool IsPublishing
        {
            get {
			    return m_isPublishing;
            }
        }

		public bool IsDone 
        {
			get {
				// mainly used for thread synchronization in loops
				// like rate testing
				// set to false in config publish
				// one time setting to true when publish loop is finished.
				// can determine if thread is done
				return m_donePublishing;
			}
		}

		public DateTime StartTime 
        {
			get {
				return m_startTime;
			}
		} 

		public DateTime EndTime
        {
			get { 
				return m_endTime; 
			}
		}

		public DateTime LastPubTime
        {
			get { 
				return m_lastPubTime; 
			}
		}

        // Common functionality
		public BasicThread(CscsmpClient client) 
        {                
			m_client = client;
			// Sentinel times mean "not started": start is MaxValue and end and last publish are
			// MinValue until a run sets real UtcNow values.
			m_endTime = DateTime.MinValue;
			m_lastPubTime = DateTime.MinValue;
			m_startTime = DateTime.MaxValue;
		}

		public void StopPublish()
        {
			if ( BasicThread.logger.IsInfoEnabled ) 
            {
				BasicThread.logger.Info ( "CLIENT {0}: Stopping thread", m_client.IdStr );
		    }
			m_shutdownFlag = true;
		}

        public virtual void Reset() {
			// During an active run only the start moves to now, so later rate figures count from
			// the reset. Otherwise both times go back to their sentinels.
			if ( IsPublishing ) {
				m_startTime = DateTime.UtcNow;
			} else {
                m_startTime = DateTime.MaxValue;
			    m_endTime = DateTime.MinValue;
			}
        }

		protected TimeSpan _WaitUntil ( DateTime nextTime ) 
        {
			TimeSpan msecsToWait = TimeSpan.Zero;
			DateTime now = DateTime.UtcNow;
			// The result is negative when the target has already passed. For example, 3 ms late
			// gives -3 ms, which is returned without sleeping.
			msecsToWait = nextTime - now;
			if ( msecsToWait < TimeSpan.Zero )
            {
				return msecsToWait;
            }
            System.Threading.Thread.Sleep((int)msecsToWait.TotalMilliseconds);
            return msecsToWait;
		}
    }
}
