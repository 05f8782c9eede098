namespace Lifeboat.Core;

using System.IO;
using System.Runtime.InteropServices;

/// <summary>Space on the disk that holds a folder, or -1 when it cannot be told.</summary>
public static class Disk
{
    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(string dir, out ulong freeToCaller, out ulong total, out ulong totalFree);

    public static long Free(string path)
    {
        try
        {
            var dir = NearestExisting(path);
            // Free space is what the calling account may use, which can be less than the disk's
            // total free space.
            return GetDiskFreeSpaceExW(dir, out var free, out _, out _) ? (long)free : -1;
        }
        catch { return -1; }
    }

    public static long Total(string path)
    {
        try
        {
            var dir = NearestExisting(path);
            return GetDiskFreeSpaceExW(dir, out _, out var total, out _) ? (long)total : -1;
        }
        catch { return -1; }
    }

    /// <summary>The folder itself, or the nearest parent of it that exists.</summary>
    private static string NearestExisting(string path)
    {
        var dir = path;
        // A backup root that does not exist yet is measured at its nearest existing parent, so the
        // check works before the first run creates it.
        while (!Directory.Exists(dir))
        {
            var parent = Path.GetDirectoryName(dir);
            // At a drive root GetDirectoryName gives null, which ends the walk.
            if (parent is null || parent == dir) break;
            dir = parent;
        }
        return dir;
    }
}
