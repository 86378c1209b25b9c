using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Gtk;

namespace MyInventory.UI
{
    /// <summary>
    /// The files chosen in a file chooser. Gtk#'s FileChooser.Filenames and Uris free the list's strings
    /// twice, which aborts the program when the list is finalized; this reads the list and frees it once.
    /// </summary>
    public static class FileChooserFilenames
    {
        /// <summary>
        /// These library names tie the lookup to the GTK 2 X11 build.
        /// </summary>
        [DllImport("libgtk-x11-2.0.so.0")]
        private static extern IntPtr gtk_file_chooser_get_filenames(IntPtr chooser);

        [DllImport("libglib-2.0.so.0")]
        private static extern void g_slist_free(IntPtr list);

        public static string[] GetFilenames(this FileChooserDialog chooser)
        {
            var names = new List<string>();
            IntPtr list = gtk_file_chooser_get_filenames(chooser.Handle);
            // Each GSList node is two pointers, with the data at offset 0 and the next node at
            // offset IntPtr.Size.
            for (IntPtr node = list; node != IntPtr.Zero; node = Marshal.ReadIntPtr(node, IntPtr.Size))
            {
                // This converts from the filename encoding and frees each string. Only the list
                // cells are left for g_slist_free.
                names.Add(GLib.Marshaller.FilenamePtrToStringGFree(Marshal.ReadIntPtr(node)));
            }
            g_slist_free(list);
            return names.ToArray();
        }
    }
}
