/*
 * Opens the main window through With, the same way the program does, and checks preview, paging,
 * reload, history, resize, cursor coordinates, export, presets, cancelling, drag and drop, narrow
 * layout and the saving of settings. Rendering runs in the background, so most tests first wait in
 * Idle until a preview is shown and no rendering or resize is pending. Private state is read and
 * protected handlers are called through Ui.Get and Ui.Call by field and method name. Renaming
 * those members in MainForm therefore breaks these tests when they run, not when they compile.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace RallaLix.Browser.Tests;

public class MainFormTests
{
    /// <summary>Opens the window as Program does, on <paramref name="settings"/>, and runs <paramref name="use"/> on it.</summary>
    private static void With(BrowserSettings settings, string? startUrl, Action<MainForm> use) => Ui.Run(() =>
    {
        using var form = new MainForm(settings, new Converter(settings), startUrl);
        form.Show();
        use(form);
        // Close runs inside Ui.Run, before the using disposal. The work done on closing, such as
        // saving settings and deleting temp files, has therefore happened by the time With
        // returns, and tests check it afterwards.
        form.Close();
    });

    private static string Status(MainForm form, string field) => Ui.Get<ToolStripItem>(form, field).Text;

    private static string PageText(MainForm form) => Status(form, "pageLabel");

    /// <summary>Waits until a preview is shown and nothing more is under way.</summary>
    private static void Idle(MainForm form) => Ui.WaitFor(() => PageText(form) != "" && !Ui.Get<bool>(form, "rendering")
        && !Ui.Get<System.Windows.Forms.Timer>(form, "resizeTimer").Enabled, "the preview");

    /// <summary>
    /// Finds a status strip item by its visible text; Single throws if that text changes or
    /// repeats.
    /// </summary>
    private static void Click(MainForm form, string text)
        => Ui.Get<StatusStrip>(form, "status").Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();

    [Fact]
    public void StartPreviewsTheStartUrl()
    {
        using var scratch = new Scratch();
        // Twelve sections are enough for more than one page.
        string page = scratch.Page("start.html", 12);
        With(scratch.Settings("history.0=http://example.com/\n"), page, form =>
        {
            Idle(form);
            // The label reads "page of total"; here the page is 1 and the total is 2 to 9.
            Assert.Matches("^1 of [2-9]$", PageText(form));
            var address = Ui.Get<ToolStripComboBox>(form, "address");
            Assert.Equal(new Uri(page).AbsoluteUri, address.Text);
            // The start URL goes to the top of the history, above the entry the settings already
            // had.
            Assert.Equal([address.Text, "http://example.com/"], address.Items.Cast<string>());
            Assert.Equal("ELBEVIO 1.0 (stand-in), evaluation mode", Status(form, "versionLabel"));
            Assert.NotNull(Ui.Get<PageView>(form, "pageView").Page);
            Assert.True(Ui.Get<Ruler>(form, "hRuler").Extent > 100);
            // The console line comes through Scratch's capture of standard output.
            Assert.Contains("doc read", scratch.Out);
        });
    }

    [Fact]
    public void AddressesFromTheBoxAndTheHistoryArePagedAndReloaded()
    {
        using var scratch = new Scratch();
        string doc = scratch.Page("doc.html", 30), other = scratch.Page("other.html", 1);
        // With no start URL, the window opens the first history entry, the one-page document.
        With(scratch.Settings("history.0=" + other + "\n"), null, form =>
        {
            var address = Ui.Get<ToolStripComboBox>(form, "address");
            Idle(form);
            Assert.Equal("1 of 1", PageText(form));
            address.Text = doc;
            // Enter in the address box loads the typed address.
            Ui.Call(address, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            Ui.WaitFor(() => PageText(form) != "1 of 1", "the typed address");
            Idle(form);
            // Substring(5) drops "1 of ", so a label of "1 of 14" gives a total of "14". This only
            // works while the current page is 1.
            string total = PageText(form).Substring(5);
            Assert.True(int.Parse(total) > 2);

            void Page(Action action, string page)
            {
                action();
                Idle(form);
                Assert.Equal(page + " of " + total, PageText(form));
            }
            // The button, then PageDown, both move forward one page. PageUp and the back button
            // move back one, and the back button on page 1 stays on page 1.
            Page(() => Click(form, ">> ]"), "2");
            Page(() => Ui.Call(form, "ProcessCmdKey", new Message(), Keys.PageDown), "3");
            Page(() => Ui.Call(form, "ProcessCmdKey", new Message(), Keys.PageUp), "2");
            Page(() => Click(form, "[ <<"), "1");
            Page(() => Click(form, "[ <<"), "1");

            // Rewrites the same file with 40 sections, so reloading with F5 must give more pages
            // than before.
            scratch.Page("doc.html", 40);
            Ui.Call(form, "ProcessCmdKey", new Message(), Keys.F5);
            Ui.WaitFor(() => PageText(form) != "1 of " + total, "the reloaded document");
            Idle(form);
            Assert.True(int.Parse(PageText(form).Substring(5)) > int.Parse(total));

            address.SelectedIndex = 1;
            // Setting SelectedIndex alone does not raise SelectionChangeCommitted, so the event is
            // raised by hand, as a user's pick would raise it.
            Ui.Call(address.ComboBox!, "OnSelectionChangeCommitted", EventArgs.Empty);
            Ui.WaitFor(() => PageText(form) == "1 of 1", "the page from the history");
            // The entry picked from the history moves to the top of the list.
            Assert.Equal(new Uri(other).AbsoluteUri, address.Items[0]);
        });
    }

    [Fact]
    public void OnePixelWiderOrNarrowerRendersAgain()
    {
        using var scratch = new Scratch();
        With(scratch.Settings(""), scratch.Page("doc.html", 5), form =>
        {
            Idle(form);
            int width = Ui.Get<int>(form, "lastHtmlWidth");
            Click(form, "+ ]");
            // The wider window is rendered again at a larger HTML width, which the width label
            // then shows in pixels.
            Ui.WaitFor(() => Ui.Get<int>(form, "lastHtmlWidth") > width, "a wider rendering");
            Idle(form);
            int wider = Ui.Get<int>(form, "lastHtmlWidth");
            Assert.Equal(wider + "px", Status(form, "widthLabel"));
            // One click brings the width back to where it started and the second goes below it,
            // which the wait requires.
            Click(form, "[ -");
            Click(form, "[ -");
            Ui.WaitFor(() => Ui.Get<int>(form, "lastHtmlWidth") < width, "a narrower rendering");
        });
    }

    [Fact]
    public void TheCursorAndTheSelectionShowInHtmlPixels()
    {
        using var scratch = new Scratch();
        With(scratch.Settings(""), scratch.Page("doc.html", 5), form =>
        {
            Idle(form);
            var view = Ui.Get<PageView>(form, "pageView");
            // Mouse positions are given relative to the page content's origin on the control.
            Point origin = view.ContentOriginOnControl;
            // Converts control pixels to HTML pixels by HtmlScale, rounded; with a scale of 1.5,
            // 50 gives 75.
            int X(int px) => (int)Math.Round(px * view.HtmlScale);
            Ui.Call(view, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, origin.X + 50, origin.Y + 30, 0));
            Assert.Equal($"x:{X(50)} y:{X(30)}", Status(form, "coordsLabel"));
            // The horizontal ruler marks the cursor's x in HTML pixels.
            Assert.Equal(X(50), Ui.Get<int?>(Ui.Get<Ruler>(form, "hRuler"), "mark"));

            Ui.Call(view, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, origin.X, origin.Y, 0));
            Ui.Call(view, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, origin.X + 100, origin.Y + 40, 0));
            // Dragging from the origin adds the selection's width and height in brackets after the
            // coordinates.
            Assert.Equal($"x:{X(100)} y:{X(40)}  [{X(100)}x{X(40)}]", Status(form, "coordsLabel"));

            Ui.Call(view, "OnMouseLeave", EventArgs.Empty);
            // Leaving the view clears the label and the ruler marks.
            Assert.Equal("", Status(form, "coordsLabel"));
            Assert.Null(Ui.Get<int?>(Ui.Get<Ruler>(form, "vRuler"), "mark"));
        });
    }

    [Fact]
    public void RenderWritesEachFormatAndCloseDeletesThem()
    {
        using var scratch = new Scratch();
        var files = new List<string>();
        // dir.tmp puts the exported files in the scratch folder, which the assertions check.
        With(scratch.Settings("dir.tmp=" + scratch.Dir + "\n"), scratch.Page("doc.html", 8), form =>
        {
            Idle(form);
            var formats = Ui.Get<ToolStripComboBox>(form, "formatBox");
            // This is the form's own list, so it grows as each export finishes and can still be
            // read after the form has closed.
            files = Ui.Get<List<string>>(form, "tempFiles");
            for (int i = 0; i < 3; i++)
            {
                // The three format indexes give PDF, DOCX and RTF in that order.
                formats.SelectedIndex = i;
                Ui.Get<ToolStripButton>(form, "renderButton").PerformClick();
                // The wait needs both the new file and the exporting flag to clear, so the next
                // render does not start during the previous one.
                Ui.WaitFor(() => files.Count == i + 1 && !Ui.Get<bool>(form, "exporting"), "the rendered file");
            }
            Assert.Equal([".pdf", ".docx", ".rtf"], files.Select(Path.GetExtension));
            Assert.True(files.All(f => Path.GetDirectoryName(f) == scratch.Dir));
            Assert.Contains("Section 8", Scratch.Poppler("pdftotext", files[0]));
            using (var docx = ZipFile.OpenRead(files[1]))
            using (var reader = new StreamReader(docx.GetEntry("word/document.xml")!.Open()))
                Assert.Contains("The end &amp; goodbye", reader.ReadToEnd());
            Assert.Contains("Section 8\\par", File.ReadAllText(files[2]));
        });
        Assert.Equal(3, files.Count);
        // Checked after With has returned, so closing the window must have deleted all three
        // files.
        Assert.DoesNotContain(files, File.Exists);
    }

    [Fact]
    public void APresetAppliesItsSettings()
    {
        using var scratch = new Scratch();
        var settings = scratch.Settings("preset.1.dir=" + scratch.Dir + "\npreset.1.format=A5\npreset.1.landscape=true\n"
            + "preset.1.margins.ltrb=5,5,5,5,pt\npreset.1.width=700\npreset.1.label=Preset Label\n");
        With(settings, scratch.Page("doc.html", 8), form =>
        {
            Idle(form);
            string before = PageText(form);
            // The button named after preset 1 applies its width, format, orientation, margins,
            // folder and label.
            Click(form, "[ 1 ]");
            Ui.WaitFor(() => PageText(form) != before, "the preset's rendering");
            Idle(form);
            Assert.Equal(700, form.Width);
            Assert.Contains("A5 landscape", Status(form, "formatLabel"));
            Assert.Contains("5,5,5,5pt", Status(form, "marginsLabel"));
            Assert.Equal(scratch.Dir, settings.LastOpenDir);
            // The preset's label is published as an environment variable.
            Assert.Equal("Preset Label", Environment.GetEnvironmentVariable("elbevio.creator.application"));
        });
        // Environment variables are process-wide, so they are cleared so that they do not carry
        // over into later tests.
        Environment.SetEnvironmentVariable("elbevio.creator.application", null);
        Environment.SetEnvironmentVariable("elbevio.producer.application", null);
    }

    [Fact]
    public void CancelStopsTheRunningConversion()
    {
        using var scratch = new Scratch();
        // Port 0 lets the system pick a free port. The listener accepts the request but never
        // answers, so the conversion stays blocked reading the page.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            With(scratch.Settings(""), $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/slow.html", form =>
            {
                Ui.WaitFor(server.Pending, "the request");
                // The client stays open until the lambda ends, so the request stays unanswered
                // while cancelling is tested.
                using var client = server.AcceptTcpClient();
                Assert.True(Ui.Get<bool>(form, "rendering"));
                Click(form, "\u2716");
                Ui.WaitFor(() => scratch.Errors.Contains("the conversion was cancelled"), "the cancelled reading");
                // No preview was shown, so the page label stays empty.
                Assert.Equal("", PageText(form));
            });
        }
        finally
        {
            // Stopped in finally, so the port is freed even when an assertion fails.
            server.Stop();
        }
    }

    [Fact]
    public void ADroppedFileIsPreviewed()
    {
        using var scratch = new Scratch();
        string page = scratch.Page("dropped.html", 3);
        With(scratch.Settings(""), null, form =>
        {
            // A file drop carries an array of paths.
            var data = new DataObject(DataFormats.FileDrop, new[] { page });
            var drag = new DragEventArgs(data, 0, 10, 10, DragDropEffects.Copy, DragDropEffects.None);
            Ui.Call(form, "OnDragEnter", drag);
            // Entering with a file drop must offer a copy, or the drop would be refused.
            Assert.Equal(DragDropEffects.Copy, drag.Effect);
            Ui.Call(form, "OnDragDrop", drag);
            Idle(form);
            Assert.Equal(new Uri(page).AbsoluteUri, Ui.Get<ToolStripComboBox>(form, "address").Text);
            Assert.Equal("1 of 1", PageText(form));
        });
    }

    [Fact]
    public void ANarrowWindowDropsStatusItemsInTurn()
    {
        using var scratch = new Scratch();
        With(scratch.Settings(""), null, form =>
        {
            string[] hidable = ["versionLabel", "marginsLabel", "progress"];
            // Each width change is followed by a pump so the layout can run.
            form.Width = 1500;
            Ui.Pump(300);
            Assert.All(hidable, f => Assert.True(Ui.Get<ToolStripItem>(form, f).Available));
            Assert.StartsWith("Target Format: A4", Status(form, "formatLabel"));
            form.Width = 400;
            Ui.Pump(300);
            Assert.All(hidable, f => Assert.False(Ui.Get<ToolStripItem>(form, f).Available));
            // At the narrow width, the three items are hidden and the format label loses its
            // "Target Format: " prefix.
            Assert.StartsWith("A4", Status(form, "formatLabel"));
        });
    }

    [Fact]
    public void SettingsAreSavedOnCloseAndReadAtTheNextStart()
    {
        using var scratch = new Scratch();
        string page = scratch.Page("doc.html", 3);
        // The old insets.top key is migrated into the margins when the settings load.
        var settings = scratch.Settings("insets.top=20\n");
        With(settings, page, form =>
        {
            Idle(form);
            Ui.Get<ToolStripComboBox>(form, "formatBox").SelectedIndex = 2;
            form.Bounds = new Rectangle(30, 40, 1000, 700);
            Ui.Pump(300);
        });
        var saved = JavaProperties.Load(settings.Path);
        Assert.Equal("2", saved["render.format.selection"]);
        Assert.Equal(new Uri(page).AbsoluteUri, saved["history.0"]);
        Assert.Equal("1000", saved["window.width"]);
        // Margins are saved as left, top, right, bottom and unit: the migrated top of 20 with the
        // default of 10 mm for the other sides.
        Assert.Equal("10,20,10,10,mm", saved["page.margins.ltrb"]);
        // The migrated key is not written back.
        Assert.Null(saved["insets.top"]);

        // Loads the file just saved, as the next start would, and checks the window restores the
        // selection, the address and the bounds.
        With(BrowserSettings.Load(settings.Path), null, form =>
        {
            Idle(form);
            Assert.Equal(2, Ui.Get<ToolStripComboBox>(form, "formatBox").SelectedIndex);
            Assert.Equal(new Uri(page).AbsoluteUri, Ui.Get<ToolStripComboBox>(form, "address").Text);
            Assert.Equal(new Rectangle(30, 40, 1000, 700), form.Bounds);
            // The saved value must match the one the first settings object held when it was saved.
            Assert.Equal(saved["userSpace.width"], settings.UserSpaceWidth.ToString());
        });
    }
}
