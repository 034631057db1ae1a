using System;
using System.Windows.Forms;

using TaskbarDock.AppIntegration;




namespace TaskbarDock
{
  public static class Program
  {
    /// <summary>
    /// Starts the data service on this UI thread and runs its message loop until the process is
    /// ended.
    /// </summary>
    [STAThread]
    public static void Main( )
    {
      DataService.Start();
      Application.Run();
    }
  }
}
