/*
 * A hidden top-level window of this process that soaks up window messages: another copy of the app
 * finds it among the top-level windows and sends it WM_COPYDATA, and power-setting notifications
 * are registered on its Handle. Each message is raised through WndProcCalled.
 */
using System;
using System.Windows.Forms;

namespace garvafen.Model
{
    public class SpongeWindow : NativeWindow
    {
        public event EventHandler<Message> WndProcCalled;

        public SpongeWindow()
        {
            // No parent and no WS_VISIBLE: a hidden top-level window, not a message-only one.
            CreateHandle(new CreateParams());
        }

        protected override void WndProc(ref Message m)
        {
            WndProcCalled?.Invoke(this, m);
            base.WndProc(ref m);
        }
    }
}
