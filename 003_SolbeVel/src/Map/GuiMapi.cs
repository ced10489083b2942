/*
 * Opens the mail client's compose window through Simple MAPI with a subject, body text and file
 * attachments. Gui writes one Unicode file descriptor per path into a single unmanaged block,
 * points the message at it and calls MAPISendMailW parented to the given window. The finally block
 * releases the marshalled strings and the block even when marshalling throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SolbeVel.Map;

/// <summary>
/// Mở hộp thoại soạn thư qua MAPI, kèm các tệp đính kèm.
/// </summary>
internal static class GuiMapi
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDescW
    {
        public int ulReserved, flFlags, nPosition;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszPathName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszFileName;
        public nint lpFileType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessageW
    {
        public int ulReserved;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszSubject;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszNoteText;
        public nint lpszMessageType, lpszDateReceived, lpszConversationID;
        public int flFlags;
        public nint lpOriginator;
        public int nRecipCount;
        public nint lpRecips;
        public int nFileCount;
        public nint lpFiles;
    }

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int MAPISendMailW(nint session, nint uiParam, ref MapiMessageW message, int flags, int reserved);

    /// <summary>
    /// Logon UI lets MAPI prompt for a profile, and the dialog flag shows the compose window
    /// instead of sending at once.
    /// </summary>
    private const int MAPI_LOGON_UI = 1;
    private const int MAPI_DIALOG = 8;

    internal static int Gui(nint cuaSo, string tieuDe, string chu, string[] tep)
    {
        int n = tep.Length;
        int size = Marshal.SizeOf<MapiFileDescW>();
        // At least one slot is allocated, so an empty file list still gets a usable block.
        nint files = Marshal.AllocHGlobal(size * Math.Max(1, n));
        // Counts the descriptors written so far, so cleanup destroys only those and never touches
        // slots whose strings were never marshalled.
        int noiToi = 0;
        try
        {
            for (; noiToi < n; noiToi++)
            {
                // A position of -1 keeps the attachment out of the body text, and the old contents
                // are not freed because the block is freshly allocated.
                Marshal.StructureToPtr(new MapiFileDescW
                {
                    nPosition = -1,
                    lpszPathName = tep[noiToi],
                    lpszFileName = Path.GetFileName(tep[noiToi])
                }, files + noiToi * size, false);
            }

            var msg = new MapiMessageW
            {
                lpszSubject = tieuDe ?? "",
                lpszNoteText = chu ?? "",
                nFileCount = n,
                lpFiles = files
            };
            return MAPISendMailW(nint.Zero, cuaSo, ref msg, MAPI_LOGON_UI | MAPI_DIALOG, 0);
        }
        finally
        {
            for (int i = 0; i < noiToi; i++)
            {
                Marshal.DestroyStructure<MapiFileDescW>(files + i * size);
            }

            Marshal.FreeHGlobal(files);
        }
    }
}
