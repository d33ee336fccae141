/*
 * Shows a one-page preview of an HTML document as a bitmap and exports the whole document to a
 * file of the chosen format. Addresses that are typed, picked from the history, opened or dropped
 * go through Navigate into RequestPreview, which lets only one RunPreview run at a time and
 * replays one later request when it ends. RunPreview reads the document on a worker thread only
 * when the address changed or a reload was asked for. It keeps the prepared document in previewPd
 * and re-renders just the current page at an HTML width derived from the viewport width. ShowPage
 * hands the page view and both rulers the margin offset and the HTML scale, and a 250 ms timer
 * collapses bursts of resize events into one preview. Export runs separately with its own
 * cancellable document, and its temporary files are deleted when the form closes.
 */
using System.Diagnostics;
using System.Globalization;
using static RallaLix.Constants;

namespace RallaLix.Browser;

/// <summary>
/// Main window of the virtual browser: toolbar, ruler-framed page preview and a status bar with the page
/// format, dimensions, presets and a conversion progress indicator.
/// </summary>
public sealed class MainForm : Form
{
    private readonly BrowserSettings settings;
    private readonly Converter conv;

    private readonly ToolStripComboBox address;
    private readonly ToolStripComboBox formatBox;
    private readonly ToolStripButton renderButton;
    private readonly Panel viewport;
    private readonly PageView pageView;
    private readonly Ruler hRuler;
    private readonly Ruler vRuler;
    private readonly ToolStripStatusLabel formatLabel;
    private readonly ToolStripStatusLabel widthLabel;
    private readonly ToolStripStatusLabel marginsLabel;
    private readonly ToolStripProgressBar progress;
    private readonly ToolStripStatusLabel versionLabel;
    private readonly ToolStripStatusLabel pageLabel;
    private readonly ToolStripStatusLabel coordsLabel;
    private readonly StatusStrip status;
    private readonly System.Windows.Forms.Timer resizeTimer;
    /// <summary>
    /// Exported files, added only after a successful export and deleted in OnFormClosing.
    /// </summary>
    private readonly List<string> tempFiles = new();

    private ELBEVIO? previewPd;            // prepared document kept for repagination
    private string? loadedUrl;           // address the prepared document was read from
    private bool needReload;              // the document must be read again (address or layout changed)
    /// <summary>
    /// rendering is true from the start of RunPreview until its finally block; pending records that
    /// a request arrived meanwhile, so the finally block starts one more run.
    /// </summary>
    private bool rendering, pending;
    private volatile ELBEVIO? running;     // the preview's long-running conversion that can be cancelled
    private volatile ELBEVIO? exportRunning; // the export's conversion; Cancel stops it first
    private int pageIndex;               // page shown and exported; starts with 0
    /// <summary>
    /// Stays 0 until a rendering reports a page count; 0 empties the page label and makes GoToPage
    /// ignore every request.
    /// </summary>
    private int totalPages;
    /// <summary>
    /// HTML width of the last successful rendering, compared in RunPreview to skip rendering the
    /// same page again.
    /// </summary>
    private int lastHtmlWidth;
    /// <summary>
    /// Restarted at the start of each preview and each export and read for the timing in the log
    /// lines.
    /// </summary>
    private readonly Stopwatch clock = new();
    private ProgressLog progressLog = new();
    private ToolStrip toolbar = null!;
    private bool compactFormat;           // the Target Format text is shown without its caption to fit the status bar
    private int shownPage = -1;           // page number whose bitmap is in the view
    /// <summary>
    /// Set while an export runs, so a second Render click does nothing until the first ends.
    /// </summary>
    private bool exporting;

