/*
 * Holds the profile folder paths and the HKEY_CURRENT_USER subkey paths that the pinned and binned
 * syncs read and publish. The tests empty these same locations before each case.
 */
using System;
using System.IO;




namespace TaskbarDock
{
  public static class Constants
  {

    public static class Directories
    {
      public static class PinnedLinksFolders
      {
        /// <summary>
        /// Read once when the class is first used, so every path below is fixed from then on and
        /// later profile changes don't move them.
        /// </summary>
        private static readonly string AppData            = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        private static readonly string UserPinned         = Path.Combine(AppData, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned");

        public  static readonly string TaskbarPinnedApps  = Path.Combine(UserPinned, "TaskBar");
        public  static readonly string ImplicitPinnedApps = Path.Combine(UserPinned, "ImplicitAppShortcuts");
        /// <summary>
        /// Holds one subfolder per bin with the bin's shortcuts inside; the tests use a subfolder
        /// named after the pinned Editor item.
        /// </summary>
        public  static readonly string BinnedApps         = Path.Combine(AppData, "TaskbarDock", "BinnedApps");
      }
    }


    /// <summary>
    /// Subkey paths under HKEY_CURRENT_USER.
    /// </summary>
    public static class Registry
    {
      /// <summary>
      /// Ends in a backslash so each constant below is a full subkey path by plain concatenation.
      /// </summary>
      private const string AppIntegrationKey = "Software\\TaskbarDock\\AppIntegration\\";

      public static class PinnedLinksData
      {
        public const string PinnedLinksToNames = AppIntegrationKey + "PinnedLinksToNames";
        public const string PinnedExesToNames  = AppIntegrationKey + "PinnedExesToNames";
        public const string PinnedIDsToNames   = AppIntegrationKey + "PinnedIDsToNames";
        public const string PinnedNamesToIDs   = AppIntegrationKey + "PinnedNamesToIDs";
        public const string PinnedNamesToLinks = AppIntegrationKey + "PinnedNamesToLinks";
      }

      /// <summary>
      /// Unlike the pinned set, there is no names-to-IDs key here.
      /// </summary>
      public static class BinnedLinksData
      {
        public const string BinnedLinksToNames = AppIntegrationKey + "BinnedLinksToNames";
        public const string BinnedExesToNames  = AppIntegrationKey + "BinnedExesToNames";
        public const string BinnedIDsToNames   = AppIntegrationKey + "BinnedIDsToNames";
        public const string BinnedNamesToLinks = AppIntegrationKey + "BinnedNamesToLinks";
      }
    }

  }
}
