// TEMPORARY: until the shell branch's stubs/WindowsAPICodePack is merged. Deleted at the merge.
using System;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }
        public string FileName { get; set; }

        public CommonFileDialogResult ShowDialog()
        {
            Microsoft.Win32.OpenFolderDialog dlg = new Microsoft.Win32.OpenFolderDialog();
            if (dlg.ShowDialog() != true)
                return CommonFileDialogResult.Cancel;
            FileName = dlg.FolderName;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
        }
    }
}
