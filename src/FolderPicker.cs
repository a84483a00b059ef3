/*
 * Asks the user for a folder and returns its path, or null on cancel. It first drives the shell
 * dialog through COM interop. A COMException anywhere in creating, configuring or showing it, or a
 * DllNotFoundException where COM is missing (Mono), switches to a FolderBrowserDialog with the same
 * title. The finally block releases whichever COM objects were obtained.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SoldaLin
{
    // Vista-style folder dialog, falling back to FolderBrowserDialog when COM fails.
    internal static partial class FolderPicker
    {
        /// <summary>
        /// ComImport interfaces derived from IUnknown are called by vtable slot. Members therefore
        /// keep their declared order, and unused ones stay as slot placeholders. Only the leading
        /// slots are declared.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IItem
        {
            void BindToHandler(IntPtr context, ref Guid id, ref Guid iid, out IntPtr result);
            void GetParent(out IItem item);
            void GetDisplayName(uint type,
                [MarshalAs(UnmanagedType.LPWStr)] out string path);
        }

        [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPicker
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so a cancel can be told apart
            /// before any exception is raised.
            /// </summary>
            [PreserveSig]
            int Show(IntPtr window);
            void SetFileTypes(uint count, IntPtr items);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint id);
            void Unadvise(uint id);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IItem folder);
            void SetFolder(IItem folder);
            void GetFolder(out IItem folder);
            void GetCurrentSelection(out IItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IItem item);
        }

        public static string Pick(string title)
        {
            IPicker picker = null;
            IItem item = null;
            try
            {
                picker = (IPicker)new WindowsPicker();
                uint options;
                picker.GetOptions(out options);
                // The flags are ORed into the dialog's current options, keeping its defaults.
                picker.SetOptions(options | 0x20 | 0x40 | 0x0800 | 0x08);
                picker.SetTitle(title);
                picker.SetOkButtonLabel("选择文件夹");
                // The active form, if any, owns the dialog; otherwise it is shown without an
                // owner.
                int hr = picker.Show(Form.ActiveForm == null ? IntPtr.Zero
                                                            : Form.ActiveForm.Handle);
                // This result returns null directly. Letting it reach ThrowExceptionForHR would
                // raise a COMException and open the fallback dialog after the user had already
                // cancelled.
                if (hr == unchecked((int)0x800704C7)) return null;
                Marshal.ThrowExceptionForHR(hr);
                picker.GetResult(out item);
                string path;
                item.GetDisplayName(0x80058000, out path);
                return path;
            }
            catch (Exception missing) when (missing is COMException || missing is DllNotFoundException)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = title;
                    dialog.ShowNewFolderButton = true;
                    return dialog.ShowDialog() == DialogResult.OK
                        ? dialog.SelectedPath : null;
                }
            }
            finally
            {
                // The result item is released before the picker that produced it. Each is null if
                // its step was never reached.
                if (item != null) Marshal.ReleaseComObject(item);
                if (picker != null) Marshal.ReleaseComObject(picker);
            }
        }
    }
}
