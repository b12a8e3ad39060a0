// Stand-in for the Skype client, for machines where there is none. It answers discovery with
// the status it was made with and echoes each command back to its sender. Creating one also
// hands libuser32.so (stubs/user32.c) the dispatcher that delivers messages to managed windows.
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SkypePad
{
    public class SkypeClient : System.Windows.Forms.Form
    {
        private const uint WM_COPYDATA = 0x004A;
        private static readonly System.IntPtr HWND_BROADCAST = new System.IntPtr(0xFFFF);

        private delegate System.IntPtr Dispatcher(System.IntPtr hWnd, uint msg, System.IntPtr wParam, System.IntPtr lParam, bool post);
        // Held in a static field so the native side's pointer is never collected.
        private static readonly Dispatcher dispatcher = Dispatch;

        [DllImport("user32.dll")]
        private static extern void SetDispatcher(Dispatcher d);

        [DllImport("user32.dll", CharSet=CharSet.Auto)]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        private static extern System.IntPtr SendMessage(System.IntPtr hWnd, uint Msg, System.IntPtr wParam, System.IntPtr lParam);

        private uint WM_SKYPECONTROL_DISCOVER = RegisterWindowMessage("SkypeControlAPIDiscover");
        private uint WM_SKYPECONTROL_ATTACH = RegisterWindowMessage("SkypeControlAPIAttach");
        private int status;

        public SkypeClient() : this(0)
        {
        }

        public SkypeClient(int status)
        {
            this.status = status;
            SetDispatcher(dispatcher);
            Show();
        }

        private static System.IntPtr Dispatch(System.IntPtr hWnd, uint msg, System.IntPtr wParam, System.IntPtr lParam, bool post)
        {
            if (!post)
                return Deliver(Control.FromHandle(hWnd), msg, wParam, lParam);
            System.Collections.IEnumerable targets = new Control[] { Control.FromHandle(hWnd) };
            if (hWnd == HWND_BROADCAST)
                targets = Application.OpenForms;
            foreach (Control target in targets)
                if (target != null)
                    target.BeginInvoke((MethodInvoker)delegate { Deliver(target, msg, wParam, lParam); });
            return new System.IntPtr(1);
        }

        private static System.IntPtr Deliver(Control target, uint msg, System.IntPtr wParam, System.IntPtr lParam)
        {
            if (target == null)
                return System.IntPtr.Zero;
            Message m = Message.Create(target.Handle, (int)msg, wParam, lParam);
            target.WindowTarget.OnMessage(ref m);
            return m.Result;
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_SKYPECONTROL_DISCOVER)
            {
                SendMessage(m.WParam, WM_SKYPECONTROL_ATTACH, this.Handle, new System.IntPtr(status));
            }
            else if (m.Msg == WM_COPYDATA)
            {
                // Windows' COPYDATASTRUCT: pointer-sized dwData, then the DWORD cbData, which
                // counts the NUL, then lpData.
                byte[] text = new byte[Marshal.ReadInt32(m.LParam, System.IntPtr.Size) - 1];
                Marshal.Copy(Marshal.ReadIntPtr(m.LParam, 2 * System.IntPtr.Size), text, 0, text.Length);
                System.IntPtr sender = m.WParam;
                // Echoed later, as a separate process would; to "PROTOCOL 5" the real client
                // answers the same.
                BeginInvoke((MethodInvoker)delegate { Notify(sender, Encoding.UTF8.GetString(text)); });
                m.Result = new System.IntPtr(1);
            }
        }

        // Sends message to window by WM_COPYDATA, as the client sends its answers and events.
        public void Notify(System.IntPtr window, string message)
        {
            byte[] text = Encoding.UTF8.GetBytes(message + "\0");
            System.IntPtr data = Marshal.AllocCoTaskMem(text.Length);
            System.IntPtr copyData = Marshal.AllocCoTaskMem(3 * System.IntPtr.Size);
            Marshal.Copy(text, 0, data, text.Length);
            Marshal.WriteIntPtr(copyData, System.IntPtr.Zero);
            Marshal.WriteInt32(copyData, System.IntPtr.Size, text.Length);
            Marshal.WriteIntPtr(copyData, 2 * System.IntPtr.Size, data);
            SendMessage(window, WM_COPYDATA, this.Handle, copyData);
            Marshal.FreeCoTaskMem(copyData);
            Marshal.FreeCoTaskMem(data);
        }
    }
}
