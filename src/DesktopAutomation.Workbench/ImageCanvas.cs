/*
 * A WinForms control that shows a bitmap either fitted to the client area (zoom 0) or magnified by
 * a whole-number factor. It lets the user drag a rectangular selection, pick a single pixel, pan
 * with the middle or right button, and step the zoom with the wheel. VisiblePixels decides which
 * image pixels are shown, ImageBox decides where they land on screen, and ImagePoint maps a mouse
 * position back to an image pixel; painting, zooming and every mouse handler go through these
 * three. Drag and pan share mouse capture, and OnMouseCaptureChanged is where an interrupted
 * gesture is undone.
 */
using System.Drawing.Drawing2D;

namespace DesktopAutomation.Workbench;

internal sealed class ImageCanvas : Control
{
    /// <summary>
    /// Levels SetZoom accepts: 0 fits the whole image, the others are screen pixels per image
    /// pixel.
    /// </summary>
    private static readonly int[] ZoomLevels = [0, 1, 2, 4, 8, 16];

    private Bitmap? bitmap;
    private Point? dragStart;
    /// <summary>
    /// Selection shown before the current drag, restored if capture is lost before the left button
    /// comes up.
    /// </summary>
    private Rectangle? selectionBeforeDrag;
    private Rectangle? selection;
    private Point? match;
    private IReadOnlyList<Rectangle> outlines = [];
    private int zoom;
    /// <summary>
    /// Top-left image pixel shown when zoomed; it is re-clamped through VisiblePixels after every
    /// change.
    /// </summary>
    private Point origin;
    /// <summary>
    /// Panning offsets from the press point and the origin at that moment, not from the previous
    /// move, so rounding does not accumulate.
    /// </summary>
    private Point? panStart;
    private Point panOrigin;

