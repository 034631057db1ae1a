using System;
using System.Threading;




namespace RenvaVex.Common
{
  public static class Error
  {
    /// <summary>
    /// Runs Method with Argument. An exception it throws is written to the trace log and goes no
    /// further, so a thread body that fails does not bring the process down.
    /// </summary>
    public static void RunWithErrorLogging(ParameterizedThreadStart Method, object Argument)
    {
      try
      {
        Method(Argument);
      }
      catch (Exception ex) { TraceLog.WriteLine("Unhandled error in " + Method.Method.Name + ": " + ex); }
    }
  }
}
