/*
 * Runs the float's mission as a polled state machine. Main sets local time from the real-time
 * clock, loads the state names used in log rows, and starts the SBE41 and ADuC serial readers. It
 * then loops roughly every 100 ms. Each pass runs one case of the switch on CPFState, which
 * enqueues a log entry and may change state or re-arm the timer, and then drains MessageQueue into
 * the logger. When the Exit state clears missionRun, the loop ends and the log is closed, the GPS
 * stopped and the SD card unmounted.
 */
using System;
using System.Threading;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using System.IO.Ports;
using GHI.Premium.IO;
using GHI.Premium.Hardware;

namespace miniCPF
{
    public class Program
    {
        #region "Variables/objects/delegates"

        // Mission states
        public enum CPFStates
        {
            /// <summary>
            /// Member order fixes the numeric values that index stateName; lastState only sizes
            /// that array.
            /// </summary>
            Initialize,
            PreMissionDelay,
            StartSurfaceOps,
            WaitingForTimeSynch,
            SurfaceOps,
            StartAutoballast,
            Autoballast,
            StartDescend,
            Descend,
            StartDescendPark,
            DescendPark,
            StartAscend,
            Ascend,
            StartAscendPark,
            AscendPark,
            StartEmergencyAscend,
            EmergencyAscend,
            StartRecovery,
            Recovery,
            ProcessErrors,
            Exit,
            lastState,
        }

        // Used for simple timeouts - mostly for the mission states
        private static Timer CPFStateTimer = new Timer(new TimerCallback(CPFStateTimerCallback), null, 1000000, 1000000);

        // Must obtain GPS time before drawing any conclusions on mission timeouts
        public static bool timeSynched = false;

        // Main program loop - end program if this bit is cleared
        private static bool missionRun = true;

        // General fallout for state timer expiration
        private static bool stateTimedout = false;

        // Storage for dequeued messages
        private static byte[] dequeueMessage = new byte[256];

        // Used for console writes
        private static StringBuilder sb = new StringBuilder(256);
        private static byte[] loggerMessage = new byte[256];


        // Some static data arrays
        private static byte[] noCommentBytes = new byte[] { 0x4E, 0x43 };

        // Logs names of mission states to the mission log file
        public static byte[][] stateName = new byte[(int)CPFStates.lastState + 1][];

        // Queue to hold messages from sensors and the mission state machine
        public static ByteQueue MessageQueue = new ByteQueue();

        // Global mission state
        public static CPFStates CPFState;

        // Lock to keep the message queue safe
        public static object programLock = new object();
        #endregion


