/*
 * Keeps per-user maps of taskbar-pinned shortcuts, and of "binned" shortcuts grouped under them,
 * by scanning shortcut folders and mirroring the results into values under HKEY_CURRENT_USER.
 * Start creates a hidden form and two one-shot WinForms timers on the calling thread. It then
 * launches a background worker that runs one full sync, turns on file-system watchers over the
 * three shortcut folders and blocks on a mutex until Stop releases it. Watcher events call
 * PerformSyncDelayed, which marshals onto the form's thread to start the timers, and each tick
 * runs PerformSync. PerformSync rebuilds PinnedItems first and BinnedItems second, because bins
 * are matched against the pinned names and IDs just published. When any registry value changes, a
 * sync raises its changed event and broadcasts a registered window message to all top-level
 * windows.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Reflection;

using Microsoft.Win32;

using TaskbarDock.ShellUtils;
using RenvaVex.Common;

using Timer = System.Windows.Forms.Timer;




namespace TaskbarDock.AppIntegration
{
  public static class DataService
  { 

    /// <summary>
    /// Fires PerformSync about 250 ms after being enabled; its Tick handler stops it first, so each
    /// enable yields at most one sync.
    /// </summary>
    public static Timer              DelayedSync  = null;
    /// <summary>
    /// Companion to DelayedSync with a 2000 ms delay; PerformSyncDelayed enables both, so one
    /// watcher event leads to a quick sync and a second one about 2 s later.
    /// </summary>
    public static Timer              DelayedSync2 = null;

    /// <summary>
    /// True from Start until Stop finishes; Start uses it to ignore a second call, and
    /// PerformSyncIfNeeded uses it to skip on-demand syncs while the watchers are active.
    /// </summary>
    public    static bool            AutoUpdaterRunning
    {
      get { return _AutoUpdaterRunning; }
      private set { _AutoUpdaterRunning = value; }
    }
    /// <summary>
    /// Set by the first completed DataService.PerformSync and never cleared, not even by Stop; it
    /// is separate from the PerformedSync fields of PinnedItems and BinnedItems.
    /// </summary>
    public    static bool            PerformedSync
    {
      get { return _PerformedSync; }
      private set { _PerformedSync = value; }
    }

    private   static bool            _AutoUpdaterRunning           = false;
    private   static bool            _PerformedSync                = false;

    /// <summary>
    /// Created owned by the thread that calls Start; the worker blocks on it, and only Stop's
    /// ReleaseMutex lets the worker finish. ReleaseMutex only succeeds on the owning thread, so
    /// Stop must run on the same thread as Start.
    /// </summary>
    private  static Mutex            WorkerExitSignal  = null;
    private  static Thread           WorkerThread      = null;
    /// <summary>
    /// MinValue lets the first throttle check in the PerformSync...IfNotRecent methods pass at
    /// once.
    /// </summary>
    private   static DateTime        LastSync          = DateTime.MinValue;
    
    /// <summary>
    /// Never meant to be seen; it owns a window handle on Start's thread, so watcher threads can
    /// BeginInvoke onto it and the WinForms timers tick through that thread's message loop.
    /// </summary>
    private   static Form            DataServiceWorker = null;



    /// <summary>
    /// Calling it twice without Stop does nothing the second time. It must be called on a thread
    /// that runs a message loop, because the timers and the marshalled calls from
    /// PerformSyncDelayed run there.
    /// </summary>
    public static void Start( )
    {

      if (AutoUpdaterRunning == true) return;
      AutoUpdaterRunning = true;

      DataServiceWorker                 = new Form();
      DataServiceWorker.Text            = "";
      DataServiceWorker.ShowIcon        = false;
      DataServiceWorker.ShowInTaskbar   = false;
      DataServiceWorker.FormBorderStyle = FormBorderStyle.None;
      DataServiceWorker.StartPosition   = FormStartPosition.Manual;
      DataServiceWorker.MinimumSize     = new Size(1,1);
      // Parking the 1x1 borderless window far off-screen keeps it from appearing while it is
      // briefly made visible.
      DataServiceWorker.Left            = -9000;
      DataServiceWorker.Top             = -9000;
      DataServiceWorker.Width           = 1;
      DataServiceWorker.Height          = 1;
      // Setting Visible to true below forces the window handle to be created; these handlers hide
      // the form again as soon as the handle exists and after it is shown.
      DataServiceWorker.HandleCreated  += (sender, e) => { DataServiceWorker.Visible = false; };
      DataServiceWorker.Shown          += (sender, e) => { DataServiceWorker.Visible = false; };
      DataServiceWorker.Visible         = true;

      DelayedSync                       = new Timer();
      DelayedSync.Interval              = 250;
      DelayedSync.Tick                 += (sender, e) => { DelayedSync.Stop(); PerformSync(); };

      DelayedSync2                      = new Timer();
      DelayedSync2.Interval             = 2000;
      DelayedSync2.Tick                += (sender, e) => { DelayedSync2.Stop(); PerformSync(); };

      


            
      #region  /\  BEGIN BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *

        // The argument true makes Start's thread the initial owner, so the worker's WaitOne blocks
        // until Stop releases it.
        WorkerExitSignal  = new Mutex(true);
        WorkerThread      = new Thread(new ParameterizedThreadStart(Worker));
        // The mutex is handed to the worker as its thread argument rather than read from the
        // static field, which Stop sets to null.
        WorkerThread.Start(WorkerExitSignal);

      #endregion  /\  END BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *     //





    }



    
    /// <summary>
    /// Does nothing when the service is not running. Releasing the mutex wakes the worker, and Join
    /// waits until the worker has turned off its watchers before the timers and form are disposed.
    /// </summary>
    public static void Stop( )
    {

      if (AutoUpdaterRunning == false) return;

      // Must run on Start's thread; on any other thread ReleaseMutex throws and the service stays
      // marked as running.
      if (WorkerExitSignal != null) WorkerExitSignal.ReleaseMutex();
      WorkerExitSignal = null;

      if (WorkerThread != null) WorkerThread.Join();
      WorkerThread = null;

      // The timers and the hidden form belong to this run, and Start makes new ones. Disposing
      // them stops a pending delayed sync and frees the form's window handle.
      if (DelayedSync       != null) DelayedSync.Dispose();
      if (DelayedSync2      != null) DelayedSync2.Dispose();
      if (DataServiceWorker != null) DataServiceWorker.Dispose();

      // Cleared only after teardown, so a later Start builds a fresh form, timers, mutex and
      // worker.
      AutoUpdaterRunning = false;

    }




    /// <summary>
    /// Mirrors an in-memory string dictionary onto the values of one registry key.
    /// </summary>
    internal static class SyncUtils
    {

      /// <summary>
      /// A null or blank subkey name makes the base key itself the target. Otherwise CreateSubKey
      /// opens or creates the subkey as writable, and the subkey is closed when the sync returns.
      /// </summary>
      public static bool SyncRegkeyAndList(RegistryKey BaseRegKey, string SubkeyName, Dictionary<string,string> KeyContents)
      {
        if (SubkeyName == null || SubkeyName.Trim() == "") return SyncRegkeyAndList(BaseRegKey,KeyContents);

        using (RegistryKey RegKey = BaseRegKey.CreateSubKey(SubkeyName))
        {
          return SyncRegkeyAndList(RegKey,KeyContents);
        }
      }

      /// <summary>
      /// Returns true if any value was deleted or written; callers OR these results together to
      /// decide whether to signal a change. Values are compared as strings, so a stored non-string
      /// value whose ToString equals the dictionary text is left as it is.
      /// </summary>
      public static bool SyncRegkeyAndList(RegistryKey RegKey, Dictionary<string,string> KeyContents)
      {
        bool    bChanged   = false;
        // Names of values that are present in the key but absent from KeyContents; all of them are
        // removed.
        List<string> Deleteables = new List<string>();
        string curval;

        foreach (string key in RegKey.GetValueNames())
        {
          if (KeyContents.ContainsKey(key)) continue;
          Deleteables.Add(key);
        }
        foreach (string key in Deleteables)
        {
          RegKey.DeleteValue(key,false);
          bChanged = true;
        }

        foreach (KeyValuePair<string,string> entry in KeyContents)
        {
          // A missing value reads as "", so an entry whose value is empty text is never created
          // and never counts as a change. Example: with KeyContents {"A"="x"} and a key holding
          // A="y" and B="z", B is deleted, A is rewritten to "x", and the result is true.
          curval = RegKey.GetValue(entry.Key,"").ToString();
          if (curval == entry.Value) continue;

          RegKey.SetValue(entry.Key,entry.Value);
          bChanged = true;
        }

        return bChanged;
      }


    }




    #region  /\  BEGIN BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *

      /// <summary>
      /// Snapshot of pinned shortcuts, replaced as a whole by each PerformSync; readers get
      /// whichever complete set was published last.
      /// </summary>
      public class PinnedItems
      {
        /// <summary>
        /// Raised on whichever thread ran the sync (worker, timer tick or a caller), and only when
        /// that sync changed a registry value.
        /// </summary>
        public static event MethodInvoker PinnedItemsChanged;
    
        /// <summary>
        /// Set once a pass has published its maps; distinct from DataService.PerformedSync.
        /// </summary>
        public static bool                    PerformedSync             = false;
        /// <summary>
        /// Display names in discovery order, where the first occurrence wins; bins in BinnedItems
        /// are matched against these names.
        /// </summary>
        public static List<string>            Names                     = new List<string>();
        public static Dictionary<string,string>   IDsToNames                = new Dictionary<string,string>();
        /// <summary>
        /// Keys are "shortcut file name|target path" and, when the shortcut has arguments, also
        /// "file name|target path|arguments"; the values are display names.
        /// </summary>
        public static Dictionary<string,string>   LinksToNames              = new Dictionary<string,string>();
        /// <summary>
        /// Resolved target paths of shortcuts that had no model ID of their own, mapped to display
        /// names.
        /// </summary>
        public static Dictionary<string,string>   ExesToNames               = new Dictionary<string,string>();
        public static Dictionary<string,string>   NamesToIDs                = new Dictionary<string,string>();
        public static Dictionary<string,string>   NamesToLinks              = new Dictionary<string,string>();
        /// <summary>
        /// Serialises syncs and guards the implicit-ID and taskband caches, which are only touched
        /// inside a sync.
        /// </summary>
        private static object                     OneAtATime                = new object();   
    


        #region  /\  BEGIN SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    * 

          /// <summary>
          /// Scans the taskbar pinned-apps folder first, then each subfolder of the implicit
          /// pinned-apps folder, builds six collections, publishes them and writes five of them to
          /// the registry. An exception for a single shortcut is logged and that shortcut is
          /// skipped. Any other exception is logged and ends the pass; if it comes before
          /// publishing, the previous maps stay in place.
          /// </summary>
          public static void PerformSync( )
          {
            TraceLog.WriteLine("TaskbarDockAppIntegration: Performing Sync on Pinned Items");

            lock (OneAtATime)
            {
              // These locals share names with the static fields, so every write below goes to the
              // new collections; the static fields are only replaced at the publishing step,
              // through their qualified names.
              List<string>              Names       = new List<string>();
              Dictionary<string,string> IDsToNames  = new Dictionary<string,string>();
              Dictionary<string,string> LinksToNames= new Dictionary<string,string>();
              Dictionary<string,string> ExesToNames = new Dictionary<string,string>();
              Dictionary<string,string> NamesToIDs  = new Dictionary<string,string>();
              Dictionary<string,string> NamesToLinks= new Dictionary<string,string>();

              try
              {
                uint NIcons = 0;

                #region  /\  BEGIN BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *

                  List<string> SearchPaths = new List<string>();
                  SearchPaths.Add(Constants.Directories.PinnedLinksFolders.TaskbarPinnedApps);
                  // A missing or unreadable implicit folder is ignored, and only the main pinned
                  // folder is scanned.
                  try { foreach (string PinnedLinksFolder in Directory.GetDirectories(Constants.Directories.PinnedLinksFolders.ImplicitPinnedApps))  SearchPaths.Add(PinnedLinksFolder); }
                  catch { }
                    
                  // Forces the next Favorites lookup to reread the registry, so the whole pass
                  // works from one fresh read of that value.
                  ClearCachedTaskbandFavoritesData();

                  foreach (string SearchPath in SearchPaths)
                  {
                    // A folder that cannot be listed throws outside the per-file try, which ends
                    // the pass through the outer catch.
                    foreach (FileInfo file in (new DirectoryInfo(SearchPath).GetFiles("*.*")))
                    {
                      try
                      {
                        // Only .lnk, .url and .website files are considered, matched
                        // case-insensitively.
                        if (!file.FullName.ToLower().EndsWith(".lnk") && !file.FullName.ToLower().EndsWith(".url") && !file.FullName.ToLower().EndsWith(".website"))
						{
							continue;
						}
						
                        string DisplayName  = Utils.GetLocalizedNameOfLink(SearchPath, file.Name);
                        // Removes the extension wherever it appears in the display name, e.g.
                        // "Notes.lnk" becomes "Notes".
                        DisplayName         = DisplayName.Replace(file.Extension,"");

                        Link link           = LinkUtils.LoadLink(file.FullName);
                        // A shortcut with neither a resolved target nor a model ID cannot be
                        // matched to anything.
                        if (link.TargetPathResolved == "" && link.TargetModelID == "")
						{
							continue;
						}

                        // Shortcuts found in the implicit subfolders count only if they carry
                        // their own model ID; shortcuts in the main folder may rely on an implicit
                        // ID looked up below.
                        if (SearchPath != Constants.Directories.PinnedLinksFolders.TaskbarPinnedApps && link.TargetModelID == "")
						{
							continue;
						}
                        // A model ID counts only if it appears right after the fixed marker inside
                        // the taskband Favorites registry data.
                        if (link.TargetModelID != "" && !IsModelIDPinned(link.TargetModelID))
						{
							continue;
						}


                        bool HasModelID     = true;

                        // Without a model ID of its own, the shortcut gets one looked up in the
                        // Favorites data by file name, stored on the link so the checks and maps
                        // below use it.
                        if (link.TargetModelID == "")
                        {
                          HasModelID            = false;
                          link.Target.ModelID   = GetPinnedLinkImplicitID(file.Name);
                        }
                        if (link.TargetModelID == "")
						{
							continue;
						}

                        // Case-sensitive check; a later shortcut with the same display name, e.g.
                        // one in an implicit subfolder, is dropped.
                        if (Names.Contains(DisplayName))
						{
							continue;
						}

                        Names.Add(DisplayName);
                        NamesToIDs[DisplayName]     = link.TargetModelID;
                        NamesToLinks[DisplayName]   = file.FullName;

                        // The exe mapping is only made for shortcuts whose ID came from the
                        // implicit lookup; when two share a target, the first display name is
                        // kept, as in the other maps.
                        if (!HasModelID && link.TargetPathResolved != "") 
                        { 
                          if (!ExesToNames.ContainsKey(link.TargetPathResolved  )) ExesToNames[link.TargetPathResolved] = DisplayName;
                        }

                        string      key_WithArgs     = file.Name + "|" + link.TargetPath + "|" + link.TargetArguments;
                        string      key_WithoutArgs  = file.Name + "|" + link.TargetPath;

                        if (!LinksToNames.ContainsKey(key_WithoutArgs)                ) LinksToNames [key_WithoutArgs] = DisplayName;
                        // Example: file "Editor.lnk" with target path T and arguments "-n" adds
                        // "Editor.lnk|T" and "Editor.lnk|T|-n"; with no arguments only the first
                        // key is added.
                        if (!LinksToNames.ContainsKey(key_WithArgs) && link.TargetArguments != "" ) LinksToNames [key_WithArgs   ] = DisplayName;

                        if (!IDsToNames.ContainsKey(link.TargetModelID))              IDsToNames   [link.TargetModelID] = DisplayName;

                        // Counts only shortcuts that made it into the maps; the total is stored
                        // into Settings.TodaysData after the registry step.
                        NIcons++;

                      }
                      catch (Exception ex) { TraceLog.WriteLine("Problem syncing pinned item " + file + ": " + ex.Message); }
                    }
                  }

                  // Swapping in whole collections lets readers on other threads see either the old
                  // set or the complete new one.
                  PinnedItems.Names         = Names;
                  PinnedItems.LinksToNames  = LinksToNames;
                  PinnedItems.ExesToNames   = ExesToNames;
                  PinnedItems.NamesToIDs    = NamesToIDs;
                  PinnedItems.NamesToLinks  = NamesToLinks;
                  PinnedItems.IDsToNames    = IDsToNames;

                  PinnedItems.PerformedSync = true;


                  #region  /\  BEGIN SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    

                    bool bChanged = false;

                    // Compound OR still evaluates every call, so all five registry keys are
                    // brought up to date even after the first one reports a change.
                    bChanged |= SyncUtils.SyncRegkeyAndList(Registry.CurrentUser,Constants.Registry.PinnedLinksData.PinnedLinksToNames,LinksToNames);
                    bChanged |= SyncUtils.SyncRegkeyAndList(Registry.CurrentUser,Constants.Registry.PinnedLinksData.PinnedExesToNames ,ExesToNames );
                    bChanged |= SyncUtils.SyncRegkeyAndList(Registry.CurrentUser,Constants.Registry.PinnedLinksData.PinnedIDsToNames   ,IDsToNames   );
                    bChanged |= SyncUtils.SyncRegkeyAndList(Registry.CurrentUser,Constants.Registry.PinnedLinksData.PinnedNamesToIDs  ,NamesToIDs  );
                    bChanged |= SyncUtils.SyncRegkeyAndList(Registry.CurrentUser,Constants.Registry.PinnedLinksData.PinnedNamesToLinks,NamesToLinks);

                    if (bChanged)
                    {
                      TraceLog.WriteLine("TaskbarDockAppIntegration: Changes to Pinned Items detected");

                      // The event fires before the broadcast, and both come after the registry has
                      // been updated, so handlers that read the registry see the new values.
                      if (PinnedItemsChanged != null) PinnedItemsChanged();
                      BroadcastChanges();
                    }

                  #endregion  /\  END SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *     //

                #endregion  /\  END BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *


                Settings.StatusData SettingsData    = Settings.TodaysData;
                SettingsData.NPinnedIcons           = NIcons;
              }
              catch (Exception ex)
              {
                TraceLog.WriteLine("Problem syncing pinned items: " + ex.Message);
              }
            }

          }


          /// <summary>
          /// Posts without waiting; RegisterWindowMessage returns the same message id in every
          /// process that registers this string.
          /// </summary>
          private static void BroadcastChanges()
          {
            Win32.PostMessage(Win32.HWND_BROADCAST,Win32.RegisterWindowMessage("TaskbarDock.AppIntegration::PinnedItemsChanged"),IntPtr.Zero,IntPtr.Zero);
          }

          /// <summary>
          /// Raw bytes of the Favorites value; cleared at the start of each pinned sync and filled
          /// lazily by LoadTaskbandFavoritesData.
          /// </summary>
          private static byte[]  CachedTaskbandFavoritesData    = null;

          private static void ClearCachedTaskbandFavoritesData() { CachedTaskbandFavoritesData = null; }
          /// <summary>
          /// Returns the cached bytes if they are non-empty, otherwise reads the value. If the
          /// Taskband key is missing, OpenSubKey returns null and the resulting exception is
          /// logged; the method then returns whatever is cached, possibly null.
          /// </summary>
          private static byte[] LoadTaskbandFavoritesData()
          {
            if (CachedTaskbandFavoritesData != null && CachedTaskbandFavoritesData.Length > 0) return CachedTaskbandFavoritesData;

            try
            {
              using (RegistryKey RegKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Taskband"))
              {
                CachedTaskbandFavoritesData = (byte[])RegKey.GetValue("Favorites");
              }
            }
            catch (Exception ex) { TraceLog.WriteLine("Error reading taskbar registry data: " + ex.Message); }

            return CachedTaskbandFavoritesData;
          }

          /// <summary>
          /// Results of the implicit-ID lookup per shortcut file name, with the time of the last
          /// lookup and the number of lookups made for each name.
          /// </summary>
          private static Dictionary<string,string> ImplicitIDCache          = new Dictionary<string,string>();
          private static Dictionary<string,DateTime> ImplicitIDCacheTimestamp       = new Dictionary<string,DateTime>();
          private static Dictionary<string,int> ImplicitIDCacheAttemptCount               = new Dictionary<string,int>();

          /// <summary>
          /// A found ID is cached for good. An empty result is retried only once 10 seconds have
          /// passed since the last lookup, and only while fewer than six lookups have been made;
          /// e.g. a name that never resolves is looked up at most six times and then always returns
          /// "".
          /// </summary>
          private static string GetPinnedLinkImplicitID(string PinnedLinkName)
          {
            if (ImplicitIDCache.ContainsKey(PinnedLinkName))
            {
              string existingImplicitID = ImplicitIDCache[PinnedLinkName];
              if (existingImplicitID != "") return existingImplicitID;

              // The timestamp and count entries are written together with the cache entry, so they
              // exist whenever the name is cached.
              if ((DateTime.Now - ImplicitIDCacheTimestamp[PinnedLinkName]).TotalSeconds < 10) return existingImplicitID;

              if (!(ImplicitIDCacheAttemptCount[PinnedLinkName] < 6)) return existingImplicitID;
            }
            
            string result = GetPinnedLinkImplicitID_Internal(PinnedLinkName);
            ImplicitIDCache[PinnedLinkName] = result;
            ImplicitIDCacheTimestamp[PinnedLinkName] = DateTime.Now;
            if (!ImplicitIDCacheAttemptCount.ContainsKey(PinnedLinkName)) ImplicitIDCacheAttemptCount[PinnedLinkName] = 0;
            ImplicitIDCacheAttemptCount[PinnedLinkName]++;

            return ImplicitIDCache[PinnedLinkName];
          }
          /// <summary>
          /// Finds the file name in the Favorites data as UTF-16 text between null characters, then
          /// the fixed marker after it, and returns the UTF-16 string that follows the marker up to
          /// the next two zero bytes. Any failed step returns "".
          /// </summary>
          private static string GetPinnedLinkImplicitID_Internal(string PinnedLinkName)
          {
            try
            {
              int MaxPathLength = 256;
              byte[] taskbandFavorites = LoadTaskbandFavoritesData();

              if (taskbandFavorites == null || taskbandFavorites.Length < 1)
              {
                return "";
              }

              // The surrounding null characters keep the search from matching part of a longer
              // name; the sequence is (name length + 2) * 2 bytes long.
              byte[] magicNameSequence      = Encoding.Unicode.GetBytes("\0" + PinnedLinkName + "\0"); 
              byte[] magicPreImplicitSequence   = new byte[] { 0x00, 0x00, 0x1D, 0x00, 0xEF, 0xBE, 0x02, 0x00, };
              
              int nameIndex = ByteIndexOf(taskbandFavorites,magicNameSequence,0);
              if (nameIndex < 0)
			  {
        return "";
			  }

              int preImplicitIndex = ByteIndexOf(taskbandFavorites,magicPreImplicitSequence,nameIndex);
              if (preImplicitIndex < 0)
			  {
        return "";
			  }

              // Rejects a marker lying more than MaxPathLength bytes past the end of the name
              // sequence. Example: for "App.lnk" (7 characters) the name sequence is 18 bytes;
              // with nameIndex 100 and preImplicitIndex 300 the gap is 182, which passes.
              if (preImplicitIndex - nameIndex - ((PinnedLinkName.Length+2) * 2) > MaxPathLength) 
			  {
        return "";
			  }

              int ImplicitIDStart_Index     = preImplicitIndex + magicPreImplicitSequence.Length;

              // Two zero bytes end the ID; the search starts right after the marker, so an empty
              // ID gives equal indexes and is rejected below.
              int ImplicitIDEnd_Index       = ByteIndexOf(taskbandFavorites,new byte[2],ImplicitIDStart_Index);
              if (ImplicitIDEnd_Index < 0)
			  {
        return "";
			  }
              if (ImplicitIDStart_Index == ImplicitIDEnd_Index)
			  {
        return "";
			  }
              // IDs longer than 512 bytes, i.e. 256 UTF-16 characters, are rejected.
              if (ImplicitIDEnd_Index - ImplicitIDStart_Index > 512) 
			  {
        return "";
			  }

              int length = ImplicitIDEnd_Index - ImplicitIDStart_Index;  // should be in bytes
              // Rounds an odd byte count up to whole 2-byte units before UTF-16 decoding; e.g. 13
              // becomes 14.
              if (length % 2 == 1) length++;

              byte [] bytes = new byte[length];
              for (int i=0; i < length; i++) bytes[i] = taskbandFavorites[ImplicitIDStart_Index + i];
              return Encoding.Unicode.GetString(bytes);
            }
            catch (Exception ex) { TraceLog.WriteLine("Error getting Implicit ID for " + PinnedLinkName + ": " + ex.Message); }
            return "";
          }

          /// <summary>
          /// True only when the Favorites data holds the fixed marker immediately followed by the
          /// model ID in UTF-16 with a trailing null; the match is byte for byte and so
          /// case-sensitive. Blank IDs, missing data and exceptions all give false.
          /// </summary>
          private static bool IsModelIDPinned(string ModelID)
          {
            try
            {

              if (ModelID.Trim() == "") 
			  {
        return false;
			  }

              byte[] taskbandFavorites = LoadTaskbandFavoritesData();

              if (taskbandFavorites == null || taskbandFavorites.Length < 1)
              {
                return false;
              }

              byte[]    magicSequence   = new byte[] { 0x00, 0x00, 0x1D, 0x00, 0xEF, 0xBE, 0x02, 0x00, };
              byte[]    modelIDBytes    = Encoding.Unicode.GetBytes(ModelID + "\0");
              byte[]    findBytes       = new byte[modelIDBytes.Length + magicSequence.Length];

              magicSequence.CopyTo(findBytes, 0);
              modelIDBytes.CopyTo(findBytes, magicSequence.Length);

              int foundIndex = ByteIndexOf(taskbandFavorites,findBytes,0);
              if (foundIndex < 0) return false;

              return true;
            }
            catch (Exception ex) { TraceLog.WriteLine("Error verifying ModelID for " + ModelID + ": " + ex.Message); }
            return false;
          }

          /// <summary>
          /// Plain forward search returning the first offset at or after start where all of find
          /// matches, or -1. Example: searching {1,2,3,2,3} for {2,3} from start 2 returns 3. An
          /// empty find returns start when start does not exceed the array length, and a start past
          /// the last possible offset returns -1.
          /// </summary>
          public static int ByteIndexOf(byte[] searched, byte[] find, int start)
          {
            bool success = false;

            for (int pos = start; pos <= searched.Length - find.Length; pos++)
            {
              success = true;
              for (int i=0; i<find.Length; i++)
              {
                if (find[i] != searched[pos + i])
                {
                  success = false;
                  break;
                }
              }
              if (success) return pos;
            }
            return -1;
          }

        #endregion  /\  END SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    * 

      }
    #endregion  /\  END BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *



    #region  /\  BEGIN BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *

      /// <summary>
      /// Snapshot of shortcuts kept in per-bin subfolders of the binned-apps folder, each bin named
      /// after a pinned item; it is rebuilt and published as a whole, like PinnedItems.
      /// </summary>
      public class BinnedItems
      {
        public static event MethodInvoker BinnedItemsChanged;

        public static bool                PerformedSync   = false;
        /// <summary>
        /// Entries compare case-insensitively by FullName, so two shortcuts whose names differ only
        /// in letter case count as one.
        /// </summary>
        public static List<BinnedItemID>  Names           = new List<BinnedItemID>();
        public static Dictionary<string,string>   LinksToNames    = new Dictionary<string,string>();
        public static Dictionary<string,string>   ExesToNames     = new Dictionary<string,string>();
        public static Dictionary<string,string>   IDsToNames      = new Dictionary<string,string>();
        public static Dictionary<string,string>   NamesToLinks    = new Dictionary<string,string>();
        /// <summary>
        /// Maps each bin folder name to the full paths of the shortcuts accepted in that bin,
        /// suspended ones included.
        /// </summary>
        public static Dictionary<string,List<string>>   BinnedLinks     = new Dictionary<string,List<string>>();

        
        /// <summary>
        /// A shortcut without a model ID is kept only if its resolved target ends with one of these
        /// extensions, starts with one of these prefixes or contains one of these substrings, all
        /// compared case-insensitively.
        /// </summary>
        public static readonly string[] BinnableExtensions =  { ".exe", ".msc" };
        public static readonly string[] BinnablePrefixes   =  { "::", "http://", "https://" };
        public static readonly string[] BinnableAnywheres  =  { "://" };



        #region  /\  BEGIN SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    * 

          /// <summary>
          /// A binned shortcut path whose ID, exe and link mappings are kept out of the maps for 10
          /// seconds after its last suspension.
          /// </summary>
          public class SuspendedShortcut
          {
            public string   BinnedShortcutPath  = "";
            public DateTime TimeSuspended       = DateTime.Now;
            public SuspendedShortcut(string BinnedShortcutPath)
            {
              this.BinnedShortcutPath = BinnedShortcutPath;
            }
          }
          /// <summary>
          /// Guarded by OneAtATime; expired entries are removed at the start of each
          /// BinnedItems.PerformSync.
          /// </summary>
          public static List<SuspendedShortcut> SuspendedShortcuts = new List<SuspendedShortcut>();
          private static object OneAtATime                           = new object();

          /// <summary>
          /// Paths match case-insensitively and empty paths are ignored. A path already suspended
          /// only gets a new timestamp and a sync whose broadcast is posted. A new path is added
          /// and synced with SendBroadcast true, so the message is sent synchronously with a 500 ms
          /// timeout. The nested PerformSync takes the same lock again, which Monitor allows on the
          /// owning thread.
          /// </summary>
          public static void SuspendShortcutBinning(string BinnedShortcutPath)
          {
            lock (OneAtATime)
            {

              if (BinnedShortcutPath == "") return;

              bool found = false;

              foreach (SuspendedShortcut s in SuspendedShortcuts)
              {
                /*
                  we just want to prolong its assumed existance
                */
                if (s.BinnedShortcutPath.ToLower() != BinnedShortcutPath.ToLower()) continue;

                s.TimeSuspended = DateTime.Now;
                found = true;
              }

              if (!found) SuspendedShortcuts.Add(new SuspendedShortcut(BinnedShortcutPath));

              PerformSync(!found);
            }

          }

          /// <summary>
          /// Removes the first case-insensitive match and resyncs only if something was removed;
          /// the loop walks a copy, so removing inside it is allowed.
          /// </summary>
          public static void ResumeShortcutBinning(string BinnedShortcutPath)
          {
            lock (OneAtATime)
            {
              if (BinnedShortcutPath == "") return;

              bool changed = false;

              foreach (SuspendedShortcut s in new List<SuspendedShortcut>(SuspendedShortcuts))
              {
                if (s.BinnedShortcutPath.ToLower() != BinnedShortcutPath.ToLower()) continue;

                if (SuspendedShortcuts.Contains(s))
                {
                  SuspendedShortcuts.Remove(s);
                  changed = true;
                }
                break;
              }

              if (changed) PerformSync();
            }
          }

          public static void PerformSync()
          {
            PerformSync(false);
          }
          /// <summary>
          /// SendBroadcast only chooses how the change message goes out, and only matters when a
          /// registry value changed.
          /// </summary>
          public static void PerformSync(bool SendBroadcast)
          {
            TraceLog.WriteLine("TaskbarDockAppIntegration: Performing Sync on Binned Items");

            lock (OneAtATime)
            {

              List<BinnedItemID>        Names           = new List<BinnedItemID>();
              Dictionary<string,string>     LinksToNames    = new Dictionary<string,string>();
              Dictionary<string,string>     ExesToNames     = new Dictionary<string,string>();
              Dictionary<string,string>     IDsToNames      = new Dictionary<string,string>();
              Dictionary<string,string>     NamesToLinks    = new Dictionary<string,string>();
              Dictionary<string,List<string>> BinnedLinks = new Dictionary<string,List<string>>();

              {
                
                // Drops suspensions older than 10 seconds; iterating a copy allows removal from
                // the live list.
                foreach (SuspendedShortcut suspendedShortcut in new List<SuspendedShortcut>(SuspendedShortcuts))
                {
                  TimeSpan t = DateTime.Now - suspendedShortcut.TimeSuspended;
                  if (t.TotalSeconds < 10) continue;

                  if (SuspendedShortcuts.Contains(suspendedShortcut)) SuspendedShortcuts.Remove(suspendedShortcut);
                }

              }


              uint NBins  = 0;
              uint NIcons = 0;

              try
              {

                #region  /\  BEGIN BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *

                  List<DirectoryInfo> validPinnedLinksFolders = new List<DirectoryInfo>();
                  // Read from the last published pinned snapshot. This local hides the PinnedItems
                  // class name, hence the fully qualified names below.
                  List<string> PinnedItems = new List<string>(TaskbarDock.AppIntegration.DataService.PinnedItems.Names);

                  // Only subfolders named, case-insensitively, after a current pinned item are
                  // treated as bins; others are ignored. A missing binned-apps folder throws here
                  // and ends the pass through the outer catch.
                  foreach (DirectoryInfo pinnedLinkFolder in (new DirectoryInfo(Constants.Directories.PinnedLinksFolders.BinnedApps)).GetDirectories())
                  {
                    if (!Utils.ListsContainsCaseInsensitive(PinnedItems,pinnedLinkFolder.Name)) continue;
                    validPinnedLinksFolders.Add(pinnedLinkFolder);
							
                  }
                
                  foreach (DirectoryInfo PinnedLinksFolder in validPinnedLinksFolders)
                  {

                    string PinnedModelID = "";
                    // Finds the pinned app's model ID by case-insensitive name match.
                    foreach (KeyValuePair<string,string> entry in new Dictionary<string,string>(TaskbarDock.AppIntegration.DataService.PinnedItems.NamesToIDs))
                    {
                      if (entry.Key.ToLower() != PinnedLinksFolder.Name.ToLower())
					  {
						  continue;
					  }

                      PinnedModelID = entry.Value;
                      break;
                    }


                    try
                    {
                      uint NLinks = 0;
                    
                      // An error listing one bin folder is logged by the catch below, and only
                      // that bin is skipped.
                      foreach (FileInfo link in PinnedLinksFolder.GetFiles("*.*"))
                      {
                        if (!link.FullName.ToLower().EndsWith(".lnk") && !link.FullName.ToLower().EndsWith(".url") && !link.FullName.ToLower().EndsWith(".website"))
						{
							continue;
						}

                        bool bSuspended = false;
                        // Suspension is checked by full path, case-insensitively; a suspended
                        // shortcut is still listed but kept out of the lookup maps below.
                        foreach (SuspendedShortcut suspendedShortcut in new List<SuspendedShortcut>(SuspendedShortcuts))
                        {
                          if (suspendedShortcut.BinnedShortcutPath.ToLower() != link.FullName.ToLower()) continue;

                          bSuspended = true;
                        }

                        try
                        {
                          string DisplayName = Utils.GetLocalizedNameOfLink(PinnedLinksFolder.FullName, link.Name);
                               DisplayName = DisplayName.Replace(link.Extension,"");

                          #region  /\  BEGIN SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    

                            if (PinnedLinksFolder.Name == DisplayName) continue;  // Gotta ignore the default Icon sub-shortcut
                            BinnedItemID BinnedName   = new BinnedItemID(PinnedLinksFolder.Name,DisplayName);
                            string       Name         = BinnedName.FullName;

                            Link link_data     = LinkUtils.LoadLink(link.FullName);
                            if (link_data.TargetPathResolved == "" && link_data.TargetModelID == "")
							{
								continue;
							}

                            #region  /\  BEGIN SUB-SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    

                              if (link_data.TargetModelID == "")
                              {
                                bool bBinnable = false;
                                string linkTargetPath = link_data.TargetPathResolved.ToLower();
                                // Example: a target ending in ".exe" passes by extension and one
                                // starting with "::" passes by prefix, while one ending in ".txt"
                                // with no "://" is skipped.
                                foreach (string ext in BinnableExtensions) bBinnable = bBinnable || linkTargetPath.ToLower().EndsWith(ext.ToLower());
                                foreach (string prefix in BinnablePrefixes) bBinnable = bBinnable || linkTargetPath.ToLower().StartsWith(prefix.ToLower());
                                foreach (string anyWhereString in BinnableAnywheres) bBinnable = bBinnable || linkTargetPath.ToLower().Contains(anyWhereString.ToLower());

                                if (!bBinnable) continue;
                              }
                            #endregion  /\  END SUB-SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    /

                            // Skips a shortcut that points back to the bin's own pinned app,
                            // comparing model IDs case-insensitively.
                            if (PinnedModelID != "" && link_data.TargetModelID.ToLower() == PinnedModelID.ToLower()) continue;


                            // Uses BinnedItemID.Equals, so duplicates are caught
                            // case-insensitively by their "Pinned\Binned" name.
                            if (Names.Contains(BinnedName))
							{
								continue;
							}

                            Names.Add(BinnedName);

                            // In the ID, exe and link maps the first name per key wins; the exe
                            // mapping also needs a resolved target and no arguments.
                            if (!bSuspended)
                            {
                              if (link_data.TargetModelID != "")
                              {
								  if (!IDsToNames.ContainsKey(link_data.TargetModelID  )) IDsToNames[link_data.TargetModelID  ] = Name;
							  }
                              else if (link_data.TargetArguments == "" && link_data.TargetPathResolved != "") 
                              {
                                if (!ExesToNames.ContainsKey(link_data.TargetPathResolved  )) ExesToNames[link_data.TargetPathResolved  ] = Name;
                              }

                              if (link_data.TargetPathResolved != "")
                              {
                                string keyWithArgs         = link.Name + "|" + link_data.TargetPath + "|" + link_data.TargetArguments;
                                string keyWithoutArgs      = link.Name + "|" + link_data.TargetPath;
                                if (!LinksToNames.ContainsKey(keyWithoutArgs)) LinksToNames[keyWithoutArgs] = Name;
                                if (!LinksToNames.ContainsKey(keyWithArgs) && link_data.TargetArguments != "") LinksToNames[keyWithArgs] = Name;
                              }
                            }

                            // NamesToLinks and BinnedLinks include suspended shortcuts, so a bin's
                            // contents stay listed during a suspension.
                            if (!NamesToLinks.ContainsKey(Name      )) NamesToLinks[Name]                  = link.FullName;
                            if (!BinnedLinks.ContainsKey(PinnedLinksFolder.Name)) BinnedLinks[PinnedLinksFolder.Name] = new List<string>();
                            BinnedLinks[PinnedLinksFolder.Name].Add(link.FullName);

                            NLinks++;

                          #endregion  /\  END SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *     //
                        }
                        catch (Exception ex) { TraceLog.WriteLine("Problem syncing binned item " + link + ": " + ex.Message); }
                      }
                      // Bins with no accepted shortcut are not counted. Each counted bin adds its
                      // links plus one to NIcons; e.g. bins holding 3 shortcuts and 1 shortcut
                      // give NBins 2 and NIcons 6.
                      if (NLinks != 0)
                      {
                        NBins ++;
                        NIcons += NLinks + 1;
                      }
                    }
                    catch (Exception ex) { TraceLog.WriteLine("Problem syncing binned items for " + PinnedLinksFolder.FullName + ": " + ex.Message); }


                  }


                  // Published even if some bins failed above, since per-bin and per-file errors
                  // are caught inside the loop.
                  PerformedSync             = true;
                  BinnedItems.Names         = Names;
                  BinnedItems.LinksToNames  = LinksToNames;
                  BinnedItems.ExesToNames   = ExesToNames;
                  BinnedItems.IDsToNames   = IDsToNames;
                  BinnedItems.NamesToLinks  = NamesToLinks;
                  BinnedItems.BinnedLinks   = BinnedLinks;

                  #region  /\  BEGIN SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    

                    bool bChanged = false;

                    // As in PinnedItems, every call runs; there is no binned names-to-IDs map, so
                    // four keys are synced.
                    bChanged |= SyncUtils.SyncRegkeyAndList(Registry.CurrentUser,Constants.Registry.BinnedLinksData.BinnedLinksToNames,LinksToNames);
                    bChanged |= SyncUtils.SyncRegkeyAndList(Registry.CurrentUser,Constants.Registry.BinnedLinksData.BinnedExesToNames ,ExesToNames );
                    bChanged |= SyncUtils.SyncRegkeyAndList(Registry.CurrentUser,Constants.Registry.BinnedLinksData.BinnedIDsToNames   ,IDsToNames   );
                    bChanged |= SyncUtils.SyncRegkeyAndList(Registry.CurrentUser,Constants.Registry.BinnedLinksData.BinnedNamesToLinks,NamesToLinks);

                    if (bChanged)
                    {
                      TraceLog.WriteLine("TaskbarDockAppIntegration: Changes to Binned Items detected");

                      if (BinnedItemsChanged != null) BinnedItemsChanged();
                      BroadcastChanges(SendBroadcast);
                    }

                  #endregion  /\  END SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *     //

                #endregion  /\  END BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *


                Settings.StatusData SettingsData = Settings.TodaysData;
                SettingsData.NBins               = NBins;
                SettingsData.NIconsInBins        = NIcons;
                // Math.Round rounds halves to even by default: NIcons 5 over NBins 2 gives 2.5,
                // stored as 2, while 7 over 2 gives 3.5, stored as 4.
                SettingsData.NIconsInBins_Avg    = NBins == 0 ? 0 : (uint) Math.Round(NIcons / (double)NBins);
                SettingsData.NNonPinnedIcons     = 0;
                // Guards the unsigned subtraction, which would wrap around if NBins exceeded
                // NPinnedIcons; in that case 0 stays stored. NPinnedIcons comes from the pinned
                // sync that ran before.
                if (SettingsData.NPinnedIcons > NBins)
                SettingsData.NNonPinnedIcons     = SettingsData.NPinnedIcons - NBins;
              }
              catch (Exception ex)
              {
                TraceLog.WriteLine("Problem syncing binned items: " + ex.Message);
              }

            }

          }

          /// <summary>
          /// With Send true, SendMessageTimeout waits up to 500 ms; otherwise the message is posted
          /// and the call returns at once.
          /// </summary>
          private static void BroadcastChanges(bool Send)
          {
            if (Send) Win32.SendMessageTimeout(Win32.HWND_BROADCAST,Win32.RegisterWindowMessage("TaskbarDock.AppIntegration::BinnedItemsChanged"),IntPtr.Zero,IntPtr.Zero,500);
            else      Win32.PostMessage(Win32.HWND_BROADCAST,Win32.RegisterWindowMessage("TaskbarDock.AppIntegration::BinnedItemsChanged"),IntPtr.Zero,IntPtr.Zero);
          }

        #endregion  /\  END SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *     //
    }
    /// <summary>
    /// Identifies a binned shortcut by the title of its pinned item (the bin) and its own title;
    /// the one-argument constructor names a whole bin.
    /// </summary>
    public class BinnedItemID
    {
      public string PinnedItemTitle =  "";
      public string BinnedItemTitle =  "";

      public BinnedItemID(string PinnedItemTitle) // Bin Name
      {
        this.PinnedItemTitle = PinnedItemTitle;
        this.BinnedItemTitle = "";
      }
      public BinnedItemID(string PinnedItem, string BinnedItem) // Binned Item Name
      {
        this.PinnedItemTitle = PinnedItem;
        this.BinnedItemTitle = BinnedItem;
      }

      /// <summary>
      /// Example: ("Browser", "Work") gives "Browser\Work", while a blank binned title gives just
      /// "Browser".
      /// </summary>
      public string FullName
      {
        get
        {
          if (BinnedItemTitle.Trim() == "") return PinnedItemTitle;
          return PinnedItemTitle + "\\" + BinnedItemTitle;
        }
      }

      /// <summary>
      /// Equal when FullName matches ignoring case; List.Contains in the binned sync relies on
      /// this.
      /// </summary>
      public override bool Equals(object obj)
      {
        if (obj == null || !(obj is BinnedItemID)) return false;

        return ( ((BinnedItemID) obj).FullName.ToLower() == FullName.ToLower() );
      }

      public override int GetHashCode() { return base.GetHashCode(); }
    }
    #endregion  /\  END BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *     //



    #region  /\  BEGIN BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *

      private static void Worker(object ExitSignalObject)
      {
        Error.RunWithErrorLogging(new ParameterizedThreadStart(WorkerInternal),ExitSignalObject);
      }

      /// <summary>
      /// Makes sure the three folders exist, runs one full sync and turns on the watchers. It then
      /// blocks until Stop releases the mutex, and turns the watchers off again.
      /// </summary>
      private static void WorkerInternal(object ExitSignalObject)
      {
        TraceLog.WriteLine("TaskbarDock.FileSystem.AutoUpdateService Starting");
        
        // As a background thread, it does not keep the process alive if Stop is never called.
        Thread.CurrentThread.IsBackground = true;

        #region  /\  BEGIN SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    

          string      PinnedLinksFolder = Constants.Directories.PinnedLinksFolders.TaskbarPinnedApps;
          string      BinnedAppsFolder  = Constants.Directories.PinnedLinksFolders.BinnedApps;
          string      ExtraPinnedLinksFolder = Constants.Directories.PinnedLinksFolders.ImplicitPinnedApps;

          // Creation errors are ignored; the watchers below are built on these same paths.
          try { if (!Directory.Exists(PinnedLinksFolder))   Directory.CreateDirectory   (PinnedLinksFolder);   } catch { }
          try { if (!Directory.Exists(BinnedAppsFolder))    Directory.CreateDirectory   (BinnedAppsFolder);    } catch { }
          try { if (!Directory.Exists(ExtraPinnedLinksFolder))    Directory.CreateDirectory   (ExtraPinnedLinksFolder);    } catch { }

          FileSystemWatcher PinnedLinkWatcher, ImplicitPinnedLinkWatcher, BinnedItemWatcher;
          PinnedLinkWatcher         = new FileSystemWatcher(PinnedLinksFolder);
          PinnedLinkWatcher.Filter  = "*";
          PinnedLinkWatcher.IncludeSubdirectories = true;
          // Size is included so that rewriting a shortcut with different contents also raises
          // Changed; every kind of event just schedules a delayed sync.
          PinnedLinkWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
          PinnedLinkWatcher.Created   += (sender, e) => { PerformSyncDelayed(); };

          PinnedLinkWatcher.Changed   += (sender, e) => { PerformSyncDelayed(); };
          PinnedLinkWatcher.Deleted   += (sender, e) => { PerformSyncDelayed(); };
          PinnedLinkWatcher.Renamed   += (sender, e) => { PerformSyncDelayed(); };

          ImplicitPinnedLinkWatcher         = new FileSystemWatcher(ExtraPinnedLinksFolder);
          ImplicitPinnedLinkWatcher.Filter  = "*";
          ImplicitPinnedLinkWatcher.IncludeSubdirectories = true;
          ImplicitPinnedLinkWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
          ImplicitPinnedLinkWatcher.Created   += (sender, e) => { PerformSyncDelayed(); };

          ImplicitPinnedLinkWatcher.Changed   += (sender, e) => { PerformSyncDelayed(); };
          ImplicitPinnedLinkWatcher.Deleted   += (sender, e) => { PerformSyncDelayed(); };
          ImplicitPinnedLinkWatcher.Renamed   += (sender, e) => { PerformSyncDelayed(); };

          BinnedItemWatcher         = new FileSystemWatcher(BinnedAppsFolder);
          BinnedItemWatcher.Filter  = "*";
          BinnedItemWatcher.IncludeSubdirectories = true;
          BinnedItemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
          BinnedItemWatcher.Created   += (sender, e) => { PerformSyncDelayed(); };
          BinnedItemWatcher.Changed   += (sender, e) => { PerformSyncDelayed(); };
          BinnedItemWatcher.Deleted   += (sender, e) => { PerformSyncDelayed(); };
          BinnedItemWatcher.Renamed   += (sender, e) => { PerformSyncDelayed(); };
          
          // The first sync runs on this thread before any watcher event can fire.
          PerformSync();
          PinnedLinkWatcher.EnableRaisingEvents         = true;
          ImplicitPinnedLinkWatcher.EnableRaisingEvents = true;
          BinnedItemWatcher.EnableRaisingEvents         = true;

          #region  /\  BEGIN SUB-SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    

            try
            {
              Mutex ExitSignalMutex = null;
              if (ExitSignalObject != null && ExitSignalObject is Mutex ) ExitSignalMutex = (Mutex)ExitSignalObject;
              // Blocks until Stop calls ReleaseMutex on Start's thread. Any exception here, for
              // example an abandoned mutex, is swallowed so the watchers are still turned off.
              if (ExitSignalMutex  != null) ExitSignalMutex.WaitOne();
            }
            catch {}



          #endregion  /\  END SUB-SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    /

          PinnedLinkWatcher.EnableRaisingEvents         = false;
          ImplicitPinnedLinkWatcher.EnableRaisingEvents = false;
          BinnedItemWatcher.EnableRaisingEvents         = false;

        #endregion  /\  END SUB-BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *     //

        TraceLog.WriteLine("TaskbarDock.FileSystem.AutoUpdateService Stopping");
      }
   
      /// <summary>
      /// Called from watcher threads; BeginInvoke moves the timer start onto the hidden form's
      /// thread, which owns the timers. If that fails, for instance before Start has made the form,
      /// the sync runs at once on the calling thread.
      /// </summary>
      private static void PerformSyncDelayed()
      {
        try   
        { 
          if (DataServiceWorker.InvokeRequired) DataServiceWorker.BeginInvoke((MethodInvoker)delegate { DelayedSync.Enabled = true; DelayedSync2.Enabled = true; });
          else                                  {                           DelayedSync.Enabled = true; DelayedSync2.Enabled = true; }
        }
        catch { PerformSync(); }

      }

      /// <summary>
      /// Pinned first, then binned, because bin folders are matched against the pinned names and
      /// IDs published by the first call. Each part takes its own lock, so the two calls are not
      /// atomic together.
      /// </summary>
      public static void PerformSync( )
      {
        DataService.PinnedItems.PerformSync();
        DataService.BinnedItems.PerformSync();
        LastSync = DateTime.Now;
        PerformedSync = true;
      }
      /// <summary>
      /// Does nothing while the watchers run and a sync has finished. Otherwise it syncs unless the
      /// last sync was under a second ago; e.g. with the service stopped and LastSync 0.4 s ago it
      /// returns, and at 1.2 s it syncs.
      /// </summary>
      public static void PerformSyncIfNeeded()
      {
        if (AutoUpdaterRunning == true && PerformedSync == true) return;
        if ((DateTime.Now - LastSync).TotalSeconds < 1) return;

        PerformSync();
      }

      /// <summary>
      /// Schedules the timer-driven sync only if the last sync finished at least 2 seconds ago.
      /// </summary>
      public static void PerformDelayedSyncIfNotRecent()
      {
        if ((DateTime.Now - LastSync).TotalSeconds < 2) return;

        PerformSyncDelayed();
      }

      /// <summary>
      /// Same 2-second throttle as above, but the sync runs at once on the calling thread.
      /// </summary>
      public static void PerformSyncIfNotRecent()
      {
        if ((DateTime.Now - LastSync).TotalSeconds < 2) return;

        PerformSync();

      }


    #endregion  /\  END BLOCK  /\  *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *    *     //



  }


}