    public MainForm(BrowserSettings settings, Converter conv, string? startUrl)
    {
        this.settings = settings;
        this.conv = conv;

        Text = "ELBEVIO Converter";
        Icon = SystemIcons.Application;
        AllowDrop = true;
        Font = new Font("Segoe UI", 9f);

        // AutoSize is off so that FitAddress can stretch the box over the toolbar's free width.
        address = new ToolStripComboBox { AutoSize = false, Width = 480, FlatStyle = FlatStyle.Flat };
        formatBox = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70, FlatStyle = FlatStyle.Flat };
        renderButton = new ToolStripButton("Render") { Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = SystemColors.AppWorkspace };
        pageView = new PageView();
        hRuler = new Ruler(false) { Dock = DockStyle.Top, Height = Ruler.Thickness };
        vRuler = new Ruler(true) { Dock = DockStyle.Left, Width = Ruler.Thickness };
        formatLabel = new ToolStripStatusLabel();
        widthLabel = new ToolStripStatusLabel { AutoSize = false, Width = 60, TextAlign = ContentAlignment.MiddleRight };
        marginsLabel = new ToolStripStatusLabel();
        progress = new ToolStripProgressBar { Width = 90, Maximum = 100 };
        versionLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray };
        pageLabel = new ToolStripStatusLabel { AutoSize = false, Width = 70, TextAlign = ContentAlignment.MiddleRight };
        coordsLabel = new ToolStripStatusLabel { AutoSize = false, Width = 150, TextAlign = ContentAlignment.MiddleLeft };
        status = new StatusStrip { ShowItemToolTips = true, SizingGrip = true };
        // Restarted on every viewport resize, so a drag over many sizes produces a single preview
        // 250 ms after the last change.
        resizeTimer = new System.Windows.Forms.Timer { Interval = 250 };

        BuildToolbar();
        BuildStatusBar();

        // ruler corner
        var corner = new Panel { BackColor = hRuler.BackColor, Width = Ruler.Thickness, Height = Ruler.Thickness };
        // The corner panel is as wide as the vertical ruler, so the horizontal ruler starts at the
        // same x as the viewport below it.
        var rulerRow = new Panel { Dock = DockStyle.Top, Height = Ruler.Thickness };
        hRuler.Dock = DockStyle.Fill;
        corner.Dock = DockStyle.Left;
        rulerRow.Controls.Add(hRuler);
        rulerRow.Controls.Add(corner);
        viewport.Controls.Add(pageView);

        // Docking is laid out from the last added control to the first: the toolbar docks at the
        // very top, the status bar at the bottom, the ruler row under the toolbar, the vertical
        // ruler at the left, and the viewport fills the rest. Changing this order changes the
        // layout.
        Controls.Add(viewport);
        Controls.Add(vRuler);
        Controls.Add(rulerRow);
        Controls.Add(status);
        Controls.Add(toolbar);

        pageView.PositionChanged += (p, drag) => ShowPosition(p, drag);
        pageView.OriginChanged += UpdateRulers;
        viewport.Scroll += (_, _) => UpdateRulers();
        // Centring happens at once; only the preview waits for the timer, and the width label
        // shows the new HTML width right away.
        viewport.Resize += (_, _) => { CenterPage(); resizeTimer.Stop(); resizeTimer.Start(); UpdateWidthLabel(); };
        // Stopping in Tick makes the timer fire once. reload is false because a width change needs
        // only a new rendering of the prepared document, unless needReload was already set.
        resizeTimer.Tick += (_, _) => { resizeTimer.Stop(); RequestPreview(reload: false); };

        var win = settings.Window;
        // A negative saved X or Y means no saved position, so the window is centred instead.
        StartPosition = win.X >= 0 && win.Y >= 0 ? FormStartPosition.Manual : FormStartPosition.CenterScreen;
        // Size is kept at least 400 by 300, and negative coordinates are clamped to 0.
        Bounds = new Rectangle(Math.Max(0, win.X), Math.Max(0, win.Y), Math.Max(400, win.W), Math.Max(300, win.H));
        // A saved position that touches no screen's working area falls back to centring.
        if (StartPosition == FormStartPosition.Manual && !Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(Bounds)))
            StartPosition = FormStartPosition.CenterScreen;

        foreach (string h in settings.History)
            address.Items.Add(h);
        // The start address is moved to the front of the history, so the line below shows it; the
        // preview itself starts in OnShown.
        if (startUrl != null)
            AddToHistory(Converter.NormalizeAddress(startUrl));
        if (address.Items.Count > 0)
            address.Text = (string)address.Items[0]!;

        UpdateLabels();
        versionLabel.Text = VersionText();
    }

    private void BuildToolbar()
    {
        toolbar = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            Padding = new Padding(4, 2, 4, 2),
            ImageScalingSize = new Size(16, 16),
            CanOverflow = false,
        };

        var openButton = new ToolStripButton("\U0001F4C2") { ToolTipText = "Open a local HTML file (Ctrl+O)", Font = new Font("Segoe UI Emoji", 10f) };
        openButton.Click += (_, _) => OpenLocalFile();
        var reloadButton = new ToolStripButton("\u27F3") { ToolTipText = "Reload the document (F5)", Font = new Font("Segoe UI Symbol", 11f) };
        reloadButton.Click += (_, _) => Reload();

        // SuppressKeyPress keeps the Enter key from reaching the combo box after Navigate has
        // taken it.
        address.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Navigate(address.Text); } };
        // BeginInvoke defers Navigate until this selection event has returned.
        address.ComboBox!.SelectionChangeCommitted += (_, _) => { if (address.SelectedItem is string s) BeginInvoke(() => Navigate(s)); };

        // The item order is the OutputFormat order: RenderDocument casts the selected index to
        // that enum.
        formatBox.Items.AddRange(["PDF", "DOCX", "RTF"]);
        formatBox.SelectedIndex = settings.FormatSelection;
        formatBox.SelectedIndexChanged += (_, _) => settings.FormatSelection = formatBox.SelectedIndex;

        renderButton.ToolTipText = "Convert the document and open the result";
        renderButton.Click += (_, _) => RenderDocument();

        var engine = new ToolStripLabel("v42")
        {
            ToolTipText = "Layout engine: v42 (the only engine of RallaLix)",
            ForeColor = Color.DimGray,
        };

        toolbar.Items.AddRange([
            openButton,
            address,
            reloadButton,
            new ToolStripSeparator(),
            formatBox,
            renderButton,
            new ToolStripSeparator(),
            engine,
        ]);
        toolbar.SizeChanged += (_, _) => FitAddress();
    }

    private void FitAddress()
    {
        // Sums the widths and margins of every other item; the address box gets what is left.
        // Example: a client width of 900, others taking 320, an address margin of 2, padding of 8
        // and the 8 px slack give 562, with 150 as the floor.
        int others = toolbar.Items.Cast<ToolStripItem>().Where(i => i != address).Sum(i => i.GetPreferredSize(Size.Empty).Width + i.Margin.Horizontal);
        int width = Math.Max(150, toolbar.ClientSize.Width - others - address.Margin.Horizontal - toolbar.Padding.Horizontal - 8);
        if (address.Width != width)
            address.Width = width;
    }

    private void BuildStatusBar()
    {
        var narrower = new ToolStripStatusLabel("[ -") { ToolTipText = "One pixel narrower", IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline };
        var wider = new ToolStripStatusLabel("+ ]") { ToolTipText = "One pixel wider", IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline };
        // Changing the form width fires the viewport resize, so the width label and then the
        // preview follow.
        narrower.Click += (_, _) => Width -= 1;
        wider.Click += (_, _) => Width += 1;
        status.Items.AddRange([formatLabel, narrower, widthLabel, wider, marginsLabel]);

        foreach (Preset preset in settings.Presets)
        {
            var item = new ToolStripStatusLabel($"[ {preset.Number} ]") { IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline };
            // A preset without a width shows the window width at the time the status bar is built.
            item.ToolTipText = $"{preset.Dir} | {(preset.Width?.ToString(CultureInfo.InvariantCulture) ?? Width.ToString(CultureInfo.InvariantCulture))}px";
            item.Click += (_, _) => ApplyPreset(preset);
            status.Items.Add(item);
        }
        var fontsTool = new ToolStripStatusLabel("[ Fonts Tool ]") { IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline };
        fontsTool.Click += (_, _) => OpenFontsTool();
        var cancel = new ToolStripStatusLabel("\u2716") { ToolTipText = "Cancel the running conversion", IsLink = true, LinkBehavior = LinkBehavior.NeverUnderline };
        cancel.Click += (_, _) => CancelRunning();

        var prevPage = new ToolStripStatusLabel("[ <<") { ToolTipText = "Previous page (Page Up)", IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline };
        var nextPage = new ToolStripStatusLabel(">> ]") { ToolTipText = "Next page (Page Down)", IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline };
        // GoToPage ignores indexes outside the page count, so these need no bounds check.
        prevPage.Click += (_, _) => GoToPage(pageIndex - 1);
        nextPage.Click += (_, _) => GoToPage(pageIndex + 1);

        status.Items.AddRange([progress, fontsTool, cancel, versionLabel, prevPage, pageLabel, nextPage, coordsLabel]);
        status.Resize += (_, _) => FitStatusBar();
    }

    /// <summary>The width the preview content area can show, reserving room for the scroll bar, the page background and gaps.</summary>
    private int PreviewWidth()
    {
        // The scroll bar width is reserved only while it is hidden, so the HTML width stays the
        // same when it appears or disappears; the page's padding and shadow and 8 px of gaps are
        // left free.
        int scrollBar = viewport.VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth;
        return Math.Max(100, viewport.ClientSize.Width - scrollBar - PageView.Pad * 2 - PageView.ShadowSize - 8);
    }

    /// <summary>Centres the page horizontally, leaves it at the left when it's wider than the content area.</summary>
    private void CenterPage()
    {
        int viewportWidth = viewport.ClientSize.Width;
        // A page wider than the viewport is placed at AutoScrollPosition.X, which is its
        // unscrolled left edge, so scrolling is not disturbed.
        int left = pageView.Width <= viewportWidth ? (viewportWidth - pageView.Width) / 2 : viewport.AutoScrollPosition.X;
        if (pageView.Left != left)
            pageView.Left = left;
        UpdateRulers();
    }

    /// <summary>Moves the rulers to the page's current position; the HTML scale comes from the current rendering.</summary>
    private void UpdateRulers()
    {
        // The origin is the page's position plus the offset of the content (the margins) inside
        // the page control, so each ruler's zero lines up with where the HTML content starts.
        hRuler.Origin = pageView.Left + pageView.ContentOriginOnControl.X;
        vRuler.Origin = pageView.Top + pageView.ContentOriginOnControl.Y;
        hRuler.Invalidate();
        vRuler.Invalidate();
    }

    private static string VersionText()
    {
        string mode;
        try
        {
            var pd = new ELBEVIO();
            // If creating the object or querying the license throws, the mode is left empty and
            // only the version is shown.
            mode = pd.IsDemoMode() ? "evaluation mode" : pd.IsPro() ? "Pro license" : "licensed";
        }
        catch (Exception)
        {
            mode = "";
        }
        return "ELBEVIO " + ELBEVIO.GetVersion() + (mode.Length > 0 ? ", " + mode : "");
    }

    private void UpdateLabels()
    {
        formatLabel.Text = (compactFormat ? "" : "Target Format: ") + settings.PageFormat + (settings.Landscape ? " landscape" : "") + "  •";
        // The four margin values are shown in the unit ParseMargins reports: mm when its flag is
        // set, pt otherwise.
        var (left, top, right, bottom, mm) = Converter.ParseMargins(settings.MarginsLtrb);
        marginsLabel.Text = "•  Margins: " + string.Join(",", new[] { left, top, right, bottom }.Select(v => v.ToString(CultureInfo.InvariantCulture))) + (mm ? "mm" : "pt");
        UpdateWidthLabel();
        UpdatePageLabel();
    }

    /// <summary>Shows as many status bar items as fit into the window, dropping the Version, the Margins and then the progress bar.</summary>
    private void FitStatusBar()
    {
        // The spring-sized version label is measured from its text plus 8 px, auto-sized items
        // from their preferred width and fixed items from their Width; margins and 24 px of slack
        // are added.
        int Needed() => status.Items.Cast<ToolStripItem>().Where(m => m.Visible)
            .Sum(p => (p == versionLabel
                ? TextRenderer.MeasureText(p.Text, p.Font).Width + 8
                : p.AutoSize ? p.GetPreferredSize(Size.Empty).Width : p.Width)
                + p.Margin.Horizontal)
            + 24;
        // Resetting to the widest state first lets the items come back when the window grows.
        compactFormat = false;
        foreach (ToolStripItem hidable in new ToolStripItem[] { versionLabel, marginsLabel, progress })
            hidable.Visible = true;
        UpdateLabels();
        // Items are hidden in order, first the version, then the margins, then the progress bar,
        // stopping as soon as the rest fits.
        foreach (ToolStripItem hidable in new ToolStripItem[] { versionLabel, marginsLabel, progress })
        {
            if (Needed() <= status.Width)
                return;
            hidable.Visible = false;
        }
        // If the bar is still too wide after hiding all three, the format label drops its caption.
        if (Needed() > status.Width)
        {
            compactFormat = true;
            UpdateLabels();
        }
    }

    private void UpdateWidthLabel() => widthLabel.Text = conv.HtmlWidthFor(PreviewWidth()) + "px";

    /// <summary>
    /// pageIndex is zero-based and shown one-based: index 0 of 3 pages reads "1 of 3".
    /// </summary>
    private void UpdatePageLabel() => pageLabel.Text = totalPages == 0 ? "" : $"{pageIndex + 1} of {totalPages}";

    private void ShowPosition(Point? p, Size? drag)
    {
        hRuler.SetMark(p?.X);
        vRuler.SetMark(p?.Y);
        // The drag size is added only while the page view reports a drag; a null point clears the
        // marks and the text.
        coordsLabel.Text = p == null ? "" : $"x:{p.Value.X} y:{p.Value.Y}" + (drag == null ? "" : $"  [{drag.Value.Width}x{drag.Value.Height}]");
    }

    // ------------------------------------------------------------------------------- navigation

    private string? CurrentUrl => address.Text.Trim().Length == 0 ? null : Converter.NormalizeAddress(address.Text);

    /// <summary>
    /// An address that normalizes to empty is ignored; otherwise the view returns to the first page
    /// and the document is read again.
    /// </summary>
    private void Navigate(string text)
    {
        string url = Converter.NormalizeAddress(text);
        if (url.Length == 0)
            return;
        AddToHistory(url);
        address.Text = url;
        pageIndex = 0;
        RequestPreview(reload: true);
    }

    /// <summary>
    /// Moves an address to the front without duplicates and keeps at most 10 entries. Example: an
    /// address at position 4 is removed there and inserted at 0.
    /// </summary>
    private void AddToHistory(string url)
    {
        int existing = address.Items.IndexOf(url);
        if (existing >= 0)
            address.Items.RemoveAt(existing);
        address.Items.Insert(0, url);
        while (address.Items.Count > 10)
            address.Items.RemoveAt(address.Items.Count - 1);
    }

    private void Reload() => RequestPreview(reload: true);

    /// <summary>
    /// Does nothing with no pages, an index out of range or the page already selected; a new page
    /// needs only rendering, not reading.
    /// </summary>
    private void GoToPage(int index)
    {
        if (totalPages == 0 || index < 0 || index >= totalPages || index == pageIndex)
            return;
        pageIndex = index;
        UpdatePageLabel();
        RequestPreview(reload: false);
    }

    private void OpenLocalFile()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "HTML files (*.htm;*.html;*.xhtml;*.mht;*.eml)|*.htm;*.html;*.xhtml;*.mht;*.mhtml;*.eml|All files (*.*)|*.*",
            InitialDirectory = settings.LastOpenDir is { } dir && Directory.Exists(dir) ? dir : "",
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            settings.LastOpenDir = Path.GetDirectoryName(dlg.FileName);
            Navigate(dlg.FileName);
        }
    }

    /// <summary>
    /// Only the values the preset sets are overridden; its folder also becomes the start folder of
    /// the next Open dialog.
    /// </summary>
    private void ApplyPreset(Preset p)
    {
        settings.LastOpenDir = p.Dir;
        conv.PresetLabel = p.Label;
        if (p.Format != null)
            settings.PageFormat = p.Format;
        if (p.MarginsLtrb != null)
            settings.MarginsLtrb = p.MarginsLtrb;
        if (p.Landscape is { } landscape)
            settings.Landscape = landscape;
        // Refreshes the labels with the new format and margins and fits the status bar again.
        FitStatusBar();

        // The resize path requests a preview with reload false, so the flag is set here to make
        // that run read the document again.
        needReload = true;
        // The width is changed only in a normal window and only if it differs; otherwise no resize
        // would follow, so the preview is requested directly.
        if (p.Width is { } width && width > 0 && WindowState == FormWindowState.Normal && Width != width)
            Width = width;              // the resize triggers the preview
        else
            RequestPreview(reload: true);
    }

    // ------------------------------------------------------------------------------- preview

    /// <summary>Schedules the preview; conversions run one at a time, the latest request wins.</summary>
    private void RequestPreview(bool reload)
    {
        // The reload wish is kept in needReload, not passed along, so a reload asked for during a
        // running conversion survives to the pending run.
        if (reload)
            needReload = true;
        // While a conversion runs, requests only set pending; any number of them collapse into one
        // run with the latest state.
        if (rendering)
        {
            pending = true;
            return;
        }
        // Not awaited: RunPreview catches its own exceptions and reports them in a message box.
        _ = RunPreview();
    }

    private async Task RunPreview()
    {
        string? url = CurrentUrl;
        if (url == null)
            return;
        // Both widths are taken on the UI thread before the worker starts.
        int userWidth = PreviewWidth();
        int htmlWidth = conv.HtmlWidthFor(userWidth);

        // The document is read again when asked to, when nothing is prepared, or when the address
        // differs from the one read.
        bool reload = needReload || previewPd == null || loadedUrl != url;
        if (!reload && htmlWidth == lastHtmlWidth && pageView.Page != null && shownPage == pageIndex)
            return;                     // same rendering of the same page already shown

        // The flags are cleared before the await, so requests arriving during the run set pending
        // again.
        needReload = false;
        rendering = true;
        pending = false;
        // The page is captured now; a page change during the run sets pending and is rendered by
        // the next run.
        int index = pageIndex;
        progress.Value = 0;
        progressLog = new ProgressLog();
        clock.Restart();
        try
        {
            (byte[]? png, int total, int index) result = await Task.Run(() =>
            {
                if (reload)
                {
                    Log("reading " + url);
                    // running is set before ReadHTML so Cancel can stop the reading too; previewPd
                    // and loadedUrl change only after reading succeeds.
                    var fresh = conv.Create(htmlWidth, false, OnProgress);
                    running = fresh;
                    fresh.ReadHTML(new Uri(url), null);
                    previewPd = fresh;
                    loadedUrl = url;
                }
                ELBEVIO pd = previewPd!;
                running = pd;
                byte[]? png = RenderPage(pd, htmlWidth, index, out int total);
                // A width change can shorten the document: on page index 4 with a new total of 3,
                // the last page, index 2, is rendered instead.
                if (total > 0 && index >= total)
                {
                    index = total - 1;
                    png = RenderPage(pd, htmlWidth, index, out total);
                }
                return (png, total, index);
            });
            // After the await these run on the UI thread again, so the controls can be updated
            // directly.
            lastHtmlWidth = htmlWidth;
            totalPages = result.total;
            pageIndex = result.index;
            shownPage = result.index;
            ShowPage(result.png, htmlWidth);
            Log($"done in {clock.ElapsedMilliseconds}ms.");
        }
        catch (Exception e)
        {
            // A failure drops the prepared document, so the next request reads it again.
            previewPd = null;
            loadedUrl = null;
            ShowError(e);
        }
        finally
        {
            running = null;
            rendering = false;
            progress.Value = 0;
            UpdateLabels();
            // The replayed request passes reload false, but a reload asked for meanwhile is still
            // in needReload.
            if (pending)
                RequestPreview(reload: false);
        }
    }

    /// <summary>Renders a single page of the prepared document, returns the PNG and sets the total page count.</summary>
    private static byte[]? RenderPage(ELBEVIO pd, int htmlWidth, int index, out int total)
    {
        // The width is set on every call because the same prepared document is rendered at
        // changing widths.
        pd.SetHtmlWidth(htmlWidth);
        // The range is one-based: index 0 renders page "1".
        pd.OutputRange((index + 1).ToString(CultureInfo.InvariantCulture));
        byte[][] pages = pd.RenderAsImages(PNG24);
        // A missing page count counts as 0.
        total = Convert.ToInt32(pd.GetLastRenderInfo(ELBEVIO_TOTAL_PAGES) ?? 0, CultureInfo.InvariantCulture);
        return pages.Length == 0 ? null : pages[0];
    }

    private void ShowPage(byte[]? png, int htmlWidth)
    {
        // An empty rendering clears the view and leaves the rulers as they were.
        if (png == null)
        {
            pageView.Page = null;
            return;
        }
        // The stream is not disposed: the bitmap reads from it for as long as it lives.
        var stream = new MemoryStream(png);
        var bmp = new Bitmap(stream);
        // Pixels per point of the page size; the point margins are converted with it. Example: a
        // 600 pt page in a 1200 px bitmap gives 2, so a 36 pt left margin becomes 72 px.
        float pxPerPt = bmp.Width / conv.PageSize().Width;
        var (left, top, right, bottom) = conv.MarginsPt();
        // The page width minus both margins, in bitmap pixels.
        float contentWidthPx = bmp.Width - (left + right) * pxPerPt;
        pageView.ContentOrigin = new Point((int)Math.Round(left * pxPerPt), (int)Math.Round(top * pxPerPt));
        // HTML pixels per bitmap pixel: an HTML width of 800 over 1000 px of content gives 0.8;
        // without positive content width the scale falls back to 1.
        pageView.HtmlScale = contentWidthPx > 0 ? htmlWidth / contentWidthPx : 1f;
        hRuler.HtmlScale = vRuler.HtmlScale = pageView.HtmlScale;
        hRuler.Extent = htmlWidth;
        // The vertical extent is the content height between the top and bottom margins, in HTML
        // pixels.
        vRuler.Extent = (int)Math.Round((bmp.Height - (top + bottom) * pxPerPt) * pageView.HtmlScale);
        pageView.ClearSelection();
        pageView.Page = bmp;
        CenterPage();
    }

    /// <summary>
    /// Called on the worker thread: the log is written there, and only the control updates are sent
    /// to the UI thread, and only once the window handle exists, since BeginInvoke needs it.
    /// </summary>
    private void OnProgress(int id, int percent, string note, long msec)
    {
        progressLog.Print(id, percent, note, msec);
        if (IsHandleCreated)
            BeginInvoke(() =>
            {
                // The percentage is clamped because the progress bar accepts only 0 to 100.
                progress.Value = Math.Clamp(percent, 0, 100);
                progress.ToolTipText = ProgressLog.Step(id);
            });
    }

    private static void Log(string line) => Console.WriteLine(line);

    private void ShowError(Exception e)
    {
        // For an AggregateException the first inner message is shown; the full exception goes to
        // the error output.
        string message = e is AggregateException ae && ae.InnerException != null ? ae.InnerException.Message : e.Message;
        Console.Error.WriteLine(e);
        coordsLabel.Text = "";
        MessageBox.Show(this, message, "ELBEVIO Converter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void CancelRunning()
    {
        try
        {
            (exportRunning ?? running)?.Terminate();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
        }
    }

    // ------------------------------------------------------------------------------- export

    /// <summary>Renders the whole document into a temporary file of the chosen format, then opens it.</summary>
    private async void RenderDocument()
    {
        string? url = CurrentUrl;
        if (url == null || exporting)
            return;
        // A selected index of -1 falls back to the first format.
        OutputFormat format = (OutputFormat)Math.Max(0, formatBox.SelectedIndex);
        string dir = settings.TempDir is { } d && Directory.Exists(d) ? d : Path.GetTempPath();
        // The file name is "elbevio", the first 12 hex digits of a new GUID and the format's
        // extension, so exports do not overwrite each other.
        string target = Path.Combine(dir, "elbevio" + Guid.NewGuid().ToString("N")[..12] + Converter.Extension(format));
        // The export uses the same HTML width as the preview, so its layout matches what is shown.
        int htmlWidth = conv.HtmlWidthFor(PreviewWidth());

        exporting = true;
        renderButton.Enabled = false;
        progressLog = new ProgressLog();
        clock.Restart();
        try
        {
            // The callback stores the export's document so that Cancel can terminate it while it
            // runs.
            await Task.Run(() => conv.Export(url, htmlWidth, format, target, OnProgress, pd => exportRunning = pd));
            tempFiles.Add(target);
            Log($"{target} written in {clock.ElapsedMilliseconds}ms.");
            // Mono's shell execute refuses a plain file, so there xdg-open opens it.
            if (Type.GetType("Mono.Runtime") != null)
                Process.Start("xdg-open", "\"" + target + "\"");
            else
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            ShowError(e);
        }
        finally
        {
            exportRunning = null;
            exporting = false;
            renderButton.Enabled = true;
            progress.Value = 0;
        }
    }

    /// <summary>Opens the fonts tool; a font mapping chosen there is used for the following conversions.</summary>
    private void OpenFontsTool()
    {
        using var dlg = new FontsToolForm(settings, null);
        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.UsedMappingFile != null)
        {
            conv.FontsOverride = dlg.UsedMappingFile;       // the preview uses it too, no Render needed
            // The new mapping takes effect when the document is read, so a reload is requested.
            RequestPreview(reload: true);
        }
    }

    // ------------------------------------------------------------------------------- window events

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The toolbar and status bar are fitted once the form has its final size; the first
        // preview also starts here.
        FitAddress();
        FitStatusBar();
        CenterPage();
        if (CurrentUrl != null)
            RequestPreview(reload: true);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.F5:
                Reload();
                return true;
            case Keys.Control | Keys.O:
                OpenLocalFile();
                return true;
            // While the address list is open, Page Up and Page Down stay with the list instead of
            // turning pages.
            case Keys.PageDown when !address.DroppedDown:
                GoToPage(pageIndex + 1);
                return true;
            case Keys.PageUp when !address.DroppedDown:
                GoToPage(pageIndex - 1);
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        // Only file drops are accepted, as a copy.
        e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        // Only the first dropped file is opened, as a full path.
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            Navigate(Path.GetFullPath(files[0]));
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Any running conversion is cancelled before the settings are saved.
        CancelRunning();
        // RestoreBounds is used for a maximized or minimized window, so the normal-state bounds
        // are saved.
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        settings.Window = (bounds.X, bounds.Y, bounds.Width, bounds.Height);
        settings.UserSpaceWidth = PreviewWidth();
        settings.History = address.Items.Cast<string>().ToList();
        settings.FormatSelection = Math.Max(0, formatBox.SelectedIndex);
        try
        {
            // A failed save is only logged, so closing is never blocked.
            settings.Save();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("cannot save " + settings.Path + ": " + ex.Message);
        }
        // Files that cannot be deleted are left behind without a message.
        foreach (string temp in tempFiles)
        {
            try
            {
                File.Delete(temp);
            }
            catch (Exception)
            {
            }
        }
    }
}
