/*
 * Keeps a smoothed bytes-per-second rate from the progress counts passed to Sample, and formats
 * speeds and remaining times as text. Reset starts a fresh baseline, and HasRate stays false until
 * an interval of at least half a second has been measured.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace RenvoMex.WebSetup
{
    //Speed and remaining time from the byte counts the caller reports. While there is no
    //trustworthy rate yet, callers show "measuring" instead of a divide-by-zero number.
    internal sealed class SpeedMeter
    {
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// -1 means there is no baseline yet, so the first Sample only records one.
        /// </summary>
        double lastTime = -1;
        double rate;
        long lastBytes;
        bool hasRate;

        //Starts a new measurement at the current progress: a reset, a resume, and the verify
        //pass must never be divided against the previous measurement's elapsed time.
        public void Reset(long bytes)
        {
            lastTime = clock.Elapsed.TotalSeconds;
            lastBytes = bytes;
            hasRate = false;
            rate = 0;
        }

        public bool HasRate { get { return hasRate; } }
        public double BytesPerSecond { get { return hasRate ? rate : 0; } }

        public void Sample(long bytes)
        {
            double now = clock.Elapsed.TotalSeconds;
            // A count below the last one, such as a download restarting from zero, starts a new
            // baseline instead of producing a negative rate.
            if (lastTime < 0 || bytes < lastBytes)
            {
                lastTime = now;
                lastBytes = bytes;
                return;
            }
            double dt = now - lastTime;
            if (dt < 0.5)
                return; // stays fixed until there is a real interval to measure over
            // For example, with rate 1,000,000 and then 2,000,000 bytes over 1 s, the weight 0.4
            // gives 1,400,000. An interval of 2.5 s or more replaces the rate outright.
            double instant = (bytes - lastBytes) / dt;
            //The first rate is the instant one, so the ETA shows within the first second;
            //afterwards it tracks with a 2.5 s time constant, low-pass so dips smooth out.
            rate = hasRate ? rate + (instant - rate) * Math.Min(1.0, dt / 2.5) : instant;
            hasRate = true;
            lastTime = now;
            lastBytes = bytes;
        }

        public static string Speed(double bps)
        {
            // Uses 1024-based units: 1,572,864 gives "1.5 MB/s" and 1,536 gives "2 KB/s".
            if (bps >= 1024.0 * 1024.0)
                return (bps / (1024.0 * 1024.0)).ToString(
                    "0.0", CultureInfo.InvariantCulture) + " MB/s";
            if (bps >= 1024.0)
                return (bps / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB/s";
            return bps.ToString("0", CultureInfo.InvariantCulture) + " B/s";
        }

        //Under a minute rounds up, so an ETA never reads zero seconds.
        public static string Eta(double seconds)
        {
            // An empty string means there is no usable estimate.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                return "";
            if (seconds < 60)
                return Math.Max(1, (int)Math.Ceiling(seconds)) + " s left";
            if (seconds < 3600)
                return (int)(seconds / 60) + " min " + ((int)seconds % 60).ToString("00") +
                       " s left";
            return (int)(seconds / 3600) + " h " + (int)(seconds / 60) % 60 + " min left";
        }
    }
}
