/*
 * Drives the fonts tool window on Ui's thread, with font folders built by Fonts.Copy inside a
 * Scratch folder. It checks three things: the main window takes up the mapping of a folder chosen
 * through the tool; a folder picked while another is still indexing gets indexed once that run
 * ends; and the filter limits the faces both in the saved mapping and in the packed JAR. Each
 * dialog is answered through Ui.Answer, which is set before the call that opens the dialog, and
 * Ui's timer closes any dialog the answer rejects.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace RallaLix.Browser.Tests;

public class FontsToolTests
{
    /// <summary>
    /// Indexing counts as finished only when both hold: the busy bar is hidden and the list text
    /// holds its "Font files location" line.
    /// </summary>
    private static bool Indexed(FontsToolForm tool)
        => !Ui.Get<ProgressBar>(tool, "busy").Visible && Ui.Get<TextBox>(tool, "list").Text.Contains("Font files location");

    /// <summary>Types <paramref name="path"/> into a Save As dialog and saves.</summary>
    private static bool SaveAs(Form dialog, string path)
    {
        // Any other dialog gets false, so Ui's timer closes it.
        if (dialog.Text != "Save As")
            return false;
        // Picks the one ComboBox of exactly that type, not a subclass, whose text has no "(".
        // Single throws if none or several match, and that fails the test.
        Ui.All(dialog).OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && !c.Text.Contains("(")).Text = path;
        // Press returns true, so the dialog counts as answered and the timer leaves it open.
        return Ui.Press(dialog, "Save");
    }

    [Fact]
    public void TheWindowUsesTheMappingOfTheFolderPicked()
    {
        using var scratch = new Scratch();
        string fonts = Fonts.Copy(scratch.Dir);
        // The settings name the copied fonts as the last fonts folder, and the browse dialog takes
        // that folder when it is confirmed.
        var settings = scratch.Settings("dir.last.fonts=" + fonts + "\n");
        Ui.Run(() =>
        {
            using var form = new MainForm(settings, new Converter(settings), null);
            form.Show();
            // While the tool is still indexing, the answer is true, so the tool stays open. Once
            // indexing ends, "Use" is pressed. A Browse For Folder dialog is confirmed with OK,
            // and any other dialog is closed.
            Ui.Answer = dialog => dialog switch
            {
                FontsToolForm tool => !Indexed(tool) || Ui.Press(tool, "Use"),
                _ => dialog.Text == "Browse For Folder" && Ui.Press(dialog, "OK"),
            };
            // The tool runs as a modal dialog, so this click returns only after "Use" closes it.
            // FontsDir can then be read at once.
            Ui.Get<StatusStrip>(form, "status").Items.Cast<ToolStripItem>().Single(i => i.Text == "[ Fonts Tool ]").PerformClick();

            string? used = Ui.Get<Converter>(form, "conv").FontsDir;
            // The converter gets a mapping file written under the temp folder, not the fonts
            // folder itself. The file's font.dir.location entry points back to the folder.
            Assert.StartsWith(Path.GetTempPath(), used);
            var mapping = JavaProperties.Load(used!);
            Assert.Equal("DejaVuSans-Bold.ttf", mapping["DejaVu Sans Bold"]);
            Assert.Equal(fonts, mapping["font.dir.location"]);
            // Deleted here because it lies outside the scratch folder that Scratch removes.
            File.Delete(used!);
            form.Close();
        });
    }

    [Fact]
    public void AFolderPickedWhileIndexingIsIndexedWhenItEnds()
    {
        using var scratch = new Scratch();
        string fonts = Fonts.Copy(scratch.Dir), slow = Directory.CreateDirectory(Path.Combine(scratch.Dir, "slow")).FullName;
        // A named pipe as a font file keeps the indexing of its folder busy until it is written to.
        Process.Start("mkfifo", Path.Combine(slow, "slow.ttf"))!.WaitForExit();
        var settings = scratch.Settings("dir.last.fonts=" + fonts + "\n");
        Ui.Run(() =>
        {
            using var tool = new FontsToolForm(settings, slow);
            tool.Show();
            // Waiting for the busy bar makes sure the next pick happens while the run on the pipe
            // is still blocked.
            Ui.WaitFor(() => Ui.Get<ProgressBar>(tool, "busy").Visible, "the indexing");
            Ui.Answer = dialog => dialog.Text == "Browse For Folder" && Ui.Press(dialog, "OK");
            // Confirming the browse dialog as soon as it opens picks the folder it starts on, the
            // one from dir.last.fonts.
            Ui.Call(tool, "ChooseFolder");
            // Opening the pipe for writing and then closing it gives the blocked reader an end of
            // file, so the first run can finish.
            File.WriteAllText(Path.Combine(slow, "slow.ttf"), "");
            // The picked folder's location must show once indexing is idle, so the pick is not
            // dropped just because it came during a run.
            Ui.WaitFor(() => Indexed(tool) && Ui.Get<TextBox>(tool, "list").Text.Contains("location: " + fonts), "the index of the folder picked");
        });
    }

    [Fact]
    public void TheFilterNarrowsTheFacesThatAreSavedAndPacked()
    {
        using var scratch = new Scratch();
        string fonts = Fonts.Copy(scratch.Dir);
        // Empty settings, so the filter starts empty and every font face is listed.
        var settings = scratch.Settings("");
        string mappingFile = Path.Combine(scratch.Dir, "saved.properties"), jar = Path.Combine(scratch.Dir, "fonts.jar");
        Ui.Run(() =>
        {
            using var tool = new FontsToolForm(settings, fonts);
            tool.Show();
            Ui.WaitFor(() => Indexed(tool), "the index");
            var list = Ui.Get<TextBox>(tool, "list");
            // Names are escaped as properties keys, with each space written as "\ ". The readme
            // file is not a font, so it is not listed.
            Assert.Contains("DejaVu\\ Serif=DejaVuSerif.ttf", list.Text);
            Assert.DoesNotContain("readme", list.Text);

            var filter = Ui.Get<TextBox>(tool, "filter");
            // Terms are split at commas, trimmed, and matched regardless of case, and a face
            // matching any term is kept. So "Sans Bold" and "Sans Mono" stay while Serif goes, and
            // the setting is stored trimmed.
            filter.Text = " bold, MONO ";
            Ui.Call(filter, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            Ui.WaitFor(() => Indexed(tool) && !list.Text.Contains("Serif"), "the filtered index");
            Assert.Contains("DejaVu\\ Sans\\ Bold=DejaVuSans-Bold.ttf", list.Text);
            Assert.Contains("DejaVu\\ Sans\\ Mono=DejaVuSansMono.ttf", list.Text);
            Assert.Equal("bold, MONO", settings.FontToolFilter);

            // Each Answer is set just before its call, because the Save As dialog opens modally
            // inside that call.
            Ui.Answer = dialog => SaveAs(dialog, mappingFile);
            Ui.Call(tool, "SaveMapping");
            Ui.Answer = dialog => SaveAs(dialog, jar);
            Ui.Call(tool, "SaveJar");
            // The JAR is written in the background, so both the file and an idle tool are waited
            // for.
            Ui.WaitFor(() => File.Exists(jar) && Indexed(tool), "the JAR");
        });

        // Read after Ui.Run has returned, once the window is disposed.
        var saved = JavaProperties.Load(mappingFile);
        Assert.Equal(fonts, saved["font.dir.location"]);
        Assert.Equal(2, saved.Keys.Count(k => k.StartsWith("DejaVu")));
        using var archive = ZipFile.OpenRead(jar);
        // Assert.Equal compares the sequences in order: the manifest, then the mapping, then only
        // the two filtered fonts.
        Assert.Equal(["META-INF/MANIFEST.MF", "pdffonts/pd4fonts.properties", "pdffonts/DejaVuSans-Bold.ttf", "pdffonts/DejaVuSansMono.ttf"],
            archive.Entries.Select(e => e.FullName));
        // An entry's Length is its uncompressed size, so an equal size shows the font was packed
        // whole.
        Assert.Equal(new FileInfo(Path.Combine(fonts, "DejaVuSansMono.ttf")).Length, archive.GetEntry("pdffonts/DejaVuSansMono.ttf")!.Length);
    }
}
