/*
 * Exercises DataService's pinned and binned syncs against real shortcut files in the user's
 * profile and real HKEY_CURRENT_USER keys, plus LinkUtils.LoadLink and two helpers the service
 * exposes. Each case writes shortcuts and the Taskband Favorites value through TestFiles, syncs
 * directly or through the started service, then checks the in-memory lookups, their registry
 * copies and today's figures.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

using TaskbarDock.AppIntegration;
using TaskbarDock.ShellUtils;
using Xunit;

using static TaskbarDock.Tests.TestFiles;
using Folders = TaskbarDock.Constants.Directories.PinnedLinksFolders;
using Keys    = TaskbarDock.Constants.Registry;
using BinnedItemID = TaskbarDock.AppIntegration.DataService.BinnedItemID;

// The service keeps its state in statics and shares one set of folders and registry keys.
[assembly: CollectionBehavior(DisableTestParallelization = true)]




namespace TaskbarDock.Tests
{
  public class DataServiceTests
  {
    /// <summary>
    /// xUnit creates a new instance for each test, so this wipes the folders and registry keys
    /// before every case.
    /// </summary>
    public DataServiceTests() { Reset(); }

    /// <summary>
    /// Pins Editor.lnk, which carries its own model ID, and Notes.lnk, whose ID is only in the
    /// Taskband data.
    /// </summary>
    private static void PinEditorAndNotes()
    {
      // Both names are listed with IDs here, so both count as pinned even though only Editor.lnk
      // stores an ID of its own.
      WriteFavorites("Editor.lnk", "Contoso.Editor", "Notes.lnk", "Contoso.Notes");
      WriteLnk(Path.Combine(Folders.TaskbarPinnedApps, "Editor.lnk"), "C:\\Tools\\ed.exe", "-n", "Contoso.Editor");
      WriteLnk(Path.Combine(Folders.TaskbarPinnedApps, "Notes.lnk"),  "C:\\Tools\\notes.exe");
    }

    private static string Bin(string item) { return Path.Combine(Folders.BinnedApps, "Editor", item); }

    /// <summary>
    /// Polls condition while pumping this thread's messages with DoEvents, for up to ten seconds;
    /// on timeout the final assert fails the test rather than hanging it.
    /// </summary>
    private static void PumpUntil(Func<bool> condition)
    {
      DateTime deadline = DateTime.Now.AddSeconds(10);
      while (!condition() && DateTime.Now < deadline) { Application.DoEvents(); Thread.Sleep(20); }
      Assert.True(condition());
    }


    [Fact]
    public void PinnedSyncPublishesListsRegistryKeysEventAndCount()
    {
      PinEditorAndNotes();
      bool changed = false;
      MethodInvoker onChanged = () => changed = true;
      DataService.PinnedItems.PinnedItemsChanged += onChanged;
      try { DataService.PerformSync(); }
      finally { DataService.PinnedItems.PinnedItemsChanged -= onChanged; }

      Assert.True(changed);
      Assert.True(DataService.PinnedItems.PerformedSync);
      Assert.Equal(new[] { "Editor", "Notes" }, DataService.PinnedItems.Names.OrderBy(name => name));
      Assert.Equal(new Dictionary<string,string> { { "Contoso.Editor", "Editor" }, { "Contoso.Notes", "Notes" } }, DataService.PinnedItems.IDsToNames);
      Assert.Equal(new Dictionary<string,string> { { "Editor", "Contoso.Editor" }, { "Notes", "Contoso.Notes" } }, DataService.PinnedItems.NamesToIDs);
      // Only Notes is keyed by exe path; Editor is not, though its target is also a plain exe.
      Assert.Equal(new Dictionary<string,string> { { "C:\\Tools\\notes.exe", "Notes" } }, DataService.PinnedItems.ExesToNames);
      // Link keys are file name and target joined by |, with a second key that adds the arguments
      // when the shortcut has any, as for Editor's -n.
      Assert.Equal(new Dictionary<string,string> { { "Editor.lnk|C:\\Tools\\ed.exe", "Editor" }, { "Editor.lnk|C:\\Tools\\ed.exe|-n", "Editor" }, { "Notes.lnk|C:\\Tools\\notes.exe", "Notes" } }, DataService.PinnedItems.LinksToNames);
      Assert.Equal(Path.Combine(Folders.TaskbarPinnedApps, "Notes.lnk"), DataService.PinnedItems.NamesToLinks["Notes"]);

      Assert.Equal(DataService.PinnedItems.LinksToNames, RegistryValues(Keys.PinnedLinksData.PinnedLinksToNames));
      Assert.Equal(DataService.PinnedItems.ExesToNames,  RegistryValues(Keys.PinnedLinksData.PinnedExesToNames));
      Assert.Equal(DataService.PinnedItems.IDsToNames,   RegistryValues(Keys.PinnedLinksData.PinnedIDsToNames));
      Assert.Equal(DataService.PinnedItems.NamesToIDs,   RegistryValues(Keys.PinnedLinksData.PinnedNamesToIDs));
      Assert.Equal(DataService.PinnedItems.NamesToLinks, RegistryValues(Keys.PinnedLinksData.PinnedNamesToLinks));
      Assert.Equal(2u, Settings.TodaysData.NPinnedIcons);
    }

    [Fact]
    public void BinnedSyncPublishesBinnableShortcutsOfPinnedBins()
    {
      PinEditorAndNotes();
      // Four shortcuts go into the Editor bin: a plain exe, a ::{CLSID} shell folder, a document,
      // and one with the pinned Editor's own target.
      Directory.CreateDirectory(Path.Combine(Folders.BinnedApps, "Editor"));
      WriteLnk(Bin("Draft.lnk"),  "C:\\Tools\\draft.exe");
      WriteLnk(Bin("Panel.lnk"),  "::{21EC2020-3AEA-1069-A2DD-08002B30309D}");
      WriteLnk(Bin("Readme.lnk"), "C:\\Docs\\readme.txt");
      WriteLnk(Bin("Editor.lnk"), "C:\\Tools\\ed.exe");

      DataService.PerformSync();

      // Only Draft and Panel are published; the .txt document and the shortcut to the already
      // pinned ed.exe are left out. FullName joins bin and item with a backslash.
      Assert.Equal(new[] { "Editor\\Draft", "Editor\\Panel" }, DataService.BinnedItems.Names.Select(id => id.FullName).OrderBy(name => name));
      Assert.Equal(new Dictionary<string,string> { { "C:\\Tools\\draft.exe", "Editor\\Draft" }, { "::{21EC2020-3AEA-1069-A2DD-08002B30309D}", "Editor\\Panel" } }, DataService.BinnedItems.ExesToNames);
      Assert.Equal(new Dictionary<string,string> { { "Draft.lnk|C:\\Tools\\draft.exe", "Editor\\Draft" }, { "Panel.lnk|::{21EC2020-3AEA-1069-A2DD-08002B30309D}", "Editor\\Panel" } }, DataService.BinnedItems.LinksToNames);
      Assert.Equal(new Dictionary<string,string> { { "Editor\\Draft", Bin("Draft.lnk") }, { "Editor\\Panel", Bin("Panel.lnk") } }, DataService.BinnedItems.NamesToLinks);
      Assert.Equal(2, DataService.BinnedItems.BinnedLinks["Editor"].Count);

      Assert.Equal(DataService.BinnedItems.LinksToNames, RegistryValues(Keys.BinnedLinksData.BinnedLinksToNames));
      Assert.Equal(DataService.BinnedItems.ExesToNames,  RegistryValues(Keys.BinnedLinksData.BinnedExesToNames));
      Assert.Empty(RegistryValues(Keys.BinnedLinksData.BinnedIDsToNames));
      Assert.Equal(DataService.BinnedItems.NamesToLinks, RegistryValues(Keys.BinnedLinksData.BinnedNamesToLinks));

      Settings.StatusData today = Settings.TodaysData;
      // Expected figures: one bin, three icons counted in bins, an average of 3 for the single bin
      // (3 / 1), and one non-pinned icon.
      Assert.Equal(new uint[] { 1, 3, 3, 1 }, new uint[] { today.NBins, today.NIconsInBins, today.NIconsInBins_Avg, today.NNonPinnedIcons });
    }

    [Fact]
    public void SuspendedShortcutLeavesTheLookupsUntilResumed()
    {
      PinEditorAndNotes();
      Directory.CreateDirectory(Path.Combine(Folders.BinnedApps, "Editor"));
      string draft = WriteLnk(Bin("Draft.lnk"), "C:\\Tools\\draft.exe");
      DataService.PerformSync();

      // Suspending keeps Draft in Names but removes its entries from the registry link and exe
      // lookups; with Draft the only binned item, both keys end up empty.
      DataService.BinnedItems.SuspendShortcutBinning(draft);
      Assert.Contains(new BinnedItemID("Editor", "Draft"), DataService.BinnedItems.Names);
      Assert.Empty(RegistryValues(Keys.BinnedLinksData.BinnedLinksToNames));
      Assert.Empty(RegistryValues(Keys.BinnedLinksData.BinnedExesToNames));

      DataService.BinnedItems.ResumeShortcutBinning(draft);
      Assert.Equal("Editor\\Draft", RegistryValues(Keys.BinnedLinksData.BinnedExesToNames)["C:\\Tools\\draft.exe"]);
    }

    [Fact]
    public void StartedServiceSyncsDroppedShortcutsUntilStopped()
    {
      WriteFavorites("Mail.lnk", "Contoso.Mail", "Chat.lnk", "Contoso.Chat");
      string implicitFolder = Directory.CreateDirectory(Path.Combine(Folders.ImplicitPinnedApps, "1a2b")).FullName;
      // Cleared so the first wait sees the sync the started service performs rather than any
      // earlier one.
      DataService.PinnedItems.PerformedSync = false;

      DataService.Start();
      try
      {
        PumpUntil(() => DataService.PinnedItems.PerformedSync);
        Thread.Sleep(200);

        // A shortcut dropped into a subfolder of the implicit-pins folder, with an ID listed in
        // Favorites, is picked up without calling PerformSync; the next drop checks the same for
        // the taskbar pins folder.
        WriteLnk(Path.Combine(implicitFolder, "Mail.lnk"), "C:\\Tools\\mail.exe", "", "Contoso.Mail");
        PumpUntil(() => DataService.PinnedItems.Names.Contains("Mail"));

        WriteLnk(Path.Combine(Folders.TaskbarPinnedApps, "Chat.lnk"), "C:\\Tools\\chat.exe", "", "Contoso.Chat");
        PumpUntil(() => DataService.PinnedItems.Names.Contains("Chat"));
      }
      finally { DataService.Stop(); }

      // Stop runs in finally, so a failed wait still stops the service; afterwards
      // AutoUpdaterRunning must be false.
      Assert.False(DataService.AutoUpdaterRunning);
    }

    [Fact]
    public void SyncIfNotRecentSkipsRightAfterASync()
    {
      WriteFavorites("Maps.lnk", "Contoso.Maps");
      DataService.PerformSync();
      WriteLnk(Path.Combine(Folders.TaskbarPinnedApps, "Maps.lnk"), "C:\\Tools\\maps.exe", "", "Contoso.Maps");

      // Called right after a sync, it must not sync again, so the Maps.lnk written since then
      // stays unseen.
      DataService.PerformSyncIfNotRecent();

      Assert.DoesNotContain("Maps", DataService.PinnedItems.Names);
    }


    [Fact]
    public void LoadLinkReadsShellLinksAndInternetShortcuts()
    {
      string folder = Folders.TaskbarPinnedApps;
      Link editor = LinkUtils.LoadLink(WriteLnk(Path.Combine(folder, "a.lnk"), "C:\\Tools\\ed.exe", "-n", "Contoso.Editor"));
      Assert.Equal(new[] { "C:\\Tools\\ed.exe", "-n", "Contoso.Editor" }, new[] { editor.TargetPath, editor.TargetArguments, editor.TargetModelID });

      Environment.SetEnvironmentVariable("windir", "C:\\Windows");
      // The environment block's %windir% form replaces the LinkInfo path as TargetPath, and
      // TargetPathResolved expands it with the variable set just above.
      Link notepad = LinkUtils.LoadLink(WriteLnk(Path.Combine(folder, "b.lnk"), "C:\\Windows\\notepad.exe", "", "", "%windir%\\notepad.exe"));
      Assert.Equal("%windir%\\notepad.exe", notepad.TargetPath);
      Assert.Equal("C:\\Windows\\notepad.exe", notepad.TargetPathResolved);

      File.WriteAllText(Path.Combine(folder, "c.url"), "[InternetShortcut]\r\nURL=https://example.org\r\n");
      Link site = LinkUtils.LoadLink(Path.Combine(folder, "c.url"));
      Assert.Equal(new[] { "https://example.org", "", "" }, new[] { site.TargetPath, site.TargetArguments, site.TargetModelID });

      // A text file whose first four bytes don't equal the 0x4C header size is rejected by
      // LoadShellLink.
      File.WriteAllText(Path.Combine(folder, "d.lnk"), "not a shell link");
      Assert.ThrowsAny<Exception>(() => LinkUtils.LoadLink(Path.Combine(folder, "d.lnk")));
    }

    [Fact]
    public void PinnedSyncDropsUnlistedModelIDsAndStaleRegistryValues()
    {
      WriteFavorites("Paint.lnk", "Contoso.Paint");
      WriteLnk(Path.Combine(Folders.TaskbarPinnedApps, "Paint.lnk"), "C:\\Tools\\paint.exe", "", "Contoso.Paint");
      // Old.lnk has a model ID that Favorites does not list, so the sync leaves it out of Names.
      WriteLnk(Path.Combine(Folders.TaskbarPinnedApps, "Old.lnk"),   "C:\\Tools\\old.exe",   "", "Contoso.Old");
      // A stale value planted before the sync must be gone afterwards, so the sync rewrites the
      // key rather than adding to it.
      using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Keys.PinnedLinksData.PinnedIDsToNames)) key.SetValue("Contoso.Gone", "Gone");

      DataService.PerformSync();

      Assert.Equal(new[] { "Paint" }, DataService.PinnedItems.Names);
      Assert.Equal(new Dictionary<string,string> { { "Contoso.Paint", "Paint" } }, RegistryValues(Keys.PinnedLinksData.PinnedIDsToNames));
    }

    [Fact]
    public void ByteIndexOfAtItsEdges()
    {
      byte[] data = { 1, 2, 3, 1, 2 };
      // In {1,2,3,1,2} the search from index 1 skips the match at 0 and finds {1,2} at 3.
      Assert.Equal(3,  DataService.PinnedItems.ByteIndexOf(data, new byte[] { 1, 2 }, 1));
      Assert.Equal(-1, DataService.PinnedItems.ByteIndexOf(data, new byte[] { 2, 3, 4 }, 0));
      // An empty pattern matches at the start index, even when that index equals the data length.
      Assert.Equal(5,  DataService.PinnedItems.ByteIndexOf(data, new byte[0], 5));
      // A start past the end, or a pattern longer than the data, gives -1.
      Assert.Equal(-1, DataService.PinnedItems.ByteIndexOf(data, new byte[] { 1 }, 6));
      Assert.Equal(-1, DataService.PinnedItems.ByteIndexOf(data, new byte[6], 0));
    }

    [Fact]
    public void BinnedItemIDEqualityIgnoresCase()
    {
      Assert.Equal(new BinnedItemID("Browser", "Work"), new BinnedItemID("BROWSER", "work"));
      Assert.Equal(new BinnedItemID("Browser"), new BinnedItemID("browser", " "));
      Assert.NotEqual(new BinnedItemID("Browser", "Work"), new BinnedItemID("Browser", "Home"));
    }
  }
}
