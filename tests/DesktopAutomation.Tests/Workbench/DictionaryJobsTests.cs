/*
 * Drives the workbench's dictionary and parameter jobs through private members: glyph lists kept
 * per slot, search filter and sort, JSON parameters, glyphs generated from installed fonts, and
 * the import dialog. Each test builds its form with Reach.Example and uses a temp folder that
 * Dispose removes.
 */
using System.Reflection;
using System.Text.Json;
using DesktopAutomation.Workbench;

namespace DesktopAutomation.Tests.Workbench;

[Collection("Desktop")]
public class DictionaryJobsTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static IReadOnlyList<GlyphEntry> Glyphs(WorkbenchForm form) => form.Get<IReadOnlyList<GlyphEntry>>("glyphEntries");

    [Fact]
    public void SlotsKeepTheirOwnGlyphsPathAndLabel()
    {
        using var form = Reach.Example();
        // The example form's input adds A to slot 0.
        form.Call("AddGlyphs", false);
        form.Set("dictionaryPath", Path.Combine(folder, "zero.dict"));
        // Slot 7 starts with no glyphs and an empty input box.
        form.Call("SelectDictionarySlot", 7, false);
        Assert.Empty(Glyphs(form));
        Assert.Equal("", form.Get<TextBox>("glyphInput").Text);
        form.Get<TextBox>("glyphInput").Text = "B";
        form.Call("AddGlyphs", false);
        form.Call("SelectDictionarySlot", 0, false);
        Assert.Equal("A", Assert.Single(Glyphs(form)).Text);
        // The label shows slot 0's own path, set before switching away, together with its one
        // glyph.
        Assert.Equal("槽位 0 · zero.dict * · 1 条", form.Get<Label>("glyphInfo").Text);
        form.Call("SelectDictionarySlot", 7, false);
        Assert.Equal("B", Assert.Single(Glyphs(form)).Text);
        // Slot 100 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => form.Call("SelectDictionarySlot", 100, false));
    }

    [Fact]
    public void SearchFilterAndSortKeepTheSelection()
    {
        using var form = Reach.Example();
        var vision = form.Get<ImageVisionSession>("vision");
        vision.ReplaceGlyphs([new("C", "C" + Font.A[1..]), new("A", Font.A), new("B", "B$5,3,10$BF2A")]);
        // Index 0 selects C before the sort.
        form.Call("RefreshGlyphs", 0);
        form.Call("SortDictionary", false);
        Assert.Equal("ABC", string.Concat(Glyphs(form).Select(glyph => glyph.Text)));
        // The selection follows C to its new place at the end.
        Assert.Equal(["C"], form.Get<ListView>("glyphs").SelectedItems.Cast<ListViewItem>().Select(item => item.Text));
        // The lower-case filter still matches B's data ending BF2A, so only B is listed, 1 of 3.
        form.Get<TextBox>("glyphSearch").Text = "bf2a";
        Assert.Equal(["B"], form.Get<ListView>("glyphs").Items.Cast<ListViewItem>().Select(item => item.Text));
        Assert.EndsWith("· 1/3 条", form.Get<Label>("glyphInfo").Text);
    }

    [Fact]
    public void ParametersSaveAsJsonAndLoadBack()
    {
        using var form = Reach.Example();
        form.Set("wordSpacing", 4);
        form.Set("preciseRecognition", true);
        var json = JsonSerializer.Serialize(form.Call("CurrentParameters"));
        form.Set("wordSpacing", null);
        form.Set("preciseRecognition", false);
        form.Get<TextBox>("colorInput").Text = "ff0000";
        // Applying the saved JSON restores word spacing, precise recognition and the colour the
        // example form had.
        form.Call("ApplyParameters", json);
        Assert.Equal((4, true, "000000-000000"), (form.Get<int?>("wordSpacing"), form.Get<bool>("preciseRecognition"), form.Get<TextBox>("colorInput").Text));
        // A row gap of 300, or broken JSON, raises InvalidDataException.
        Assert.Throws<InvalidDataException>(() => form.Call("ApplyParameters", json.Replace("\"RowGap\":0", "\"RowGap\":300")));
        Assert.Throws<InvalidDataException>(() => form.Call("ApplyParameters", "{"));
        // A colour the session refuses, or a search section the search dialog can't take, changes nothing.
        var search = "\"Search\":{\"Mode\":0,\"Direction\":0,\"Similarity\":1,\"Color\":\"000000\",\"Offsets\":\"\",\"Text\":\"\",\"Delta\":\"000000\"}";
        Assert.Throws<InvalidDataException>(() => form.Call("ApplyParameters", json.Replace("000000-000000", "ZZZ")));
        Assert.Throws<InvalidDataException>(() => form.Call("ApplyParameters", json.Replace("\"Search\":null", search.Replace("\"Direction\":0", "\"Direction\":9"))));
        form.Call("ApplyParameters", json.Replace("\"Search\":null", search));
        // A valid search section is accepted, and the word row gap stays at the saved 0.
        Assert.Equal(0, form.Get<int>("wordRowGap"));
    }

    [Fact]
    public void SystemFontGlyphsAreCutFromAnInstalledFont()
    {
        // Spaces are skipped and the repeated a is dropped, leaving a, b and 1.
        var (entries, preview) = SystemFontDialog.Generate("DejaVu Sans", 16, false, "a b a1");
        using (preview)
            Assert.Equal(["a", "b", "1"], entries.Select(entry => entry.Text));
        // Grey-edged ink counts: W keeps its strokes whole.
        var (w, _) = SystemFontDialog.Generate("DejaVu Sans", 16, false, "W");
        // The third size number in W's data must fall between 35 and 80.
        Assert.InRange(int.Parse(w[0].Data.Split('$')[1].Split(',')[2]), 35, 80);
        // 生成预览 reads the chosen font's own character map.
        using var dialog = new SystemFontDialog("汉");
        dialog.Show();
        var families = dialog.Get<ComboBox>("families");
        // The family list holds the first font exactly once.
        Assert.Single(families.Items.Cast<string>(), "DejaVu Sans");
        families.SelectedItem = "DejaVu Sans";
        dialog.Get<Button>("generate").PerformClick();
        Assert.StartsWith("所选字体缺少字符「汉」", dialog.Get<Label>("status").Text);
        // The first family lacks 汉 and the status says so. The second family yields a single
        // entry.
        families.SelectedItem = "WenQuanYi Micro Hei";
        dialog.Get<Button>("generate").PerformClick();
        Assert.Equal("汉", Assert.Single(dialog.Entries).Text);
        // Text made only of spaces is refused.
        Assert.Throws<ArgumentException>(() => SystemFontDialog.Generate("DejaVu Sans", 16, false, " "));
    }

    [Fact]
    public void DamoImportDialogImportsPlainCopiesAndDirectDecryptionRefusesHere()
    {
        using var form = Reach.Example();
        var picture = Path.Combine(folder, "copy.bmp");
        File.WriteAllBytes(picture, Bitmaps.FromRows(Font.Draw("AB")));
        var copy = Path.Combine(folder, "copy.txt");
        File.WriteAllText(copy, Font.ADamo + "\n");
        // Built as 参数 ▾ → 导入大漠素材 builds it, filled in, and its run button pressed.
        string Import(string path, bool dictionary, bool direct)
        {
            // The nested dialog is private, so reflection builds it with the form as its one
            // constructor argument.
            using var dialog = (Form)Activator.CreateInstance(typeof(WorkbenchForm).GetNestedType("DamoImportDialog", BindingFlags.NonPublic)!,
                BindingFlags.NonPublic | BindingFlags.Instance, null, [form], null)!;
            dialog.Show();
            dialog.Get<TextBox>("source").Text = path;
            dialog.Get<RadioButton>("dictionary").Checked = dictionary;
            dialog.Get<CheckBox>("direct").Checked = direct;
            foreach (var secret in new[] { "password", "registrationCode", "registrationExtra" }) dialog.Get<TextBox>(secret).Text = "secret";
            ((Button)dialog.AcceptButton).PerformClick();
            while (dialog.Get<bool>("running")) Reach.Pump();
            return dialog.DialogResult == DialogResult.OK ? "imported" : dialog.Get<Label>("status").Text;
        }
        Assert.Equal("imported", Import(picture, false, false));
        // The 12 × 9 AB page becomes the form's image.
        Assert.Equal(new Size(12, 9), form.Get<Bitmap>("image").Size);
        Assert.Equal("imported", Import(copy, true, false));
        // The alternate-form copy arrives converted to A's data.
        Assert.Equal(new GlyphEntry("A", Font.A), Assert.Single(Glyphs(form)));
        Assert.Contains("* · 1 条", form.Get<Label>("glyphInfo").Text);
        // Direct decryption needs a 32-bit host component that this system lacks, and the dialog
        // reports that.
        Assert.Equal("当前系统没有可用的 32 位大漠组件宿主。", Import(picture, false, true));
    }
}
