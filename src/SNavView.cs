/*
 * A WinForms user control that places a map in the middle and stacks navigation panels around it:
 * a banner, a route offer, an approach card, a prompt, alternative-route buttons, a bottom card, a
 * run-ended notice and an arrival sheet. It builds guidance, continuous-stop, run-control and
 * map-binding objects around one controller and repaints the panels from their state whenever they
 * raise Changed. Position fixes and every change event reach the controls through OnUi, which runs
 * the work on the thread that created the view. Startup happens once, when the handle is first
 * created: the clock and the fix feed start, then the map is awaited and bound, and only after
 * that can the offline corridor begin. The draw methods remember a string key of what they last
 * built, so child controls are rebuilt only when that content changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dratarel.SMap;
using Dratarel.SMap.WinForms;

namespace Dratarel.SNav.WinForms;

/// <summary>The shell: the map, the banner, and the bottom card, on a timer and after every fix.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public class SNavView : UserControl
{
    /// <summary>
    /// The fixed palette: the banner background, the ETA text, the approach card background, the
    /// offline tag, the exit-number tag, and the colour of lanes that are not highlighted.
    /// </summary>
    private static readonly Color BannerColor = Color.FromArgb(30, 58, 138);
    private static readonly Color EtaColor = Color.FromArgb(21, 128, 61);
    private static readonly Color ApproachColor = Color.FromArgb(255, 247, 237);
    private static readonly Color AccentColor = Color.FromArgb(249, 115, 22);
    private static readonly Color OfflineColor = Color.FromArgb(241, 108, 36);
    private static readonly Color ExitColor = Color.FromArgb(27, 94, 32);
    private static readonly Color DimLane = Color.FromArgb(156, 174, 214);

    /// <summary>
    /// Subscribed to and started in OnHandleCreated; unsubscribed and stopped in Dispose.
    /// </summary>
    private readonly INavPositionSource positions;
    /// <summary>
    /// Set in the constructor when the voice starts on, otherwise on the first MakeSpeaker call.
    /// Later speakers reuse it, and Dispose releases it.
    /// </summary>
    private SNavWindowsSpeech? speech;
    /// <summary>
    /// Stays hidden until Draw copies ShowBanner from the guidance.
    /// </summary>
    private readonly Panel banner = new Panel { Dock = DockStyle.Top, BackColor = BannerColor, Padding = new Padding(14), AutoSize = true, Visible = false };
    private readonly Label bannerDistance = new Label { Dock = DockStyle.Left, ForeColor = Color.White, AutoSize = true, Padding = new Padding(0, 0, 12, 0) };
    private readonly Label bannerText = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, AutoSize = true, MaximumSize = new Size(2000, 0) };
    private readonly Panel offer = new Panel { Dock = DockStyle.Top, BackColor = Color.White, Padding = new Padding(14, 8, 14, 8), AutoSize = true, Visible = false };
    private readonly Label offerText = new Label { Dock = DockStyle.Fill, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button take = new Button { AutoSize = true };
    private readonly Button keep = new Button { AutoSize = true };
    private readonly Panel card = new Panel { Dock = DockStyle.Bottom, BackColor = Color.White, Padding = new Padding(16, 12, 16, 12), AutoSize = true, Visible = false };
    private readonly Label eta = new Label { AutoSize = true, ForeColor = EtaColor };
    private readonly Label left = new Label { AutoSize = true };
    private readonly Label stop = new Label { AutoSize = true, TextAlign = ContentAlignment.MiddleRight };
    private readonly Label stopsLeft = new Label { AutoSize = true, TextAlign = ContentAlignment.MiddleRight };
    private readonly Button mute = new Button { AutoSize = true, Dock = DockStyle.Right };
    private readonly Button close = new Button { AutoSize = true, Dock = DockStyle.Right, Visible = false };
    private readonly Panel ended = new Panel { Dock = DockStyle.Bottom, BackColor = Color.White, Padding = new Padding(16, 12, 16, 12), AutoSize = true, Visible = false };
    /// <summary>
    /// True once the run-ended panel has children for the current showing, so DrawRunEnded builds
    /// them only once per showing.
    /// </summary>
    private bool endedDrawn;
    private readonly Panel approach = new Panel { Dock = DockStyle.Top, BackColor = ApproachColor, Padding = new Padding(14, 8, 14, 8), AutoSize = true, Visible = false };
    private readonly Panel approachHead = new Panel { Dock = DockStyle.Top, AutoSize = true };
    private readonly Label approachTitle = new Label { Dock = DockStyle.Fill, AutoSize = true, MaximumSize = new Size(2000, 0) };
    private readonly Button approachToggle = new Button { Dock = DockStyle.Right, AutoSize = true };
    private readonly Label approachDetail = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
    private readonly Panel approachSlot = new Panel { Dock = DockStyle.Top, AutoSize = true };
    private readonly Panel prompt = new Panel { Dock = DockStyle.Top, BackColor = Color.White, Padding = new Padding(14, 8, 14, 8), AutoSize = true, Visible = false };
    private readonly Label promptText = new Label { Dock = DockStyle.Fill, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly FlowLayoutPanel promptChoices = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
    private readonly Panel sheet = new Panel { Dock = DockStyle.Bottom, BackColor = Color.White, Visible = false };
    private readonly Panel handle = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(14, 10, 14, 4), Cursor = Cursors.SizeNS };
    private readonly Label sheetTitle = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button sheetToggle = new Button { Dock = DockStyle.Right, AutoSize = true, Cursor = Cursors.Default };
    private readonly FlowLayoutPanel sheetBody = new FlowLayoutPanel
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Padding = new Padding(14, 0, 14, 8),
    };
    /// <summary>
    /// Host content for the approach card, keyed by stop id. It holds at most one entry because it
    /// is cleared before each add, and a null result is cached too, so the host is not asked again
    /// for that stop.
    /// </summary>
    private readonly Dictionary<string, Control?> approachElements = new();
    /// <summary>
    /// Host arrival elements per awaiting stop id. Entries for stops no longer awaited are pruned,
    /// and DrawContinuous uses this map to keep these elements out of the disposal it applies to
    /// built-in lines.
    /// </summary>
    private readonly Dictionary<string, Control?> arrivalElements = new();
    /// <summary>
    /// The id of the stop whose content sits in approachSlot; null when no approach content is
    /// drawn.
    /// </summary>
    private string? drawnApproach;
    /// <summary>
    /// The awaiting stop ids joined with "|" as last built on the sheet; empty while the sheet is
    /// hidden.
    /// </summary>
    private string drawnArrival = "";
    /// <summary>
    /// The id of the stop whose prompt buttons are built; null when the prompt is hidden.
    /// </summary>
    private string? drawnLeft;
    /// <summary>
    /// The Y position, in the view's client coordinates, of the last drag point the sheet accepted;
    /// null when no drag is in progress.
    /// </summary>
    private int? dragFrom;
    /// <summary>
    /// Whether the sheet was visible at the end of the last DrawContinuous pass, so the sheet
    /// unfolds only on the change from hidden to shown.
    /// </summary>
    private bool sheetShown;
    private bool attached;
    /// <summary>
    /// OnUi compares against this value to run work inline before any handle exists.
    /// </summary>
    private readonly int uiThread = Environment.CurrentManagedThreadId;   // the thread that made the view
    private readonly Label bannerOffline = new Label { Dock = DockStyle.Right, AutoSize = true, BackColor = OfflineColor, ForeColor = Color.White, Padding = new Padding(8, 3, 8, 3), Visible = false };
    private readonly SNavArrow returnArrow = new SNavArrow { Dock = DockStyle.Left, ForeColor = Color.White, Visible = false };
    private readonly Label exitLabel = new Label { Dock = DockStyle.Left, AutoSize = true, BackColor = ExitColor, ForeColor = Color.White, Padding = new Padding(6, 2, 6, 2), Visible = false };
    private readonly Label toward = new Label { Dock = DockStyle.Bottom, AutoSize = true, ForeColor = Color.White, Padding = new Padding(0, 4, 0, 0), MaximumSize = new Size(2000, 0), Visible = false };
    private readonly FlowLayoutPanel laneStrip = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 8, 0, 0), Visible = false };
    private readonly SNavLimitBadge limitBadge = new SNavLimitBadge { Dock = DockStyle.Left, Visible = false };
    private readonly FlowLayoutPanel alternatives = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, WrapContents = true, Padding = new Padding(14, 6, 14, 6), Visible = false };
    /// <summary>
    /// May be null; it is handed to the clock and disposed with the view.
    /// </summary>
    private readonly SNavWindowsMotionSource? motion = SNavWindowsMotionSource.CreateDefault();
    private SNavClock? clock;
    /// <summary>
    /// The lane key last drawn; DrawLanes returns early when the new key matches it.
    /// </summary>
    private string drawnLanes = "";
    private string drawnAlternatives = "";
    /// <summary>
    /// The backing field for RunEndedContent; DrawRunEnded reads this field directly.
    /// </summary>
    private Func<SNavRunEnded, Control?>? runEndedContent;
    private bool offlineCorridor;
    /// <summary>
    /// Set once the map is ready and the binding attached. Until then, turning OfflineCorridor on
    /// only records the wish.
    /// </summary>
    private bool mapReady;

    public NavController Controller { get; }
    public SMapView Map { get; }
    public SNavGuidance Guidance { get; }
    public SNavMapBinding Binding { get; }

    /// <summary>The voice — present only while <see cref="Voice"/> is on (else the off state: guidance keeps
    /// running, nothing is heard).</summary>
    [Browsable(false)]
    public SNavSpeaker? Speaker => RunControls.Speaker;

    /// <summary>Mute, exit and run-ended state of the drive.</summary>
    [Browsable(false)]
    public SNavRunControls RunControls { get; }

    /// <summary>Voice on or off; the run controls create the speaker when it is turned on.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Voice
    {
        get => RunControls.Voice;
        set => RunControls.Voice = value;
    }

    /// <summary>Whether the built-in voice button shows on the bottom card.</summary>
    [DefaultValue(true)]
    public bool VoiceButton
    {
        get => RunControls.VoiceButton;
        set => RunControls.VoiceButton = value;
    }

    /// <summary>The voice changed.</summary>
    public event EventHandler<bool>? VoiceChanged;

    /// <summary>What the exit button does; set by the host.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action? OnExit
    {
        get => RunControls.OnExit;
        set => RunControls.OnExit = value;
    }

    /// <summary>Raised when the run controls end the drive.</summary>
    public event EventHandler? RunEnded;
    /// <summary>Replaces what the run-ended panel shows (text + exit button); a <c>null</c> result shows nothing.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<SNavRunEnded, Control?>? RunEndedContent
    {
        get => runEndedContent;
        // Besides storing the callback, this tells the run controls whether a host callback is
        // present.
        set { runEndedContent = value; RunControls.HasRunEndedContent = value != null; }
    }

    /// <summary>
    /// The speaker factory handed to the run controls. It reuses or creates the speech output,
    /// builds a speaker over the controller, and gives that speaker to Continuous so both speak
    /// through the same instance. It returns null, creating nothing, once the view is disposed or
    /// disposing.
    /// </summary>
    private SNavSpeaker MakeSpeaker()
    {
        if (IsDisposed || Disposing) return null!;
        speech ??= new SNavWindowsSpeech();
        var s = new SNavSpeaker(Controller, speech);
        Continuous.Speaker = s;
        return s;
    }

    /// <summary>Stops on the continuous drive: approaching, the prompt and the arrival.</summary>
    public SNavContinuous Continuous { get; }

    /// <summary>Content for the approach card, per stop; unset, only the title and detail show.</summary>
    public Func<NavStop, Control?>? ApproachContent { get; set; }

    /// <summary>The shell's content for one stop on the arrival sheet; unset, the built-in
    /// done/skip line applies.</summary>
    public Func<NavStop, Control?>? ArrivalContent { get; set; }

    /// <summary>Size and fold state of the arrival sheet.</summary>
    public SNavSheetLayout ArrivalSheet { get; } = new();

    internal Control? ArrivalPanel => sheet;
    internal Control ArrivalBody => sheetBody;
    internal Button ArrivalToggle => sheetToggle;
    internal Button VoiceToggle => mute;
    internal Button CloseButton => close;
    internal Control? RunEndedPanel => ended;
    /// <summary>The bottom card.</summary>
    internal Control BottomCard => card;

    /// <summary>Keeps offline map regions along the route while on; starts once the map is ready.</summary>
    [DefaultValue(false)]
    public bool OfflineCorridor
    {
        get => offlineCorridor;
        set
        {
            // A repeated value returns here, so CorridorChanged is not raised twice.
            if (offlineCorridor == value) return;
            offlineCorridor = value;
            // Turning the corridor on before the map is ready starts nothing here; OnHandleCreated
            // starts it once mapReady is set. Turning it off stops any running corridor.
            if (value && mapReady && !IsDisposed) StartCorridor();
            else if (!value) StopCorridor();
        }
    }

    /// <summary>The offline corridor while <see cref="OfflineCorridor"/> is on.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public SNavOfflineCorridor? Corridor { get; private set; }
    public event EventHandler<SNavOfflineCorridor?>? CorridorChanged;

    /// <summary>
    /// Does nothing when a corridor already runs. Otherwise it builds one over the controller and
    /// the map's offline adapter, attaches it, and announces it.
    /// </summary>
    private void StartCorridor()
    {
        if (Corridor != null) return;
        Corridor = new SNavOfflineCorridor(Controller, new SNavSMapOffline(Map));
        Corridor.Attach();
        CorridorChanged?.Invoke(this, Corridor);
    }

    /// <summary>
    /// Does nothing when no corridor runs, so Dispose can call it unconditionally. Otherwise it
    /// disposes the corridor, clears the property and raises CorridorChanged with null.
    /// </summary>
    private void StopCorridor()
    {
        if (Corridor == null) return;
        Corridor.Dispose();
        Corridor = null;
        CorridorChanged?.Invoke(this, null);
    }

    public SNavView(NavController controller, INavPositionSource positions, SMapOptions mapOptions,
        SNavTexts? texts = null, bool voice = true)
    {
        // All three required arguments throw ArgumentNullException when null, before any part is
        // built.
        Controller = controller ?? throw new ArgumentNullException(nameof(controller));
        this.positions = positions ?? throw new ArgumentNullException(nameof(positions));
        Map = new SMapView(mapOptions ?? throw new ArgumentNullException(nameof(mapOptions)))
        { Dock = DockStyle.Fill };
        Guidance = new SNavGuidance(controller, texts);
        Binding = new SNavMapBinding(new SNavSMapMap(Map), controller);
        // The speech output and the speaker are created together, and only with the voice on.
        SNavSpeaker? initial = null;
        // With the voice off, neither speech nor a speaker exists yet; MakeSpeaker creates them
        // when the voice is turned on later.
        if (voice) { speech = new SNavWindowsSpeech(); initial = new SNavSpeaker(controller, speech); }
        // The run controls receive the initial speaker, which may be null, together with the
        // factory for later ones.
        RunControls = new SNavRunControls(controller, initial, MakeSpeaker, texts);
        // Continuous starts with the same initial speaker; MakeSpeaker replaces it on later voice
        // changes.
        Continuous = new SNavContinuous(controller, null, initial, texts);

        // The fonts of the shell, derived from the control's font.
        bannerDistance.Font = new Font(Font.FontFamily, 16, FontStyle.Bold);
        // Banner, ETA and exit-tag fonts use fixed point sizes, while the stop, offline and title
        // fonts follow the control's own font size.
        bannerText.Font = new Font(Font.FontFamily, 13, FontStyle.Bold);
        eta.Font = new Font(Font.FontFamily, 18, FontStyle.Bold);
        stop.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);
        exitLabel.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
        bannerOffline.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);

        // The stacking: banner / offer / the card / the map between.
        banner.Controls.Add(bannerText);
        // In the order of docking: the lane strip goes to the bottom edge, the toward line sits
        // above it, the offline tag docks right, then the return arrow, distance and exit tag dock
        // left in that order, and the banner text fills what is left.
        banner.Controls.Add(exitLabel);
        banner.Controls.Add(bannerDistance);
        banner.Controls.Add(returnArrow);
        banner.Controls.Add(bannerOffline);
        banner.Controls.Add(toward);
        banner.Controls.Add(laneStrip);
        // Holds Take then Keep, left to right, docked right of the offer text.
        var offerButtons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
        offerButtons.Controls.Add(take);
        offerButtons.Controls.Add(keep);
        offer.Controls.Add(offerText);
        offer.Controls.Add(offerButtons);
        // The offer buttons only forward to the guidance; the redraw follows from its Changed
        // event.
        take.Click += (_, _) => Guidance.Take();
        keep.Click += (_, _) => Guidance.Keep();

        // The ETA sits above the remaining-distance line. Close docks to the right edge first,
        // then mute, then the stop column; the limit badge takes the left edge, and this column
        // fills the rest.
        var cardLine = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        cardLine.Controls.Add(eta);
        cardLine.Controls.Add(left);
        var stopLine = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        stopLine.Controls.Add(stop);
        stopLine.Controls.Add(stopsLeft);
        card.Controls.Add(cardLine);
        card.Controls.Add(limitBadge);
        card.Controls.Add(stopLine);
        card.Controls.Add(mute);
        card.Controls.Add(close);
        mute.Click += (_, _) => RunControls.ToggleVoice();
        close.Click += (_, _) => RunControls.Exit();

        approachTitle.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);
        approachHead.Controls.Add(approachTitle);
        approachHead.Controls.Add(approachToggle);
        // The head docks to the top first, the detail goes below it, and the content slot goes
        // below the detail.
        approach.Controls.Add(approachSlot);
        approach.Controls.Add(approachDetail);
        approach.Controls.Add(approachHead);
        approachToggle.Click += (_, _) => Continuous.ToggleApproach();

        promptText.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);
        // The prompt text fills the panel, and the choice buttons are docked to its right.
        prompt.Controls.Add(promptText);
        prompt.Controls.Add(promptChoices);

        // The grabber of the arrival sheet, on top: the title, the fold button at the right.
        sheetTitle.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);
        // The title fills the handle, and the fold button sits at its right.
        handle.Controls.Add(sheetTitle);
        handle.Controls.Add(sheetToggle);
        // Paints a 40 by 4 grip bar centred near the top; for example, a 300-pixel-wide handle
        // puts the bar at x = 130, y = 3.
        handle.Paint += (_, e) =>
        {
            using var b = new SolidBrush(Color.FromArgb(203, 213, 225));
            e.Graphics.FillRectangle(b, (handle.Width - 40) / 2, 3, 40, 4);
        };
        sheet.Controls.Add(sheetBody);
        sheet.Controls.Add(handle);
        // The sheet is resized only when ToggleFold reports that the fold state changed.
        sheetToggle.Click += (_, _) => { if (ArrivalSheet.ToggleFold()) SizeSheet(); };
        handle.MouseDown += OnHandleDown;
        handle.MouseMove += OnHandleMove;
        // Releasing the button ends any drag and releases the mouse capture taken in OnHandleDown.
        handle.MouseUp += (_, _) => { dragFrom = null; handle.Capture = false; };
        // Double-click folds or unfolds too.
        handle.DoubleClick += (_, _) => { if (ArrivalSheet.ToggleFold()) SizeSheet(); };

        // The last added is docked first: the map fills what the bars leave.
        Controls.Add(Map);
        Controls.Add(sheet);    // at the bottom, above the card while it is up
        Controls.Add(ended);
        Controls.Add(card);
        Controls.Add(alternatives);
        Controls.Add(offer);
        Controls.Add(prompt);
        Controls.Add(approach);
        // Added last, so docked first: the banner takes the top edge, and the approach, prompt,
        // offer and alternatives stack below it. At the bottom the card takes the edge, and the
        // run-ended panel and the sheet stack above it.
        Controls.Add(banner);
        // SheetRoom depends on ClientSize, so any resize refits the sheet.
        Resize += (_, _) => SizeSheet();

        // Events may be raised on any thread; OnUi brings each redraw onto the view's thread or
        // drops it once the view is disposed.
        Guidance.Changed += (_, _) => OnUi(Draw);
        // Each chime plays the system asterisk sound.
        Guidance.Chime += (_, _) => OnUi(() => System.Media.SystemSounds.Asterisk.Play());
        Continuous.Changed += (_, _) => OnUi(DrawContinuous);
        // The run controls repaint the card; their voice and run-ended events bubble up.
        RunControls.Changed += (_, _) => OnUi(Draw);
        RunControls.VoiceChanged += (_, on) => VoiceChanged?.Invoke(this, on);
        RunControls.RunEnded += (_, _) => RunEnded?.Invoke(this, EventArgs.Empty);
        // The first draw runs directly on the constructing thread, so the panels match the
        // guidance before any event arrives.
        Draw();
    }

    internal Control PromptPanel => prompt;
    internal Control PromptChoices => promptChoices;
    internal Control ApproachCard => approach;
    internal Control ApproachSlot => approachSlot;
    internal Control OfflineTag => bannerOffline;
    internal Control LaneStrip => laneStrip;
    /// <summary>The posted speed limit badge on the card.</summary>
    internal SNavLimitBadge LimitBadge => limitBadge;
    /// <summary>The alternative route buttons above the bottom card.</summary>
    internal Control AlternativeButtons => alternatives;
    /// <summary>The view's clock, created with the handle.</summary>
    internal SNavClock? Clock => clock;

    /// <summary>
    /// Client height minus the heights of the bars that are currently visible; the sheet and the
    /// map are not counted. For example, a height of 800 with a 120-high banner and a 90-high card
    /// visible gives 590. The result never goes below 0.
    /// </summary>
    private int SheetRoom
    {
        get
        {
            int used = 0;
            foreach (Control c in new Control[] { banner, approach, prompt, offer, alternatives, card, ended })
                if (c.Visible) used += c.Height;
            return Math.Max(0, ClientSize.Height - used);
        }
    }

    // Sizes the sheet to its layout within the room the other bars leave; folded, only the handle shows.
    private void SizeSheet()
    {
        // A hidden sheet keeps its last height.
        if (!sheet.Visible) return;
        sheet.Height = (int)Math.Round(ArrivalSheet.HeightFor(SheetRoom, handle.Height));
        sheetBody.Visible = !ArrivalSheet.Folded;
        sheetToggle.Text = ArrivalSheet.Folded ? Continuous.Texts.Expand : Continuous.Texts.Collapse;
        // The fold button stays visible while the sheet is folded, even when it is not foldable,
        // so it can still be unfolded.
        sheetToggle.Visible = ArrivalSheet.Foldable || ArrivalSheet.Folded;
    }

    // Dragging the handle resizes the sheet while it peeks.
    private void OnHandleDown(object? _, MouseEventArgs e)
    {
        // Only a left-button press while the sheet peeks starts a drag.
        if (e.Button != MouseButtons.Left || ArrivalSheet.Mode != SNavSheetMode.Peek) return;
        // The point is converted to the view's coordinates because the handle itself moves as the
        // sheet resizes; measuring in its own coordinates would make deltas drift.
        dragFrom = PointToClient(handle.PointToScreen(e.Location)).Y;
        // Capturing the mouse keeps move events arriving while the pointer leaves the handle.
        handle.Capture = true;
    }
    private void OnHandleMove(object? _, MouseEventArgs e)
    {
        if (dragFrom is not int from) return;
        int y = PointToClient(handle.PointToScreen(e.Location)).Y;
        // The reference point moves only when the layout accepts the drag, otherwise later deltas
        // keep counting from the old point. For example, from 500 to 470 passes -30.
        if (ArrivalSheet.Drag(y - from, SheetRoom, handle.Height)) { dragFrom = y; SizeSheet(); }
    }

    /// <summary>
    /// Updates the approach card, the prompt and the arrival sheet from Continuous inside one
    /// layout suspension. Each part is rebuilt only when its stop id or set of ids changes.
    /// </summary>
    private void DrawContinuous()
    {
        var c = Continuous;
        SNavTexts t = c.Texts;
        SuspendLayout();
        approach.Visible = c.ShowApproach;
        // The title, detail and collapse state refresh on every pass, but the slot content changes
        // only when the approached stop changes.
        if (c.ShowApproach && c.Approach is { } q)
        {
            approachTitle.Text = c.ApproachTitle ?? "";
            approachDetail.Text = c.ApproachDetail ?? "";
            approachToggle.Text = c.ApproachCollapsed ? t.Expand : t.Collapse;
            approachDetail.Visible = !c.ApproachCollapsed;
            approachSlot.Visible = !c.ApproachCollapsed;
            if (drawnApproach != q.Stop.Id)
            {
                drawnApproach = q.Stop.Id;
                // A cached entry is reused even when it is null, so the host is asked once per
                // stop.
                if (!approachElements.TryGetValue(q.Stop.Id, out var e))
                {
                    e = ApproachContent?.Invoke(q.Stop);
                    approachElements.Clear();   // only the current stop's element is kept
                    approachElements[q.Stop.Id] = e;
                }
                // The previous element is removed from the slot without being disposed.
                approachSlot.Controls.Clear();
                if (e != null) { e.Dock = DockStyle.Top; approachSlot.Controls.Add(e); }
            }
        }
        else if (c.Approach == null) { drawnApproach = null; approachSlot.Controls.Clear(); approachElements.Clear(); }

        prompt.Visible = c.ShowPrompt;
        // The prompt's text and buttons are rebuilt only when the stop it is about changes, and
        // are cleared when it hides.
        string? leftId = c.ShowPrompt ? c.Left.Stop.Id : null;
        if (leftId != drawnLeft)
        {
            drawnLeft = leftId;
            // The buttons are copied to a list first, because disposing a button also removes it
            // from the collection being enumerated.
            foreach (var b in new List<Control>(promptChoices.Controls.Cast<Control>())) b.Dispose();
            promptChoices.Controls.Clear();
            if (leftId != null)
            {
                promptText.Text = c.PromptText ?? "";
                foreach (var choice in c.Choices)
                {
                    var b = new Button { Text = choice.Label, AutoSize = true };
                    // Each click handler captures its own choice, since C# gives every foreach
                    // iteration a fresh variable.
                    b.Click += (_, _) => c.Choose(choice);
                    promptChoices.Controls.Add(b);
                }
            }
        }

        bool show = c.ShowArrival;
        sheet.Visible = show;
        // Rebuilt only when the set of awaiting stops changes; a host's elements are kept per stop.
        string key = show ? string.Join("|", c.Awaiting.Select(s => s.Id)) : "";
        if (key != drawnArrival)
        {
            drawnArrival = key;
            // The built-in lines are disposed; a host's elements are kept for reuse.
            foreach (var line in sheetBody.Controls.Cast<Control>().Where(x => !arrivalElements.ContainsValue(x)).ToList()) line.Dispose();
            sheetBody.Controls.Clear();
            var keepIds = c.Awaiting.Select(s => s.Id).ToHashSet();
            // Host elements for stops that are no longer awaited are forgotten, so a stop awaited
            // again gets fresh content.
            foreach (var stale in arrivalElements.Keys.Where(k => !keepIds.Contains(k)).ToList()) arrivalElements.Remove(stale);
            // Without host content, one built-in line covers all the awaiting stops together.
            if (show && ArrivalContent is null) sheetBody.Controls.Add(DefaultArrival(c.Awaiting));
            else if (show)
                foreach (var s in c.Awaiting)
                {
                    if (!arrivalElements.TryGetValue(s.Id, out var panel))
                    {
                        // The host is called once per stop while it is awaited; a null result is
                        // cached and shows nothing.
                        panel = ArrivalContent!(s);
                        arrivalElements[s.Id] = panel;   // reused while the stop is awaited
                    }
                    if (panel != null) sheetBody.Controls.Add(panel);
                }
        }
        // Layout is resumed before SizeSheet, so the bar heights that SheetRoom reads are current.
        ResumeLayout(performLayout: true);
        if (show)
        {
            sheetTitle.Text = c.ArrivalTitle ?? "";
            // Unfolds when the sheet first shows.
            if (!sheetShown) ArrivalSheet.Unfold();
            SizeSheet();
        }
        sheetShown = show;
    }

    /// <summary>
    /// Builds the built-in arrival row: the stop labels joined by commas, an order count when there
    /// is one, and Done and Skip buttons that act on the whole place. For example, two stops with 2
    /// and 1 orders append " · " plus Orders(3); with zero orders there is no suffix.
    /// </summary>
    private Control DefaultArrival(IReadOnlyList<NavStop> place)
    {
        var t = Continuous.Texts;
        var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 6, 0, 6) };
        int orders = place.Sum(s => s.OrderIds.Count);
        string text = string.Join(", ", place.Select(Continuous.StopLabel)) + (orders > 0 ? " · " + t.Orders(orders) : "");
        line.Controls.Add(new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 6, 12, 0) });
        var done = new Button { Text = t.Done, AutoSize = true };
        var skip = new Button { Text = t.Skip, AutoSize = true };
        done.Click += (_, _) => Continuous.CompletePlace();
        skip.Click += (_, _) => Continuous.SkipPlace();
        line.Controls.Add(done);
        line.Controls.Add(skip);
        return line;
    }

    /// <summary>
    /// The attached flag keeps this setup to the first handle creation, and design mode skips it.
    /// Fixes are subscribed before the source starts, so the first ones are not missed. An
    /// SMapException leaves mapReady false, so the corridor never starts; other exceptions escape
    /// this async void method.
    /// </summary>
    protected override async void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (attached || DesignMode) return;
        attached = true;
        clock ??= new SNavClock(Controller, motion);
        positions.Fix += OnFix;
        positions.Start();
        try
        {
            await Map.ReadyAsync();
            // A view disposed while the map was loading skips the binding.
            if (!IsDisposed) await Binding.AttachAsync();
            mapReady = true;   // before the corridor: a failure above is not its business
            if (offlineCorridor && !IsDisposed) StartCorridor();
        }
        catch (SMapException) { }
    }

    /// <summary>
    /// A fix may arrive on any thread; the controller is updated on the view's thread.
    /// </summary>
    private void OnFix(object? _, NavFix fix) => OnUi(() => Controller.Update(fix));

    private void OnUi(Action a)
    {
        // Once the view is disposed or disposing, every action is dropped.
        if (IsDisposed || Disposing) return;
        // On the UI thread the action runs inline; from another thread it is posted, and dropped
        // if no handle exists yet. Without a handle InvokeRequired is false on every thread, so
        // the thread is checked then.
        if (!InvokeRequired && (IsHandleCreated || Environment.CurrentManagedThreadId == uiThread)) a();
        else if (IsHandleCreated) BeginInvoke(a);
    }

    /// <summary>
    /// Copies the guidance and run-control state into the banner, offer, bottom card and run-ended
    /// panel. Each optional text that is null both hides its label and empties it.
    /// </summary>
    private void Draw()
    {
        var g = Guidance;
        SNavTexts t = g.Texts;
        SuspendLayout();
        banner.Visible = g.ShowBanner;
        bannerText.Text = g.Banner;
        bannerOffline.Text = g.OfflineText ?? "";
        bannerOffline.Visible = g.OfflineText != null;
        returnArrow.Visible = g.ReturnArrowDeg != null;
        // A null bearing hides the arrow and resets its angle to 0.
        returnArrow.Angle = g.ReturnArrowDeg ?? 0;
        returnArrow.Invalidate();
        exitLabel.Text = g.ExitNumber ?? "";
        exitLabel.Visible = g.ExitNumber != null;
        toward.Text = g.Toward ?? "";
        toward.Visible = g.Toward != null;
        DrawLanes(g.Lanes);
        DrawAlternatives(g);
        bannerDistance.Text = g.BannerDistance ?? "";
        bannerDistance.Visible = g.BannerDistance != null;

        offer.Visible = g.Offer != null;
        offerText.Text = g.OfferText ?? "";
        take.Text = t.Take;
        keep.Text = t.Keep;
        // The badge is rebuilt only when the limit itself changes.
        var badge = g.SpeedLimit;
        // The badge is compared with the one currently shown, so Show runs only on a change.
        if (badge != limitBadge.Badge) limitBadge.Show(badge, t);
        var rc = RunControls;

        // The card shows for a route, for free driving, for a known speed limit, or when the run
        // controls need it on their own.
        card.Visible = g.ShowCard || g.FreeDrive || badge != null || rc.ShowControlsAlone;
        // In free drive, only the ETA line shows, with the free-drive text. When both free drive
        // and the route card are on, the ShowCard line below runs last and its texts win.
        if (g.FreeDrive) { eta.Text = g.FreeDriveText ?? ""; left.Text = stop.Text = stopsLeft.Text = ""; }
        else if (!g.ShowCard) eta.Text = left.Text = stop.Text = stopsLeft.Text = "";
        if (g.ShowCard) { eta.Text = g.EtaText ?? ""; left.Text = g.LeftText ?? ""; stop.Text = g.StopText ?? ""; stopsLeft.Text = g.StopsLeftText; }
        // The voice button takes its label on every pass.
        mute.AccessibleName = mute.Text = rc.VoiceButtonLabel;
        mute.Visible = rc.VoiceButton;
        // The exit button keeps its label; it shows only when the run controls say so.
        close.AccessibleName = close.Text = rc.ExitLabel;
        close.Visible = rc.ShowExit;
        DrawRunEnded(rc);
        ResumeLayout(performLayout: true);
    }

    /// <summary>The run-ended panel's content (a host's one, or the built-in text + button) —
    /// rebuilt when its visibility changes only: the notice does not move while it stands.</summary>
    private void DrawRunEnded(SNavRunControls rc)
    {
        // Hiding the panel clears its children without disposing them. Showing it builds them
        // once, then leaves them untouched until the panel hides again.
        bool show = rc.ShowRunEnded;
        ended.Visible = show;
        if (!show) { if (endedDrawn) ended.Controls.Clear(); endedDrawn = false; return; }
        if (endedDrawn) return;
        endedDrawn = true;
        if (runEndedContent != null)
        {
            // Run is assumed to be set whenever ShowRunEnded is true; a null panel from the host
            // leaves the notice empty.
            var panel = runEndedContent(rc.Run!);
            if (panel != null) { panel.Dock = DockStyle.Top; ended.Controls.Add(panel); }
            return;
        }
        var line = new Label { Text = rc.RunEndedText, Dock = DockStyle.Fill, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        line.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
        var exit = new Button { Text = rc.ExitLabel, AccessibleName = rc.ExitLabel, AutoSize = true, Dock = DockStyle.Right };
        exit.Click += (_, _) => RunControls.Exit();
        ended.Controls.Add(line);
        ended.Controls.Add(exit);
    }

    private void DrawLanes(IReadOnlyList<NavLane>? lanes)
    {
        // For example, arrows 2 and 5 with only the second highlighted give "2-,5+". A null list
        // and an empty list both give "".
        string key = lanes == null ? "" : string.Join(",", lanes.Select(l => (int)l.Arrow + (l.Highlighted ? "+" : "-")));
        if (key == drawnLanes) return;
        drawnLanes = key;
        // Disposing each arrow also removes it from the strip, so no separate Clear is needed.
        foreach (var l in new List<Control>(laneStrip.Controls.Cast<Control>())) l.Dispose();
        laneStrip.Visible = lanes != null;
        if (lanes == null) return;
        foreach (var lane in lanes)
            laneStrip.Controls.Add(new SNavArrow
            {
                Angle = lane.ArrowAngle,
                UTurn = lane.Arrow == NavLaneArrow.Uturn,
                Underline = lane.Highlighted,
                ForeColor = lane.Highlighted ? Color.White : DimLane,
                Margin = new Padding(0, 0, 4, 0),
                Size = new Size(34, 38),
            });
    }

    /// <summary>The alternative routes as buttons above the card, rebuilt when their indexes or labels change.</summary>
    private void DrawAlternatives(SNavGuidance g)
    {
        // Visibility updates on every pass, but the buttons are rebuilt only when the key changes;
        // for example, indexes 1 and 2 labelled X and Y give "1:X,2:Y".
        var alts = g.Alternatives;
        string key = string.Join(",", alts.Select(a => a.Index + ":" + g.AlternativeLabel(a)));
        alternatives.Visible = alts.Count > 0;
        if (key == drawnAlternatives) return;
        drawnAlternatives = key;
        foreach (var b in new List<Control>(alternatives.Controls.Cast<Control>())) b.Dispose();
        foreach (var a in alts)
        {
            var button = new Button { Text = g.AlternativeLabel(a), AutoSize = true };
            button.Click += (_, _) => g.Choose(a);
            alternatives.Controls.Add(button);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The fix feed is unhooked and stopped first, so no new updates start during teardown.
            // The speaker is disposed before the speech output it was built over.
            positions.Fix -= OnFix;
            positions.Stop();
            clock?.Dispose();
            motion?.Dispose();
            StopCorridor();
            Binding.Dispose();
            Continuous.Dispose();
            RunControls.Dispose();
            Speaker?.Dispose();
            speech?.Dispose();
            Guidance.Dispose();
        }
        base.Dispose(disposing);
    }
}
