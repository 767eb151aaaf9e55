/*
 * Browses one or more queues and passes each message to the client, optionally removing a share of
 * the messages. Configure must run first. Run then connects, opens one browser per queue, and
 * polls them in turn with a non-blocking fetch until the shutdown flag is set. Removal is either
 * immediate, counted across all browsers, or buffered and applied in batches; the buffered mode is
 * accepted only with a single queue. Errors end the loop, after which held messages and browsers
 * are disposed and the end time and done flag are set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using NLog;
using BrireRen.Talvovio.Messaging;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core 
{
    /// <summary>
    /// Define Queue Browser Thread
    /// </summary>
    internal class QueueBrowserThread : BasicThread  
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        QueueBrowserProperties m_browserProps = null;        	    

        public QueueBrowserThread(CscsmpClient client) : base(client) 
        {
			
        }

		public void Configure ( QueueBrowserProperties queueProps )
        {
			m_browserProps = (QueueBrowserProperties)queueProps.Clone();
			m_donePublishing = false;
		}	

        public void Run()
        {
            if (QueueBrowserThread.logger.IsInfoEnabled)
            {
                QueueBrowserThread.logger.Info("CLIENT {0}: running queue browser thread", m_client.IdStr);
            }
			m_shutdownFlag = false;

            String[] queues = m_browserProps.QueuesList;
			if ( queues == null || queues.Length == 0) {
				QueueBrowserThread.logger.Error("CLIENT {0}: Error!!!  Must specify some queues for browsing.", m_client.IdStr);
				m_shutdownFlag = true;
			}
			
			try 
            {
				// connect 
				m_client.Connect();
			} 
            catch (Exception e ) 
            {
				StringBuilder message = new StringBuilder();
                message.AppendFormat("CLIENT {0}: Error received while connecting channel. Cause: {1}\n", m_client.IdStr, e);
                QueueBrowserThread.logger.Error(message.ToString());
				m_shutdownFlag = true;
			}
			m_startTime = DateTime.UtcNow;
			m_isPublishing = true;

            int deleteFrequency = m_browserProps.DeleteFrequency;
            long messagesBrowsed = 0;

            List<IMessage> toDeleteBuffer = new List<IMessage>();
            bool bufferedDelete = false;
            int deleteBufSize = m_browserProps.DeleteBufSize;
            if ( m_browserProps.DeleteBufSize > 0 ) {
                bufferedDelete = true;
            }
            // Buffered removals are all issued through browsers[0], so a buffered setup with more
            // than one queue is refused.
            if ( bufferedDelete && queues != null && queues.Length > 1 ) {
				StringBuilder message = new StringBuilder();
                message.AppendFormat("CLIENT {0}: Must use single queue browser when buffering messages", m_client.IdStr);
                QueueBrowserThread.logger.Error(message.ToString());
				m_shutdownFlag = true;
            }
            
            List<IBrowser> browsers = new List<IBrowser>();
            BrireRen.Talvovio.Messaging.BrowserProperties browserProperties = new BrireRen.Talvovio.Messaging.BrowserProperties();
            // A value of -1 means not configured and leaves the BrowserProperties default in
            // place. The same properties object is passed to every browser created below.
            if ( m_browserProps.FlowReconnectAttempts != -1 ) {
                browserProperties.MaxReconnectTries = m_browserProps.FlowReconnectAttempts;
            }
            if ( m_browserProps.FlowReconnectIntervalInMsecs != -1 ) {
                browserProperties.ReconnectRetryIntervalMs = m_browserProps.FlowReconnectIntervalInMsecs;
            }
            // An empty selector leaves the browser's selector unset.
            if ( m_browserProps.Selector != "" ) {
                browserProperties.Selector = m_browserProps.Selector;
            }
            
			try
            {
                foreach ( String queueName in queues ) 
                {
                    browsers.Add( m_client.CreateBrowser(queueName,browserProperties) );
                }
                
                // Main blocking loop.  If no msgs, sleep for 100 ms to avoid spinning in a busy loop.
                while ( ! m_shutdownFlag ) 
                {
                    // Records whether any browser returned a message in this pass, which decides
                    // whether the idle sleep below runs.
                    bool msgsBrowsed = false;
                    foreach ( IBrowser browser in browsers ) 
                    {
                        if ( m_shutdownFlag ) 
                        {
                            break;
                        } 
                        
                        IMessage msg = browser.GetNextNoWait();
                        if ( msg != null ) 
                        {
                            messagesBrowsed++;
                            msgsBrowsed = true;
                            m_client.HandleBrowsedMessage(msg);
                            
                            if ( bufferedDelete ) 
                            {
                                toDeleteBuffer.Add(msg);
                            } 
                            else 
                            {
                                // messagesBrowsed counts across all browsers. With DeleteFrequency
                                // 3, the 3rd, 6th and 9th message browsed overall is removed, from
                                // whichever queue it came. A frequency of 0 or less removes
                                // nothing. Every message is disposed once it has been handled.
                                if ( deleteFrequency > 0
                                     && (messagesBrowsed %  deleteFrequency == 0 )) 
                                {
                                    browser.Remove(msg);
                                }		
                                msg.Dispose();
                            }
                        } // End if msg != null
                    } // End for queue loop
                    
                    if ( ! msgsBrowsed ) 
                    {
                        Thread.Sleep(100);
                    }
                    
                    // The batch is flushed once it holds DeleteBufSize messages. For example, with
                    // size 10 and frequency 2, buffer positions 0, 2, 4, 6 and 8 are removed (five
                    // of ten), then all ten are disposed.
                    if ( bufferedDelete && toDeleteBuffer.Count >= deleteBufSize) 
                    {
                        for ( int i = 0 ; i < toDeleteBuffer.Count ; i++ ) 
                        {
                            if ( deleteFrequency > 0 &&  ( i % deleteFrequency == 0 ) ) 
                            {
                                browsers[0].Remove(toDeleteBuffer[i]);
                            }
                            toDeleteBuffer[i].Dispose();
                        }
                        toDeleteBuffer.Clear();
                    }
                    
                } // End main loop
            } 
            catch ( OperationErrorException oe )
            {
                StringBuilder message = new StringBuilder();
                message.AppendFormat("CLIENT {0}: OperationErrorException during browsing: {1}, SubCode: {2}, Response Code: {3} Text: {4}", 
                                     m_client.IdStr, oe.Message, oe.ErrorInfo.SubCode.ToString(), oe.ErrorInfo.ResponseCode, oe.ErrorInfo.ErrorStr);
                QueueBrowserThread.logger.Error(message.ToString());
                // Besides logging, the SDK error details are kept on the client in
                // LastErrorResponse.
                m_client.LastErrorResponse = oe.ErrorInfo;
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.AppendFormat("CLIENT {0}: Error received while queue browsing. Cause: {1}\n", m_client.IdStr, e);
                QueueBrowserThread.logger.Error(message.ToString());
            }
            
            // Browsers are disposed on every exit path, including after exceptions. Messages still
            // held in the buffer at that point are disposed without being removed.
            foreach ( IMessage msg in toDeleteBuffer ) 
            {
                msg.Dispose();
            }
            toDeleteBuffer.Clear();
            foreach ( IBrowser browser in browsers ) 
            {
                browser.Dispose();
            }
            browsers.Clear();
            // The end time and done flag are set only after the held messages and browsers have
            // been disposed.
            m_endTime = DateTime.UtcNow;
            m_isPublishing = false;
            m_donePublishing = true;


            if (QueueBrowserThread.logger.IsInfoEnabled)
            {
                QueueBrowserThread.logger.Info("CLIENT {0}: queue browsing thread stopped", m_client.IdStr);
            }
        }
    } // QueueBrowserThread  
}
