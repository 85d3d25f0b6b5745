/*
 * Runs the player window's display modes and its pooled "fast" startup path. UpdateCompactLayout
 * shows the toolbar and status line only when the window is large enough and in neither borderless
 * fullscreen nor the maximized window-full mode, and Fit then stretches the native video and
 * connection windows over the screen panel. Full switches fullscreen on and off, saving and
 * restoring bounds, state and TopMost, while a small topmost FullscreenExit overlay gives a way
 * back and shows remaining free time. In standby, a timer drains a queue of manager commands, and
 * an "open" command either reveals this window or starts a second player with streaming arguments.
 * ClipboardOrigin records whether the clipboard still holds text copied inside the remote session,
 * and the cursor-size choice is kept in a small file shared across processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class SelteBexPlayer : Form
{
    static readonly int[] AutoReconnectDelays = { 3, 10, 30, 60 };
    /// <summary>
    /// Parallel to CursorSizePercents: an index chosen in one array is used directly on the other,
    /// so both must keep the same length and order.
    /// </summary>
    static readonly string[] CursorSizeNames = { "작게", "보통", "크게" };
    static readonly int[] CursorSizePercents = { 50, 75, 100 };

    void UpdateCompactLayout() {
        // If the user has restored or minimized a window-full window, window-full ends here so its
        // title hint and member info are put back.
        if (windowFull && !fullscreen && IsHandleCreated && !IsZoomed(Handle) && !IsIconic(Handle)) EndWindowFull();
        // DPI scale relative to 96; at 144 DPI the scale is 1.5, so the toolbar needs a client
        // area of at least 1350×720.
        float scale; using (Graphics graphics = CreateGraphics()) scale = graphics.DpiX / 96f;
        bool compact = !fullscreen && !windowFull && ClientSize.Width >= 900 * scale && ClientSize.Height >= 480 * scale;
        // Returns early when both controls already match, which avoids a layout pass and a Fit on
        // every resize.
        if (bar.Visible == compact && state.Visible == compact) return;
        SuspendLayout();
        bar.Visible = state.Visible = compact;
        ResumeLayout(true);
        // The toolbar's visibility changes the screen panel's size, so the native child windows
        // are resized after the layout.
        Fit();
    }
    /// <summary>
    /// The video and connection windows are native handles, not controls, so they are sized by hand
    /// to the screen panel; a zero handle is skipped.
    /// </summary>
    void Fit() { if (video != IntPtr.Zero) MoveWindow(video, 0, 0, screen.ClientSize.Width, screen.ClientSize.Height, true); if (connectionWindow != IntPtr.Zero) MoveWindow(connectionWindow, 0, 0, screen.ClientSize.Width, screen.ClientSize.Height, true); }
    void Full() {
        SuspendLayout();
        if (fullscreen) {
            fullscreen = false;
            fullscreenTimer.Stop();
            if (exitOverlay != null) exitOverlay.Hide();
            TopMost = previousTopMost;
            FormBorderStyle = FormBorderStyle.Sizable;
            // The window goes to Normal before the saved bounds are applied, and only then is the
            // earlier state (for example Maximized) reapplied, so restoring from maximized still
            // comes back to the normal-size rectangle.
            WindowState = FormWindowState.Normal; Bounds = windowBounds;
            bar.Visible = true;
            state.Visible = true;
            WindowState = previousWindowState;
        }
        else {
            // Window-full is ended first so its title hint is removed before fullscreen saves the
            // window's state.
            if (windowFull) EndWindowFull();
            Rectangle area = Screen.FromControl(this).Bounds;
            previousWindowState = WindowState;
            // When the window is maximized or minimized, RestoreBounds is saved instead of the
            // current bounds, so leaving fullscreen gives back the normal-size rectangle.
            windowBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            previousTopMost = TopMost;
            fullscreen = true;
            bar.Visible = false;
            state.Visible = false;
            // The window is set to Normal before the border is removed and the monitor bounds are
            // applied.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = area;
            TopMost = true;
            // The overlay is created once and reused; its button calls Full only while fullscreen
            // is on, so a late click cannot turn fullscreen back on.
            if (exitOverlay == null) exitOverlay = new FullscreenExit(delegate { if (fullscreen) Full(); });
            fullscreenTimer.Start();
        }
        // The member-info label is shown only in windowed mode; in fullscreen its text goes to the
        // overlay through SetInfo.
        memberInfo.Visible = !fullscreen && memberInfoText.Length > 0;
        if (exitOverlay != null) exitOverlay.SetInfo(memberInfoText);
        ResumeLayout(true);
        UpdateCompactLayout();
        // FocusVideo is queued so it runs after the messages produced by the layout change.
        Fit(); Activate(); BeginInvoke((Action)FocusVideo);
    }
    /// <summary>
    /// Flag for GetAncestor that returns the root owner window.
    /// </summary>
    const uint GA_ROOTOWNER = 3;
    /// <summary>
    /// Shows the overlay only while fullscreen is on and focus is on this window, on the overlay,
    /// or on a window whose root owner is this window. exitOverlay is never null here, because Full
    /// creates it whenever fullscreen turns on.
    /// </summary>
    void UpdateFullscreenExit() {
        if (!fullscreen || closing || WindowState == FormWindowState.Minimized) { if (exitOverlay != null) exitOverlay.Hide(); return; }
        IntPtr foreground = GetForegroundWindow();
        if (foreground != Handle && foreground != exitOverlay.Handle && GetAncestor(foreground, GA_ROOTOWNER) != Handle) {
            exitOverlay.Hide(); return;
        }
        Rectangle bounds = Bounds;
        // Centred across the top edge, 2 px down: a 1920-wide window with a 200-wide overlay puts
        // it at left + 860.
        exitOverlay.Location = new Point(bounds.Left + (bounds.Width - exitOverlay.Width) / 2, bounds.Top + 2);
        // Show(this) makes the player the overlay's owner.
        if (!exitOverlay.Visible) exitOverlay.Show(this);
    }
    static string WindowFullHint { get { return "   ·   " + PortalLocale.T("메뉴 보기: 제목줄 더블클릭"); } }
    void AddWindowFull() {
        windowFullButton = new Button { Text = "창모드 전체화면", AutoSize = true };
        windowFullButton.Click += delegate { WindowFull(); };
        bar.Controls.Add(windowFullButton);
        var tip = new ToolTip();
        tip.SetToolTip(windowFullButton, PortalLocale.T("작업표시줄과 제목줄은 그대로 두고 원격 화면을 창 가득 보여줍니다. 제목줄을 더블클릭하면 메뉴가 다시 보입니다."));
        FormClosed += delegate(object s, FormClosedEventArgs e) { tip.Dispose(); };
    }
    /// <summary>
    /// Leaves fullscreen first (Full toggles it off), then maximizes, so the taskbar and title bar
    /// stay visible while the toolbar hides through UpdateCompactLayout.
    /// </summary>
    void WindowFull() {
        if (closing) return;
        if (fullscreen) Full();
        WindowState = FormWindowState.Maximized;
        windowFull = true;
        memberInfo.Visible = false;
        // The check stops the hint from being added twice when window-full is chosen again.
        if (!Text.EndsWith(WindowFullHint)) Text += WindowFullHint;
        UpdateCompactLayout();
        Fit(); Activate(); BeginInvoke((Action)FocusVideo);
    }
    void EndWindowFull() {
        windowFull = false;
        // Only the last occurrence is cut, so any text placed in front of the title is kept.
        int hint = Text.LastIndexOf(WindowFullHint);
        if (hint >= 0) Text = Text.Substring(0, hint);
        memberInfo.Visible = !fullscreen && memberInfoText.Length > 0;
    }
    /// <summary>
    /// Each time a control is added to the toolbar, the given control moves back to the last child
    /// index, so it stays at the end of the toolbar's flow order.
    /// </summary>
    void FollowFull(Control full) { bar.ControlAdded += delegate(object sender, ControlEventArgs arguments) { if (bar.Controls.Contains(full)) bar.Controls.SetChildIndex(full, bar.Controls.Count - 1); }; }
    /// <summary>
    /// Steps a value down a fixed ladder: 60 gives 30, 30 gives 12, 12 gives 6, and anything at or
    /// below 12 gives 6.
    /// </summary>
    public static int Lower(int current) { return current > 30 ? 30 : current > 12 ? 12 : 6; }
    static string CursorSizeFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelteBex", "cursor-size.txt"); } }
    /// <summary>
    /// Reads the shared percent file and accepts only values in CursorSizePercents ("75" gives
    /// index 1). A missing file, a file that cannot be read, text that is not a number, or an
    /// unknown percent all fall back to the index of CursorSizeDefault.
    /// </summary>
    static int CursorSizeIndex() {
        try {
            int value;
            if (File.Exists(CursorSizeFile) && int.TryParse(File.ReadAllText(CursorSizeFile).Trim(), out value)) {
                int index = Array.IndexOf(CursorSizePercents, value);
                if (index >= 0) return index;
            }
        } catch { }
        return Array.IndexOf(CursorSizePercents, CursorSizeDefault);
    }
    void AddCursorSize() {
        string[] labels = new string[CursorSizeNames.Length];
        for (int item = 0; item < labels.Length; item++) labels[item] = PortalLocale.T(CursorSizeNames[item]);
        AddCombo(bar, "커서", cursorSize, labels, labels[CursorSizeIndex()]);
        cursorSize.SelectedIndexChanged += delegate {
            // syncingCursorSize keeps changes made by SyncCursorSize from being written back; an
            // index of -1 means the selection was cleared.
            if (syncingCursorSize || cursorSize.SelectedIndex < 0) return;
            SaveCursorSize(CursorSizePercents[cursorSize.SelectedIndex]);
            BeginInvoke((Action)FocusVideo);
        };
        // Reads the file again whenever the window is activated, so a size saved by another player
        // process shows up here.
        Activated += delegate { SyncCursorSize(); };
    }
    /// <summary>
    /// Writes to a temp file named with this process's id, then replaces or moves it over the
    /// target, so readers never see a half-written file. Tries five times, 30 ms apart; after the
    /// last failure the temp file is removed and the error goes to the status line.
    /// </summary>
    void SaveCursorSize(int percent) {
        string file = CursorSizeFile;
        string temp = file + "." + Process.GetCurrentProcess().Id + ".tmp";
        for (int attempt = 0; ; attempt++) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(temp, percent.ToString());
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
                break;
            } catch (Exception error) {
                if (attempt < 4) { Thread.Sleep(30); continue; }
                try { File.Delete(temp); } catch { }
                state.Text = PortalLocale.T("커서 크기 저장 실패") + ": " + error.Message;
                break;
            }
        }
    }
    void SyncCursorSize() {
        int value = CursorSizeIndex();
        if (cursorSize.SelectedIndex == value) return;
        syncingCursorSize = true;
        cursorSize.SelectedIndex = value;
        syncingCursorSize = false;
    }
    string FastDirectLabel { get { return QualitySummary(); } }
    /// <summary>
    /// While a standby window is unopened or a child window is not yet revealed, showing it does
    /// not take focus.
    /// </summary>
    protected override bool ShowWithoutActivation {
        get { return (fastStandby && !fastOpened) || (fastChild && !fastRevealed); }
    }
    protected override CreateParams CreateParams {
        get {
            CreateParams value = base.CreateParams;
            // Sets WS_EX_TOOLWINDOW and clears WS_EX_APPWINDOW at creation, so the hidden-phase
            // window stays off the taskbar.
            if ((fastStandby && !fastOpened) || (fastChild && !fastRevealed)) value.ExStyle = (value.ExStyle | 0x00000080) & ~0x00040000;
            return value;
        }
    }
    /// <summary>
    /// Takes the fast-mode flags out of args. A standby started with the show-wait flag counts as
    /// already opened and starts visible; otherwise standby and child windows start fully
    /// transparent.
    /// </summary>
    void FastInitialize() {
        fastStandby = args.Remove("--fast-standby");
        fastChild = args.Remove("--fast-child");
        fastDirect = args.Remove("--fast-direct");
        fastOpened = fastStandby && args.Contains("--seltebex-show-wait");
        if ((fastStandby && !fastOpened) || fastChild) { Opacity = 0; }
        // memberReveal later makes the standby window opaque and puts it back on the taskbar.
        if (fastStandby) memberReveal = delegate { fastOpened = true; Opacity = 1; FastTaskbar(true); };
        if (fastChild) hardClose = true;
    }
    void FastShown() {
        // The taskbar style is changed only after the window is shown, when its handle exists.
        if ((fastStandby && !fastOpened) || fastChild) FastTaskbar(false);
        if (!fastStandby) return;
        // TakeAsync returns a completed task, so each tick takes at most one queued command.
        fastWatch.Tick += async delegate {
            string command = await ManagerCommand.TakeAsync();
            if (command != null) FastCommand(command);
        };
        fastWatch.Tick += FastTimer;
        fastWatch.Start();
    }
    /// <summary>
    /// Accepts "focus", "close", or six fields: "open token fps bitrate resolution auto". For
    /// example, "open T 60 20000 720p 1" uses 60 fps and bitrate 20000, adds --720, and adds
    /// --seltebex-auto.
    /// </summary>
    void FastCommand(string command) {
        if (command == "focus") { FastFocus(); return; }
        if (command == "close") { FastHide(); return; }
        string[] field = command.Split(' ');
        if (field.Length != 6 || field[0] != "open" || !fastStandby) return;
        // A second open while already opened only brings the window forward.
        if (fastOpened) { FastFocus(); return; }
        clipboardToken = field[1];
        ResetClipboardSync();
        fastOpened = true;
        fastOpenedAt = DateTime.UtcNow;
        Opacity = 1;
        FastTaskbar(true);
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        RaisePopup(); FocusVideo();
        state.Text = "저화질 화면 · 고화질 준비 중…";
        Console.WriteLine("FAST_OPEN");
        // In direct mode this window stays the stream, so only the label and audio are updated and
        // no second player starts.
        if (fastDirect) {
            state.Text = FastDirectLabel;
            SyncAudio();
            Console.WriteLine("FAST_DIRECT");
            return;
        }
        var values = new List<string> { "stream", address, "Desktop", "--fps", field[2], "--bitrate", field[3], "--video-codec", "H.264", "--video-decoder", "hardware", "--display-mode", "windowed", "--absolute-mouse", "--no-audio-on-host", "--seltebex-reusable", "--fast-child", "--seltebex-clipboard-token", clipboardToken };
        // Any resolution other than 480p or 720p falls through to --1080.
        if (field[4] == "480p") { values.Add("--resolution"); values.Add("854x480"); }
        else values.Add(field[4] == "720p" ? "--720" : "--1080");
        if (audioPreference != null) { values.Add("--seltebex-audio-file"); values.Add(audioPreference); }
        if (field[5] == "1") values.Add("--seltebex-auto");
        fastHigh = new SelteBexPlayer(values.ToArray());
        // The instance is captured in its own variable, so the close handler below can tell
        // whether it is still the current high-quality window.
        SelteBexPlayer next = fastHigh;
        next.StartPosition = FormStartPosition.Manual;
        next.Bounds = Bounds;
        // The process exits only when the current high-quality window closes; FastHide and
        // FastCleanup clear fastHigh before closing it, so those closes do not end the process.
        next.FormClosed += delegate { if (fastHigh == next) Environment.Exit(0); };
        next.Show();
    }
    void FastHandleCommand(string line) { ManagerCommand.Add(line); }
    static class ManagerCommand {
        /// <summary>
        /// A concurrent queue, so FastHandleCommand may add lines from any thread while the standby
        /// timer takes them out.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentQueue<string> pending = new System.Collections.Concurrent.ConcurrentQueue<string>();
        public static void Add(string line) { pending.Enqueue(line); }
        public static System.Threading.Tasks.Task<string> TakeAsync() { string line; return System.Threading.Tasks.Task.FromResult(pending.TryDequeue(out line) ? line : null); }
    }
    void FastFocus() {
        // Focus goes to the high-quality child once it has revealed itself, and otherwise to this
        // window.
        SelteBexPlayer target = fastHigh != null && fastHigh.fastRevealed ? fastHigh : this;
        if (target.WindowState == FormWindowState.Minimized) target.WindowState = FormWindowState.Normal;
        target.Show(); target.RaisePopup(); target.FocusVideo();
    }
    /// <summary>
    /// fastHiding blocks re-entry while the steps below raise events. Because fastOpened is cleared
    /// first, SyncAudio then mutes the engine, and the clipboard token is dropped so nothing syncs
    /// while idle.
    /// </summary>
    void FastHide() {
        if (fastHiding) return;
        fastHiding = true;
        fastOpened = false;
        if (qualityDialog != null && !qualityDialog.IsDisposed) qualityDialog.Close();
        if (fullscreen) Full();
        if (fastHigh != null) { SelteBexPlayer high = fastHigh; fastHigh = null; high.Close(); }
        Hide();
        SyncAudio();
        clipboardToken = null;
        ResetClipboardSync();
        Console.WriteLine("FAST_IDLE");
        fastHiding = false;
    }
    void FastTaskbar(bool visible) {
        // -20 is GWL_EXSTYLE; the two values swap WS_EX_APPWINDOW and WS_EX_TOOLWINDOW to show or
        // hide the taskbar button.
        int style = GetWindowLong(Handle, -20);
        SetWindowLong(Handle, -20, visible ? (style | 0x00040000) & ~0x00000080 : (style | 0x00000080) & ~0x00040000);
    }
    void FastCleanup() {
        fastWatch.Stop(); fastWatch.Dispose();
        if (fastHigh != null) { SelteBexPlayer high = fastHigh; fastHigh = null; high.Close(); }
    }
    /// <summary>
    /// Revision goes up on every Reset and every remote copy. Confirm only applies when the
    /// caller's captured revision is still current, so a confirmation that lands after a reset or a
    /// newer copy is dropped.
    /// </summary>
    sealed class ClipboardOrigin {
        public int Revision;
        string token; uint sequence; bool known;
        public void Reset() { Revision++; known = false; token = null; }
        public void CopiedInRemote(string current, uint localSequence) { Revision++; token = current; sequence = localSequence; known = true; }
        public void Confirm(string current, uint localSequence, int revision) {
            if (revision != Revision) return;
            token = current; sequence = localSequence; known = true;
        }
        /// <summary>
        /// The clipboard counts as remote-origin only if it was recorded under the same non-empty
        /// token and the clipboard sequence number has not changed since then, meaning nothing else
        /// has written to the clipboard.
        /// </summary>
        public bool IsRemote(string current, uint localSequence) { return known && !string.IsNullOrEmpty(current) && current == token && sequence == localSequence; }
    }
    sealed class PlayerToolbar : FlowLayoutPanel {
        public PlayerToolbar() {
            DoubleBuffered = true;
            BackColor = PortalBrand.Background;
        }
        protected override CreateParams CreateParams {
            // WS_EX_COMPOSITED double-buffers the toolbar together with its child controls.
            get { CreateParams value = base.CreateParams; value.ExStyle |= 0x02000000; return value; }
        }
    }
    sealed partial class FullscreenExit : Form {
        readonly Label clock;
        readonly Button close;
        /// <summary>
        /// Shows a trailing h:mm or hh:mm from the info text: "... 1:05" gives "무료 1:05", and text
        /// with no time gives the checking label. Empty info leaves the label as it is, and the
        /// width is resized to the button plus the measured text plus 20.
        /// </summary>
        public void SetInfo(string info) {
            if (String.IsNullOrEmpty(info)) return;
            Match match = Regex.Match(info, @"(\d{1,2}:\d{2})$");
            string text = match.Success ? "무료 " + match.Value : "시간 확인 중";
            if (clock.Text == text) return;
            clock.Text = text; clock.Visible = true;
            ClientSize = new Size(close.Width + TextRenderer.MeasureText(text, clock.Font).Width + 20, ClientSize.Height);
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams {
            // WS_EX_TOOLWINDOW keeps the overlay off the taskbar and Alt+Tab.
            get { CreateParams value = base.CreateParams; value.ExStyle |= 0x00000080; return value; }
        }
        public FullscreenExit(Action leave) {
            clock = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Visible = false, AccessibleName = PortalLocale.T("오늘 남은 무료 이용 시간"), Font = new Font("맑은 고딕", 9F) };
            close = new Button { Text = "창 모드 ×", AccessibleName = PortalLocale.T("전체화면 닫기 · 창 모드로 돌아가기"), Dock = DockStyle.Right, Width = 80, Font = new Font("맑은 고딕", 9F), Padding = Padding.Empty, Margin = Padding.Empty, TabStop = false };
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(80, 24); BackColor = PortalBrand.Surface;
            Controls.Add(clock); Controls.Add(close);
            PortalLocale.Attach(this); PortalBrand.Theme(this);
            clock.ForeColor = PortalBrand.Accent;
            var tip = new ToolTip(); tip.SetToolTip(close, PortalLocale.T("전체화면 닫기 (F11) · 원격 연결은 유지됩니다.")); tip.SetToolTip(clock, PortalLocale.T("오늘 남은 무료 시간 · 한국 시간 자정에 초기화됩니다."));
            FormClosed += delegate { tip.Dispose(); }; close.Click += delegate { leave(); };
        }
    }
}
