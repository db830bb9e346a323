/*
 * Exercises the workbench form end to end on an X desktop. It lists, picks, looks up and captures
 * real xeyes windows started through Reach.Eyes. It also loads and binarises picture files,
 * converts colours, extracts and recognises glyphs on the example image, and saves and reopens
 * dictionaries. Private members are reached by name through Reach, and helper classes are built
 * with Reach.New with their fields set as the form sets them. Tests that start xeyes kill it in a
 * finally block so the client never outlives a failed assertion.
 */
using DesktopAutomation.Workbench;

namespace DesktopAutomation.Tests.Workbench;

[Collection("Desktop")]
public class WorkbenchTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void StartsListsOtherClientsAndCapturesThem()
    {
        // A non-Latin title makes the listed title go through the COMPOUND_TEXT path that
        // Reach.Eyes sets up.
        var (eyes, window) = Reach.Eyes("-title \"第二个目标 eyes2\"");
        try
        {
            using var form = new WorkbenchForm();
            form.Show();
            // Pumping messages for 200 ms lets the freshly shown form fill its window list.
            Reach.Pump(200);
            var windows = form.Get<ComboBox>("windows");
            // Single finds the client by its handle and also fails if that window is listed twice.
            var target = windows.Items.OfType<WindowChoice>().Single(choice => choice.Handle == window);
            Assert.Equal(eyes.Id, target.ProcessId);
            // The form's own process may appear only with a zero handle, so the workbench's own
            // windows never become targets.
            Assert.DoesNotContain(windows.Items.OfType<WindowChoice>(), choice => choice.ProcessId == System.Diagnostics.Process.GetCurrentProcess().Id && choice.Handle != 0);
            // The list shows the title and the handle in hex; 属性 opened on it looks it up at once, and 16进制 keeps it.
            Assert.Equal($"第二个目标 eyes2  [0x{window.ToInt64():X}]", target.ToString());
            windows.SelectedItem = target;
            // Modal closes the dialog once the checks have run, and rethrows any failed assertion
            // after the modal call returns.
            Reach.Modal(() => form.Call("OpenWindowProperties"), dialog =>
            {
                Assert.Contains($"进程 ID    {eyes.Id}", dialog.Find<TextBox>(box => box.Multiline)!.Text);
                dialog.Find<CheckBox>(box => box.Text == "16进制")!.Checked = true;
                Assert.Equal($"0x{window.ToInt64():X}", dialog.Find<TextBox>(box => !box.Multiline)!.Text);
            });
            // Both backends must capture the client area, 120 × 90 as set by the geometry
            // argument. The status then names the last backend used, ScreenRegion.
            foreach (var backend in new[] { CaptureBackend.Auto, CaptureBackend.ScreenRegion })
            {
                Reach.Await(form.Call("CaptureWindowFrame", target, backend));
                Assert.Equal(new Size(120, 90), form.Get<Bitmap>("image").Size);
            }
            Assert.Contains("ScreenRegion", form.Status());
            // 刷新 captures again and keeps the selection when the size is unchanged.
            form.Call("SetSelection", new Rectangle(10, 20, 30, 40));
            Reach.Await(form.Call("RefreshImage"));
            // Two captures and one refresh give revision 3. The selection survives because the
            // captured size did not change.
            Assert.Equal((3, new Rectangle(10, 20, 30, 40)), (form.Get<int>("imageRevision"), form.Get<Rectangle>("selection")));
        }
        finally
        {
            eyes.Kill();
        }
    }

    [Fact]
    public void PickedAndLookedUpWindowsBecomeTheTarget()
    {
        var (eyes, window) = Reach.Eyes();
        try
        {
            using var form = new WorkbenchForm();
            form.Show();
            // The point 60,60 lies inside the client, which is placed at 20,20 with size 120 × 90.
            var choice = WindowPicker.GetWindowAt(new Point(60, 60))!;
            Assert.Equal<IntPtr>(window, choice.Handle);
            Assert.Equal(eyes.Id, choice.ProcessId);
            using var dialog = new Form();
            var data = new TextBox();
            // The lookup helper gets bare controls and a plain Form as its dialog. The hex box is
            // left unchecked, yet the 0x-prefixed input still resolves.
            var lookUp = Reach.New("WindowHandleLookup", ("use", new Button()), ("input", new TextBox { Text = $"0x{window.ToInt64():X}" }),
                ("hexadecimal", new CheckBox()), ("data", data), ("owner", form), ("dialog", dialog));
            lookUp.Call("LookUp");
            Assert.Contains($"进程 ID    {eyes.Id}", data.Text);
            // The frame starts 1 pixel before the client and is 2 pixels larger, which is a
            // 1-pixel border on each side.
            Assert.EndsWith("窗口外框    20, 20 / 122 × 92" + Environment.NewLine + "客户区屏幕坐标    21, 21 / 120 × 90", data.Text);
            // Clicking Use makes the looked-up window the form's selected target, equal to the one
            // the picker returned.
            lookUp.Call("OnUseClick", form, EventArgs.Empty);
            Assert.Equal(choice, form.Get<ComboBox>("windows").SelectedItem);
        }
        finally
        {
            eyes.Kill();
        }
    }

    [Fact]
    public void OpenedPicturesLoadAndBinarise()
    {
        using var form = new WorkbenchForm();
        foreach (var format in new[] { System.Drawing.Imaging.ImageFormat.Png, System.Drawing.Imaging.ImageFormat.Jpeg })
        {
            // ImageFormat.ToString gives the format name, so the files become picture.Png and
            // picture.Jpeg.
            var path = Path.Combine(folder, "picture." + format);
            using (var picture = new Bitmap(30, 20))
            {
                using (var graphics = Graphics.FromImage(picture)) { graphics.Clear(Color.White); graphics.FillRectangle(Brushes.Black, 5, 5, 10, 4); }
                picture.Save(path, format);
            }
            form.Call("LoadImageFile", path);
            form.Call("UpdateMask");
            // Loading a picture selects the whole image.
            Assert.Equal(new Rectangle(0, 0, 30, 20), form.Get<Rectangle>("selection"));
            // JPEG blurs the edges, so only the lossless picture keeps exactly 40 black pixels.
            Assert.StartsWith(format == System.Drawing.Imaging.ImageFormat.Png ? "30 × 20     前景 40 像素" : "30 × 20", form.Get<Label>("maskInfo").Text);
        }
        File.WriteAllText(Path.Combine(folder, "broken.png"), "no picture");
        // A file that is not a picture fails with an ArgumentException subtype.
        Assert.ThrowsAny<ArgumentException>(() => form.Call("LoadImageFile", Path.Combine(folder, "broken.png")));
    }

    [Fact]
    public void ColourConversionFillsTheForegroundColour()
    {
        using var form = new WorkbenchForm();
        var (expression, value, format, apply) = (new TextBox(), new TextBox { Text = "4EB8A4" }, new ComboBox(), new Button());
        format.Items.AddRange(["RGB", "HSV", "灰度"]);
        // Index 1 selects HSV. For 4EB8A4 (78,184,164) the hue is 169, the saturation 106/184 ≈ 58
        // and the value 184/255 ≈ 72, followed by a zero deviation.
        format.SelectedIndex = 1;
        using var dialog = new Form();
        var editor = Reach.New("ColorValueEditor", ("expression", expression), ("owner", form), ("dialog", dialog), ("value", value),
            ("description", new Label()), ("swatch", new Panel()), ("apply", apply), ("format", format));
        editor.Call("UpdateExpression");
        Assert.Equal("169.58.72-0.0.0", expression.Text);
        // Apply copies the converted expression into the form's colour input.
        editor.Call("OnApplyClick", apply, EventArgs.Empty);
        Assert.Equal("169.58.72-0.0.0", form.Get<TextBox>("colorInput").Text);
        // A four-digit value is not a full colour, so the expression update disables Apply.
        value.Text = "4EB8";
        editor.Call("UpdateExpression");
        Assert.False(apply.Enabled);
    }

    [Fact]
    public void ExtractedGlyphsAreRecognisedInTheExample()
    {
        using var form = Reach.Example();
        form.Call("AddGlyphs", false);
        // Unlabelled extraction on the example leaves a single dictionary entry, labelled A.
        Assert.Equal("A", Assert.Single(form.Get<IReadOnlyList<GlyphEntry>>("glyphEntries")).Text);
        form.Call("SelectAllImage");
        Assert.Equal("AAA", form.Call("RecognizeSelection"));
        // The found text sits at 71,100, the leftmost of the three letter positions.
        Assert.Equal(new Match(71, 100, 0), form.Call("FindRecognizedText"));
        // The example's last two letters stand 2 pixels apart: with the word-group gaps on, they
        // are one block and the label must have two letters.
        form.Set("wordColumnGap", 2);
        form.Set("useWordGapsForExtraction", true);
        form.Get<TextBox>("glyphInput").Text = "AAA";
        // With the gaps on, the image holds two blocks. A three-letter label fails with
        // glyph_count_mismatch, while a two-letter label is accepted and leaves two entries.
        Assert.Equal("glyph_count_mismatch", Assert.Throws<AutomationException>(() => form.Call("AddGlyphs", true)).Code);
        form.Get<TextBox>("glyphInput").Text = "AB";
        form.Call("AddGlyphs", true);
        Assert.Equal(2, form.Get<IReadOnlyList<GlyphEntry>>("glyphEntries").Count);
    }

    [Fact]
    public void BackgroundAndAdvancedColoursRecogniseThroughTheOptions()
    {
        using var form = Reach.Example();
        form.Call("AddGlyphs", false);
        var color = form.Get<TextBox>("colorInput");
        // Each of these colour syntaxes must read the selection as the same single A.
        foreach (var expression in new[] { "0.0.0-0.0.5", "#0-5", "b@#255|#250" })
        {
            color.Text = expression;
            Assert.Equal("A", form.Call("RecognizeSelection"));
        }
        // Mixing the # form with the dotted form in one expression is refused, while a b@
        // background with a hex colour is accepted.
        Assert.Throws<ArgumentException>(() => form.Call("ValidateSearchColor", "#0|0.0.0"));
        form.Call("ValidateSearchColor", "b@e5eef3");
    }

    [Fact]
    public void DictionariesSaveReopenAndKeepABackup()
    {
        using var form = Reach.Example();
        form.Call("AddGlyphs", false);
        var path = Path.Combine(folder, "font.dict");
        form.Set("dictionaryPath", path);
        // SaveDictionary returns true once the save has succeeded.
        Assert.True((bool)form.Call("SaveDictionary", false, false)!);
        form.Get<TextBox>("glyphInput").Text = "甲";
        form.Call("RenameSelectedGlyph");
        // Renaming marks the dictionary as changed: the second ·-separated part of the glyph info
        // ends with an asterisk.
        Assert.EndsWith(" *", form.Get<Label>("glyphInfo").Text.Split('·')[1].TrimEnd());
        // The second save keeps the first saved content in path.bak, which is read back below as
        // A.
        Assert.True((bool)form.Call("SaveDictionary", false, false)!);
        Assert.Equal("甲", form.Get<IReadOnlyList<GlyphEntry>>("glyphEntries")[0].Text);

        using var reader = new ImageVisionSession();
        reader.LoadDictionary(path + ".bak");
        Assert.Equal("A", reader.GetGlyphs()[0].Text);
        form.Call("NewDictionary");
        Assert.Empty(form.Get<IReadOnlyList<GlyphEntry>>("glyphEntries"));
        form.Get<ImageVisionSession>("vision").LoadDictionary(path);
        // After the vision session loads the file, ApplyLoadedDictionary refreshes the form, and
        // the info shows the file name and its one entry.
        form.Call("ApplyLoadedDictionary", path, false);
        Assert.Equal("槽位 0 · font.dict · 1 条", form.Get<Label>("glyphInfo").Text);
    }
}
