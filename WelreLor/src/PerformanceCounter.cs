/*
 * Two stopwatches that each return the seconds since their previous call, or since construction,
 * and then restart from now. One reads the wall clock; the other reads the Windows high-resolution
 * counter through Kernel32.
 */
using System;
using System.Runtime.InteropServices;

namespace WelreLor
{
    public class PerformanceCounter
    {
        private DateTime startTime;

        public PerformanceCounter()
        {
            startTime = DateTime.Now;
        }

        public double UpdateDeltaTime()
        {
            DateTime now = DateTime.Now;
            TimeSpan ts = now - startTime;
            startTime = now;
            // Dividing TotalMilliseconds by 1000 gives seconds with a fraction, e.g. 250 ms
            // returns 0.25.
            return ts.TotalMilliseconds / 1000.0;
        }


    }

    /// <summary>
    /// Use this if you need more accurate time information than PerformanceCounter gives.
    /// </summary>
    public class HighPerformanceCounter
    {
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        private long startTime, stopTime;
        private long freq;

        public HighPerformanceCounter()
        {
            QueryPerformanceFrequency(out freq);
            QueryPerformanceCounter(out startTime);
            stopTime = startTime;
        }

        public double UpdateDeltaTime()
        {
            QueryPerformanceCounter(out stopTime);
            // Counter ticks divided by ticks per second give seconds: 2,500,000 ticks at a
            // frequency of 10,000,000 is 0.25 s.
            double delta = (double)(stopTime - startTime) / (double)freq;
            startTime = stopTime;
            return delta;
        }
    }
}
