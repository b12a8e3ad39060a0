using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace SkypePad
{
    public class SkypeBridgeTests
    {
        private class Bridge : SkypeBridge
        {
            public List<int> Statuses = new List<int>();
            public List<string> Messages = new List<string>();
            public System.IntPtr Skype { get { return hWndSkype; } }

            public void Connect() { ConnectToSkype(); Pump(); }
            public void Send(string text) { SendSkypeMessage(text); Pump(); }
            protected override void OnConnectToSkype(int status) { Statuses.Add(status); }
            protected override void OnSkypeMessage(string message) { Messages.Add(message); }
        }

        /// <summary>
        /// Runs a fixed 20 passes instead of waiting for a condition, so a reply that needs more
        /// queued hops would land after the assertions.
        /// </summary>
        private static void Pump()
        {
            for (int i = 0; i < 20; i++)
                Application.DoEvents();
        }

        [Fact]
        public void AttachStoresClientAndSetsProtocol()
        {
            using (SkypeClient client = new SkypeClient())
            using (Bridge bridge = new Bridge())
            {
                bridge.Connect();
                Assert.Equal(new[] { 0 }, bridge.Statuses);
                Assert.Equal(client.Handle, bridge.Skype);
                Assert.Equal(new[] { "PROTOCOL 5" }, bridge.Messages);
            }
        }

        [Fact]
        public void SendReachesClient()
        {
            using (SkypeClient client = new SkypeClient())
            using (Bridge bridge = new Bridge())
            {
                bridge.Connect();
                // The non-ASCII text checks the UTF-8 round trip: Notify encodes the string with a
                // trailing NUL, and WndProc decodes cbData minus that NUL.
                bridge.Send("CHAT CREATE zoë 日本");
                Assert.Equal(new[] { "PROTOCOL 5", "CHAT CREATE zoë 日本" }, bridge.Messages);
            }
        }

        [Fact]
        public void ReceiveTakesOnlyAttachedClient()
        {
            using (SkypeClient client = new SkypeClient())
            using (Bridge bridge = new Bridge())
            {
                bridge.Connect();
                // The stranger has a different handle from the attached client, so its
                // notification is expected to be dropped.
                using (SkypeClient stranger = new SkypeClient())
                    stranger.Notify(bridge.Handle, "USER x ONLINESTATUS ONLINE");
                client.Notify(bridge.Handle, "USER zoë MOOD_TEXT Grüße 😀");
                Assert.Equal(new[] { "PROTOCOL 5", "USER zoë MOOD_TEXT Grüße 😀" }, bridge.Messages);
            }
        }

        [Fact]
        public void RefusedAttachStoresNoClientAndDropsCommands()
        {
            // Status 2 is a refusal, so no handle is stored and the sends before and after Connect
            // are both expected to yield no messages.
            using (SkypeClient client = new SkypeClient(2))
            using (Bridge bridge = new Bridge())
            {
                bridge.Send("PING");
                bridge.Connect();
                bridge.Send("PING");
                Assert.Equal(new[] { 2 }, bridge.Statuses);
                Assert.Equal(System.IntPtr.Zero, bridge.Skype);
                Assert.Empty(bridge.Messages);
            }
        }

        [Fact]
        public void SecondClientReplyIsIgnored()
        {
            // Both clients answer the discovery; only the first reply is expected to count, giving
            // one status and the first handle.
            using (SkypeClient first = new SkypeClient())
            using (SkypeClient second = new SkypeClient())
            using (Bridge bridge = new Bridge())
            {
                bridge.Connect();
                Assert.Equal(new[] { 0 }, bridge.Statuses);
                Assert.Equal(first.Handle, bridge.Skype);
                Assert.Equal(new[] { "PROTOCOL 5" }, bridge.Messages);
            }
        }
    }
}
