/*
 * Sets up stdio through JsonLineChannel, then runs BridgeForm's message loop on an STA thread,
 * which the OLE clipboard calls require.
 */
using System;
using System.Windows.Forms;

namespace Lanronia.ClipboardBridge {
    internal static class Program {
        [STAThread]
        private static void Main() {
            JsonLineChannel.ConfigureUtf8Stdio();
            Application.Run(new BridgeForm());
        }
    }
}
