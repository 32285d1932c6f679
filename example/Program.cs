// The example host: boots the game, then runs frames at the game's pace and hands each line of stdin to its console.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace SprotiExample
{
    public static class Program
    {
        public static int Main()
        {
            Host.Boot();
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            long frames = 0;
            while (!lines.IsCompleted)
            {
                while (lines.TryTake(out string line))
                {
                    Host.Command(line);
                }
                Host.Frames(1);
                frames++;
                // Real time: the next frame on the next 20 ms tick.
                int wait = (int)(frames * Host.FrameTime * 1000 - clock.ElapsedMilliseconds);
                if (wait > 0)
                {
                    Thread.Sleep(wait);
                }
            }
            return 0;
        }
    }
}
