#if Windows
using Microsoft.Win32.SafeHandles;
using System.Buffers;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using static System.Text.Encoding;
namespace Dordator.Shared;
public static class DesktopTrayIcon
{
 #region P/Invoke
 public const int
 Id = 1,
 Callback = 0x8001;
 public const uint Add = 0, Modify = 1, Delete = 2;
 public const string LaunchMarker = "DORDATOR_DESKTOP_TRAY";
 [DllImport("shell32.dll", ExactSpelling = true)] private static extern bool Shell_NotifyIconW(uint operation, in IconData data);
 [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
 private struct IconData
 {
  public uint Size;
  public nint Window;
  public uint Id;
  public uint Flags;
  public uint Callback;
  public nint Icon;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
  public uint State;
  public uint StateMask;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
  public uint Version;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
  public uint InfoFlags;
  public Guid GuidItem;
  public nint BalloonIcon;
 }
 #endregion
 public const int FrameSize = 8 + sizeof(int) + sizeof(char) * 127;
 public static string ChannelName()
 {
  using var user = WindowsIdentity.GetCurrent();
  using var process = Process.GetCurrentProcess();
  return $@"{DesktopUi.Prefix}\{user.User!.Value}.{process.SessionId}";
 }
 public static byte[] Frame(nint window, int generation, string tooltip)
 {
  var result = new byte[FrameSize];
  BinaryPrimitives.WriteInt64LittleEndian(result, window);
  BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(8), generation);
  Unicode.GetBytes(tooltip.AsSpan(..Math.Min(127, tooltip.Length)), result.AsSpan(12));
  return result;
 }
 public static bool Notify(uint operation, nint window, nint icon, string tooltip)
 {
  var data = new IconData { Size = (uint)Marshal.SizeOf<IconData>(), Window = window, Id = Id, Flags = operation == Delete ? 0u : 7, Callback = Callback, Icon = icon, Tip = tooltip };
  return Shell_NotifyIconW(operation, data);
 }
 public static void RegisterForClient(string expectedExecutable)
 {
  try
  {
   var name = ChannelName();
   using var singleton = new Mutex(true, DesktopUi.Tray + name, out var owner);
   if (!owner)
   {
    return;
   }
   using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Anonymous);
   pipe.Connect(15_000);
   if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverProcess))
   {
    return;
   }
   using var parent = OpenProcess(0x1000 | 0x100000, false, serverProcess);
   var executableName = new System.Text.StringBuilder(32_768);
   var size = (uint)executableName.Capacity;
   if (parent.IsInvalid || !QueryFullProcessImageNameW(parent, 0, executableName, ref size) || !ClientExecutable.Matches(executableName.ToString(), expectedExecutable) || !ProcessIdToSessionId(serverProcess, out var parentSession) || !ProcessIdToSessionId((uint)Environment.ProcessId, out var localSession) || parentSession != localSession || !OpenProcessToken(parent, 8, out var parentTokenHandle))
   {
    return;
   }
   using (parentTokenHandle)
   using (var parentIdentity = new WindowsIdentity(parentTokenHandle.DangerousGetHandle()))
   using (var localIdentity = WindowsIdentity.GetCurrent())
   {
    if (parentIdentity.User != localIdentity.User)
    {
     return;
    }
   }
   if (ExtractIconExW(Environment.ProcessPath!, 0, 0, out var icon, 1) != 1 || icon == 0)
   {
    return;
   }
   nint window = 0;
   int? shownGeneration = null;
   try
   {
    var message = new byte[FrameSize];
    while (true)
    {
     pipe.ReadExactly(message);
     var received = (nint)BinaryPrimitives.ReadInt64LittleEndian(message);
     if (received == 0 || window != 0 && window != received || WaitForSingleObject(parent, 0) != 0x102 || GetWindowThreadProcessId(received, out var windowProcess) == 0 || windowProcess != serverProcess)
     {
      return;
     }
     window = received;
     var generation = BinaryPrimitives.ReadInt32LittleEndian(message.AsSpan(8));
     var tooltip = Unicode.GetString(message, 12, 254).TrimEnd('\0');
     var first = shownGeneration != generation;
     var sent = Notify(first ? Add : Modify, window, icon, tooltip);
     if (!sent)
     {
      sent = Notify(first ? Modify : Add, window, icon, tooltip);
     }
     if (sent)
     {
      shownGeneration = generation;
     }
     pipe.WriteByte(sent ? (byte)1 : (byte)0);
    }
   }
   finally
   {
    if (window != 0 && WaitForSingleObject(parent, 0) == 0x102 && GetWindowThreadProcessId(window, out var windowProcess) != 0 && windowProcess == serverProcess)
    {
     Notify(Delete, window, 0, DesktopUi.AppName);
    }
    DestroyIcon(icon);
   }
  }
  catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or Win32Exception) { }
  // Ignore invalid peers because the launcher's bounded wait is the caller's policy.
 }
 [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
 [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
 [DllImport("kernel32.dll")] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
 [DllImport("kernel32.dll")] private static extern bool ProcessIdToSessionId(uint pid, out uint session);
 [DllImport("kernel32.dll")] private static extern SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint pid);
 [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(SafeProcessHandle process, uint milliseconds);
 [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder path, ref uint size);
 [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
 [DllImport("shell32.dll", EntryPoint = "ExtractIconExW", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint ExtractIconExW(string path, int index, nint large, out nint small, uint count);
}
#endif
