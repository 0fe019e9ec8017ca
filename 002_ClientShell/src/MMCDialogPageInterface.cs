/*
 * Adds a settable ModalWindow to the page show and hide callbacks.
 */
using System.Windows.Controls;
using System.Windows;
using GladWinCoreLib;

namespace ClientShell
{
    public interface MMCDialogPageInterface : MMCPageInterface
    {
        ModalWindow ParentModal{get; set;}
    }
}
