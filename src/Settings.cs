using System;




namespace TaskbarDock
{
  public static class Settings
  {

    /// <summary>
    /// The day's figures that the syncs fill in. They are kept in memory only.
    /// </summary>
    public class StatusData
    {
      public uint NPinnedIcons     = 0;
      public uint NBins            = 0;
      public uint NIconsInBins     = 0;
      public uint NIconsInBins_Avg = 0;
      public uint NNonPinnedIcons  = 0;
    }

    private static StatusData _TodaysData = null;
    private static DateTime   _TodaysDate = DateTime.MinValue;
    private static object     OneAtATime  = new object();

    /// <summary>
    /// The same object all day. Once the date has changed, a new one with zero figures is started.
    /// </summary>
    public static StatusData TodaysData
    {
      get
      {
        lock (OneAtATime)
        {
          if (_TodaysData == null || _TodaysDate != DateTime.Today)
          {
            _TodaysData = new StatusData();
            _TodaysDate = DateTime.Today;
          }
          return _TodaysData;
        }
      }
    }

  }
}
