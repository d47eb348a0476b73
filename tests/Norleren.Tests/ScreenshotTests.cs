/*
 * Tests the screenshot editor. Two "screenshot" page messages open the overlay in turn: Escape on
 * the first must post nothing, and a drag followed by the finish button on the second must post
 * the selection as a PNG data URL. Other tests drive an overlay over a plain white 200 by 150
 * image. Any pen stroke, arrow or text therefore shows up as non-white pixels in the copied crop,
 * and an undo must make the crop white again. They also check selection sizes, starting a new
 * region and right-click cancelling.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BravaLia
{
    public class ScreenshotTests
    {
        public ScreenshotTests()
        {
            Ui.Start();
        }

        [Fact]
        public void ScreenshotMessagePostsTheConfirmedSelectionAndNothingOnCancel()
        {
            // These handlers are queued before the form starts, so their timers fire inside each
            // overlay's modal loop.
            StringWriter posted = Ui.PlayPage("{\"type\":\"screenshot\"}", "{\"type\":\"screenshot\"}");
            Ui.WhenOpen<ScreenshotEditorOverlay>(first =>
            {
                Ui.Raise(first, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                // The second handler is registered only after the first overlay has been handled
                // with Escape.
                Ui.WhenOpen<ScreenshotEditorOverlay>(second =>
                {
                    // A drag from (10,10) to (110,60) selects 100 by 50 pixels, the size checked
                    // below.
                    Ui.Drag(second, new Point(10, 10), new Point(110, 60));
                    Ui.Click(second, "完成");
                });
            });
            using (MainForm form = new MainForm())
            {
                form.Show();
                // The first overlay was cancelled, so the first output can only come from the
                // second one.
                Ui.Pump(() => posted.ToString().Length > 0);
            }

            const string prefix = "{\"type\":\"screenshot\",\"image\":\"data:image/png;base64,";
            string line = posted.ToString().Trim();
            Assert.StartsWith(prefix, line);
            Assert.EndsWith("\"}", line);
            // Takes the text between the prefix and the closing quote and brace (two characters)
            // as the base64 PNG.
            byte[] png = Convert.FromBase64String(line.Substring(prefix.Length, line.Length - prefix.Length - 2));
            using (Bitmap image = new Bitmap(new MemoryStream(png)))
                Assert.Equal(new Size(100, 50), image.Size);
        }

        [Fact]
        public void SmallDragSelectsNothingAndAPressOutsideStartsANewRegion()
        {
            using (ScreenshotEditorOverlay overlay = ShowOverlay())
            {
                // A selection only 3 pixels wide is expected to yield no image.
                Ui.Drag(overlay, new Point(10, 10), new Point(13, 60));
                Assert.Null(overlay.TakeSelectedImage());
                Ui.Drag(overlay, new Point(10, 10), new Point(110, 60));
                // The press at (150,100) falls outside the 100 by 50 region, so it starts a new 40
                // by 40 region.
                Ui.Drag(overlay, new Point(150, 100), new Point(190, 140));
                using (Bitmap image = overlay.TakeSelectedImage())
                    Assert.Equal(new Size(40, 40), image.Size);
            }
        }

        [Fact]
        public void DrawingsAndTextChangeTheCropAndUndoRestoresIt()
        {
            using (ScreenshotEditorOverlay overlay = ShowOverlay())
            {
                Bitmap copy = null;
                overlay.CopyRequested += bitmap => copy = bitmap;
                // Clicks Copy, which hands the crop to the CopyRequested handler, and reports
                // whether every pixel of that crop is white.
                Func<bool> blank = delegate
                {
                    Ui.Click(overlay, "复制");
                    for (int x = 0; x < copy.Width; x++)
                        for (int y = 0; y < copy.Height; y++)
                            if (copy.GetPixel(x, y).ToArgb() != Color.White.ToArgb()) return false;
                    return true;
                };
                Ui.Drag(overlay, new Point(10, 10), new Point(110, 60));
                Assert.True(blank());

                // The pen stroke marks the crop, and one undo removes it. The same pair is then
                // checked for the arrow tool and for Ctrl+Z.
                Ui.Click(overlay, "画笔");
                Ui.Drag(overlay, new Point(20, 20), new Point(80, 40));
                Assert.False(blank());
                Ui.Click(overlay, "撤销");
                Assert.True(blank());
                Ui.Click(overlay, "箭头");
                Ui.Drag(overlay, new Point(20, 20), new Point(80, 40));
                Assert.False(blank());
                Ui.Raise(overlay, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Z));
                Assert.True(blank());

                Ui.Click(overlay, "文字");
                bool blankTextKeptOpen = false;
                // Clicking OK with the text empty is expected to leave the dialog open. After "Hi"
                // is typed, OK places it.
                Ui.WhenOpen<ScreenshotTextDialog>(dialog =>
                {
                    Ui.Click(dialog, "确定");
                    blankTextKeptOpen = dialog.Visible;
                    // The dialog's first control must hold exactly one TextBox, or Single throws.
                    dialog.Controls[0].Controls.OfType<TextBox>().Single().Text = "Hi";
                    Ui.Click(dialog, "确定");
                });
                // A zero-length drag at one point places the text, and the dialog opened by this
                // drag runs before the drag returns.
                Ui.Drag(overlay, new Point(20, 20), new Point(20, 20));
                Assert.True(blankTextKeptOpen);
                Assert.False(blank());
                Ui.Click(overlay, "撤销");
                Assert.True(blank());
            }
        }

        [Fact]
        public void RightClickCancels()
        {
            // Not wrapped in using, because the right click is expected to dispose the overlay
            // itself.
            ScreenshotEditorOverlay overlay = ShowOverlay();
            Ui.Raise(overlay, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            Assert.Equal(DialogResult.Cancel, overlay.DialogResult);
            Assert.True(overlay.IsDisposed);
        }

        private static ScreenshotEditorOverlay ShowOverlay()
        {
            // The bounds passed in match the image, so client points map one-to-one onto its
            // pixels.
            Bitmap screen = new Bitmap(200, 150);
            using (Graphics graphics = Graphics.FromImage(screen))
                graphics.Clear(Color.White);
            ScreenshotEditorOverlay overlay = new ScreenshotEditorOverlay(screen, new Rectangle(0, 0, 200, 150));
            overlay.Show();
            return overlay;
        }
    }
}
