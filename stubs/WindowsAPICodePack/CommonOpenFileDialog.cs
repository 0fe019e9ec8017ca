// Stands in for Microsoft.WindowsAPICodePack.Dialogs (not served). CommonOpenFileDialog hands on to
// WPF's Microsoft.Win32.OpenFolderDialog for folders and Microsoft.Win32.OpenFileDialog for files.
using System;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }

        public CommonFileDialogResult ShowDialog()
        {
            bool? ok;
            if (IsFolderPicker)
            {
                Microsoft.Win32.OpenFolderDialog dlg = new Microsoft.Win32.OpenFolderDialog();
                dlg.InitialDirectory = InitialDirectory;
                ok = dlg.ShowDialog();
                if (ok == true)
                    FileName = dlg.FolderName;
            }
            else
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.InitialDirectory = InitialDirectory;
                ok = dlg.ShowDialog();
                if (ok == true)
                    FileName = dlg.FileName;
            }
            return ok == true ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas the library's dialog releases its native
        /// dialog object here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
