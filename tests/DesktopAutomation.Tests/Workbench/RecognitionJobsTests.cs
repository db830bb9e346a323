/*
 * Drives the workbench form's private recognition dialogs and editors through the Reach reflection
 * helpers. It covers multi-result colour and text search, the glyph pixel editor, word-group
 * splitting, OCR line joining and transparent template matching. Most tests start from
 * Reach.Example, then call AddGlyphs and SelectAllImage, so a dictionary and a full selection
 * exist before a nested dialog is built with the form passed in. Nested types are private, so they
 * are created with Activator and the non-public binding flags, and their results are read back by
 * member name.
 */
using System.Drawing.Imaging;
using DesktopAutomation.Workbench;

namespace DesktopAutomation.Tests.Workbench;

[Collection("Desktop")]
public class RecognitionJobsTests
{
    /// <summary>
    /// Builds a value of the private nested SearchMode enum from its integer, because the enum type
    /// cannot be named from the test. Only 0, 1 and 3 are used below.
    /// </summary>
    private static object Mode(int value) => Enum.ToObject(typeof(WorkbenchForm).GetNestedType("SearchMode", System.Reflection.BindingFlags.NonPublic)!, value);

    [Fact]
    public void MultiResultSearchListsHitsForEveryMode()
    {
        using var form = Reach.Example();
        form.Call("AddGlyphs", false);
        form.Call("SelectAllImage");
        // The letters and the left 14 columns of the green marker.
        var area = new Region(60, 90, 340, 100);
        var dialog = Activator.CreateInstance(typeof(WorkbenchForm).GetNestedType("SearchDialog", System.Reflection.BindingFlags.NonPublic)!, form, area)!;
        using var _ = (Form)dialog;
        // Mode 3 with a black colour range finds the letter A. With TopRight ordering the hits
        // come back rightmost first, so X runs 231, 169, 71.
        var text = (IEnumerable<object>)dialog.Call("Search", Mode(3), SearchDirection.TopRight, 1.0, "000000-000000", "A")!;
        Assert.Equal([231, 169, 71], text.Select(hit => hit.Get<Point>("Origin").X));
        var colour = (IEnumerable<object>)dialog.Call("Search", Mode(0), SearchDirection.TopLeft, 1.0, "4eb8a4", "")!;
        // A single-colour search lists one hit per matching pixel: 14 columns of the marker inside
        // the area times 82 rows.
        Assert.Equal(14 * 82, colour.Count());
        Assert.Equal(new Point(386, 101), colour.First().Get<Point>("Origin"));
        // Each offset is dx|dy|colour. Only the marker's top-left pixel at 386,101 has the same
        // colour 13 right and 81 down, and white 1 to its left.
        var multi = (IEnumerable<object>)dialog.Call("Search", Mode(1), SearchDirection.TopLeft, 1.0, "4eb8a4", "13|0|4eb8a4,0|81|4eb8a4,-1|0|ffffff")!;
        Assert.Equal(new Point(386, 101), Assert.Single(multi).Get<Point>("Origin"));

        // 使用取样点: the sampled points become the first colour and its offsets.
        foreach (var point in new Point[] { new(386, 101), new(399, 101), new(385, 101) }) form.Call("AddSample", point);
        // A fresh dialog reads the samples. The first becomes the colour, and the others become
        // offsets from it in upper-case hex: 399−386 = 13 and 385−386 = −1.
        using var sampled = (Form)Activator.CreateInstance(dialog.GetType(), form, area)!;
        Assert.Equal(("4EB8A4", "13|0|4EB8A4,-1|0|FFFFFF"), (sampled.Get<string>("colorPattern"), sampled.Get<string>("offsets")));
    }

