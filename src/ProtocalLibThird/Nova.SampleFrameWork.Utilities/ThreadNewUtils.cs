/*
 * Blocks the calling thread for at least the given milliseconds in slices of interval.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Nova.SampleFrameWork.Utilities
{
    public static class ThreadNewUtils
    {
        /// <summary>
        /// 阻塞指定毫秒数，每次休眠 interval 毫秒
        /// </summary>
        public static void Delay(int milliseconds, int interval)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < milliseconds)
            {
                // Min keeps the last slice from overshooting: Delay(250, 100) sleeps 100, 100,
                // then about 50.
                Thread.Sleep((int)Math.Min(interval, milliseconds - sw.ElapsedMilliseconds));
            }
        }
    }
}
