/*
 * Shows the Windows shell's folder browser (SHBrowseForFolder) owned by a WPF window. The dialog
 * shows Title, its OK button reads OKButtonText, InitialExpandedFolder is expanded once the dialog
 * has initialized, and SelectedFolder holds the path of the folder chosen.
 */
namespace TitloviTest
{
  using System;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Windows;
  using System.Windows.Interop;

  /// <summary>
  /// A dialog for choosing a folder, over the shell's SHBrowseForFolder.
  /// </summary>
  public class BrowseForFolderDialog
  {
    private const uint BIF_RETURNONLYFSDIRS = 0x0001;
    private const uint BIF_NEWDIALOGSTYLE = 0x0040;
    private const int BFFM_INITIALIZED = 1;
    private const int WM_USER = 0x0400;
    private const int BFFM_SETOKTEXT = WM_USER + 105;
    private const int BFFM_SETEXPANDED = WM_USER + 106;
    /// <summary>
    /// MAX_PATH sizes both the display-name buffer and the StringBuilder that receives the chosen
    /// path.
    /// </summary>
    private const int MAX_PATH = 260;

    /// <summary>
    /// OnBrowseEvent matches this signature. The delegate placed in BROWSEINFO.lpfn is marshaled as
    /// a function pointer that the shell calls back.
    /// </summary>
    private delegate int BrowseCallbackProc(IntPtr hwnd, int uMsg, IntPtr lParam, IntPtr lpData);

    /// <summary>
    /// The field order and the Unicode charset must match the native structure, so the strings
    /// marshal as wide strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BROWSEINFO
    {
      public IntPtr hwndOwner;
      public IntPtr pidlRoot;
      public string pszDisplayName;
      public string lpszTitle;
      public uint ulFlags;
      public BrowseCallbackProc lpfn;
      public IntPtr lParam;
      public int iImage;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lpbi);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    public string Title { get; set; }
    public string InitialExpandedFolder { get; set; }
    public string OKButtonText { get; set; }
    public string SelectedFolder { get; private set; }

    public bool? ShowDialog(Window owner)
    {
      // The delegate is held in a local and passed to GC.KeepAlive after the call. This stops it
      // being collected while native code can still invoke it.
      BrowseCallbackProc callback = OnBrowseEvent;
      BROWSEINFO info = new BROWSEINFO();
      info.hwndOwner = new WindowInteropHelper(owner).Handle;
      // The buffer is filled with MAX_PATH null characters so the shell has room for the display
      // name.
      info.pszDisplayName = new string('\0', MAX_PATH);
      info.lpszTitle = Title;
      info.ulFlags = BIF_RETURNONLYFSDIRS | BIF_NEWDIALOGSTYLE;
      info.lpfn = callback;

      // A zero pidl means the user cancelled, so the method returns false and leaves
      // SelectedFolder unchanged.
      IntPtr pidl = SHBrowseForFolder(ref info);
      GC.KeepAlive(callback);
      if (pidl == IntPtr.Zero)
        return false;

      try
      {
        StringBuilder path = new StringBuilder(MAX_PATH);
        // SelectedFolder is set only when a path is obtained, so an item with no file system path
        // returns false.
        if (!SHGetPathFromIDList(pidl, path))
          return false;
        SelectedFolder = path.ToString();
        return true;
      }
      finally
      {
        // The pidl is freed on every path after a non-zero return, including the early false.
        Marshal.FreeCoTaskMem(pidl);
      }
    }

    private int OnBrowseEvent(IntPtr hwnd, int uMsg, IntPtr lParam, IntPtr lpData)
    {
      // Only the initialized notification is handled; any other message just returns zero.
      if (uMsg == BFFM_INITIALIZED)
      {
        if (!string.IsNullOrEmpty(OKButtonText))
          SendMessage(hwnd, BFFM_SETOKTEXT, IntPtr.Zero, OKButtonText);
        if (!string.IsNullOrEmpty(InitialExpandedFolder))
          SendMessage(hwnd, BFFM_SETEXPANDED, new IntPtr(1), InitialExpandedFolder);
      }
      return 0;
    }
  }
}