        #region "Main and dequeue processing"
        public static void Main()
        {
            // Done first so that DateTime.Now, used for the log file name and every row's
            // timestamp, reads from the real-time clock.
            Utility.SetLocalTime(RealTimeClock.GetTime());
            sb.Clear();
            sb.Append("Program Started: ");
            sb.Append(DateTime.Now.Date.ToString());
            Debug.Print(sb.ToString());

            // Must run before the first Logger.write, which reads stateName.
            setStateNames();
            SBE41.Init();
            ADuC.Init();
            
            CPFState = CPFStates.Initialize;
            while (missionRun)
            {
                switch (CPFState)
                {
                    case CPFStates.Initialize:
                        // The entry is enqueued before Logger.init, which works because the queue
                        // is drained only after the switch, when the log file is already open.
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        Logger.init();
                        // Fires after configFile.preMissionDelayTimeout and then every 5000 ms.
                        CPFStateTimer.Change(configFile.preMissionDelayTimeout, 5000);
                        CPFState = CPFStates.PreMissionDelay;
                        break;

                    case CPFStates.PreMissionDelay:
                        // The header is enqueued on every pass, so a waiting state writes up to
                        // about ten rows per second until its timeout.
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }

                        if (stateTimedout)
                        {
                            stateTimedout = false;
                            lock (programLock)
                            { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                            CPFState = CPFStates.StartSurfaceOps;
                        }
                        break;

                    case CPFStates.StartSurfaceOps:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        uBloxGPS.start();
                        CPFStateTimer.Change(configFile.synchTimeTimeout, 1000);
                        CPFState = CPFStates.WaitingForTimeSynch;
                        break;

                    case CPFStates.WaitingForTimeSynch:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        // timeSynched is only read in this class. A synch and a timeout both lead
                        // to SurfaceOps; if both hold in one pass, both blocks run and the timer
                        // is re-armed twice with the same values.
                        if (timeSynched)
                        {
                            CPFStateTimer.Change(configFile.surfaceOpsTimeout, 1000);
                            CPFState = CPFStates.SurfaceOps;
                        }
                        if (stateTimedout)
                        {
                            stateTimedout = false;
                            lock (programLock)
                            { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                            CPFStateTimer.Change(configFile.surfaceOpsTimeout, 1000);
                            CPFState = CPFStates.SurfaceOps;
                        }
                        break;

                    case CPFStates.SurfaceOps:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        if (stateTimedout)
                        {
                            stateTimedout = false;
                            lock (programLock)
                            { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                            // Parks the timer again. When AscendPark later returns to SurfaceOps,
                            // this long setting ends that wait, about 1000 s after this point.
                            CPFStateTimer.Change(1000000, 1000000);
                            CPFState = CPFStates.StartAutoballast;
                        }
                        break;
                    // From here each state only logs and advances one step per pass, through
                    // autoballast, descend, descend park, ascend and ascend park, then back to
                    // SurfaceOps. That is ten passes for the whole cycle.
                    case CPFStates.StartAutoballast:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.Autoballast;
                        break;

                    case CPFStates.Autoballast:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.StartDescend;
                        break;

                    case CPFStates.StartDescend:
                        lock (programLock)                        
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }                        
                        CPFState = CPFStates.Descend;
                        break;

                    case CPFStates.Descend:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.StartDescendPark;
                        break;

                    case CPFStates.StartDescendPark:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.DescendPark;
                        break;

                    case CPFStates.DescendPark:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.StartAscend;
                        break;

                    case CPFStates.StartAscend:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.Ascend;
                        break;

                    case CPFStates.Ascend:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.StartAscendPark;
                        break;

                    case CPFStates.StartAscendPark:
                        lock (programLock)
 			            { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.AscendPark;
                        break;

                    case CPFStates.AscendPark:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.SurfaceOps;
                        break;

                    // EmergencyAscend leads through StartRecovery to Recovery. Like ProcessErrors,
                    // Recovery stays put and logs on each pass.
                    case CPFStates.StartEmergencyAscend:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.EmergencyAscend;
                        break;

                    case CPFStates.EmergencyAscend:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.StartRecovery;
                        break;

                    case CPFStates.StartRecovery:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        CPFState = CPFStates.Recovery;
                        break;

                    case CPFStates.Recovery:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        break;

                    case CPFStates.ProcessErrors:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        break;

                    // Clearing missionRun ends the while loop after this pass's queue is drained.
                    case CPFStates.Exit:
                        lock (programLock)
                        { MessageQueue.Enqueue(Logger.getNewLogArrayHeader(noCommentBytes)); }
                        missionRun = false;
                        break;
                }
                // Process the queue
                if (MessageQueue.Count > 0)
                    {
                        processMessageQueue();
                    }
                // The sleep sets the pass rate and therefore the resolution of every timeout
                // check.
                Thread.Sleep(100);
            }            

            // Cleanup
            Logger.close();
            uBloxGPS.close();
            Logger.unMount();
        }



        /// <summary>
        /// Dequeues and logs every waiting entry, each as the comment column of one log row.
        /// </summary>
        private static void processMessageQueue()
        {
            // Empty message queue first
            do
            {
                Array.Clear(dequeueMessage, 0, dequeueMessage.Length);
                // Dequeue runs under programLock, the same lock held around every Enqueue in this
                // class.
                lock (programLock) { dequeueMessage = MessageQueue.Dequeue(); }

                // Entries starting with this fixed five-byte prefix go through SBE41.parse, whose
                // result must be at least 256 bytes long for the copy. All other entries are
                // copied as they are and must be no longer than 256 bytes.
                if (dequeueMessage[0] == 0x53 && dequeueMessage[1] == 0x42 && dequeueMessage[2] == 0x45 && dequeueMessage[3] == 0x34 && dequeueMessage[4] == 0x31)
                {
                    Array.Clear(loggerMessage, 0, loggerMessage.Length);
                    lock (programLock) { Array.Copy(SBE41.parse(dequeueMessage), loggerMessage, 256); }
                }
                else
                {
                    Array.Clear(loggerMessage, 0, loggerMessage.Length);
                    Array.Copy(dequeueMessage, loggerMessage, dequeueMessage.Length);
                }

                sb.Clear();
                sb.Append(Encoding.UTF8.GetChars(loggerMessage));
                // Trailing zero bytes are trimmed and zeros inside the text become tabs, so a
                // header built from noCommentBytes logs as just its two characters.
                Logger.write(Logger.ColumnNums.comment, sb.ToString().TrimEnd('\0').Replace('\0', '\t'));


            } while (MessageQueue.Count > 0);


        }
        #endregion
        
        #region "Program subroutines/functions"


        // Bad place to jump into the mission states
        private static void setStateNames()
        {
            // stateName has 22 slots: indexes 0 to 20 are filled here and the lastState slot stays
            // null. Each name is padded to 20 characters so the state column has a fixed width,
            // and each index must equal its enum value.
            stateName[0] = Encoding.UTF8.GetBytes("Initialize          ");
            stateName[1] = Encoding.UTF8.GetBytes("PreMissionDelay     ");
            stateName[2] = Encoding.UTF8.GetBytes("StartSurfaceOps     ");
            stateName[3] = Encoding.UTF8.GetBytes("WaitingForTimeSynch ");
            stateName[4] = Encoding.UTF8.GetBytes("SurfaceOps          ");
            stateName[5] = Encoding.UTF8.GetBytes("StartAutoBallast    ");
            stateName[6] = Encoding.UTF8.GetBytes("Autoballast         ");
            stateName[7] = Encoding.UTF8.GetBytes("StartDescend        ");
            stateName[8] = Encoding.UTF8.GetBytes("Descend             ");
            stateName[9] = Encoding.UTF8.GetBytes("StartDescendPark    ");
            stateName[10] = Encoding.UTF8.GetBytes("DescendPark         ");
            stateName[11] = Encoding.UTF8.GetBytes("StartAscend         ");
            stateName[12] = Encoding.UTF8.GetBytes("Ascend              ");
            stateName[13] = Encoding.UTF8.GetBytes("StartAscendPark     ");
            stateName[14] = Encoding.UTF8.GetBytes("AscendPark          ");
            stateName[15] = Encoding.UTF8.GetBytes("StartEmergencyAscend");
            stateName[16] = Encoding.UTF8.GetBytes("EmergencyAscend     ");
            stateName[17] = Encoding.UTF8.GetBytes("StartRecovery       ");
            stateName[18] = Encoding.UTF8.GetBytes("Recovery            ");
            stateName[19] = Encoding.UTF8.GetBytes("ProcessErrors       ");
            stateName[20] = Encoding.UTF8.GetBytes("Exit                ");
        }

        // Convenience. Enables writing state code in a somewhat sequential manner
        private static void CPFStateTimerCallback(object o)
        {
            // Runs on the timer's thread and only sets stateTimedout. The main loop reads and
            // clears the flag, so a timeout is acted on at the next pass, up to about 100 ms
            // later, and all state changes stay on the main loop.
            stateTimedout = true;
        }
        #endregion
    }
}
