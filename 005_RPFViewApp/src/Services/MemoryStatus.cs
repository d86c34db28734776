using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RPFView.App.Services;

/// <summary>
/// One reading of the memory the process and the machine use. A total of 0 means the machine's
/// memory could not be read.
/// </summary>
public readonly record struct MemoryStatus(
    long ManagedHeapBytes,
    long PrivateBytes,
    double SystemLoad,
    long SystemTotalBytes,
    long SystemAvailableBytes)
{
    /// <summary>Reads the memory now. SystemLoad is the used share of the machine's memory, 0 to 1.</summary>
    public static MemoryStatus Current()
    {
        long heap = GC.GetTotalMemory(false);
        long privateBytes = 0;
        try
        {
            using var process = Process.GetCurrentProcess();
            privateBytes = process.PrivateMemorySize64;
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException or System.ComponentModel.Win32Exception)
        {
            // Left at 0: unreadable, not empty.
        }

        long total = 0, available = 0;
        if (OperatingSystem.IsWindows())
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (GlobalMemoryStatusEx(ref status))
            {
                total = (long)status.TotalPhys;
                available = (long)status.AvailPhys;
            }
        }
        else
        {
            // Elsewhere the runtime's view of the machine after the last collection is the best there is.
            var info = GC.GetGCMemoryInfo();
            total = info.TotalAvailableMemoryBytes;
            available = Math.Max(0, total - info.MemoryLoadBytes);
        }

        double load = total > 0 ? Math.Clamp(1 - (double)available / total, 0, 1) : 0;
        return new MemoryStatus(heap, privateBytes, load, total, available);
    }

    /// <summary>
    /// A budget of <paramref name="share"/> of the machine's memory, kept between
    /// <paramref name="min"/> and <paramref name="max"/>; <paramref name="min"/> when the memory
    /// cannot be read.
    /// </summary>
    public static long ShareOfMemory(double share, long min, long max)
    {
        long total = Current().SystemTotalBytes;
        return total <= 0 ? min : Math.Clamp((long)(total * share), min, max);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
