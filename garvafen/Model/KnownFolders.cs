/*
 * Resolves a KnownFolder to its path for the current user through the shell's known-folder IDs.
 */
using System;
using System.Runtime.InteropServices;

namespace garvafen.Model
{
    public static class KnownFolders
    {
        // Indexed by KnownFolder: Contacts, Downloads, Favorites, Links, SavedGames, SavedSearches.
        private static readonly Guid[] _folderIds =
        {
            new Guid("56784854-C6CB-462B-8169-88E350ACB882"),
            new Guid("374DE290-123F-4565-9164-39C4925E467B"),
            new Guid("1777F761-68AD-4D8A-87BD-30B759FA33DD"),
            new Guid("BFB9D5E0-C6A9-404C-B2B2-AE6DB6AF4968"),
            new Guid("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4"),
            new Guid("7D1D3A04-DEBB-4115-95CF-2F29DA2920DA")
        };

        public static string GetPath(KnownFolder knownFolder)
        {
            return SHGetKnownFolderPath(_folderIds[(int)knownFolder], 0, IntPtr.Zero);
        }

        // PreserveSig = false turns a failing HRESULT into an exception and returns the path,
        // which the marshaler frees with CoTaskMemFree.
        [DllImport("shell32.dll", PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken);
    }
}
