/*
 * Runs one producer's publishing loop against a CscsmpClient and collects its transmit statistics
 * in TxStats. ConfigurePublish must be called before Run: it copies the message templates and
 * properties, pushes the publish settings into the client and resets the stats, and Run then reads
 * those fields directly. Run connects, paces each send either by spinning on a high-resolution
 * counter or by waiting for wall-clock target times with optional bursts, and stamps and sends
 * template messages in rotation with retries. It can rewind its message counter after a
 * replication reconnect or a failed commit. m_shutdownFlag is checked at every loop level, so a
 * stop leaves the current wait or retry early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using NLog;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core
{
    class PubThread : BasicThread
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private PublishProperties m_publishProps = null;
        private StatsProperties m_statsProps = null;
        private List<MsgProperties> m_msgs = null;
        private long m_numMsgsToPublish = 0;
        private int m_producerIndex = 0;
        /// <summary>
        /// Transmit statistics for this producer; reset by ConfigurePublish and Reset and updated
        /// by Run with the smooth-pacing counters.
        /// </summary>
        private PerfStats m_txStats = null;
        public PerfStats TxStats
        {
            get { return m_txStats; }
        }
        /// <summary>
        /// Partition keys handed out round-robin. m_partitionKeyIndex only ever increases and is
        /// separate from the message counter, so rewound or republished messages take the next key
        /// rather than their earlier one.
        /// </summary>
        private List<String> m_partitionKeyList = null;
        private int m_partitionKeyIndex;

        public PubThread(CscsmpClient client, int producerIndex)
            : base(client)
        {
            this.m_producerIndex = producerIndex;
            // The stats object is built with zero buckets, zero granularity and zero warmup
            // seconds, together with the counter frequency.
            Int32 latencyNumBuckets = 0;
            Int32 latencyGranularity = 0;
            Int32 latencyWarmupInSec = 0;
            this.m_partitionKeyIndex = 0;
            this.m_txStats = new PerfStats(m_client.IdStr,
                                           latencyNumBuckets,
                                           latencyGranularity,
                                           latencyWarmupInSec,
                                           HighResolutionCounter.Frequency);
        }

        public void ConfigurePublish(List<MsgProperties> msgsToPublish,
                              PublishProperties publishProps,
                              StatsProperties statsCust,
                              long numMsgsToPublish,
                              String transactedSessionName)
        {
            // Run changes these entries on every send (tool data, ack flag, partition key), so the
            // list holds Clone results rather than the caller's objects.
            this.m_msgs = new List<MsgProperties>();
            foreach (MsgProperties msgProps in msgsToPublish)
            {
                this.m_msgs.Add((MsgProperties)msgProps.Clone());
            }

            this.m_partitionKeyList = new List<string>();
            this.m_partitionKeyList.AddRange( publishProps.PartitionKeyList );
            this.m_publishProps = (PublishProperties)publishProps.Clone();
            this.m_statsProps = (StatsProperties)statsCust.Clone();
            this.m_numMsgsToPublish = numMsgsToPublish;
            this.m_xaSize = this.m_publishProps.ADTransactionSize;
            this.m_xaRollbackInterval = this.m_publishProps.ADTransactionRollbackInterval;
            this.m_skipFinalCommit = this.m_publishProps.SkipFinalCommit;
            // The client gets the caller's stats properties object, not the clone kept in
            // m_statsProps.
            this.m_client.TxStatsProps = statsCust;
            this.m_client.AsyncExceptionOccured = false;
            this.m_client.ResetMsg(this.m_producerIndex);
            this.m_client.UpdatePublishProps(this.m_publishProps, this.m_producerIndex, transactedSessionName);
            this.m_donePublishing = false;
            this.m_txStats.ResetStats();
        }

        public override void Reset()
        {
            base.Reset();
            this.m_txStats.ResetStats();
        }

        public void Run()
        {
            if (logger.IsInfoEnabled)
                logger.Info("CLIENT {0}: running pub thread", this.m_client.IdStr);

            int lowRateMaxThreshold = 1000;
            long ticksToDelay = 0;
            if (this.m_publishProps.MsgRate != 0)
            {
                // Example: at MsgRate 5000, 10,000,000 ticks per second / 5000 gives 2000 ticks
                // (0.2 ms) between messages. At rate 0 it stays 0 and every target time equals the
                // schedule origin.
                ticksToDelay = (long)(TimeSpan.TicksPerSecond / this.m_publishProps.MsgRate);
            }

            DateTime lastBurstTime = DateTime.UtcNow;
            TimeSpan burstDuration = TimeSpan.Zero;
            TimeSpan interBurstDuration = TimeSpan.Zero;
            TimeSpan tickSpan = TimeSpan.FromTicks(ticksToDelay);
            TimeSpan msgPublishTimeAccumulated = TimeSpan.Zero;
            TimeSpan mtrCatchupComfortThreshold = TimeSpan.FromMilliseconds(200.0);

            String[] epLst = this.m_client.ClientProps.ExtraPropsList;
            String epKey = "";

            epKey = CliOptions.BRARARIA_SDKPERF_MTR_CATCHUP_NS;
            if (CommonUtils.EplKeyIsPresent(epLst, epKey))
            {
                // The extra property is given in nanoseconds and divided by 1,000,000 to get
                // milliseconds. For example, 50,000,000 gives a 50 ms threshold instead of the 200
                // ms default.
                mtrCatchupComfortThreshold = TimeSpan.FromMilliseconds(Double.Parse(CommonUtils.EplGetValue(epLst, epKey)) / 1000000);
            }

            bool msgRateIsMax = m_publishProps.MsgRateIsMax;

            TimeSpan timeDiffPubPublish = TimeSpan.Zero;
            DateTime absolutePublishTime = DateTime.MinValue; // should contain the time when publisher should have sent the message
                            // Time calculated from publisher startrting time. There can drift in the actual time different (Latency calculated assuming publisher start time)

            Int64 msgSentCounter = 0;
            Int64 xaCounter = 0;
            long maxMsgId = -1;
            long offset = this.m_publishProps.OrderOffset;
            int numMsgsAvailable = this.m_msgs.Count;
            bool wantToolData = this.m_statsProps.WantToolData;
            bool burstOn = false;
            // A configured value of zero or less falls back to three send attempts per message.
            int maxResends = this.m_client.ClientProps.MaxResends > 0 ? this.m_client.ClientProps.MaxResends : 3;
            bool msgSent = false;
            int lowRate_withTimingFactor = 10;
            this.m_shutdownFlag = false;

            // Calculate burst parameters
            if ((this.m_publishProps.BurstDuration > 0) && (this.m_publishProps.InterBurstDuration > 0))
            {
                burstDuration = TimeSpan.FromSeconds(this.m_publishProps.BurstDuration);
                interBurstDuration = TimeSpan.FromSeconds(this.m_publishProps.InterBurstDuration);
                // Bursting is on only when both durations are positive. Then the loop publishes
                // for burstDuration and sleeps for interBurstDuration.
                burstOn = true;
            }

            try
            {
                m_client.Connect(); 

            }
            catch (Exception e)
            {
                StringBuilder errorMsg = new StringBuilder();
                errorMsg.AppendFormat("CLIENT {0}: Error received while connecting channel. Cause: {1}\n", m_client.IdStr, e);
                logger.Error(errorMsg.ToString());
                Console.Write("\n\n{0}\n\n", errorMsg.ToString());
                // A failed connect only sets the shutdown flag, so the publish loop never runs.
                // Start and end times and the done flags are still set below.
                this.m_shutdownFlag = true;

            }

            this.m_startTime = DateTime.UtcNow;
            DateTime absoluteTimeForMsgPublishingAfterBurstCalculation = this.m_startTime;
            long perfTime = 0;
            this.m_isPublishing = true;


            bool smoothPublishCalculateLatency = m_client.ClientProps.SmoothPubCalcLat;
            bool increaseAbsolutePublishTimeAtNextLoop = false;

            double doubleMsgPerSecRate = m_publishProps.MsgRate;
            bool stopOnError = m_client.ClientProps.StopOnError;

            int sendMultipleCnt = m_publishProps.SendMultiple;
            List<MsgProperties> sendMultipleList = new List<MsgProperties>();

            long ticksPerPub = 0;
            if (m_publishProps.MsgRate != 0)
            {
                // Same spacing as ticksToDelay, but in high-resolution counter units. Example: a
                // frequency of 10,000,000 at rate 1000 gives 10,000 counts per message.
                ticksPerPub = (long)(HighResolutionCounter.Frequency / m_publishProps.MsgRate);
            }

            long expectedNextTime = 0;
            long tickCount = 0;
            expectedNextTime = Utils.HighResolutionCounter.GetTickCount();

            bool wantReplicationReconnect = m_client.ClientProps.WantReplicationReconnect;


            // Start publishing
            try
            {
                // The post-increment makes the counter 1-based inside the body. With
                // m_numMsgsToPublish 3, the body runs for ids 1, 2 and 3. The body may lower
                // msgSentCounter, which makes the loop send those ids again.
                while ((msgSentCounter++ < this.m_numMsgsToPublish) && (this.m_shutdownFlag == false))
                {
                    // If replication switchover then hold here until replication reconnect is complete...
                    if (wantReplicationReconnect)
                    {
                        while (this.m_client.ClientState != CscsmpClient.ClientStateType.Connected && !this.m_shutdownFlag)
                        {
                            Thread.Sleep(1000);
                        }

                        if (m_client.ReplicationReconnecting)
                        {
                            // Rewinds to the first message not acknowledged. Because the increment
                            // already happened, this pass sends LastAckedMsgId + 1, and ids up to
                            // maxMsgId are marked Republished when tool data is wanted.
                            msgSentCounter = m_client.LastAckedMsgId + 1;
                            this.m_client.ReplicationReconnecting = false;
                            logger.Warn("CLIENT {0}: Reconnected following replication switchover.  Republishing msgIds: {1} - {2}", m_client.IdStr, msgSentCounter, maxMsgId);

                        }
                    }

                    // Throttle the message rate
                    if (smoothPublishCalculateLatency && m_publishProps.MsgRate != 0)
                    {
                        // The schedule grows from the starting count by a fixed step and is never
                        // rebased. After a stall the loop sends without waiting until it is back
                        // on schedule, and each late message is counted as behind.
                        expectedNextTime += ticksPerPub;

                        tickCount = Utils.HighResolutionCounter.GetTickCount();
                        if (expectedNextTime < tickCount)
                        {
                            m_txStats.IncStat(PerfStats.StatType.PsmNumTimesBehind);
                            m_txStats.UpdatePsmMaxCyclesBehind(tickCount - expectedNextTime);
                        }
                        else
                        {
                            // Busy-waits instead of sleeping, to hit the target count closely.
                            do
                            {
                                tickCount = Utils.HighResolutionCounter.GetTickCount();
                            } while (expectedNextTime > tickCount);
                        }

                        // The scheduled count, not the actual send time, becomes the tool-data
                        // timestamp. Outside this branch perfTime stays 0.
                        perfTime = expectedNextTime;
                    }
                    else
                    {
                        if (burstOn)
                        {
                            if ((DateTime.UtcNow.Ticks - lastBurstTime.Ticks) >= burstDuration.Ticks)
                            {
                                // Back to sleep for a bit
                                Thread.Sleep(interBurstDuration);

                                // Adjust the start time to compensate for the burst sleep
                                absoluteTimeForMsgPublishingAfterBurstCalculation = DateTime.UtcNow - TimeSpan.FromMilliseconds(tickSpan.TotalMilliseconds * msgSentCounter);
                                // lastBurstTime is reset only at the next send attempt, so the new
                                // burst window starts when publishing resumes.
                                increaseAbsolutePublishTimeAtNextLoop = true;
                            }
                        }


                        if (doubleMsgPerSecRate > lowRateMaxThreshold)
                        {
                            // Above 1000 msg/s only every tenth message waits, and the nine
                            // between go out unpaced. Example: at 5000 msg/s, message 10 waits for
                            // origin + 2 ms and message 20 for origin + 4 ms.
                            if (msgSentCounter % lowRate_withTimingFactor == 0)
                            {
                                msgPublishTimeAccumulated = TimeSpan.FromMilliseconds(tickSpan.TotalMilliseconds * msgSentCounter);
                                absolutePublishTime = absoluteTimeForMsgPublishingAfterBurstCalculation + msgPublishTimeAccumulated;
                                timeDiffPubPublish = _WaitUntil(absolutePublishTime); 
                            }
                        }
                        else
                        {
                            msgPublishTimeAccumulated = TimeSpan.FromMilliseconds(tickSpan.TotalMilliseconds * msgSentCounter);
                            absolutePublishTime = absoluteTimeForMsgPublishingAfterBurstCalculation + msgPublishTimeAccumulated;
                            timeDiffPubPublish = _WaitUntil(absolutePublishTime); 
                        }

                        // When the value returned by _WaitUntil is more negative than minus the
                        // comfort threshold, the max-rate mode moves the origin forward. The
                        // backlog is dropped and the loop does not try to catch up on it.
                        if (msgRateIsMax && timeDiffPubPublish + mtrCatchupComfortThreshold < TimeSpan.Zero)
                        {
                            // Would like to catch up on default rate.  Move the absolute start time forward.
                            absoluteTimeForMsgPublishingAfterBurstCalculation = DateTime.UtcNow - TimeSpan.FromMilliseconds(tickSpan.TotalMilliseconds * msgSentCounter);
                        }
                    }


                    // Cycles through the templates. Example: with 3 templates, ids 1, 2, 3, 4 use
                    // indexes 0, 1, 2, 0. With no templates, the modulo throws
                    // DivideByZeroException, which the outer catch logs before publishing ends.
                    int msgIndex = (int)((msgSentCounter - 1) % (numMsgsAvailable));
                    if (wantToolData)
                    {

                        // Set the pubindex and timestamp
                        m_client.UpdateToolData(m_msgs[msgIndex], msgSentCounter, perfTime);
                        // An id at or below the highest one already sent is a resend after a
                        // rewind.
                        if (msgSentCounter <= maxMsgId)
                        {
                            m_msgs[msgIndex].ToolData.Republished = true;
                        }

                    }

                    if (m_publishProps.ADAckImmediatelyInterval > 0)
                    {
                        // Example: an interval of 5 asks for an immediate ack on ids 5, 10, 15 and
                        // so on. The flag is cleared on the other ids because the template objects
                        // are reused.
                        if ((msgSentCounter % m_publishProps.ADAckImmediatelyInterval) == 0)
                        {
                            m_msgs[msgIndex].ADAckImmediately = true;
                        }
                        else
                        {
                            m_msgs[msgIndex].ADAckImmediately = false;
                        }
                    }

                    if (m_partitionKeyList != null && m_partitionKeyList.Count > 0)
                    {
                        m_msgs[msgIndex].PartitionKey = m_partitionKeyList[ m_partitionKeyIndex % (m_partitionKeyList.Count) ];
                        m_partitionKeyIndex++;
                    }

                    msgSent = false;
                    // Each pass is one attempt. The loop ends at the first success, after
                    // maxResends attempts, or on shutdown.
                    for (int resends = 0; resends < maxResends && (m_shutdownFlag == false) && (msgSent == false); resends++)
                    {
                        // Publish the message(s).
                        try
                        {

                            if (burstOn & increaseAbsolutePublishTimeAtNextLoop)
                            {
                                increaseAbsolutePublishTimeAtNextLoop = false;
                                lastBurstTime = DateTime.UtcNow;
                            }

                            if (stopOnError && m_client.AsyncExceptionOccured)
                            {
                                StringBuilder errorMsg = new StringBuilder();
                                errorMsg.AppendFormat("CLIENT {0}: Async exception occured.  Aborting publish of message.", m_client.IdStr);
                                logger.Error(errorMsg.ToString());
                                StopPublish();
                                // continue uses up this attempt with msgSent still false, and the
                                // loop condition then sees the stop.
                                continue;
                            }

                            if (sendMultipleCnt > 0)
                            {
                                // Messages build up across outer iterations. The vector is sent
                                // when it reaches the configured size or when the last message is
                                // added. msgSent is also set for messages that were only queued.
                                sendMultipleList.Add(m_msgs[msgIndex]);
                                if (sendMultipleList.Count > sendMultipleCnt)
                                {
                                    logger.Error("CLIENT " + m_client.IdStr + ": Send vector too large: " + sendMultipleList.Count.ToString());
                                    StopPublish();
                                }
                                else if ((sendMultipleList.Count == sendMultipleCnt) || (msgSentCounter == m_numMsgsToPublish))
                                {
                                    m_client.publishSendMultiple(sendMultipleList, m_producerIndex);
                                    sendMultipleList = new List<MsgProperties>();
                                }
                            }
                            else
                            {
                                m_client.PublishMsg(m_msgs[msgIndex], m_producerIndex);
                            }
                            // A sent message ends the resend loop; a value still false after the
                            // loop means every resend failed.
                            msgSent = true;

                            if (msgSentCounter > maxMsgId)
                            {
                                maxMsgId = msgSentCounter;
                            }

                            if (m_xaSize > 0)
                            {
                                // Every m_xaSize-th id closes a transaction. Every
                                // m_xaRollbackInterval-th transaction is rolled back instead of
                                // committed. Example: size 100 and interval 3 commit at ids 100
                                // and 200 and roll back at 300.
                                if ((msgSentCounter % m_xaSize) == 0)
                                {
                                    xaCounter++;
                                    bool doRollback = false;
                                    if (m_xaRollbackInterval > 0)
                                    {
                                        if ((xaCounter % m_xaRollbackInterval) == 0)
                                        {
                                            doRollback = true;
                                        }
                                        else
                                        {
                                            doRollback = false;
                                        }
                                    }

                                    try
                                    {
                                        m_client.CommitTransactionOnCurrPub(m_producerIndex, doRollback);
                                    }
                                    catch (Exception e)
                                    {
                                        // Roll back
                                        xaCounter--;

                                        // A failed commit undoes the transaction count and moves
                                        // the counter back one transaction. Example: a failure at
                                        // id 300 sets it to 200, so the loop resends 201–300, now
                                        // marked Republished.
                                        msgSentCounter -= m_xaSize;
                                        logger.Warn("CLIENT {0}: Error received while committing. Cause: {1}\n", m_client.IdStr, e);
                                    }
                                }
                            }

                            if (logger.IsDebugEnabled)
                                logger.Debug(String.Format("CLIENT {0}: Sent msg id {1} successfully", this.m_client.IdStr, msgSentCounter));
                        }
                        catch (Exception e)
                        {
                            StringBuilder errorMsg = new StringBuilder();
                            errorMsg.AppendFormat("CLIENT {0}: Cannot publish XML message due to: {1}", m_client.IdStr, e);

                            // Adds the SDK's last recorded response code, subcode and error text
                            // to the log line.
                            SDKErrorInfo sdkErrorInfo = ContextFactory.Instance.GetLastSDKErrorInfo();
                            errorMsg.AppendFormat(" ErrorInfo: RC: {0}, SC: {1}, Info: {2}", sdkErrorInfo.ResponseCode, sdkErrorInfo.SubCode, sdkErrorInfo.ErrorStr);

                            logger.Error(errorMsg.ToString());

                            if (stopOnError)
                            {
                                logger.Error(errorMsg.ToString());
                                Console.Write("\n\n{0}\n\n", errorMsg.ToString());
                                StopPublish();

                            }
                            else
                            {
                                logger.Warn(errorMsg.ToString());

                                // Wait for reconnect, or for a stop
                                while (m_client.IsConnected == false && m_shutdownFlag == false)
                                {
                                    Thread.Sleep(1000);
                                }

                                logger.Warn("CLIENT {0}: Publishing resuming following reconnect.", m_client.IdStr);
                            }

                        }
                    }
                    // After a failure the counter still moves on. The message is skipped, not
                    // held.
                    if ((msgSent == false) && (m_shutdownFlag == false))
                    {
                        logger.Warn("CLIENT {0}: Unable to successfully publish message number {1}. Retries exhausted. Moving on to next message.", m_client.IdStr, msgSentCounter);
                    }

                }

                // Closes the last open transaction. It counts toward the rollback interval like
                // any other, so it may be rolled back.
                if (m_xaSize > 0 && !m_skipFinalCommit)
                {
                    xaCounter++;
                    bool doRollback = false;
                    if (m_xaRollbackInterval > 0)
                    {
                        if ((xaCounter % m_xaRollbackInterval) == 0)
                        {
                            doRollback = true;
                        }
                        else
                        {
                            doRollback = false;
                        }
                    }

                    try
                    {
                        m_client.CommitTransactionOnCurrPub(m_producerIndex, doRollback);
                    }
                    catch (Exception e)
                    {
                        // Unlike a mid-loop failure, nothing is resent here; the error is only
                        // logged.
                        xaCounter--;
                        StringBuilder errorMsg = new StringBuilder();
                        errorMsg.AppendFormat("CLIENT {0}: Error received while committing. Cause: {1}\n", m_client.IdStr, e);
                        logger.Error(errorMsg.ToString());
                    }

                }
            }
            catch (Exception e)
            {
                StringBuilder errorMsg = new StringBuilder();
                errorMsg.AppendFormat("CLIENT {0}: Error received while publishing. Cause: {1}\n", m_client.IdStr, e);
                logger.Error(errorMsg.ToString());
                Console.Write("\n\n{0}\n\n", errorMsg.ToString());

            }


            // Reached after normal completion, stop, connect failure or an exception, so the
            // timing and done flags are always set.
            this.m_endTime = DateTime.UtcNow;
            this.m_lastPubTime = this.m_endTime;

            this.m_isPublishing = false;
            this.m_donePublishing = true;

            if (logger.IsInfoEnabled)
                logger.Info("CLIENT {0}: pub thread stopped", this.m_client.IdStr);
        }
    }
}
