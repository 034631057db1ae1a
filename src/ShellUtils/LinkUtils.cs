using System;
using System.IO;
using System.Text;




namespace TaskbarDock.ShellUtils
{
  public static class LinkUtils
  {
    // LinkFlags of the Shell Link header (MS-SHLLINK 2.1.1).
    private const uint HasLinkTargetIDList = 0x01;
    private const uint HasLinkInfo         = 0x02;
    private const uint HasName             = 0x04;
    private const uint HasRelativePath     = 0x08;
    private const uint HasWorkingDir       = 0x10;
    private const uint HasArguments        = 0x20;
    private const uint HasIconLocation     = 0x40;
    private const uint IsUnicode           = 0x80;

    private const int  HeaderSize                     = 0x4C;
    private const uint EnvironmentVariableDataBlock   = 0xA0000001;
    private const uint PropertyStoreDataBlock         = 0xA0000009;
    private const ushort VT_LPWSTR                    = 0x1F;
    private const uint AppUserModelIDPropertyID       = 5;
    private static readonly Guid AppUserModelFormatID = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");


    /// <summary>
    /// Reads a .url or .website Internet shortcut, or else a .lnk shell link. A file that is not a
    /// shell link throws.
    /// </summary>
    public static Link LoadLink(string FullPath)
    {
      Link link = new Link();
      string extension = Path.GetExtension(FullPath).ToLower();

      if (extension == ".url" || extension == ".website") link.Target.Path = Utils.ReadIniValue(FullPath, "InternetShortcut", "URL");
      else                                                LoadShellLink(File.ReadAllBytes(FullPath), link.Target);

      return link;
    }

    private static void LoadShellLink(byte[] data, LinkTarget target)
    {
      if (data.Length < HeaderSize || BitConverter.ToUInt32(data, 0) != HeaderSize) throw new InvalidDataException("not a shell link");

      uint flags = BitConverter.ToUInt32(data, 20);
      int  pos   = HeaderSize;

      if ((flags & HasLinkTargetIDList) != 0)
      {
        int idListSize = BitConverter.ToUInt16(data, pos);
        // A first item of type 0x1F is a root folder item: its CLSID at offset 4 names a shell
        // folder such as Control Panel.
        if (idListSize >= 22 && BitConverter.ToUInt16(data, pos + 2) >= 20 && data[pos + 4] == 0x1F) target.Path = "::" + ReadGuid(data, pos + 6).ToString("B").ToUpper();
        pos += 2 + idListSize;
      }

      if ((flags & HasLinkInfo) != 0)
      {
        int linkInfoSize       = (int)BitConverter.ToUInt32(data, pos);
        int linkInfoHeaderSize = (int)BitConverter.ToUInt32(data, pos + 4);
        // Flag 1 is VolumeIDAndLocalBasePath. Headers of 0x24 bytes or more add a Unicode copy.
        if ((BitConverter.ToUInt32(data, pos + 8) & 1) != 0)
        {
          if (linkInfoHeaderSize >= 0x24 && BitConverter.ToUInt32(data, pos + 28) != 0) target.Path = ReadNullTerminated(data, pos + (int)BitConverter.ToUInt32(data, pos + 28), Encoding.Unicode);
          else                                                                          target.Path = ReadNullTerminated(data, pos + (int)BitConverter.ToUInt32(data, pos + 16), Encoding.Default);
        }
        pos += linkInfoSize;
      }

      // The string data: each present string is a character count and the characters, in order.
      Encoding stringEncoding = (flags & IsUnicode) != 0 ? Encoding.Unicode : Encoding.Default;
      foreach (uint stringFlag in new uint[] { HasName, HasRelativePath, HasWorkingDir, HasArguments, HasIconLocation })
      {
        if ((flags & stringFlag) == 0) continue;

        int length = BitConverter.ToUInt16(data, pos) * (stringEncoding == Encoding.Unicode ? 2 : 1);
        if (stringFlag == HasArguments) target.Arguments = stringEncoding.GetString(data, pos + 2, length);
        pos += 2 + length;
      }

      // Extra data blocks run until the terminal block, whose size is below 4.
      while (pos + 8 <= data.Length)
      {
        int  blockSize = (int)BitConverter.ToUInt32(data, pos);
        if (blockSize < 8) break;

        uint signature = BitConverter.ToUInt32(data, pos + 4);
        if (signature == EnvironmentVariableDataBlock)
        {
          // TargetUnicode follows the 260-byte TargetAnsi.
          string environmentTarget = ReadNullTerminated(data, pos + 8 + 260, Encoding.Unicode);
          if (environmentTarget != "") target.Path = environmentTarget;
        }
        else if (signature == PropertyStoreDataBlock) ReadPropertyStore(data, pos + 8, pos + blockSize, target);

        pos += blockSize;
      }
    }

    /// <summary>
    /// Walks the serialized property storages (MS-PROPSTORE) between pos and end, and takes
    /// System.AppUserModel.ID as the model ID.
    /// </summary>
    private static void ReadPropertyStore(byte[] data, int pos, int end, LinkTarget target)
    {
      while (pos + 24 <= end)
      {
        int storageSize = (int)BitConverter.ToUInt32(data, pos);
        if (storageSize < 24) break;

        if (ReadGuid(data, pos + 8) == AppUserModelFormatID)
        {
          // Each value: size, property id, a reserved byte, then the type, two padding bytes and
          // for VT_LPWSTR a character count that includes the null.
          for (int value = pos + 24; value + 4 <= pos + storageSize; )
          {
            int valueSize = (int)BitConverter.ToUInt32(data, value);
            if (valueSize == 0) break;

            if (BitConverter.ToUInt32(data, value + 4) == AppUserModelIDPropertyID && BitConverter.ToUInt16(data, value + 9) == VT_LPWSTR)
            {
              target.ModelID = Encoding.Unicode.GetString(data, value + 17, 2 * (int)BitConverter.ToUInt32(data, value + 13)).TrimEnd('\0');
            }
            value += valueSize;
          }
        }
        pos += storageSize;
      }
    }

    private static Guid ReadGuid(byte[] data, int pos)
    {
      byte[] bytes = new byte[16];
      Array.Copy(data, pos, bytes, 0, 16);
      return new Guid(bytes);
    }

    private static string ReadNullTerminated(byte[] data, int pos, Encoding encoding)
    {
      int width = encoding == Encoding.Unicode ? 2 : 1;
      int end   = pos;
      while (end + width <= data.Length && (data[end] != 0 || (width == 2 && data[end + 1] != 0))) end += width;

      return encoding.GetString(data, pos, end - pos);
    }
  }
}
