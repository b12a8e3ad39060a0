/*
 * Links a Windows Forms window to a running Skype client through Windows messages. ConnectToSkype
 * broadcasts a registered discover message, and the client answers with an attach message that
 * WndProc handles: on status zero it stores the sender's window handle in hWndSkype and sends
 * "PROTOCOL 5". After that, text travels both ways as null-terminated UTF-8 inside WM_COPYDATA.
 * SendSkypeMessage packs outgoing commands, and WndProc unpacks incoming ones for the overridable
 * OnSkypeMessage, while subclasses follow attach progress through OnConnectToSkype.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SkypePad
{
    public class SkypeBridge : System.Windows.Forms.Form
    {
        private const uint WM_COPYDATA = 0x004A;
        /// <summary>
        /// Status codes a subclass can compare with the value passed to OnConnectToSkype.
        /// </summary>
        protected const uint ATTACH_SUCCESS = 0;
        protected const uint ATTACH_PENDING_AUTHORIZATION = 1;
        protected const uint ATTACH_REFUSED = 2;
        protected const uint ATTACH_NOT_AVAILABLE = 3;
        protected const uint ATTACH_API_AVAILABLE = 0x8001;

        /// <summary>
        /// Assigned at run time by RegisterWindowMessage in the constructor, so they can't be
        /// consts; every process registering the same string gets the same ID, which is how both
        /// sides agree on it.
        /// </summary>
        private uint WM_SKYPECONTROL_DISCOVER;
        private uint WM_SKYPECONTROL_ATTACH;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Field order and types mirror the Win32 COPYDATASTRUCT layout that StructureToPtr and
        /// PtrToStructure rely on.
        /// </summary>
        private struct COPYDATASTRUCT {
            public System.IntPtr dwData;
            public int cbData;
            public System.IntPtr lpData;
        }

        [DllImport("user32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        private static extern System.IntPtr SendMessage(System.IntPtr hWnd, uint Msg, System.IntPtr wParam, System.IntPtr lParam);

        [DllImport("user32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        private static extern bool PostMessage(System.IntPtr hWnd, uint Msg, System.IntPtr wParam, System.IntPtr lParam);
        private System.IntPtr HWND_BROADCAST = new System.IntPtr(0xFFFF);

        /// <summary>
        /// Zero means not attached: SendSkypeMessage does nothing, and WndProc still accepts attach
        /// messages.
        /// </summary>
        protected System.IntPtr hWndSkype = System.IntPtr.Zero;

        public SkypeBridge()
        {
            InitializeComponent();
            WM_SKYPECONTROL_DISCOVER = RegisterWindowMessage("SkypeControlAPIDiscover");
            WM_SKYPECONTROL_ATTACH = RegisterWindowMessage("SkypeControlAPIAttach");
        }

        protected override void WndProc(ref Message m) 
        {
            // Base processing runs first, so the m.Result values set below are what the sender
            // receives.
            base.WndProc(ref m);
            if ((m.Msg == WM_SKYPECONTROL_ATTACH) && (hWndSkype == System.IntPtr.Zero))
            {
                // This is the first time we've heard from Skype, so try setting the protocol
                if (m.LParam == System.IntPtr.Zero)
                {
                    this.hWndSkype = m.WParam;
                    SendSkypeMessage("PROTOCOL 5");
                }
                // Runs for every attach message while unattached, not only success, so a subclass
                // sees each stage; for example, status 1 leaves hWndSkype zero, so a later status
                // 0 is still handled.
                OnConnectToSkype((int)m.LParam);
                m.Result = new System.IntPtr(1);
                return;
            }
            // WParam carries the sender's handle, so only copy data from the attached Skype window
            // is read.
            if ((m.Msg == WM_COPYDATA) && (m.WParam == this.hWndSkype))
            {
                SkypeBridge.COPYDATASTRUCT cpData;
                cpData = (SkypeBridge.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(SkypeBridge.COPYDATASTRUCT));
                byte[] Buffer;
                // cbData counts the trailing null, which is dropped here: for "OK\0", cbData 3
                // gives a 2-byte buffer.
                Buffer = new byte[cpData.cbData - 1];
                System.Runtime.InteropServices.Marshal.Copy(cpData.lpData, Buffer, 0, cpData.cbData - 1);
                OnSkypeMessage(System.Text.UTF8Encoding.UTF8.GetString(Buffer));
                m.Result = new System.IntPtr(1);
            }
        }

        protected void SendSkypeMessage(string message)
        {
            if (this.hWndSkype != System.IntPtr.Zero)
            {
                // The appended null matches the trim done on the receiving side in WndProc.
                byte[] ByteArray = System.Text.UTF8Encoding.UTF8.GetBytes(message + "\0");
                SkypeBridge.COPYDATASTRUCT cpData;
                cpData.dwData = System.IntPtr.Zero;
                cpData.lpData = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(ByteArray.Length);
                System.Runtime.InteropServices.Marshal.Copy(ByteArray, 0, cpData.lpData, ByteArray.Length);
                cpData.cbData = ByteArray.Length;
                System.IntPtr ptrCopyData;
                ptrCopyData = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Runtime.InteropServices.Marshal.SizeOf(cpData));
                System.Runtime.InteropServices.Marshal.StructureToPtr(cpData, ptrCopyData, true);
                // SendMessage waits until the receiver has handled the message, so both buffers
                // can be freed right afterwards.
                SendMessage(this.hWndSkype, WM_COPYDATA, this.Handle, ptrCopyData);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptrCopyData);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(cpData.lpData);
            }
        }

        protected void ConnectToSkype()
        {
            // PostMessage returns at once; any reply arrives later through WndProc as an attach
            // message.
            PostMessage(HWND_BROADCAST, WM_SKYPECONTROL_DISCOVER, this.Handle, System.IntPtr.Zero);
        }

        protected virtual void OnConnectToSkype(int status)
        {

        }

        /// <summary>
        /// By default each incoming message is only written to the console; override to act on it.
        /// </summary>
        protected virtual void OnSkypeMessage(string message)
        {
            Console.WriteLine(message);
        }

        private void SkypeBridge_Load(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// Managed components are released only when disposing is true; base disposal runs in both
        /// cases.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Clean up any resources being used.
            if( disposing )
            {
                if (components != null) 
                    components.Dispose();

            }

            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // SkypeBridge
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(199, 82);
            this.Name = "SkypeBridge";
            this.Text = "SkypeBridge";
            this.Load += new System.EventHandler(this.SkypeBridge_Load);
            this.ResumeLayout(false);

        }
    }
}
