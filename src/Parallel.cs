/*
 * Calls action(i) for every i in [fromInclusive, toExclusive) on one worker per processor. Workers
 * take indexes in chunks of 10 from a shared counter under a lock, and the caller blocks until all
 * finish.
 */
using System;

namespace MandelBrowser
{
    public class Parallel
    {
        public static void For(int fromInclusive, int toExclusive, ForDelegate action)
        {
            int nProcs = Environment.ProcessorCount;
            int chunkSize = 10;
            // Starts one chunk early because each worker adds chunkSize before reading, so the
            // first chunk begins at fromInclusive.
            int cnt = fromInclusive - chunkSize;
            ThreadDelegate work = new ThreadDelegate(delegate()
            {
                while (true)
                {
                    int from;
                    lock (typeof(Parallel))
                    {
                        cnt += chunkSize;
                        from = cnt;
                    }
                    for (int i = from; i < from + chunkSize; i++)
                    {
                        if (i < toExclusive)
                            action(i);
                        else
                            return;

                    }
                }
            });
            IAsyncResult[] results = new IAsyncResult[nProcs];
            for (int i = 0; i < nProcs; i++)
            {
                results[i] = work.BeginInvoke(null, null);
            }
            for (int i = 0; i < nProcs; i++)
                work.EndInvoke(results[i]);
        }
    }
}
