using System;
using System.IO;
using System.Collections.Generic;




namespace TaskbarDock.ShellUtils
{
  public static class Utils
  {

    /// <summary>
    /// The name shown for FileName: its entry in the folder's desktop.ini [LocalizedFileNames]
    /// section, or FileName itself. An indirect "@dll,-id" entry is resolved only by the Windows
    /// shell, so FileName is used for it too.
    /// </summary>
    public static string GetLocalizedNameOfLink(string Folder, string FileName)
    {
      string LocalizedName = ReadIniValue(Path.Combine(Folder, "desktop.ini"), "LocalizedFileNames", FileName);
      if (LocalizedName == "" || LocalizedName.StartsWith("@")) return FileName;

      return LocalizedName;
    }

    public static bool ListsContainsCaseInsensitive(List<string> List, string Value)
    {
      foreach (string item in List)
      {
        if (string.Equals(item, Value, StringComparison.OrdinalIgnoreCase)) return true;
      }
      return false;
    }

    /// <summary>
    /// Reads Key from Section of an INI file, both matched ignoring case. It returns "" when the
    /// file, the section or the key is missing.
    /// </summary>
    internal static string ReadIniValue(string IniPath, string Section, string Key)
    {
      if (!File.Exists(IniPath)) return "";

      string CurrentSection = "";
      foreach (string rawLine in File.ReadAllLines(IniPath))
      {
        string line = rawLine.Trim();
        if (line.StartsWith("[") && line.EndsWith("]"))
        {
          CurrentSection = line.Substring(1, line.Length - 2).Trim();
          continue;
        }

        int equalsIndex = line.IndexOf('=');
        if (equalsIndex < 0 || !string.Equals(CurrentSection, Section, StringComparison.OrdinalIgnoreCase)) continue;

        if (string.Equals(line.Substring(0, equalsIndex).Trim(), Key, StringComparison.OrdinalIgnoreCase)) return line.Substring(equalsIndex + 1).Trim();
      }
      return "";
    }

  }
}