    [Fact]
    public void GlyphEditorDrawsUndoesAndHandsOnThePixels()
    {
        // GlyphGrid's constructor is non-public, hence the binding-flags overload. The preview is
        // 3 wide and 2 high, with pixels set at (0,0) and (2,1).
        var grid = (Control)Activator.CreateInstance(typeof(WorkbenchForm).GetNestedType("GlyphGrid", System.Reflection.BindingFlags.NonPublic)!,
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, [new BinaryPreview(3, 2, [1, 0, 0, 0, 0, 1])], null)!;
        using var _ = grid;
        // At scale 10 with the 7-pixel inset, x 12 maps to column (12−7)/10 = 0, x 32 to column 2,
        // y 22 to row 1 and y 12 to row 0.
        grid.Call("SetScale", 10);
        // Cells start 7 pixels in: a left drag from cell (0,1) to (2,1) draws the row, a right click erases.
        grid.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 12, 22, 0));
        grid.Call("OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 32, 22, 0));
        grid.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 12, 12, 0));
        grid.Call("OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 12, 12, 0));
        // The drag fills row 1 and the right click clears cell (0,0), which leaves 0,0,0 over
        // 1,1,1.
        Assert.Equal([0, 0, 0, 1, 1, 1], ((BinaryPreview)grid.Call("ToPreview")!).Pixels);
        // Undo reverts only the last stroke, the erase, so (0,0) is set again.
        grid.Call("Undo");
        Assert.Equal([1, 0, 0, 1, 1, 1], ((BinaryPreview)grid.Call("ToPreview")!).Pixels);
        // Reset restores the constructor's pixels, yet CanUndo is still true afterwards.
        grid.Call("Reset");
        Assert.Equal([1, 0, 0, 0, 0, 1], ((BinaryPreview)grid.Call("ToPreview")!).Pixels);
        Assert.True(grid.Get<bool>("CanUndo"));
    }

    [Fact]
    public void WordGroupTestSplitsAndReadsTheSelection()
    {
        using var form = Reach.Example();
        form.Call("AddGlyphs", false);
        form.Call("SelectAllImage");
        // A selection from 10,10: the table keeps image coordinates, the outlines sit on the cropped preview.
        using var crop = form.Get<Bitmap>("image").Clone(new Rectangle(10, 10, 530, 290), PixelFormat.Format24bppRgb);
        var dialog = Activator.CreateInstance(typeof(WorkbenchForm).GetNestedType("WordGroupDialog", System.Reflection.BindingFlags.NonPublic)!,
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, [form, crop, new Region(10, 10, 530, 290)], null)!;
        using var _ = (Form)dialog;
        // A column gap of 2 joins the last two letters, which stand 2 pixels apart, into one
        // group.
        dialog.Get<NumericUpDown>("ColumnGap").Value = 2;
        // RunTest is async, and Reach.Await pumps messages until it finishes so that its
        // continuations can run.
        Reach.Await(dialog.Call("RunTest"));
        var groups = dialog.Get<IReadOnlyList<WordGroup>>("groups");
        Assert.Equal(["A", "AA"], groups.Select(group => group.Text));
        // Group areas stay in image coordinates. The preview outline is the same rectangle shifted
        // by the selection origin 10,10, so 169,100 becomes 159,90.
        Assert.Equal(new Region(169, 100, 122, 84), groups[1].Area);
        Assert.Equal(new Rectangle(159, 90, 122, 84), dialog.Get<ImageCanvas>("preview").Outlines[1]);
    }

    [Fact]
    public void OcrJoinsLinesWithTheColoursSeparator()
    {
        using var form = new WorkbenchForm();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bmp");
        // Font.Draw renders two text lines, so recognition has to join them with a separator.
        File.WriteAllBytes(path, Bitmaps.FromRows(Font.Draw("AB\nBA")));
        try { form.Call("LoadImageFile", path); }
        finally { File.Delete(path); }
        form.Get<ImageVisionSession>("vision").ReplaceGlyphs([new("A", Font.A), new("B", "B$5,3,10$BF2A")]);
        // The part after the comma in the colour expression is the line separator, which produces
        // AB|BA.
        form.Get<TextBox>("colorInput").Text = "000000-000000,|";
        Assert.Equal("AB|BA", form.Call("RecognizeSelection"));
    }

    [Fact]
    public void TransparentTemplatesAreFoundOnAnyBackground()
    {
        using var form = Reach.Example();
        // The selection is set directly so that it matches the 94-pixel square handed to the
        // template editor.
        form.Set("selection", new Rectangle(380, 95, 94, 94));
        using var crop = form.Get<Bitmap>("image").Clone(new Rectangle(380, 95, 94, 94), PixelFormat.Format24bppRgb);
        using var editor = (Form)Activator.CreateInstance(typeof(WorkbenchForm).GetNestedType("TemplateEditorDialog", System.Reflection.BindingFlags.NonPublic)!, form, crop)!;
        // Clicking pixel 0,0 makes that background colour transparent in the template.
        editor.Call("MakeColorTransparent", new Point(0, 0));
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bmp");
        try
        {
            // The rendered template is saved as BMP because FindImage takes a file path.
            using (var template = (Bitmap)editor.Call("Render", true)!) template.Save(path, ImageFormat.Bmp);
            var vision = form.Get<ImageVisionSession>("vision");
            // An area that contains 380,95 finds the template there. An area ending at x 370
            // cannot hold it, so the result is null.
            Assert.Equal(new Match(380, 95, 0), vision.FindImage(new Region(300, 60, 230, 200), path, 1, "000000"));
            Assert.Null(vision.FindImage(new Region(0, 60, 370, 200), path, 1, "000000"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
