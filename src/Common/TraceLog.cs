using System;




namespace RenvaVex.Common
{
  public static class TraceLog
  {
    private static object OneAtATime = new object();

    /// <summary>
    /// Writes the line to standard output behind a time stamp. Lines from different threads are
    /// not interleaved.
    /// </summary>
    public static void WriteLine(string Line)
    {
      lock (OneAtATime)
      {
        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + Line);
      }
    }
  }
}
