/*
 * Starts the editor: one Studio window on the UI thread.
 */
namespace SoldaLin;

using System;
using System.Windows.Forms;

internal static class Program {
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.Run(new Studio()); }
}
