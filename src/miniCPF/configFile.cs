using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using GHI.Premium.IO;


namespace miniCPF
{
    class configFile
    {

        /// <summary>
        /// These timeouts are mutable statics, unlike the const gains below, so other code can
        /// change them at run time.
        /// </summary>
        public static int surfaceOpsTimeout = 10000;
        public static int preMissionDelayTimeout = 2000;
        public static int synchTimeTimeout = 100000;

        //Control Parameters
        public const double KVel = 200.0; //Velocity Gain
        public const double TiVel = 50000.0; //Velocity Integral Time Constant

        public const double TdVel = 1.0; //Lead Compensator Upper Time Constant
        public const double TfVel = 2.0; //Infinite Gain Lag Compensator Time Constant
        public const double TtVel = 100.0; //Lead Compensator Transfer Function Constant
        public const double BVel = 1.0; //Lead Compensator Transfer Function Constant

        /// <summary>
        /// The limits are symmetric, giving the clamped output a 100-unit span.
        /// </summary>
        public const double uLowVel = -50.0; //Anti-windup low limit
        public const double uHighVel = 50.0; //Anti-windup high limit
        public const double hVel = 0.5; // Velocity and Position compensator loop time
        public const double COUNTSperREV = 2000.0; //PDS motor counts per revolution

        // Minimum voltage before backup system burn starts
        public const double batteryBusThreshold = 28.0;
        
    }
}
