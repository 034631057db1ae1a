using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

using Microsoft.Win32;




namespace TaskbarDock.Tests
{
  /// <summary>
  /// Writes the shortcuts, the Taskband data and reads back the registry lookups for the tests.
  /// </summary>
  internal static class TestFiles
  {
    public const string TaskbandKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Taskband";

    /// <summary>
    /// Empties the watched folders and the registry keys, so each test starts from a clean profile.
    /// </summary>
    public static void Reset()
    {
      foreach (string folder in new string[] { Constants.Directories.PinnedLinksFolders.TaskbarPinnedApps, Constants.Directories.PinnedLinksFolders.ImplicitPinnedApps, Constants.Directories.PinnedLinksFolders.BinnedApps })
      {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
      }
      Registry.CurrentUser.DeleteSubKeyTree("Software\\TaskbarDock", false);
      Registry.CurrentUser.DeleteSubKeyTree(TaskbandKey, false);
    }

    /// <summary>
    /// Stores the taskbar's "Favorites" value: per entry the link's file name between two UTF-16
    /// nulls, the marker, then the model ID and two zero bytes.
    /// </summary>
    public static void WriteFavorites(params string[] fileNamesAndModelIDs)
    {
      List<byte> data = new List<byte>();
      for (int i = 0; i < fileNamesAndModelIDs.Length; i += 2)
      {
        data.AddRange(Encoding.Unicode.GetBytes("\0" + fileNamesAndModelIDs[i] + "\0"));
        data.AddRange(new byte[] { 0x00, 0x00, 0x1D, 0x00, 0xEF, 0xBE, 0x02, 0x00 });
        data.AddRange(Encoding.Unicode.GetBytes(fileNamesAndModelIDs[i + 1] + "\0"));
      }
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TaskbandKey)) key.SetValue("Favorites", data.ToArray());
    }

    public static Dictionary<string,string> RegistryValues(string subkey)
    {
      Dictionary<string,string> values = new Dictionary<string,string>();
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subkey))
      {
        if (key != null) foreach (string name in key.GetValueNames()) values[name] = key.GetValue(name).ToString();
      }
      return values;
    }

    /// <summary>
    /// Writes a shell link (MS-SHLLINK): a root-folder ID list for a "::{CLSID}" target, else a
    /// LinkInfo local base path; Unicode arguments; an environment-variable block; and a property
    /// store holding the AppUserModelID.
    /// </summary>
    public static string WriteLnk(string path, string target, string arguments = "", string modelID = "", string environmentTarget = null)
    {
      bool clsidTarget = target.StartsWith("::");
      uint flags = (clsidTarget ? 0x01u : 0x02u) | (arguments != "" ? 0x20u : 0) | 0x80u;

      using (BinaryWriter w = new BinaryWriter(File.Create(path)))
      {
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(flags);
        w.Write(new byte[0x4C - 24]);

        if (clsidTarget)
        {
          w.Write((ushort)22); w.Write((ushort)20); w.Write((byte)0x1F); w.Write((byte)0x50);
          w.Write(new Guid(target.Substring(2)).ToByteArray());
          w.Write((ushort)0);
        }
        else
        {
          byte[] localBasePath = Encoding.ASCII.GetBytes(target + "\0");
          // Size, header size 0x1C, VolumeIDAndLocalBasePath, VolumeID, LocalBasePath, network
          // link and an empty suffix (the path's own null).
          foreach (int field in new int[] { 0x1C + localBasePath.Length, 0x1C, 1, 0, 0x1C, 0, 0x1C + localBasePath.Length - 1 }) w.Write(field);
          w.Write(localBasePath);
        }

        if (arguments != "") { w.Write((ushort)arguments.Length); w.Write(Encoding.Unicode.GetBytes(arguments)); }

        if (environmentTarget != null)
        {
          byte[] unicodeTarget = Encoding.Unicode.GetBytes(environmentTarget);
          w.Write(0x314); w.Write(0xA0000001); w.Write(new byte[260]);
          w.Write(unicodeTarget); w.Write(new byte[520 - unicodeTarget.Length]);
        }

        if (modelID != "")
        {
          byte[] id = Encoding.Unicode.GetBytes(modelID + "\0");
          int valueSize   = 17 + id.Length;
          int storageSize = 24 + valueSize + 4;
          w.Write(8 + storageSize + 4); w.Write(0xA0000009);
          w.Write(storageSize); w.Write(0x53505331); w.Write(new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3").ToByteArray());
          w.Write(valueSize); w.Write(5); w.Write((byte)0); w.Write((ushort)0x1F); w.Write((ushort)0); w.Write(modelID.Length + 1); w.Write(id);
          w.Write(0);
          w.Write(0);
        }

        w.Write(0);
      }
      return path;
    }
  }
}
