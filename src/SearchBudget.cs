using System.Diagnostics;

namespace Sproti
{
  // A per-frame time budget shared by all spot searches.
  internal static class SearchBudget
  {
    // Milliseconds of search work allowed per frame.
    private const double FrameMs = 1.0;
    private static readonly Stopwatch  s_clock = Stopwatch.StartNew();
    private static int s_frame = -1;
    private static double s_used, s_sliceStart;
    private static double Now => s_clock.Elapsed.TotalMilliseconds;
    // Starts a slice of work; false when this frame's budget is already spent.
    public static bool Begin()
    {
      int frame = UnityEngine.Time.frameCount;
      // A new frame resets the spent time.
      if (frame != s_frame) { s_frame = frame; s_used = 0; }
      if (s_used >= FrameMs) return false;
      s_sliceStart = Now;
      return true;
    }
    /// <summary>
    /// Counts the open slice as well, so it can be asked during a slice.
    /// </summary>
    public static bool Exhausted => s_used + Now - s_sliceStart >= FrameMs;
    public static void End() => s_used += Now - s_sliceStart;
  }
}
