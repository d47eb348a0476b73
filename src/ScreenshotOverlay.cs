/*
 * A full-screen, borderless, topmost form shows a captured screen image dimmed, lets the user drag
 * out a region, and crops that region into its own bitmap. Pen, rectangle and text tools then draw
 * straight into that cropped bitmap, and the toolbar offers copy, cancel and done. Mouse handlers
 * drive the flow through the selecting and editing flags: a left drag sets the selection, mouse-up
 * crops it, and later drags inside the selection annotate it. Done closes the form with an OK
 * result. The caller then takes the cropped bitmap with TakeSelectedImage.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BravaLia
{
    internal sealed class ScreenshotOverlay : Form
    {
        private enum Tool
        {
            None,
            Pen,
            Rectangle,
            Text
        }

        /// <summary>
        /// The overlay owns this bitmap and disposes it in Dispose. The selection is used both as
        /// client coordinates and as pixel coordinates in this image, so the image should line up
        /// with the client area starting at 0,0.
        /// </summary>
        private readonly Bitmap screenImage;
        private readonly FlowLayoutPanel toolbar;
        private readonly Button penButton;
        private readonly Button rectangleButton;
        private readonly Button textButton;
        private readonly Button copyButton;
        private readonly Button cancelButton;
        private readonly Button doneButton;
        private readonly ToolTip tooltips;
        /// <summary>
        /// The drag origin in client coordinates, kept only while a selection drag is in progress.
        /// </summary>
        private Point dragStart;
        /// <summary>
        /// The last pen point or rectangle corner, in coordinates relative to selectedImage rather
        /// than the form.
        /// </summary>
        private Point editStart;
        /// <summary>
        /// The selection in client coordinates. Rectangle.Empty means no selection, and OnPaint and
        /// PositionToolbar treat a zero width or height as none.
        /// </summary>
        private Rectangle selection;
        /// <summary>
        /// The rectangle being dragged with the rectangle tool, in image coordinates. It is only a
        /// preview until mouse-up draws it into selectedImage.
        /// </summary>
        private Rectangle editRectangle;
        private bool selecting;
        private bool editing;
        /// <summary>
        /// The cropped copy of the selection, which receives every annotation. Null until the first
        /// crop finishes, and set back to null by ResetSelection and TakeSelectedImage.
        /// </summary>
        private Bitmap selectedImage;
        private Tool tool = Tool.None;

        /// <summary>
        /// Receives a fresh copy of the cropped image. The overlay keeps no reference to that copy,
        /// so the subscriber is responsible for it.
        /// </summary>
        internal event Action<Bitmap> CopyRequested;

        internal ScreenshotOverlay(Bitmap screenImage, Rectangle virtualBounds)
        {
            this.screenImage = screenImage;
            tooltips = new ToolTip();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = virtualBounds;
            TopMost = true;
            ShowInTaskbar = false;
            // Double buffering, together with the AllPaintingInWmPaint style below, keeps the
            // full-screen repaint on every mouse move from flickering.
            DoubleBuffered = true;
            KeyPreview = true;
            Cursor = Cursors.Cross;
            BackColor = Color.Black;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            toolbar = new FlowLayoutPanel();
            toolbar.AutoSize = true;
            toolbar.WrapContents = false;
            toolbar.FlowDirection = FlowDirection.LeftToRight;
            toolbar.Padding = new Padding(5, 4, 5, 4);
            toolbar.BackColor = Color.FromArgb(232, 28, 30, 35);
            toolbar.BorderStyle = BorderStyle.FixedSingle;
            // The toolbar stays hidden until CropSelection has a cropped image to act on.
            toolbar.Visible = false;
            toolbar.BringToFront();

            penButton = CreateToolButton("画笔", "自由绘制", (sender, eventArgs) => SetTool(Tool.Pen));
            rectangleButton = CreateToolButton("方框", "绘制方框", (sender, eventArgs) => SetTool(Tool.Rectangle));
            textButton = CreateToolButton("文字", "添加文字", (sender, eventArgs) => SetTool(Tool.Text));
            copyButton = CreateToolButton("复制", "复制到剪切板", (sender, eventArgs) => CopySelection());
            cancelButton = CreateToolButton("取消", "取消截图", (sender, eventArgs) => CancelSelection());
            doneButton = CreateToolButton("完成", "完成截图", (sender, eventArgs) => ConfirmSelection());

            toolbar.Controls.Add(penButton);
            toolbar.Controls.Add(rectangleButton);
            toolbar.Controls.Add(textButton);
            toolbar.Controls.Add(copyButton);
            toolbar.Controls.Add(cancelButton);
            toolbar.Controls.Add(doneButton);
            Controls.Add(toolbar);
        }

        /// <summary>
        /// Hands over the cropped bitmap and clears the field, so the overlay's Dispose no longer
        /// frees it and the caller now owns it. A second call returns null.
        /// </summary>
        internal Bitmap TakeSelectedImage()
        {
            var image = selectedImage;
            selectedImage = null;
            return image;
        }

        protected override void OnShown(EventArgs eventArgs)
        {
            base.OnShown(eventArgs);
            // A topmost borderless form does not always get keyboard focus when shown. Focus is
            // needed for the Escape and Enter handling in OnKeyDown.
            Activate();
            Focus();
        }

        protected override void OnResize(EventArgs eventArgs)
        {
            base.OnResize(eventArgs);
            PositionToolbar();
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
            var graphics = eventArgs.Graphics;
            // An empty or missing capture leaves only the black background.
            if (screenImage == null || screenImage.Width <= 0 || screenImage.Height <= 0)
            {
                return;
            }
            // The full capture is drawn, then the whole client area is covered with translucent
            // black. The selection is drawn again below at full brightness, so only the area
            // outside it looks dimmed.
            graphics.DrawImageUnscaled(screenImage, 0, 0);
            using (var overlayBrush = new SolidBrush(Color.FromArgb(112, 0, 0, 0)))
            {
                graphics.FillRectangle(overlayBrush, ClientRectangle);
            }

            if (selection.Width <= 0 || selection.Height <= 0)
            {
                return;
            }

            // After cropping, the annotated bitmap stands in for the raw screen pixels, so strokes
            // show at their place inside the selection.
            if (selectedImage != null)
            {
                graphics.DrawImage(selectedImage, selection, 0, 0, selectedImage.Width, selectedImage.Height, GraphicsUnit.Pixel);
            }
            else
            {
                graphics.DrawImage(screenImage, selection, selection, GraphicsUnit.Pixel);
            }

            if (tool == Tool.Rectangle && editing && editRectangle.Width > 0 && editRectangle.Height > 0)
            {
                // editRectangle is relative to the cropped image, so the selection's top-left is
                // added back. For example, selection at (100,50) and an edit rectangle at (10,20)
                // draws at (110,70).
                var displayRectangle = new Rectangle(
                    selection.Left + editRectangle.Left,
                    selection.Top + editRectangle.Top,
                    editRectangle.Width,
                    editRectangle.Height);
                using (var previewPen = new Pen(Color.FromArgb(240, 238, 89, 119), 3f))
                {
                    // One pixel is taken off the width and height so the outline's right and
                    // bottom edges fall inside the rectangle. The same colour and width are used
                    // when mouse-up commits it.
                    graphics.DrawRectangle(previewPen, displayRectangle.X, displayRectangle.Y, displayRectangle.Width - 1, displayRectangle.Height - 1);
                }
            }

            using (var borderPen = new Pen(Color.FromArgb(235, 110, 190, 255), 2f))
            {
                graphics.DrawRectangle(borderPen, selection.X, selection.Y, selection.Width - 1, selection.Height - 1);
            }

            var label = selection.Width + " x " + selection.Height;
            var labelSize = graphics.MeasureString(label, Font);
            // The size badge sits under the selection's bottom-right corner, with an 8 pixel gap.
            var labelRectangle = new RectangleF(
                selection.Right - labelSize.Width - 12,
                selection.Bottom + 8,
                labelSize.Width + 8,
                labelSize.Height + 4);
            // If the badge would run past the bottom of the form, it moves above the selection and
            // is clamped to the top edge.
            if (labelRectangle.Bottom > ClientSize.Height)
            {
                labelRectangle.Y = Math.Max(0, selection.Top - labelRectangle.Height - 8);
            }
            if (labelRectangle.Left < 0)
            {
                labelRectangle.X = 0;
            }
            using (var badgeBrush = new SolidBrush(Color.FromArgb(220, 20, 20, 24)))
            using (var textBrush = new SolidBrush(Color.White))
            {
                graphics.FillRectangle(badgeBrush, labelRectangle);
                graphics.DrawString(label, Font, textBrush, labelRectangle.X + 4, labelRectangle.Y + 2);
            }
        }

        protected override void OnMouseDown(MouseEventArgs eventArgs)
        {
            base.OnMouseDown(eventArgs);
            // A right click cancels the whole capture at any stage.
            if (eventArgs.Button == MouseButtons.Right)
            {
                CancelSelection();
                return;
            }
            if (eventArgs.Button != MouseButtons.Left)
            {
                return;
            }

            // With no crop yet, a left press always starts a new selection drag. Capture keeps
            // mouse-move and mouse-up events coming even outside the form.
            if (selectedImage == null)
            {
                dragStart = eventArgs.Location;
                selection = Rectangle.Empty;
                selecting = true;
                Capture = true;
                Invalidate();
                return;
            }

            // Pressing outside an existing selection throws away the crop and its annotations and
            // starts a fresh selection.
            if (!selection.Contains(eventArgs.Location))
            {
                ResetSelection();
                dragStart = eventArgs.Location;
                selecting = true;
                Capture = true;
                Invalidate();
                return;
            }

            // The text tool acts on a click, not a drag. It asks for text at once and draws it at
            // the clicked point.
            if (tool == Tool.Text)
            {
                AddText(ToImagePoint(eventArgs.Location));
                return;
            }
            if (tool == Tool.None)
            {
                return;
            }
            // For the pen and rectangle tools, the press point is stored in image coordinates and
            // editing begins.
            editStart = ToImagePoint(eventArgs.Location);
            editRectangle = Rectangle.Empty;
            editing = true;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs eventArgs)
        {
            base.OnMouseMove(eventArgs);
            if (selecting)
            {
                // During a selection drag, the rectangle is rebuilt from the fixed start point and
                // the current point, so dragging in any direction works.
                selection = NormalizeRectangle(dragStart, eventArgs.Location);
                Invalidate();
                return;
            }
            if (!editing || selectedImage == null)
            {
                return;
            }

            var current = ToImagePoint(eventArgs.Location);
            // Each move draws a segment from the previous point into the bitmap and then advances
            // the start point, building up a freehand stroke. Strokes are permanent once drawn.
            if (tool == Tool.Pen)
            {
                DrawPen(editStart, current);
                editStart = current;
                Invalidate();
                return;
            }
            if (tool == Tool.Rectangle)
            {
                editRectangle = NormalizeRectangle(editStart, current);
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs eventArgs)
        {
            base.OnMouseUp(eventArgs);
            if (eventArgs.Button != MouseButtons.Left)
            {
                return;
            }

            if (selecting)
            {
                selecting = false;
                Capture = false;
                // The selection is finalised from the release point, which can differ from the
                // last move point.
                selection = NormalizeRectangle(dragStart, eventArgs.Location);
                // Selections under 4 pixels on either side are treated as clicks and discarded.
                // For example, 3 x 100 is dropped and nothing is cropped.
                if (selection.Width < 4 || selection.Height < 4)
                {
                    selection = Rectangle.Empty;
                    Invalidate();
                    return;
                }

                CropSelection();
                PositionToolbar();
                Invalidate();
                return;
            }

            if (!editing)
            {
                return;
            }

            // The rectangle is only burned into the cropped bitmap on release, and only if it has
            // a non-zero size. A plain click with the rectangle tool leaves no mark.
            if (tool == Tool.Rectangle && selectedImage != null && editRectangle.Width > 0 && editRectangle.Height > 0)
            {
                using (var graphics = Graphics.FromImage(selectedImage))
                using (var rectanglePen = new Pen(Color.FromArgb(240, 238, 89, 119), 3f))
                {
                    graphics.DrawRectangle(rectanglePen, editRectangle.X, editRectangle.Y, editRectangle.Width - 1, editRectangle.Height - 1);
                }
            }

            // The editing state is cleared even when nothing was committed, so the next press
            // starts clean.
            editing = false;
            editRectangle = Rectangle.Empty;
            Capture = false;
            Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs eventArgs)
        {
            if (eventArgs.KeyCode == Keys.Escape)
            {
                eventArgs.Handled = true;
                CancelSelection();
                return;
            }
            // Enter only confirms once a crop exists. Before that, the key falls through to the
            // base handler.
            if (eventArgs.KeyCode == Keys.Return && selectedImage != null)
            {
                eventArgs.Handled = true;
                ConfirmSelection();
                return;
            }
            base.OnKeyDown(eventArgs);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (selectedImage != null)
                {
                    // Any cropped image not yet claimed by TakeSelectedImage is freed here, along
                    // with the capture that was passed into the constructor.
                    selectedImage.Dispose();
                }
                if (screenImage != null)
                {
                    screenImage.Dispose();
                }
                tooltips.Dispose();
            }
            base.Dispose(disposing);
        }

        private Button CreateToolButton(string text, string tooltip, EventHandler handler)
        {
            var button = new Button();
            button.Text = text;
            button.AutoSize = false;
            button.Width = 50;
            button.Height = 32;
            button.Margin = new Padding(2, 0, 2, 0);
            button.Padding = new Padding(3, 0, 3, 0);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.FromArgb(45, 47, 54);
            button.ForeColor = Color.White;
            button.Cursor = Cursors.Hand;
            // Each button gets its own font object, which is freed when that button is disposed.
            var font = new Font("Microsoft YaHei UI", 9f);
            button.Font = font;
            button.Disposed += (sender, eventArgs) => font.Dispose();
            button.TabStop = false;
            if (!String.IsNullOrWhiteSpace(tooltip))
            {
                tooltips.SetToolTip(button, tooltip);
            }
            button.Click += handler;
            return button;
        }

        private void SetTool(Tool value)
        {
            tool = value;
            // The active drawing tool's button gets the highlight colour and the rest get the
            // normal colour. The copy, cancel and done buttons are never highlighted.
            penButton.BackColor = value == Tool.Pen ? Color.FromArgb(70, 89, 116) : Color.FromArgb(45, 47, 54);
            rectangleButton.BackColor = value == Tool.Rectangle ? Color.FromArgb(70, 89, 116) : Color.FromArgb(45, 47, 54);
            textButton.BackColor = value == Tool.Text ? Color.FromArgb(70, 89, 116) : Color.FromArgb(45, 47, 54);
            // With no tool, the cursor becomes the default arrow over the form, which shows that
            // clicks inside the selection do nothing.
            Cursor = value == Tool.None ? Cursors.Default : Cursors.Cross;
        }

        private void CropSelection()
        {
            if (selectedImage != null)
            {
                selectedImage.Dispose();
            }
            // Copies the selected pixels out of the capture at 1:1 scale, into a new bitmap the
            // size of the selection. Any earlier crop is freed first.
            selectedImage = new Bitmap(selection.Width, selection.Height);
            using (var graphics = Graphics.FromImage(selectedImage))
            {
                graphics.DrawImage(
                    screenImage,
                    new Rectangle(0, 0, selectedImage.Width, selectedImage.Height),
                    selection,
                    GraphicsUnit.Pixel);
            }
            toolbar.Visible = true;
            // Every new crop starts with no tool active, so a click inside it does not draw until
            // a tool is picked.
            SetTool(Tool.None);
            toolbar.BringToFront();
        }

        private void ResetSelection()
        {
            if (selectedImage != null)
            {
                selectedImage.Dispose();
                selectedImage = null;
            }
            selection = Rectangle.Empty;
            toolbar.Visible = false;
            SetTool(Tool.None);
        }

        private void PositionToolbar()
        {
            // The toolbar is only placed while it is visible and a selection exists.
            if (!toolbar.Visible || selection.Width <= 0 || selection.Height <= 0)
            {
                return;
            }

            // PerformLayout makes the auto-sized panel compute its width and height before they
            // are used below.
            toolbar.PerformLayout();
            // The toolbar's right edge is aligned with the selection's right edge, then clamped.
            // For example, with selection Left 250, Right 300, toolbar width 320 and form width
            // 500: x goes -20, then 250, then 180.
            var x = selection.Right - toolbar.Width;
            if (x < selection.Left)
            {
                x = selection.Left;
            }
            if (x + toolbar.Width > ClientSize.Width)
            {
                x = Math.Max(0, ClientSize.Width - toolbar.Width);
            }
            var y = selection.Bottom + 8;
            // If there is no room below the selection, the toolbar moves above it. If that also
            // goes off-screen, it is pinned to the top.
            if (y + toolbar.Height > ClientSize.Height)
            {
                y = selection.Top - toolbar.Height - 8;
            }
            if (y < 0)
            {
                y = 0;
            }
            toolbar.Location = new Point(x, y);
            toolbar.BringToFront();
        }

        private Point ToImagePoint(Point point)
        {
            // Converts client coordinates to cropped-image coordinates, clamped to valid pixels.
            // For example, with selection Left 100 and width 200, client X 350 becomes 250, which
            // is clamped to 199. A null selectedImage throws here, so callers only reach this
            // after a crop.
            var x = Math.Max(0, Math.Min(selectedImage.Width - 1, point.X - selection.Left));
            var y = Math.Max(0, Math.Min(selectedImage.Height - 1, point.Y - selection.Top));
            return new Point(x, y);
        }

        private void DrawPen(Point first, Point second)
        {
            using (var graphics = Graphics.FromImage(selectedImage))
            using (var pen = new Pen(Color.FromArgb(240, 238, 89, 119), 4f))
            {
                // Round caps let consecutive short segments join smoothly into one stroke.
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                graphics.DrawLine(pen, first, second);
            }
        }

        private void AddText(Point point)
        {
            var text = PromptForText();
            // A cancelled or blank prompt adds nothing to the image.
            if (String.IsNullOrWhiteSpace(text))
            {
                return;
            }
            using (var graphics = Graphics.FromImage(selectedImage))
            using (var font = new Font("Microsoft YaHei UI", 18f, FontStyle.Bold))
            using (var brush = new SolidBrush(Color.FromArgb(240, 238, 89, 119)))
            {
                // The point is the text's top-left corner in image coordinates. Text can run past
                // the image edge and is clipped there.
                graphics.DrawString(text, font, brush, point);
            }
            Invalidate();
        }

        private string PromptForText()
        {
            using (var dialog = new Form())
            {
                dialog.Text = "添加文字";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(340, 112);

                var input = new TextBox();
                input.Left = 14;
                input.Top = 14;
                input.Width = 312;
                input.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;

                var ok = new Button();
                ok.Text = "确定";
                ok.DialogResult = DialogResult.OK;
                ok.Left = 166;
                ok.Top = 65;

                var cancel = new Button();
                cancel.Text = "取消";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Left = 250;
                cancel.Top = 65;

                dialog.Controls.Add(input);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                dialog.Shown += (sender, eventArgs) => input.Focus();
                // Only OK returns the trimmed text. Closing or cancelling returns an empty string,
                // which AddText ignores.
                return dialog.ShowDialog(this) == DialogResult.OK ? input.Text.Trim() : "";
            }
        }

        private void CopySelection()
        {
            if (selectedImage == null)
            {
                return;
            }
            // The delegate is read into a local before the null check, so an unsubscribe between
            // the check and the call cannot leave it null.
            var handler = CopyRequested;
            if (handler != null)
            {
                handler(new Bitmap(selectedImage));
            }
        }

        private void ConfirmSelection()
        {
            if (selectedImage == null)
            {
                return;
            }
            // The cropped bitmap is left in place so that TakeSelectedImage can collect it after
            // the form closes.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelSelection()
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Builds a rectangle from any two opposite corners. For example, (50,80) and (10,20) give
        /// left 10, top 20, right 50, bottom 80, a 40 x 60 rectangle.
        /// </summary>
        private static Rectangle NormalizeRectangle(Point first, Point second)
        {
            var left = Math.Min(first.X, second.X);
            var top = Math.Min(first.Y, second.Y);
            var right = Math.Max(first.X, second.X);
            var bottom = Math.Max(first.Y, second.Y);
            return Rectangle.FromLTRB(left, top, right, bottom);
        }
    }
}
