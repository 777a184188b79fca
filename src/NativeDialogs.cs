/*
 * Opens the Windows folder-browse and open-file dialogs through P/Invoke and hands the chosen path
 * back to managed code. TryPickFolder and TryPickFile return false when the platform isn't a
 * Windows player or editor, or when the native work throws, which they log as a warning. Otherwise
 * they return the worker's result, where true with a null path means nothing usable was picked, as
 * on cancel. PickFolder wraps SHBrowseForFolderW in OLE initialization and uses a callback to
 * preselect the start directory. PickFile fills an OPENFILENAMEW struct around an unmanaged path
 * buffer, and native memory is released in finally blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

internal static class NativeDialogs
{
    /// <summary>
    /// Size in characters of the folder display-name buffer and the path StringBuilder.
    /// </summary>
    private const int MaxPath = 260;
    private const uint BrowseReturnOnlyFileSystemDirs = 0x00000001;
    private const uint BrowseEditBox = 0x00000010;
    private const uint BrowseNewDialogStyle = 0x00000040;
    private const uint BrowseInitialized = 1;
    private const uint BrowseSetSelection = 0x0467;
    private const int OpenFileMustExist = 0x00001000;
    private const int OpenPathMustExist = 0x00000800;
    private const int OpenNoChangeDir = 0x00000008;
    private const int OpenExplorer = 0x00080000;
    /// <summary>
    /// Capacity in characters of the open-file path buffer. A selection that doesn't fit makes the
    /// call fail with a nonzero extended error, so PickFile returns false.
    /// </summary>
    private const int FileBufferChars = 1024;

    private delegate int BrowseCallback(IntPtr window, uint message, IntPtr parameter, IntPtr data);

    /// <summary>
    /// Field order and types must match the Win32 BROWSEINFOW struct, since it is passed by
    /// reference to the shell.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BrowseInfo
    {
        public IntPtr hwndOwner;
        public IntPtr pidlRoot;
        public IntPtr pszDisplayName;
        public string lpszTitle;
        public uint ulFlags;
        public BrowseCallback lpfn;
        public IntPtr lParam;
        public int iImage;
    }

    /// <summary>
    /// Mirrors OPENFILENAMEW field for field. The dialog checks lStructSize against this layout, so
    /// reordering or adding fields breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public string lpstrFilter;
        public string lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public IntPtr lpstrFile;
        public int nMaxFile;
        public string lpstrFileTitle;
        public int nMaxFileTitle;
        public string lpstrInitialDir;
        public string lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public string lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHBrowseForFolderW(ref BrowseInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHGetPathFromIDListW(IntPtr item, StringBuilder path);

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetOpenFileNameW(ref OpenFileName dialog);

    [DllImport("comdlg32.dll")]
    private static extern int CommDlgExtendedError();

    [DllImport("ole32.dll")]
    private static extern int OleInitialize(IntPtr reserved);

    [DllImport("ole32.dll")]
    private static extern void OleUninitialize();

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(IntPtr memory);

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageW(IntPtr window, uint message, IntPtr wParam, string lParam);

    internal static bool Available
    {
        get
        {
            return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
        }
    }

    /// <summary>
    /// Returns PickFolder's result unless dialogs are unavailable or the call throws, in which case
    /// it returns false.
    /// </summary>
    internal static bool TryPickFolder(string title, string startDirectory, out string path)
    {
        path = null;
        if (!Available) { return false; }

        try
        {
            return PickFolder(title, startDirectory, out path);
        }
        catch (Exception exception)
        {
            SpriteReplacerPlugin.Log?.LogWarning("Folder dialog failed: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Same contract as TryPickFolder. The filter reaches the dialog unchanged, so it must already
    /// hold description and pattern pairs separated by null characters and ending in two.
    /// </summary>
    internal static bool TryPickFile(string title, string startDirectory, string filter, out string path)
    {
        path = null;
        if (!Available) { return false; }

        try
        {
            return PickFile(title, startDirectory, filter, out path);
        }
        catch (Exception exception)
        {
            SpriteReplacerPlugin.Log?.LogWarning("File dialog failed: " + exception.Message);
            return false;
        }
    }

    private static bool PickFolder(string title, string startDirectory, out string path)
    {
        path = null;
        // The new dialog style needs OLE on this thread. The result decides in the finally block
        // whether this call must uninitialize.
        int oleResult = OleInitialize(IntPtr.Zero);
        IntPtr nameBuffer = Marshal.AllocHGlobal(MaxPath * sizeof(char));
        try
        {
            // Once the dialog reports it is initialized, this sends BFFM_SETSELECTIONW with wParam
            // 1, which marks lParam as a path string, so the dialog opens at startDirectory.
            BrowseCallback callback = delegate(IntPtr window, uint message, IntPtr parameter, IntPtr data)
            {
                if (message == BrowseInitialized && !string.IsNullOrEmpty(startDirectory))
                {
                    SendMessageW(window, BrowseSetSelection, new IntPtr(1), startDirectory);
                }
                return 0;
            };

            BrowseInfo info = new BrowseInfo
            {
                hwndOwner = GetActiveWindow(),
                pszDisplayName = nameBuffer,
                lpszTitle = title,
                ulFlags = BrowseReturnOnlyFileSystemDirs | BrowseEditBox | BrowseNewDialogStyle,
                lpfn = callback
            };

            IntPtr item = SHBrowseForFolderW(ref info);
            // Keeps the delegate reachable until SHBrowseForFolderW returns, so the collector
            // can't reclaim it while the shell may still call its marshalled pointer.
            GC.KeepAlive(callback);
            // A zero item list means the dialog was cancelled. This still counts as success, with
            // path left null.
            if (item == IntPtr.Zero) { return true; }

            try
            {
                StringBuilder builder = new StringBuilder(MaxPath);
                // Fails for items outside the file system, leaving path null while the method
                // still returns true.
                if (SHGetPathFromIDListW(item, builder))
                {
                    path = builder.ToString();
                }
            }
            finally
            {
                // The item list is allocated by the shell and is released with CoTaskMemFree even
                // if reading the path throws.
                CoTaskMemFree(item);
            }
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(nameBuffer);
            // Both 0 (S_OK) and 1 (S_FALSE) mean OleInitialize succeeded and must be balanced; any
            // other result left nothing to undo.
            if (oleResult == 0 || oleResult == 1) { OleUninitialize(); }
        }
    }

    private static bool PickFile(string title, string startDirectory, string filter, out string path)
    {
        path = null;
        // 1024 UTF-16 characters, which is 2048 bytes, owned here and freed in the finally block.
        IntPtr fileBuffer = Marshal.AllocHGlobal(FileBufferChars * sizeof(char));
        try
        {
            // A null first character tells the dialog there is no initial file name; uncleared
            // memory would be read as one.
            Marshal.WriteInt16(fileBuffer, 0, 0);
            // nFilterIndex 1 selects the first filter pair. The flags require an existing file and
            // path and leave the current directory unchanged.
            OpenFileName dialog = new OpenFileName
            {
                hwndOwner = GetActiveWindow(),
                lpstrFilter = filter,
                nFilterIndex = 1,
                lpstrFile = fileBuffer,
                nMaxFile = FileBufferChars,
                lpstrInitialDir = startDirectory,
                lpstrTitle = title,
                Flags = OpenFileMustExist | OpenPathMustExist | OpenNoChangeDir | OpenExplorer
            };
            // Marshal.SizeOf gives the unmanaged size of the finished struct, which the dialog
            // checks before running.
            dialog.lStructSize = Marshal.SizeOf(dialog);

            if (GetOpenFileNameW(ref dialog))
            {
                // Without multi-select, the buffer holds one null-terminated full path.
                path = Marshal.PtrToStringUni(fileBuffer);
                return true;
            }
            // A false return with extended error 0 is a user cancel, reported as success with a
            // null path; any other code is a failure.
            return CommDlgExtendedError() == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(fileBuffer);
        }
    }
}
