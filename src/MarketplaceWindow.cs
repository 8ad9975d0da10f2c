/*
 * Builds the WPF settings window for the MSFS 2020 Marketplace copy of the airport and holds the
 * native helpers it relies on. On construction the window sets shipped defaults, overlays any
 * saved options from Marketplace2020.Read, and keeps the people controls in step with the interior
 * choice. The buttons only change the controls until Apply turns them into a MarketplaceOptions
 * object, or into null for a restore, and passes it to Marketplace2020.Apply. Native wraps the
 * shell folder picker and kernel32 file calls. They resolve a folder's final path, hold files open
 * exclusively, give a volume-and-index identity, and rename a file by handle only after its hash
 * matches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32.SafeHandles;
using File = System.IO.File;

namespace Evtevik
{
    public sealed class MarketplaceWindow
    {
        public readonly Window Window;
        readonly string root;
        readonly ComboBox runway, people, boats, interior;
        readonly Slider density;
        readonly TextBlock amount, status;

        /// <summary>
        /// Expects the install folder of the Marketplace package. Every read and write goes through
        /// this root.
        /// </summary>
        public MarketplaceWindow(string installed)
        {
            root = installed;
            Window = UI.Window("Evtevik Configurator · LIPZ · MSFS 2020 Marketplace", 850, 780);
            var b = UI.Stack();
            b.Children.Add(UI.Text("Venice Marco Polo", 30));
            b.Children.Add(UI.Text("Marketplace · MSFS 2020 · 1.0.4 / 1.0.5 test", 16));
            status = UI.Text("Experimental: restart MSFS after applying. Scene options need simulator testing.", 14);
            status.Foreground = UI.Amber;
            b.Children.Add(status);
            runway = Choice(b, "Runway operations", new[] { "Both runways (04L/22R, 04R/22L)", "Single runway (04R/22L)" });
            people = Choice(b, "People", new[] { "Off", "Static", "Animated (experimental)" });
            b.Children.Add(UI.Text("People density", 18));
            var d = new StackPanel { Orientation = Orientation.Horizontal };
            // Snapping to whole ticks keeps the value an integer from 0 to 100, so the (int) casts
            // below and in Apply lose nothing.
            density = new Slider { Minimum = 0, Maximum = 100, Value = 50, Width = 350, TickFrequency = 1, IsSnapToTickEnabled = true, Margin = new Thickness(0, 5, 15, 15) };
            amount = UI.Text("50%", 16); density.ValueChanged += delegate { amount.Text = ((int)density.Value) + "%"; };
            d.Children.Add(density); d.Children.Add(amount); b.Children.Add(d);
            boats = Choice(b, "Boat traffic", new[] { "Off", "On" });
            interior = Choice(b, "Terminal interior", new[] { "Partial", "Full" });
            // These shipped defaults are set before the saved settings are read. A missing or
            // failed read therefore leaves Static people, boats on, Full interior and both
            // runways.
            people.SelectedIndex = 1; boats.SelectedIndex = 1; interior.SelectedIndex = 1; runway.SelectedIndex = 0;
            try
            {
                var s = Marketplace2020.Read(root);
                if (s != null)
                {
                    // Runway is stored one-based, so a saved 2 selects index 1, the single-runway
                    // entry.
                    runway.SelectedIndex = s.Options.Runway - 1;
                    // Any People string other than "off" or "static" maps to Animated.
                    people.SelectedIndex = s.Options.People == "off" ? 0 : s.Options.People == "static" ? 1 : 2;
                    density.Value = s.Options.Density;
                    boats.SelectedIndex = s.Options.Boats ? 1 : 0;
                    interior.SelectedIndex = s.Options.Interior ? 1 : 0;
                }
                else status.Text = "Marketplace default is active. Settings below are not applied until you select Apply changes.";
            }
            catch (Exception e) { status.Text = e.Message; }
            // Interior index 0 is Partial. Choosing it forces People to Off and disables both
            // people controls. Density is enabled only when the interior is Full and People is not
            // Off.
            Action updatePeople = delegate
            {
                bool full = interior.SelectedIndex == 0;
                if (full) { people.SelectedIndex = 0; status.Text = "People are off with a partial interior. Apply changes to save."; }
                people.IsEnabled = !full;
                density.IsEnabled = !full && people.SelectedIndex != 0;
            };
            // The handlers are attached after loading, so filling the controls from saved data
            // fires none of them.
            interior.SelectionChanged += delegate { updatePeople(); };
            people.SelectionChanged += delegate { density.IsEnabled = interior.SelectedIndex != 0 && people.SelectedIndex != 0; };
            // Runs once to enforce the rule on the loaded state. With a saved Partial interior,
            // this also replaces the status text.
            updatePeople();
            b.Children.Add(UI.Button("Performance Priority", delegate
            {
                // Setting the interior to Partial fires updatePeople, which disables the people
                // controls.
                people.SelectedIndex = 0; boats.SelectedIndex = 0; interior.SelectedIndex = 0;
                status.Text = "Performance Priority selected. Apply changes to save it.";
            }, false));
            var a = new StackPanel { Orientation = Orientation.Horizontal };
            a.Children.Add(UI.Button("Apply changes", delegate { Apply(false); }, true));
            a.Children.Add(UI.Button("Restore Marketplace default", delegate { Apply(true); }, false));
            a.Children.Add(UI.Button("Default configuration", delegate
            {
                // People is set before the interior. The later change to Full fires updatePeople,
                // which re-enables People and Density because People is then Static.
                runway.SelectedIndex = 0; people.SelectedIndex = 1; density.Value = 50; boats.SelectedIndex = 1; interior.SelectedIndex = 1;
                status.Text = "Default configuration selected. Apply changes to save it.";
            }, false));
            a.Children.Add(UI.Button("Your airports", delegate { Window.Close(); }, false));
            UI.Shell(Window, "Airport Configurator", "", b, a, "MSFS2020", "", false);
        }

        /// <summary>
        /// Adds a caption and then an empty combo box to the panel. The caller must set
        /// SelectedIndex.
        /// </summary>
        static ComboBox Choice(StackPanel body, string name, string[] values)
        {
            body.Children.Add(UI.Text(name, 18));
            var c = new ComboBox { Width = 480, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (string value in values) c.Items.Add(value);
            body.Children.Add(c); return c;
        }

        /// <summary>
        /// The restore path passes null options. A failure shows a warning box and leaves the
        /// status text unchanged.
        /// </summary>
        void Apply(bool restore)
        {
            try
            {
                // These mappings invert the ones used when loading: index plus one for the runway,
                // and the same three People strings.
                var o = restore ? null : new MarketplaceOptions {
                    Runway = runway.SelectedIndex + 1,
                    People = people.SelectedIndex == 0 ? "off" : people.SelectedIndex == 1 ? "static" : "animated",
                    Density = (int)density.Value, Boats = boats.SelectedIndex == 1, Interior = interior.SelectedIndex == 1 };
                Marketplace2020.Apply(root, o, false);
                status.Text = restore ? "Marketplace default restored. Restart MSFS." : "Saved. Restart MSFS to load the selected settings.";
                MessageBox.Show(status.Text, "Evtevik Configurator", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception e) { MessageBox.Show(e.Message, "Evtevik · Could not apply", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }

    public static class Native
    {
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileDialog
        {
            [PreserveSig] int Show(IntPtr owner); void SetFileTypes(uint count, IntPtr filters); void SetFileTypeIndex(uint index); void GetFileTypeIndex(out uint index); void Advise(IntPtr events, out uint cookie); void Unadvise(uint cookie); void SetOptions(uint options); void GetOptions(out uint options); void SetDefaultFolder(IShellItem item); void SetFolder(IShellItem item); void GetFolder(out IShellItem item); void GetCurrentSelection(out IShellItem item); void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name); void GetFileName(out IntPtr name); void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title); void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text); void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text); void GetResult(out IShellItem item); void AddPlace(IShellItem item, int location); void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension); void Close(int result); void SetClientGuid(ref Guid guid); void ClearClientData(); void SetFilter(IntPtr filter);
        }
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
        interface IShellItem
        {
            void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, out IntPtr result); void GetParent(out IShellItem parent); void GetDisplayName(uint kind, out IntPtr name); void GetAttributes(uint mask, out uint attributes); void Compare(IShellItem item, uint hint, out int order);
        }
        /// <summary>
        /// PreserveSig false turns a failing result into a thrown exception instead of a returned
        /// code.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName(string path, IntPtr context, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);
        /// <summary>
        /// Returns the chosen folder path, or null if the user cancels. An initial path is used
        /// only if it exists as a directory.
        /// </summary>
        public static string PickFolder(string title, string initial, IntPtr owner)
        {
            IFileDialog dialog = (IFileDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")));
            IShellItem folder = null, selected = null; IntPtr value = IntPtr.Zero;
            try
            {
                uint options; dialog.GetOptions(out options);
                // OR-ing onto the dialog's current options keeps its existing flags.
                dialog.SetOptions(options | 0x20 | 0x40 | 0x800 | 0x8 | 0x02000000);
                dialog.SetTitle(title); dialog.SetOkButtonLabel("Select airport folder");
                if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial))
                {
                    Guid iid = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");
                    SHCreateItemFromParsingName(Path.GetFullPath(initial), IntPtr.Zero, ref iid, out folder);
                    dialog.SetFolder(folder);
                }
                int result = dialog.Show(owner);
                if (result == unchecked((int)0x800704C7)) return null; // User cancelled
                // Any other negative result is rethrown as an exception. A non-negative result
                // goes on to read the selection.
                if (result < 0) Marshal.ThrowExceptionForHR(result);
                dialog.GetResult(out selected); selected.GetDisplayName(0x80058000, out value);
                // The display-name buffer is copied into a managed string here. The finally block
                // then frees it with FreeCoTaskMem and releases each COM object, on the cancel
                // return as well.
                return Marshal.PtrToStringUni(value);
            }
            finally { if (value != IntPtr.Zero) Marshal.FreeCoTaskMem(value); if (selected != null) Marshal.ReleaseComObject(selected); if (folder != null) Marshal.ReleaseComObject(folder); Marshal.ReleaseComObject(dialog); }
        }

        /// <summary>
        /// The field order matches the Win32 structure returned by GetFileInformationByHandle and
        /// must not change.
        /// </summary>
        struct Info
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
            public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, IntPtr data, uint length);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);
        /// <summary>
        /// Returns the full path unchanged when it is not an existing directory. Otherwise it opens
        /// the directory and asks Windows for its final path.
        /// </summary>
        public static string CanonicalRoot(string path)
        {
            path = Path.GetFullPath(path);
            if (!Directory.Exists(path)) return path;
            using (SafeFileHandle handle = CreateFile(path, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero))
            {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot open the airport folder.");
                StringBuilder builder = new StringBuilder(32768);
                uint length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
                // A length equal to or above the buffer capacity means the path did not fit, and
                // it is treated as a failure.
                if (length == 0 || length >= builder.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot resolve the airport folder.");
                string final = builder.ToString();
                // Strips the long-path prefix. For example, \\?\UNC\server\share becomes
                // \\server\share, and \\?\C:\Games becomes C:\Games.
                if (final.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + final.Substring(8);
                return final.StartsWith(@"\\?\", StringComparison.Ordinal) ? final.Substring(4) : final;
            }
        }
        /// <summary>
        /// Files are opened with share argument 0, which makes the returned handle exclusive. The
        /// caller owns and must dispose it.
        /// </summary>
        public static SafeFileHandle Open(string path, bool directory, bool writable = false)
        {
            SafeFileHandle h = CreateFile(path, directory ? 0x80000000 : writable ? 0xC0010000 : 0x80010000, directory ? 3u : 0, IntPtr.Zero, 3, 0x00200000 | (directory ? 0x02000000u : 0), IntPtr.Zero);
            if (h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot exclusively protect " + path);
            Info i; if (!GetFileInformationByHandle(h, out i)) { h.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
            // Rejects an item whose attribute bit 0x400 is set, and any file whose link count is
            // not 1. The handle is disposed before throwing so it does not leak.
            if ((i.Attributes & 0x400) != 0 || (!directory && i.Links != 1)) { h.Dispose(); throw new Exception("Links are not supported: " + path); }
            return h;
        }
        /// <summary>
        /// Builds "volume-index" from the folder's file information. For example, volume 0xabcd and
        /// index 0x1f2 give "0000abcd-00000000000001f2".
        /// </summary>
        public static string Identity(string root) { using (SafeFileHandle h = Open(root, true)) { Info i; if (!GetFileInformationByHandle(h, out i)) throw new Win32Exception(); return i.Volume.ToString("x8") + "-" + i.IndexHigh.ToString("x8") + i.IndexLow.ToString("x8"); } }
        /// <summary>
        /// The file is hashed and renamed through one exclusive handle, so the content that was
        /// checked is the content that gets renamed.
        /// </summary>
        public static void Rename(string from, string to, string expectedHash, string mutablePath = null)
        {
            using (SafeFileHandle h = Open(from, false))
            using (FileStream stream = new FileStream(h, FileAccess.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // The default hash is lowercase hex without dashes, and the comparison is ordinal.
                // An expected hash in uppercase therefore never matches.
                string actual = mutablePath == null ? BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() : Instancing.HashStream(mutablePath, stream);
                if (actual != expectedHash) throw new Exception("File changed before rename: " + from);
                // The buffer holds a header, then the UTF-16 target path, then two terminating
                // zero bytes. For example, on 64-bit "C:\a" is 8 bytes, so the length is 20 + 8 +
                // 2 = 30.
                byte[] name = Encoding.Unicode.GetBytes(Path.GetFullPath(to)); int offset = IntPtr.Size == 8 ? 20 : 12; int length = offset + name.Length + 2;
                IntPtr data = Marshal.AllocHGlobal(length);
                try
                {
                    // Zero-filling leaves every header byte except the length field at zero, and
                    // also writes the terminator.
                    for (int i = 0; i < length; i++) Marshal.WriteByte(data, i, 0);
                    // The byte length of the name, not its character count, goes at offset 16 on
                    // 64-bit or 8 on 32-bit.
                    Marshal.WriteInt32(data, IntPtr.Size == 8 ? 16 : 8, name.Length);
                    Marshal.Copy(name, 0, IntPtr.Add(data, offset), name.Length);
                    // The unmanaged buffer is always freed in the finally block, whether the
                    // rename succeeds or throws.
                    if (!SetFileInformationByHandle(h, 3, data, (uint)length)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not rename " + from);
                }
                finally { Marshal.FreeHGlobal(data); }
            }
        }
    }
}
