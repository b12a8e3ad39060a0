using System;
using System.Windows.Forms;

namespace SkypePad
{
    // Sends each command-line argument to the client once attached, prints every answer, and
    // closes when all it sent, "PROTOCOL 5" included, has been answered.
    public class Example : SkypeBridge
    {
        private string[] commands;
        private int unanswered;

        public Example(string[] commands)
        {
            this.commands = commands;
            this.Load += delegate { ConnectToSkype(); };
        }

        protected override void OnConnectToSkype(int status)
        {
            Console.WriteLine("Attach status: " + status);
            if (status == ATTACH_SUCCESS)
            {
                unanswered = 1 + commands.Length;
                foreach (string command in commands)
                    SendSkypeMessage(command);
            }
        }

        protected override void OnSkypeMessage(string message)
        {
            base.OnSkypeMessage(message);
            if (--unanswered == 0)
                Close();
        }

        [STAThread]
        static void Main(string[] args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            // The user32 stand-in delivers messages only within one process, so the client
            // stand-in lives here too.
            new SkypeClient();
            Application.Run(new Example(args));
        }
    }
}
