/*
 * Shows a captured screen image dimmed across a borderless topmost form, lets the user drag out a
 * region, and then lets them annotate a cropped copy of that region. Mouse handlers drive two
 * modes through the selecting and editing flags. Before a region is fixed, a drag sets selection.
 * Once a region is fixed, selectedImage exists and pencil, rectangle, arrow and text edits are
 * drawn into it, with a full copy pushed onto undoHistory before each edit. OnPaint redraws the
 * screen, the dim layer, the region and any live preview from this shared state. Done closes with
 * OK, and TakeSelectedImage then hands the edited crop out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BravaLia {
/// <summary>
/// The form owns screenImage from construction, and disposes it together with selectedImage and
/// every undo snapshot it still holds.
/// </summary>
internal sealed class ScreenshotEditorOverlay : Form {
    private enum EditorTool {
        None,
        Pencil,
        Rectangle,
        Arrow,
        Text
    }

    /// <summary>
    /// Drawn at client point 0,0, so client coordinates are used directly as pixel coordinates into
    /// this image for painting and cropping.
    /// </summary>
    private readonly Bitmap screenImage;
    private readonly Panel toolbar;
    private readonly Button pencilButton;
    private readonly Button rectangleButton;
    private readonly Button arrowButton;
    private readonly Button textButton;
    private readonly Button undoButton;
    /// <summary>
    /// Each entry is a separate copy of selectedImage taken before one edit. Entries stay owned
    /// here until popped by Undo or disposed by DisposeUndoHistory.
    /// </summary>
    private readonly Stack<Bitmap> undoHistory;
    private Point selectionStart;
    private Point editStart;
    private Point editEnd;
    private Point lastEditPoint;
    /// <summary>
    /// Held in client coordinates and kept normalized, so width and height are never negative;
    /// Empty means no region.
    /// </summary>
    private Rectangle selection;
    /// <summary>
    /// Live outline for the rectangle tool in client coordinates, painted only while a drag is in
    /// progress.
    /// </summary>
    private Rectangle editPreview;
    private bool selecting;
    private bool editing;
    /// <summary>
    /// A non-null value means a region is fixed, so the toolbar and tools apply to it. Edits change
    /// these pixels directly.
    /// </summary>
    private Bitmap selectedImage;
    private EditorTool activeTool;
    /// <summary>
    /// Each Copy click passes a fresh bitmap to the handler, separate from selectedImage.
    /// </summary>
    internal event Action<Bitmap> CopyRequested;

    internal ScreenshotEditorOverlay(Bitmap screenImage, Rectangle virtualBounds) {
        this.screenImage = screenImage;
        undoHistory = new Stack<Bitmap>();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = virtualBounds;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        // Lets Escape and Ctrl+Z reach OnKeyDown even while a toolbar button holds focus.
        KeyPreview = true;
        Cursor = Cursors.Cross;
        BackColor = Color.Black;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        toolbar = new Panel();
        toolbar.Size = new Size(453, 44);
        toolbar.BackColor = Color.FromArgb(236, 27, 31, 38);
        // Stays hidden until a release leaves a region of at least 4 by 4 pixels.
        toolbar.Visible = false;
        toolbar.Padding = new Padding(4);
        Controls.Add(toolbar);
        pencilButton = AddToolButton("画笔", "自由绘制");
        rectangleButton = AddToolButton("方框", "绘制方框");
        arrowButton = AddToolButton("箭头", "添加指示箭头");
        textButton = AddToolButton("文字", "添加文字");
        undoButton = AddToolButton("撤销", "撤销上一步编辑");
        Button copyButton = AddToolButton("复制", "复制到系统剪切板");
        Button cancelButton = AddToolButton("取消", "取消截图");
        Button doneButton = AddToolButton("完成", "复制并加入消息草稿");
        pencilButton.Click += delegate { SetTool(EditorTool.Pencil); };
        rectangleButton.Click += delegate { SetTool(EditorTool.Rectangle); };
        arrowButton.Click += delegate { SetTool(EditorTool.Arrow); };
        textButton.Click += delegate { SetTool(EditorTool.Text); };
        undoButton.Click += delegate { Undo(); };
        copyButton.Click += delegate { CopySelection(); };
        cancelButton.Click += delegate {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        doneButton.Click += delegate {
            // Done is ignored until a region exists. This is the only place that sets OK, so an OK
            // result always leaves an image for TakeSelectedImage.
            if (selectedImage == null) {
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
        // The history is empty here, so the undo button starts disabled.
        UpdateUndoButton();
    }

    /// <summary>
    /// Clearing the field transfers ownership, so Dispose will not dispose the returned bitmap. The
    /// undo snapshots are freed at once, and a second call returns null.
    /// </summary>
    internal Bitmap TakeSelectedImage() {
        Bitmap result = selectedImage;
        selectedImage = null;
        DisposeUndoHistory();
        return result;
    }

    protected override void OnShown(EventArgs eventArgs) {
        base.OnShown(eventArgs);
        // Activating and focusing the form means key presses arrive without a first click. The
        // toolbar call does nothing while the toolbar is hidden.
        Activate();
        Focus();
        UpdateToolbarPosition();
    }

    protected override void OnPaint(PaintEventArgs eventArgs) {
        base.OnPaint(eventArgs);
        Graphics graphics = eventArgs.Graphics;
        // Without a usable capture, only the black BackColor shows.
        if (screenImage == null || screenImage.Width <= 0 || screenImage.Height <= 0) {
            return;
        }
        graphics.DrawImageUnscaled(screenImage, 0, 0);
        // Black at alpha 120 darkens the whole screen; the region is then repainted over it
        // without dimming.
        using (SolidBrush dim = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) {
            graphics.FillRectangle(dim, ClientRectangle);
        }
        if (selection.Width <= 0 || selection.Height <= 0) {
            return;
        }
        // The crop has the same pixel size as selection, so it is drawn 1:1. While dragging, the
        // raw screen pixels of the same area are shown instead.
        if (selectedImage != null) {
            graphics.DrawImage(
                selectedImage,
                selection,
                new Rectangle(0, 0, selectedImage.Width, selectedImage.Height),
                GraphicsUnit.Pixel);
        }
        else {
            graphics.DrawImage(screenImage, selection, selection, GraphicsUnit.Pixel);
        }
        // Only rectangle and arrow drags need a preview, because their shapes are committed on
        // release. Pencil strokes already sit in selectedImage.
        if (editing && activeTool == EditorTool.Rectangle && editPreview.Width > 0 && editPreview.Height > 0) {
            using (Pen rectPen = new Pen(Color.FromArgb(238, 241, 96, 110), 3)) {
                graphics.DrawRectangle(
                    rectPen,
                    editPreview.X,
                    editPreview.Y,
                    editPreview.Width - 1,
                    editPreview.Height - 1);
            }
        }
        if (editing && activeTool == EditorTool.Arrow) {
            DrawArrowOverlay(graphics, editStart, editEnd);
        }
        // Subtracting 1 keeps the 1-pixel border inside the region instead of one pixel past its
        // right and bottom edges.
        using (Pen pen = new Pen(Color.White, 1f)) {
            graphics.DrawRectangle(pen, selection.X, selection.Y, selection.Width - 1, selection.Height - 1);
        }
        // The size badge sits 8 pixels below the region, right-aligned to its edge. If it would
        // pass the bottom of the client area it moves above the region, and its top and left are
        // clamped at 0.
        string label = selection.Width + " x " + selection.Height;
        SizeF labelSize = graphics.MeasureString(label, Font);
        RectangleF badge = new RectangleF(
            selection.Right - labelSize.Width - 12,
            selection.Bottom + 8,
            labelSize.Width + 8,
            labelSize.Height + 4);
        if (badge.Bottom > ClientSize.Height) {
            badge.Y = Math.Max(0, selection.Top - badge.Height - 8);
        }
        if (badge.Left < 0) {
            badge.X = 0;
        }
        using (SolidBrush badgeBrush = new SolidBrush(Color.FromArgb(220, 20, 20, 24)))
        using (SolidBrush textBrush = new SolidBrush(Color.White)) {
            graphics.FillRectangle(badgeBrush, badge);
            graphics.DrawString(label, Font, textBrush, badge.X + 4, badge.Y + 2);
        }
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs) {
        base.OnMouseDown(eventArgs);
        // A right click cancels the whole overlay, in any state.
        if (eventArgs.Button == MouseButtons.Right) {
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }
        if (eventArgs.Button != MouseButtons.Left) {
            return;
        }
        // With no fixed region, any left press starts a new selection drag.
        if (selectedImage == null) {
            selectionStart = eventArgs.Location;
            selection = Rectangle.Empty;
            selecting = true;
            Capture = true;
            Invalidate();
            return;
        }
        // A press outside the fixed region discards the crop, its edits and its history, hides the
        // toolbar, clears the tool and starts a new drag from that point.
        if (!selection.Contains(eventArgs.Location)) {
            selectedImage.Dispose();
            selectedImage = null;
            DisposeUndoHistory();
            toolbar.Visible = false;
            SetTool(EditorTool.None);
            selectionStart = eventArgs.Location;
            selection = Rectangle.Empty;
            selecting = true;
            Capture = true;
            Invalidate();
            return;
        }
        // Text is placed with one click through a modal prompt, at the click point.
        if (activeTool == EditorTool.Text) {
            AddTextAnnotation(eventArgs.Location);
            return;
        }
        // With no tool chosen, presses inside the region do nothing.
        if (activeTool != EditorTool.Pencil && activeTool != EditorTool.Rectangle && activeTool != EditorTool.Arrow) {
            return;
        }
        // One snapshot is taken per drag, before any pixel changes, so a single Undo reverts the
        // whole stroke or shape.
        PushUndo();
        editing = true;
        editStart = eventArgs.Location;
        editEnd = eventArgs.Location;
        lastEditPoint = eventArgs.Location;
        editPreview = Rectangle.Empty;
        // Capture keeps move and up events coming to the form while the pointer passes over the
        // toolbar or leaves the form.
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs eventArgs) {
        base.OnMouseMove(eventArgs);
        if (selecting) {
            // The region follows the pointer in any direction from the press point.
            selection = NormalizeRectangle(selectionStart, eventArgs.Location);
            Invalidate();
            return;
        }
        if (!editing || selectedImage == null) {
            return;
        }
        if (activeTool == EditorTool.Pencil) {
            // Each move draws one segment from the previous point, so the stroke is built up
            // directly in the image.
            DrawPencil(lastEditPoint, eventArgs.Location);
            lastEditPoint = eventArgs.Location;
            Invalidate();
            return;
        }
        if (activeTool == EditorTool.Rectangle) {
            editPreview = NormalizeRectangle(editStart, eventArgs.Location);
            Invalidate();
            return;
        }
        if (activeTool == EditorTool.Arrow) {
            editEnd = eventArgs.Location;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs) {
        base.OnMouseUp(eventArgs);
        if (eventArgs.Button != MouseButtons.Left) {
            return;
        }
        if (selecting) {
            selecting = false;
            Capture = false;
            selection = NormalizeRectangle(selectionStart, eventArgs.Location);
            // A drag under 4 pixels in either direction counts as a click: it clears the region
            // and leaves the toolbar hidden.
            if (selection.Width < 4 || selection.Height < 4) {
                selection = Rectangle.Empty;
                Invalidate();
                return;
            }
            // The crop is taken once, here; later edits change only the copy, never screenImage.
            selectedImage = CropSelection(selection);
            toolbar.Visible = true;
            UpdateToolbarPosition();
            Invalidate();
            return;
        }
        if (!editing) {
            return;
        }
        editing = false;
        Capture = false;
        // Only the rectangle and arrow tools commit on release, using the final pointer position.
        if (activeTool == EditorTool.Rectangle && selectedImage != null) {
            editPreview = NormalizeRectangle(editStart, eventArgs.Location);
            DrawRectangleAnnotation(editPreview);
        }
        else if (activeTool == EditorTool.Arrow && selectedImage != null) {
            editEnd = eventArgs.Location;
            DrawArrowAnnotation(editStart, editEnd);
        }
        editPreview = Rectangle.Empty;
        UpdateUndoButton();
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs) {
        if (eventArgs.KeyCode == Keys.Escape) {
            eventArgs.Handled = true;
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }
        if (eventArgs.Control && eventArgs.KeyCode == Keys.Z) {
            eventArgs.Handled = true;
            Undo();
            return;
        }
        // Keys other than Escape and Ctrl+Z go to the base handler.
        base.OnKeyDown(eventArgs);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            if (selectedImage != null) {
                selectedImage.Dispose();
            }
            DisposeUndoHistory();
            if (screenImage != null) {
                screenImage.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    private Button AddToolButton(string label, string tip) {
        // The number of buttons already added sets the slot, so the order of the calls gives the
        // left-to-right order.
        int index = toolbar.Controls.Count;
        Button button = new Button();
        button.Text = label;
        button.Size = new Size(54, 34);
        // Buttons are 54 wide on a 55 step, so eight of them end at 4 + 7*55 + 54 = 443. That fits
        // inside the 453-wide toolbar.
        button.Location = new Point(4 + index * 55, 5);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = toolbar.BackColor;
        button.ForeColor = Color.White;
        button.Cursor = Cursors.Hand;
        // Each button gets its own ToolTip, which is disposed when the button is disposed.
        ToolTip toolTip = new ToolTip();
        toolTip.SetToolTip(button, tip);
        button.Disposed += delegate { toolTip.Dispose(); };
        toolbar.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Highlights the active tool's button only; the other buttons keep the toolbar colour. None
    /// clears every highlight.
    /// </summary>
    private void SetTool(EditorTool tool) {
        activeTool = tool;
        pencilButton.BackColor = tool == EditorTool.Pencil
            ? Color.FromArgb(78, 92, 111)
            : toolbar.BackColor;
        rectangleButton.BackColor = tool == EditorTool.Rectangle
            ? Color.FromArgb(78, 92, 111)
            : toolbar.BackColor;
        arrowButton.BackColor = tool == EditorTool.Arrow
            ? Color.FromArgb(78, 92, 111)
            : toolbar.BackColor;
        textButton.BackColor = tool == EditorTool.Text
            ? Color.FromArgb(78, 92, 111)
            : toolbar.BackColor;
        Cursor = Cursors.Cross;
    }

    /// <summary>
    /// Copies the area at 1:1 into a new bitmap of the same size, and returns null for an empty
    /// area.
    /// </summary>
    private Bitmap CropSelection(Rectangle area) {
        if (screenImage == null || area.Width <= 0 || area.Height <= 0) {
            return null;
        }
        Bitmap result = new Bitmap(area.Width, area.Height);
        using (Graphics graphics = Graphics.FromImage(result)) {
            graphics.DrawImage(
                screenImage,
                new Rectangle(0, 0, result.Width, result.Height),
                area,
                GraphicsUnit.Pixel);
        }
        return result;
    }

    /// <summary>
    /// Subtracts the region's top-left corner and clamps the result to the image. For example, with
    /// the region at (100,50) and 200 by 100 in size, the point (350,60) becomes (250,10) and then
    /// (199,10), so drags past the edge pin to the border.
    /// </summary>
    private Point ToImagePoint(Point point) {
        if (selectedImage == null || selectedImage.Width <= 0 || selectedImage.Height <= 0) {
            return Point.Empty;
        }
        int x = Math.Max(0, Math.Min(selectedImage.Width - 1, point.X - selection.Left));
        int y = Math.Max(0, Math.Min(selectedImage.Height - 1, point.Y - selection.Top));
        return new Point(x, y);
    }

    private void DrawPencil(Point from, Point to) {
        using (Graphics graphics = Graphics.FromImage(selectedImage))
        using (Pen pen = new Pen(Color.FromArgb(238, 234, 78, 92), 4f)) {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            graphics.DrawLine(pen, ToImagePoint(from), ToImagePoint(to));
        }
    }

    private void DrawRectangleAnnotation(Rectangle area) {
        // Shapes under 3 pixels are skipped, although OnMouseDown has already pushed the snapshot.
        if (area.Width < 3 || area.Height < 3) {
            return;
        }
        Point first = ToImagePoint(new Point(area.Left, area.Top));
        // Right and Bottom lie one past the last pixel. For example, the area (110,60)-(160,90) in
        // the region above maps to (10,10) and (60,40), giving a 49 by 29 outline. Math.Max keeps
        // the size positive when clamping collapses it.
        Point second = ToImagePoint(new Point(area.Right, area.Bottom));
        using (Graphics graphics = Graphics.FromImage(selectedImage))
        using (Pen pen = new Pen(Color.FromArgb(238, 234, 78, 92), 4f)) {
            graphics.DrawRectangle(
                pen,
                first.X,
                first.Y,
                Math.Max(1, second.X - first.X - 1),
                Math.Max(1, second.Y - first.Y - 1));
        }
    }

    private void DrawArrowAnnotation(Point from, Point to) {
        using (Graphics graphics = Graphics.FromImage(selectedImage)) {
            DrawArrow(graphics, ToImagePoint(from), ToImagePoint(to), Color.FromArgb(238, 234, 78, 92), 4f);
        }
    }

    /// <summary>
    /// The preview works in client coordinates with a 3-pixel pen. The committed arrow is mapped
    /// through ToImagePoint and drawn with a 4-pixel pen.
    /// </summary>
    private static void DrawArrowOverlay(Graphics graphics, Point from, Point to) {
        DrawArrow(graphics, from, to, Color.FromArgb(238, 234, 78, 92), 3f);
    }

    private static void DrawArrow(Graphics graphics, PointF from, PointF to, Color color, float width) {
        float deltaX = to.X - from.X;
        float deltaY = to.Y - from.Y;
        float length = (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        // Arrows shorter than 2 pixels draw nothing.
        if (length < 2f) {
            return;
        }
        using (Pen pen = new Pen(color, width)) {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            graphics.DrawLine(pen, from, to);
            // The head is 22% of the shaft, clamped between 8 and 18. A length of 50 gives 11, 20
            // gives 8 and 100 gives 18. The two barbs run back from the tip at 30 degrees on
            // either side of the shaft.
            float headLength = Math.Min(18f, Math.Max(8f, length * 0.22f));
            double angle = Math.Atan2(deltaY, deltaX);
            PointF left = new PointF(
                to.X - headLength * (float)Math.Cos(angle - Math.PI / 6),
                to.Y - headLength * (float)Math.Sin(angle - Math.PI / 6));
            PointF right = new PointF(
                to.X - headLength * (float)Math.Cos(angle + Math.PI / 6),
                to.Y - headLength * (float)Math.Sin(angle + Math.PI / 6));
            graphics.DrawLine(pen, to, left);
            graphics.DrawLine(pen, to, right);
        }
    }

    private void AddTextAnnotation(Point anchor) {
        using (ScreenshotTextDialog dialog = new ScreenshotTextDialog()) {
            // A cancelled dialog or whitespace-only text leaves the image and history as they
            // were; the snapshot is pushed only after valid text.
            if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.Value)) {
                return;
            }
            PushUndo();
            Point imagePoint = ToImagePoint(anchor);
            using (Graphics graphics = Graphics.FromImage(selectedImage))
            using (Font font = new Font("Microsoft YaHei UI", 18f, FontStyle.Bold))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(238, 234, 78, 92))) {
                // The text's top-left corner lands at the clicked point, clamped into the image.
                graphics.DrawString(dialog.Value, font, brush, imagePoint);
            }
            UpdateUndoButton();
            Invalidate();
        }
    }

    private void PushUndo() {
        if (selectedImage == null) {
            return;
        }
        // The copy is a separate bitmap, so later drawing into selectedImage leaves the snapshot
        // unchanged.
        undoHistory.Push(new Bitmap(selectedImage));
        UpdateUndoButton();
    }

    private void Undo() {
        if (undoHistory.Count == 0 || selectedImage == null) {
            return;
        }
        // The current image is disposed and replaced by the most recent snapshot. There is no
        // redo.
        selectedImage.Dispose();
        selectedImage = undoHistory.Pop();
        UpdateUndoButton();
        Invalidate();
    }

    private void UpdateUndoButton() {
        if (undoButton != null) {
            // Enabled only while at least one snapshot exists.
            undoButton.Enabled = undoHistory.Count > 0;
        }
    }

    private void DisposeUndoHistory() {
        while (undoHistory.Count > 0) {
            undoHistory.Pop().Dispose();
        }
        UpdateUndoButton();
    }

    private void CopySelection() {
        if (selectedImage == null) {
            return;
        }
        if (CopyRequested != null) {
            // A fresh copy is sent so the handler can keep or dispose it while editing of
            // selectedImage continues.
            CopyRequested(new Bitmap(selectedImage));
        }
    }

    private void UpdateToolbarPosition() {
        if (!toolbar.Visible || selection.Width <= 0 || selection.Height <= 0) {
            return;
        }
        // The toolbar is centred under the region. When the region is narrower than the toolbar,
        // it aligns with the region's left edge instead. For example, a region 200 wide gives
        // (200-453)/2 < 0, which becomes 0.
        int left = selection.Left + Math.Max(0, (selection.Width - toolbar.Width) / 2);
        int top = selection.Bottom + 8;
        // If there is no room below the region, the toolbar goes 8 pixels above it.
        if (top + toolbar.Height > ClientSize.Height) {
            top = selection.Top - toolbar.Height - 8;
        }
        // Clamping keeps the toolbar inside the client area horizontally and its top at 0 or
        // below.
        left = Math.Max(0, Math.Min(ClientSize.Width - toolbar.Width, left));
        top = Math.Max(0, top);
        toolbar.Location = new Point(left, top);
        toolbar.BringToFront();
    }

    /// <summary>
    /// Produces the same rectangle whatever the drag direction. For example, (50,80) and (20,30)
    /// give X 20, Y 30, width 30 and height 50.
    /// </summary>
    private static Rectangle NormalizeRectangle(Point first, Point second) {
        int left = Math.Min(first.X, second.X);
        int top = Math.Min(first.Y, second.Y);
        int right = Math.Max(first.X, second.X);
        int bottom = Math.Max(first.Y, second.Y);
        return Rectangle.FromLTRB(left, top, right, bottom);
    }
}
}
