/*
 * Runs one step of a discrete velocity controller and sends the result to the motor drive as a jog
 * velocity. Each call differences SBE41.pressure against the previous sample over the step h and
 * smooths that estimate through the y2/y1 filter. It then forms v from proportional, derivative
 * and integral terms, clamps it to [uLow, uHigh], and scales it by COUNTSperREV before calling
 * Elmo.sendJV. Filter and integral state persist in static Vel fields, so calls are expected once
 * per interval h.
 */
using System;
using Microsoft.SPOT;

namespace miniCPF
{
    public static class BuoyancyControl
    {
        static private double pressureDBar = double.NaN;
        static private double lastPressure = 0;

        /// <summary>
        /// The static fields carry controller state from one call to the next; the constants are
        /// fixed at build time from configFile.
        /// </summary>
        struct Vel
        {
            // intermediate calcs
            public static double I = 0;
            public static double y1 = 0;
            public static double y2 = 0;
            public static double v = 0;
            public static double u = 0;
            public static double uCPS = 0;

            // constants
            public const double K = configFile.KVel;
            public const double Ti = configFile.TiVel;
            public const double Td = configFile.TdVel;
            public const double Tf = configFile.TfVel;
            public const double Tt = configFile.TtVel;
            public const double B = configFile.BVel;
            public const double uLow = configFile.uLowVel;
            public const double uHigh = configFile.uHighVel;
            public const double h = configFile.hVel;
            public const double den = 6.5;
            public const double p1 = 0.6153846153846154;
            public const double p2 = h / den;
            public const double p3 = h * K / Ti;
            public const double p4 = 400.0;
            public const double p5 = 0.005;
        }


        public static void PIDPlatformVelocity(double velocitySetPoint)
        {   
            double instVelocity = 0;
            pressureDBar = SBE41.pressure;
            //units of dPressure/dHeight = 10 dBar / 9.8 m
            instVelocity = (pressureDBar - lastPressure) / Vel.h;
            lastPressure = pressureDBar;
            // vel rate of data collection 0.5
            Vel.y2 = Vel.p1 * Vel.y2 + Vel.p2 * (instVelocity - Vel.y1);
            Vel.y1 = Vel.y1 + Vel.y2;
            // System single loop control
            Vel.v = Vel.K * ((Vel.B * velocitySetPoint) - Vel.y1) - (Vel.p4) * Vel.y2 + Vel.I;

            // Example: with uLow -1 and uHigh 1, a v of 1.4 sends u = 1 and a v of 0.3 passes
            // through unchanged.
            if (Vel.v < Vel.uLow)
            {
                Vel.u = Vel.uLow;
            }
            else
            {
                if (Vel.v > Vel.uHigh)
                {
                    Vel.u = Vel.uHigh;
                }
                else
                {
                    Vel.u = Vel.v;
                }
            }
            // The p5·(u - v) term is nonzero only while the output is clamped, and it pulls the
            // integral back toward the limit so it does not keep growing.
            Vel.I = Vel.I + Vel.p3 * (velocitySetPoint - Vel.y1) + Vel.p5 * (Vel.u - Vel.v);
            Vel.uCPS = Vel.u * configFile.COUNTSperREV;
            Elmo.sendJV(Vel.uCPS);

        }
    }
}
