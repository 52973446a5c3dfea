/*
 * Shows the Windows Shell context menu for one file-system path at a screen point over a WPF
 * window and carries out the chosen command. Show turns the path into an item ID list, binds to
 * its parent folder and gets the item's IContextMenu, releasing each in reverse order. Track fills
 * a popup menu and lets shell extensions draw their items through a temporary window hook while
 * the menu is open. It then either renames through the app's own dialog and SetNameOf, or invokes
 * the command by id. Both methods return true only when a command was carried out.
 */
#pragma warning disable SA1310, SA1402, SA1600, SA1649
namespace StorageDocks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

internal static class ExplorerMenu
{
    /// <summary>
    /// Menu ids start at 1 because TrackPopupMenuEx returns 0 for a dismissed menu; a returned 5
    /// becomes command offset 4.
    /// </summary>
    private const uint FirstCommand = 1;
    private const uint CanRename = 0x00000010;
    private const uint ItemMenu = 0x00000080;
    private const uint ExtendedVerbs = 0x00000100;
    /// <summary>
    /// Same value as ExtendedVerbs, but this flag belongs to TrackPopupMenuEx, not
    /// QueryContextMenu.
    /// </summary>
    private const uint ReturnCommand = 0x00000100;
    private const uint RightButton = 0x0002;
    private const uint EditingName = 0x80031001;
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHParseDisplayName(string path, nint bind, out nint pidl, uint requested, out uint attributes);
    [DllImport("shell32.dll", PreserveSig = false)]
    private static extern void SHBindToParent(nint pidl, in Guid iid, out IShellFolder folder, out nint child);
    [DllImport("shell32.dll", PreserveSig = false)]
    private static extern void SHGetNameFromIDList(nint pidl, uint flags, out nint name);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint CreatePopupMenu();
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint owner, nint parameters);
    // Shows Explorer's context menu and performs the selected action.
    public static bool Show(Window window, string path, Point screen, bool extended)
    {
        // The window must already be connected to a native window, or FromVisual yields null and
        // source.Handle throws.
        HwndSource source = (HwndSource)PresentationSource.FromVisual(window);
        // PreserveSig = false turns a failing HRESULT, such as a missing path, into a thrown
        // exception; the shell-allocated pidl is freed in the outer finally.
        SHParseDisplayName(path, 0, out var pidl, 0, out _);
        try
        {
            // child points inside pidl and is not allocated separately, so it is not freed and is
            // valid only while pidl is.
            SHBindToParent(pidl, typeof(IShellFolder).GUID, out var parent, out var child);
            try
            {
                // A count of 1 with ref child passes a one-element array.
                parent.GetUIObjectOf(source.Handle, 1, ref child, typeof(IContextMenu).GUID, 0, out var context);
                try { return Track(window, source, context, parent, child, pidl, screen, extended); }
                finally { Marshal.ReleaseComObject(context); }
            }
            finally { Marshal.ReleaseComObject(parent); }
        }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }
    // Displays the native menu and performs rename itself so Style applies.
    private static bool Track(Window window, HwndSource source, IContextMenu context, IShellFolder parent, nint child, nint pidl, Point screen, bool extended)
    {
        nint menu = CreatePopupMenu();
        if (menu == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // Index 0 puts the items at the top, and their ids fall between FirstCommand and
            // 0x7fff.
            context.QueryContextMenu(menu, 0, FirstCommand, 0x7fff, CanRename | ItemMenu | (extended ? ExtendedVerbs : 0));
            IContextMenu3? menu3 = context as IContextMenu3;
            IContextMenu2? menu2 = context as IContextMenu2;
            // Shell extensions such as OneDrive draw their own menu items.
            HwndSourceHook hook = (nint hwnd, int message, nint wParam, nint lParam, ref bool handled) =>
            {
                // Every other message passes through with handled left false.
                if (message is not 0x2b and not 0x2c and not 0x117 and not 0x120) return 0;  // DRAWITEM/MEASUREITEM/INITMENUPOPUP/MENUCHAR
                if (message is 0x2b or 0x2c && wParam != 0) return 0;  // only menu items ask owner data
                if (menu3 != null)
                {
                    // A return of 0 (S_OK) means the extension handled the message, and its result
                    // becomes the window's reply.
                    handled = menu3.HandleMenuMsg2((uint)message, wParam, lParam, out nint result) == 0;
                    return handled ? result : 0;
                }
                if (menu2 != null && message != 0x120) // canonical loop skips WM_MENUCHAR
                    handled = menu2.HandleMenuMsg((uint)message, wParam, lParam) == 0;
                return 0;
            };
            // Menu messages go to the owner window, source.Handle, so the hook is added only while
            // the menu is tracked and removed in finally.
            source.AddHook(hook);
            uint command;
            // ReturnCommand makes the call return the chosen id instead of posting WM_COMMAND.
            try { command = TrackPopupMenuEx(menu, RightButton | ReturnCommand, (int)screen.X, (int)screen.Y, source.Handle, 0); }
            finally { source.RemoveHook(hook); }
            if (command == 0)
                return false;
            uint id = command - FirstCommand;
            StringBuilder verb = new(128);
            // 0x4 asks for the Unicode canonical verb. Comparing that verb instead of the display
            // text finds rename in any UI language. A failing HRESULT just falls through to
            // InvokeCommand.
            if (context.GetCommandString(id, 0x4, 0, verb, (uint)verb.Capacity) == 0 &&
                verb.ToString().Equals("rename", StringComparison.OrdinalIgnoreCase))
            {
                // The returned string is shell-allocated, so it is freed with FreeCoTaskMem after
                // copying.
                SHGetNameFromIDList(pidl, EditingName, out var namePointer);
                string oldName;
                try { oldName = Marshal.PtrToStringUni(namePointer)!; }
                finally { Marshal.FreeCoTaskMem(namePointer); }
                RenameDialog dialog = new RenameDialog(oldName) { Owner = window };
                // Cancelling or keeping the same name returns false without touching the item.
                if (dialog.ShowDialog() != true || dialog.NewName == oldName)
                    return false;
                // 0x1000 names an editing-form name, matching the form read with EditingName; 0
                // means no new ID list is requested.
                parent.SetNameOf(source.Handle, child, dialog.NewName, 0x1000, 0);
                return true;
            }
            // Verb and VerbW carry the command offset as an integer instead of a string pointer.
            // Mask 0x20004000 marks X/Y as valid and the structure as Unicode.
            InvokeInfo info = new()
            {
                Size = (uint)Marshal.SizeOf<InvokeInfo>(),
                Owner = source.Handle,
                Verb = (nint)id,
                VerbW = (nint)id,
                Show = 1,
                X = (int)screen.X,
                Y = (int)screen.Y,
                Mask = 0x20004000,
            };
            // The modifiers are read after the menu closes, so they reflect the keys held when the
            // item was picked.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                info.Mask |= 0x10000000;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                info.Mask |= 0x40000000;
            context.InvokeCommand(ref info);
            return true;
        }
        finally { DestroyMenu(menu); }
    }

    /// <summary>
    /// Methods must be listed in vtable order; the parameterless ones only hold their slot and are
    /// never called.
    /// </summary>
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolder
    {
        void ParseDisplayName();
        void EnumObjects();
        void BindToObject();
        void BindToStorage();
        void CompareIDs();
        void CreateViewObject();
        void GetAttributesOf();
        void GetUIObjectOf(nint owner, uint count, ref nint child,
            in Guid iid, nint reserved, out IContextMenu menu);
        void GetDisplayNameOf();
        void SetNameOf(nint owner, nint child,
            [MarshalAs(UnmanagedType.LPWStr)] string name,
            uint flags, nint newPidl);
    }

    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        void QueryContextMenu(nint menu, uint index, uint first, uint last, uint flags);
        void InvokeCommand(ref InvokeInfo info);
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so commands without a verb string
        /// are not errors.
        /// </summary>
        [PreserveSig]
        int GetCommandString(nuint offset, uint flags, nint reserved,
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, uint capacity);
    }

    /// <summary>
    /// The first three members only occupy the inherited IContextMenu slots so that HandleMenuMsg
    /// lands in the fourth.
    /// </summary>
    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu2
    {
        // skip QueryContextMenu, InvokeCommand and GetCommandString
        void QueryContextMenu();
        void InvokeCommand();
        void GetCommandString();

        [PreserveSig]
        int HandleMenuMsg(uint message, nint wParam, nint lParam);
    }

    [ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu3
    {
        void QueryContextMenu();
        void InvokeCommand();
        void GetCommandString();
        void HandleMenuMsg();  // superseded by HandleMenuMsg2
        [PreserveSig]
        int HandleMenuMsg2(uint message, nint wParam, nint lParam, out nint result);
    }

    /// <summary>
    /// Field order and the Size value follow the shell's extended invoke structure, so reordering
    /// fields breaks InvokeCommand.
    /// </summary>
    private struct InvokeInfo
    {
        public uint Size;
        public uint Mask;
        public nint Owner;
        public nint Verb;  // command id, not a string
        public nint Parameters;
        public nint Directory;
        public int Show;
        public uint HotKey;
        public nint Icon;
        public nint Title;
        public nint VerbW;  // command id again
        public nint ParametersW;
        public nint DirectoryW;
        public nint TitleW;
        /// <summary>
        /// Used as the invoke point only because Mask includes the point flag.
        /// </summary>
        public int X;
        public int Y;
    }
}
