/*
 * Collects what one download reports: each ProgressChanged value with its SrcInfo object, and the
 * final DownloadResult status, which also releases Wait. The result handler counts its calls in
 * Results with Interlocked, so a test can check that the result came once. Data and WaitFor are
 * static helpers for test data and polling.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace KnxCommunication.Tests
{
    /// <summary>
    /// Runs one download through IKnxCommunicate as a caller does and collects its events.
    /// </summary>
    class Download
    {
        public readonly List<int> Progress = new List<int>();
        public readonly List<object> Reports = new List<object>();
        public CompleteStatus? Result;
        public int Results;
        private readonly ManualResetEvent done = new ManualResetEvent(false);

        public Download(IKnxCommunicate communicate, bool progress = true)
        {
            if (progress)
                communicate.ProgressChanged += e => { lock (Progress) { Progress.Add(e.CurValue); Reports.Add(e.SrcInfo); } };
            communicate.DownloadResult += e => { Result = e.Result; Interlocked.Increment(ref Results); done.Set(); };
        }

        public CompleteStatus? Wait(int seconds)
        {
            // The wait may time out, and Result then stays null.
            done.WaitOne(seconds * 1000);
            // BackgroundWorker posts progress on the thread pool: let the last report land.
            Thread.Sleep(200);
            return Result;
        }

        public static byte[] Data(int length)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = (byte)(i + 1);
            return data;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls at most 50 times, 20 ms apart, which is about one second, and returns without
            // failing if the condition never holds.
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(20);
        }
    }
}
