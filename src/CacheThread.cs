/*
 * Sends cache requests at a fixed rate, with one topic per request in rotation, for a configured
 * count or until stopped. ConfigurePublish must run first to supply the properties that Run reads.
 * Run connects the client and paces each request against a schedule measured from the start time.
 * When a request fails, Run either stops or waits for the client to reconnect, depending on
 * StopOnError. At the end it records the end time and sets the publishing and done flags that
 * callers poll.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using NLog;
using BrireRen.Talvovio.Messaging;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;
using BrireRen.Talvovio.Messaging.Cache;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core {

    /// <summary>
    /// Define Cache Thread
    /// </summary>
    internal class CacheThread : BasicThread  
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        CacheProperties m_cacheProps = null;
	    
        public CacheThread(CscsmpClient client) : base(client) 
        {
			
        }

		public void ConfigurePublish ( CacheProperties cacheProps )
        {
			m_cacheProps = (CacheProperties)cacheProps.Clone();
			m_donePublishing = false;
		}

        public void Run()
        {
            if (CacheThread.logger.IsInfoEnabled)
            {
                CacheThread.logger.Info("CLIENT {0}: running cache request thread", m_client.IdStr);
            }

            const int lowRateMaxThreshold = 1000;
            // This is the gap between requests in ticks. For example, MsgRate 100 gives 10,000,000
            // / 100 = 100,000 ticks, which is 10 ms.
            TimeSpan incrementDelay = TimeSpan.FromTicks((long)(TimeSpan.TicksPerSecond / m_cacheProps.MsgRate ));
			TimeSpan delay = TimeSpan.Zero;
			DateTime nextRequestTime = DateTime.MinValue;
			long msgsPublished = 0;
			int lowRate_withTimingFactor = 10;
			m_shutdownFlag = false;

            String[] topics = m_cacheProps.TopicsList;
			if ( topics.Length == 0 ) {
				CacheThread.logger.Error("CLIENT {0}: Error!!!  Must specify some publish topics for cache request at rate.", m_client.IdStr);
				// Execution still goes on through Connect, but with the flag set the request loop
				// below makes no requests.
				m_shutdownFlag = true;
			}
			
			try 
            {
				// connect the sender
				m_client.Connect();
			} 
            catch (Exception e ) 
            {
				StringBuilder message = new StringBuilder();
                message.AppendFormat("CLIENT {0}: Error received while connecting channel. Cause: {1}\n", m_client.IdStr, e);
                CacheThread.logger.Error(message.ToString());
                Console.Write("\n\n{0}\n\n", message.ToString());
				m_shutdownFlag = true;
			}
			m_startTime = DateTime.UtcNow;

            DateTime startTime = m_startTime;
			m_isPublishing = true;
            long numMsgs = m_cacheProps.NumMsgs;
            double msgRate = m_cacheProps.MsgRate;
            List<String> topicList = new List<string>();
            long minMsgs = m_cacheProps.CacheReqMinSeq;
            long maxMsgs = m_cacheProps.CacheReqMaxSeq;
            bool forwardAll = false;
            CacheLiveDataAction liveActionCfg = m_cacheProps.LiveDataAction;
            bool waitForConfirm = m_cacheProps.WaitForConfirm;

            try 
            {
			    // The post-increment makes msgsPublished 1-based inside the body. With NumMsgs 3
			    // the tests are 0<3, 1<3 and 2<3, then 3<3 fails, so exactly three requests go
			    // out.
			    while (msgsPublished++ < numMsgs && ! m_shutdownFlag ) 
                {

                    // Above 1000 per second the schedule is checked only on every tenth request.
                    // At 5000 per second (a 0.2 ms gap), request 10 waits until start plus 2 ms,
                    // and the nine before it go out without waiting.
                    if ( msgRate > lowRateMaxThreshold) 
                    {
					    // Less calculation, periodically wait for delay.
					    if ( msgsPublished % lowRate_withTimingFactor == 0 ) 
                        {
                            delay = TimeSpan.FromMilliseconds(incrementDelay.TotalMilliseconds * msgsPublished);
                            nextRequestTime = startTime + delay;
                            _WaitUntil(nextRequestTime);
                        }
                    }
                    else
                    {
                        // calculate every loop
                        delay = TimeSpan.FromMilliseconds(incrementDelay.TotalMilliseconds * msgsPublished);
                        // The target is start plus n gaps, not the last send plus one gap. A late
                        // request is therefore followed by requests with no wait until the
                        // schedule catches up.
                        nextRequestTime = startTime + delay;
                        _WaitUntil(nextRequestTime);
                    }

                    // cycle through the topics
                    int topicIndex = (int)((msgsPublished-1) % topics.Length);

                    try
                    {
                        // topicIndex turns the 1-based count into a 0-based rotation: with three
                        // topics, counts 1, 2, 3, 4 pick 0, 1, 2, 0. Each request carries a
                        // one-topic list that is reused across iterations.
                        topicList.Clear();
                        topicList.Add(topics[topicIndex]);

                        m_client.CacheRequest(topicList, forwardAll, liveActionCfg, waitForConfirm, minMsgs, maxMsgs);
                    }
                    catch (Exception e)
                    {
                        StringBuilder message = new StringBuilder();
						message.AppendFormat("CLIENT {0}: Cannot publish cache request due to: {1}", m_client.IdStr, e);
                        // The response and sub codes come from the last SDK error recorded by
                        // ContextFactory, read after the exception is caught.
                        SDKErrorInfo error = ContextFactory.Instance.GetLastSDKErrorInfo();
                        message.AppendFormat(" ErrorInfo: RC: {0}, SC: {1}, Info: {2}",
                                error.ResponseCode, error.SubCode, error.ErrorStr);

						CacheThread.logger.Error(message.ToString());
                        Console.Write("\n\n{0}\n\n", message.ToString());
						if ( m_client.ClientProps.StopOnError ) {
						    CacheThread.logger.Error(message.ToString());
                            Console.Write("\n\n{0}\n\n", message.ToString());
							StopPublish();
						} else {
							CacheThread.logger.Warn(message.ToString());
							// Allows up to 60 one-second polls, about a minute, for the client to
							// report connected again before requesting stops.
							int retries = 60;
							while ( !m_client.IsConnected && retries != 0 ) {
								System.Threading.Thread.Sleep (1000);
								retries--;
							}
							if ( !m_client.IsConnected ) {
                                StringBuilder errorStr = new StringBuilder();
								errorStr.AppendFormat("CLIENT {0}: Channel failed to return to up state.\n", m_client.IdStr );
                                CacheThread.logger.Error(errorStr.ToString());
                                Console.Write("\n\n{0}\n\n", errorStr.ToString());
								StopPublish();
							} else {
                                CacheThread.logger.Warn("CLIENT {0}: Cache requesting resuming following reconnect.", m_client.IdStr );								
							}
						}
					}
                }
            }
            catch (Exception e)
            {
				StringBuilder message = new StringBuilder();
				message.AppendFormat("CLIENT {0}: Error received while cache requesting. Cause: {1}\n", m_client.IdStr, e );
                CacheThread.logger.Error(message.ToString());
                Console.Write("\n\n{0}\n\n", message.ToString());
            }
			// Reached after the loop ends or after its exception is logged. IsDone becomes true
			// only here.
			m_endTime = DateTime.UtcNow;
			m_isPublishing = false;
			m_donePublishing = true;
			
			if ( CacheThread.logger.IsInfoEnabled ) 
            {
                CacheThread.logger.Info("CLIENT {0}: cache request thread stopped", m_client.IdStr);
			}
        }
    } // CacheThread  
}
