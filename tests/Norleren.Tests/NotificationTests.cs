/*
 * Tests the new-message toast in two ways: through MainForm, where a "notify" web message from the
 * page must show a MessageNotificationWindow whose click hides it, brings back the form and posts
 * an openConversation message; and directly through Present, checking the labels, fallback texts,
 * hide-timer interval and screen position for each kind of message.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BravaLia
{
    public class NotificationTests
    {
        public NotificationTests()
        {
            // Touching Ui runs its static constructor, so EmbeddedRuntime.Initialize has run
            // before the test body.
            Ui.Start();
        }

        [Fact]
        public void NotifyShowsTheToastAndItsClickOpensTheConversation()
        {
            // This must come before the form is built, because the web view's reader thread takes
            // Console.In when it is created. The first message has an unknown type and is expected
            // to be passed over.
            StringWriter posted = Ui.PlayPage(
                "{\"type\":\"ignored\"}",
                "{\"type\":\"notify\",\"title\":\"Design team\",\"body\":\"Lunch?\",\"conversationId\":7,\"mentioned\":false,\"mentionAll\":false}");
            MessageNotificationWindow toast = null;
            using (MainForm form = new MainForm())
            {
                form.Show();
                // Page messages reach the form through BeginInvoke from the reader thread, so
                // events are pumped until a visible toast appears.
                Ui.Pump(() => (toast = Application.OpenForms.OfType<MessageNotificationWindow>().FirstOrDefault(w => w.Visible)) != null);
                Label title = Ui.Find<Label>(toast, "Design team");
                Assert.NotNull(title);
                Assert.Contains("Lunch?", Ui.Texts(toast));
                // The form is hidden first, so the check below proves that the toast's click
                // brings it back.
                form.Hide();

                Ui.Raise(title, "OnClick", System.EventArgs.Empty);

                Assert.False(toast.Visible);
                Assert.True(form.Visible);
                // Each posted message is one line on the captured writer, so the whole output must
                // be exactly this one line.
                Assert.Equal("{\"type\":\"openConversation\",\"conversationId\":7}", posted.ToString().Trim());
            }
            // Disposing the form is expected to dispose the toast as well.
            Assert.True(toast.IsDisposed);
        }

        [Fact]
        public void ToastLabelsTimeoutsAndFallbacks()
        {
            // With a 1920 by 1040 work area, the expected location puts the toast 394 pixels in
            // from the right edge and 126 up from the bottom.
            Rectangle area = new Rectangle(0, 0, 1920, 1040);
            using (MessageNotificationWindow toast = new MessageNotificationWindow(new Bitmap(16, 16)))
            {
                toast.Present("Design team", "Lunch?", 7, false, false, area);
                Assert.Contains("新消息", Ui.Texts(toast));
                // An ordinary message keeps the toast up for 6000 ms.
                Assert.Equal(6000, HideInterval(toast));
                Assert.Equal(new Point(1526, 914), toast.Location);

                // A blank title and an empty body fall back to default texts, and a mention gives
                // the longer 10000 ms timeout.
                toast.Present(" ", "", 8, true, false, area);
                Assert.Contains("有人 @你", Ui.Texts(toast));
                Assert.Contains("Norleren", Ui.Texts(toast));
                Assert.Contains("收到一条新消息", Ui.Texts(toast));
                Assert.Equal(10000, HideInterval(toast));

                toast.Present("All", "Hi", 9, false, true, area);
                Assert.Contains("全体消息", Ui.Texts(toast));
                // A message to everyone gets its own label but keeps the ordinary timeout.
                Assert.Equal(6000, HideInterval(toast));
            }
        }

        private static int HideInterval(MessageNotificationWindow toast)
        {
            // Reads the private hideTimer field by reflection. If the field is renamed, GetField
            // returns null and this line throws.
            return ((Timer)typeof(MessageNotificationWindow).GetField("hideTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(toast)).Interval;
        }
    }
}