    public ImageCanvas(string emptyText)
    {
        EmptyText = emptyText;
        BackColor = Color.FromArgb(27, 37, 48);
        ForeColor = Color.FromArgb(189, 203, 212);
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    public event Action<Rectangle>? SelectionChanged;
    public event Action<Point>? PixelPicked;
    public event Action<Point>? PointerMoved;
    public event Action<int>? ZoomChanged;
    public string EmptyText { get; }
    public bool SelectableImage { get; init; }
    public bool Checkerboard { get; init; }
    public bool PickPixel { get; set; }
    public Bitmap? Bitmap
    {
        get => bitmap;
        set
        {
            // A new bitmap resets zoom, view, gestures and overlays, and ZoomChanged reports level
            // 0 to listeners.
            bitmap = value;
            dragStart = null;
            panStart = null;
            Capture = false;
            zoom = 0;
            origin = Point.Empty;
            selection = null;
            match = null;
            outlines = [];
            ZoomChanged?.Invoke(zoom);
            Invalidate();
        }
    }
    public Rectangle? Selection
    {
        get => selection;
        set { selection = value; Invalidate(); }
    }
    /// <summary>
    /// Unlike the Bitmap setter this keeps zoom, origin, selection and overlays, so the new image
    /// is drawn through the current view.
    /// </summary>
    public void ReplacePreview(Bitmap next) { bitmap = next; Invalidate(); }
    public Point? Match { get => match; set { match = value; Invalidate(); } }
    public IReadOnlyList<Rectangle> Outlines { get => outlines; set { outlines = value; Invalidate(); } }

    /// <summary>
    /// Subtracting 16 leaves an 8-pixel margin on each side. When zoomed, each axis shows as many
    /// whole cells as fit, between 1 and the bitmap size, and origin is clamped so the window stays
    /// inside the image: a bitmap 100 wide in a control 216 wide at zoom 4 shows 50 columns, with
    /// origin X limited to 0..50.
    /// </summary>
    private Rectangle VisiblePixels()
    {
        if (bitmap is null || Width <= 16 || Height <= 16)
            return Rectangle.Empty;
        if (zoom == 0)
            return new(Point.Empty, bitmap.Size);
        var width = Math.Clamp((Width - 16) / zoom, 1, bitmap.Width);
        var height = Math.Clamp((Height - 16) / zoom, 1, bitmap.Height);
        return new(Math.Clamp(origin.X, 0, bitmap.Width - width), Math.Clamp(origin.Y, 0, bitmap.Height - height), width, height);
    }

    private Rectangle ImageBox()
    {
        var pixels = VisiblePixels();
        if (pixels.IsEmpty)
            return Rectangle.Empty;
        // Fit mode takes the smaller axis ratio so the whole image fits with its aspect kept: a
        // 200x100 bitmap in a 416x216 control gives min(2, 2) = 2, a 400x200 box at (8, 8).
        var scale = zoom > 0 ? (double)zoom : Math.Min((Width - 16.0) / pixels.Width, (Height - 16.0) / pixels.Height);
        var width = Math.Max(1, (int)Math.Round(pixels.Width * scale));
        var height = Math.Max(1, (int)Math.Round(pixels.Height * scale));
        return new((Width - width) / 2, (Height - height) / 2, width, height);
    }

    /// <summary>
    /// Scales the offset inside box by visible pixels per box pixel; the long product cannot
    /// overflow, and the clamp maps points outside box to the nearest edge pixel. Zoom 4, box.X 8,
    /// visible X 10: client X 20 gives 12 * W / 4W = 3, so pixel 13.
    /// </summary>
    private Point ImagePoint(Point point, Rectangle box)
    {
        var pixels = VisiblePixels();
        return new(pixels.X + (int)Math.Clamp((long)(point.X - box.X) * pixels.Width / box.Width, 0, pixels.Width - 1),
            pixels.Y + (int)Math.Clamp((long)(point.Y - box.Y) * pixels.Height / box.Height, 0, pixels.Height - 1));
    }

    public void SetZoom(int level, Point? mouse = null)
    {
        if (bitmap is null || !ZoomLevels.Contains(level) || level == zoom)
            return;
        var box = ImageBox();
        if (box.IsEmpty)
            return;
        // The pixel to keep in view: the one under the mouse if it is over the image, else the
        // selection's centre, else the pixel at the box centre.
        var anchor = mouse is { } pointer && box.Contains(pointer)
            ? ImagePoint(pointer, box)
            : selection is { } picked ? new(picked.Left + picked.Width / 2, picked.Top + picked.Height / 2)
            : ImagePoint(new(box.X + box.Width / 2, box.Y + box.Height / 2), box);
        zoom = level;
        if (zoom != 0)
        {
            var current = VisiblePixels();
            var currentBox = ImageBox();
            // The anchor is placed under the mouse's cell when a mouse point is given, else
            // mid-view, and origin is solved from that, then read back from VisiblePixels to clamp
            // it inside the image.
            var anchorX = mouse is { } target ? Math.Clamp((target.X - currentBox.X) / zoom, 0, current.Width - 1) : current.Width / 2;
            var anchorY = mouse is { } position ? Math.Clamp((position.Y - currentBox.Y) / zoom, 0, current.Height - 1) : current.Height / 2;
            origin = new(anchor.X - anchorX, anchor.Y - anchorY);
            origin = VisiblePixels().Location;
        }
        ZoomChanged?.Invoke(zoom);
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!SelectableImage || bitmap is null || e.Delta == 0 || dragStart is not null || panStart is not null || Width <= 16 || Height <= 16)
            return;
        // Zoom 0 is ranked by its real fit scale, so wheel steps follow on-screen size: with fit
        // 2.5 the order is 1, 2, fit, 4, 8, 16, and one notch up from fit goes to 4. With nothing
        // larger or smaller the current zoom is passed and SetZoom ignores it.
        var fit = Math.Min((Width - 16.0) / bitmap.Width, (Height - 16.0) / bitmap.Height);
        var widths = ZoomLevels.OrderBy(level => level == 0 ? fit : level).ToArray();
        double Display(int level) => level == 0 ? fit : level;
        var current = Display(zoom);
        int next = e.Delta > 0
            ? widths.FirstOrDefault(level => Display(level) > current, zoom)
            : widths.LastOrDefault(level => Display(level) < current, zoom);
        SetZoom(next, e.Location);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (bitmap is null)
        {
            TextRenderer.DrawText(e.Graphics, EmptyText, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }
        var box = ImageBox();
        if (box.IsEmpty)
            return;
        // Nearest-neighbour with half-pixel offset draws magnified pixels as sharp squares aligned
        // with the box.
        e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        var visible = VisiblePixels();
        float scaleX = (float)box.Width / visible.Width, scaleY = (float)box.Height / visible.Height;
        // Subtracting 1 keeps an outline's right and bottom edges inside the last cell instead of
        // on the next pixel.
        RectangleF Project(Rectangle area) => new(box.X + (area.X - visible.X) * scaleX,
            box.Y + (area.Y - visible.Y) * scaleY,
            Math.Max(1, area.Width * scaleX - 1), Math.Max(1, area.Height * scaleY - 1));
        if (Checkerboard)
        {
            using var brush = new HatchBrush(HatchStyle.LargeCheckerBoard,
                Color.FromArgb(201, 211, 217), Color.FromArgb(240, 244, 247));
            e.Graphics.FillRectangle(brush, box);
        }
        e.Graphics.DrawImage(bitmap, box, visible, GraphicsUnit.Pixel);
        e.Graphics.PixelOffsetMode = PixelOffsetMode.None;
        e.Graphics.SetClip(box);
        // Grid lines every zoom screen pixels match cell edges, because a zoomed box is a whole
        // number of cells wide.
        if (zoom >= 8)
        {
            using var grid = new Pen(Color.FromArgb(55, 112, 127, 138));
            for (int x = box.Left; x < box.Right; x += zoom)
                e.Graphics.DrawLine(grid, x, box.Top, x, box.Bottom);
            for (int y = box.Top; y < box.Bottom; y += zoom)
                e.Graphics.DrawLine(grid, box.Left, y, box.Right, y);
        }
        using var pen = new Pen(Color.FromArgb(75, 227, 206), 1.5f);
        if (outlines.Count > 0)
        {
            using var outlinePen = new Pen(Color.FromArgb(210, 126, 25));
            foreach (var outline in outlines)
                if (visible.IntersectsWith(outline))
                {
                    var area = Project(outline);
                    e.Graphics.DrawRectangle(outlinePen, area.X, area.Y, area.Width, area.Height);
                }
        }
        if (selection is { } active)
        {
            var area = Project(active);
            e.Graphics.DrawRectangle(pen, area.X, area.Y, area.Width, area.Height);
        }
        if (match is { } hit)
        {
            // Crosshair centred in the matched pixel's cell, 7 screen pixels each way.
            var middleX = box.X + (hit.X - visible.X + 0.5f) * scaleX;
            var middleY = box.Y + (hit.Y - visible.Y + 0.5f) * scaleY;
            pen.Color = Color.FromArgb(255, 181, 72);
            e.Graphics.DrawLine(pen, middleX - 7, middleY, middleX + 7, middleY);
            e.Graphics.DrawLine(pen, middleX, middleY - 7, middleX, middleY + 7);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var box = ImageBox();
        if (!SelectableImage || !box.Contains(e.Location))
            return;
        Focus();
        // A second button pressed during a drag or pan is ignored.
        if (dragStart is not null || panStart is not null)
            return;
        if (zoom > 0 && e.Button is MouseButtons.Middle or MouseButtons.Right)
        {
            panStart = e.Location; panOrigin = VisiblePixels().Location;
            Cursor = Cursors.Hand;
            Capture = true;
            return;
        }
        if (e.Button != MouseButtons.Left)
            return;
        var start = ImagePoint(e.Location, box);
        // Left click in PickPixel mode or with Ctrl held reports a pixel and starts no drag.
        if (PickPixel || ModifierKeys.HasFlag(Keys.Control))
        {
            PixelPicked?.Invoke(start);
            return;
        }
        // Capture keeps move and release events coming even after the pointer leaves the control.
        selectionBeforeDrag = selection;
        dragStart = start;
        Selection = new(start, new Size(1, 1));
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!SelectableImage)
            return;
        var box = ImageBox();
        if (box.IsEmpty)
            return;
        if (panStart is { } pan)
        {
            // Dividing by zoom turns the screen distance into whole pixels; dragging left moves
            // the view right.
            origin = new(panOrigin.X + (pan.X - e.X) / zoom, panOrigin.Y + (pan.Y - e.Y) / zoom);
            origin = VisiblePixels().Location;
            Invalidate();
            return;
        }
        var point = ImagePoint(e.Location, box);
        // PointerMoved fires only over the image, but the selection follows outside it because
        // ImagePoint clamps to the edge.
        if (box.Contains(e.Location))
            PointerMoved?.Invoke(point);
        if (dragStart is { } start)
            Selection = FromPoints(start, point);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (panStart is not null && e.Button is MouseButtons.Middle or MouseButtons.Right)
        {
            // Releasing capture runs OnMouseCaptureChanged, which clears panStart and restores the
            // cursor.
            Capture = false;
            return;
        }
        if (e.Button != MouseButtons.Left || dragStart is not { } start)
            return;
        // dragStart is cleared before capture is released so the capture handler does not treat a
        // finished drag as interrupted and restore the old selection.
        dragStart = null;
        Capture = false;
        var box = ImageBox();
        if (box.IsEmpty)
            return;
        var result = FromPoints(start, ImagePoint(e.Location, box));
        Selection = result;
        SelectionChanged?.Invoke(result);
    }

    /// <summary>
    /// Runs whenever capture ends, including from the Bitmap setter; a drag still pending is
    /// cancelled and the earlier selection comes back.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        if (Capture)
            return;
        if (dragStart is not null)
            Selection = selectionBeforeDrag;
        dragStart = null;
        selectionBeforeDrag = null;
        panStart = null;
        if (SelectableImage)
            Cursor = Cursors.Cross;
    }

    /// <summary>
    /// Inclusive rectangle covering both pixels in any drag direction: (5, 3) and (2, 7) give X
    /// 2..5 and Y 3..7, size 4x5.
    /// </summary>
    private static Rectangle FromPoints(Point a, Point b)
        => Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X) + 1, Math.Max(a.Y, b.Y) + 1);
}
