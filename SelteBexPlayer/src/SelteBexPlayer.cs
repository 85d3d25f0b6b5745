/*
 * Turns the streaming engine's log lines into short diagnostic tokens. These are appended to a
 * per-process log file under LocalApplicationData, and selected milestones are echoed on standard
 * output as SELTEBEX_ lines. Commands prefixed "member-" are accepted from the controlling side
 * and marshalled onto the UI thread, where they drive the waiting popup, the window title and the
 * scheduled-end state. The scheduled-end countdown is kept against a Stopwatch, so it follows
 * elapsed time rather than the wall clock. Requests go back out as Base64 of UTF-8 JSON, and the
 * reply arrives in the same encoding through MemberCommand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Windows.Forms;

internal partial class SelteBexPlayer : Form
    {
        private const string AutoReconnectText = "영상 통신이 끊겨 다시 연결하는 중입니다…";
        private const int CursorSizeDefault = 75;
        /// <summary>
        /// Serialises the stagesSent set and the creation of, and appends to, diagnosticFile, so
        /// Stage and EngineDiagnostic agree on which stages were already reported.
        /// </summary>
        private readonly object diagnosticLock = new object();
        /// <summary>
        /// Stays null until the first diagnostic is written; EngineDiagnostic then fixes the path
        /// for the rest of the process.
        /// </summary>
        private string diagnosticFile;
        private bool hadVideo;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first plain SELTEBEX_ENET sample always passes the
        /// five-second throttle.
        /// </summary>
        private DateTime lastControlDiagnostic;
        /// <summary>
        /// Stage names already announced; Stage prints a name only when adding it here succeeds,
        /// and ResetStages empties the set so every stage can be reported again.
        /// </summary>
        private readonly HashSet<string> stagesSent = new HashSet<string>();
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);
        private bool memberDeferred;
        private bool memberWindowWanted;
        private bool gpExitChoice;
        private bool gpClosePending;
        private Action memberReveal;
        private string memberStage;
        /// <summary>
        /// Supplies the elapsed whole seconds that MemberProgress appends to the current stage
        /// text.
        /// </summary>
        private readonly Stopwatch memberClock = new Stopwatch();
        /// <summary>
        /// Ticks once per second; MemberShow starts it and MemberOpen stops it.
        /// </summary>
        private readonly Timer memberProgressTimer = new Timer { Interval = 1000 };
        private readonly Label memberInfo = new Label { Dock = DockStyle.Top, Visible = false };
        private string memberInfoText = "";
        /// <summary>
        /// While true, MemberProgress keeps drawing the waiting text even after a video window
        /// handle exists.
        /// </summary>
        private bool memberWaitingVisible;

        /// <summary>
        /// Maps one video or render log line to a short token, or returns null; checks run in a
        /// fixed order and the first match wins. Empty lines and lines over 4096 characters are
        /// rejected before any regex runs. For example, "SELTEBEX_RENDER_WINDOW width=1920
        /// height=1080" becomes "render-window width=1920 height=1080".
        /// </summary>
        private static string RenderDiagnostic(string line) {
            if (String.IsNullOrEmpty(line) || line.Length > 4096) { return null; }
            Match dimensions = Regex.Match(line, @"SELTEBEX_RENDER_WINDOW width=([0-9]{1,5}) height=([0-9]{1,5})");
            if (dimensions.Success) { return "render-window width=" + dimensions.Groups[1].Value + " height=" + dimensions.Groups[2].Value; }
            // Group 1 is the failing API and group 2 an optional eight-digit hex code after
            // "failed:". The argument list may hold at most 80 characters without a closing
            // parenthesis. "SDL_CreateRenderer() failed" yields "video-error SDL_CreateRenderer"
            // with no code part, because group 2 did not match.
            Match codeAndApi = Regex.Match(line, @"\b(D3D11CreateDevice|SDL_DXGIGetOutputInfo|SDL_CreateRenderer|SDL_GetWindowWMInfo|CreateDXGIFactory|avcodec_receive_frame|avcodec_send_packet|IDXGI[A-Za-z0-9]+::[A-Za-z0-9]+|ID3D11[A-Za-z0-9]+::[A-Za-z0-9]+)\([^)]{0,80}\) failed(?::\s*(?:0x)?([a-fA-F0-9]{8})\b)?");
            if (codeAndApi.Success) { return "video-error " + codeAndApi.Groups[1].Value + (codeAndApi.Groups[2].Success ? " code=" + codeAndApi.Groups[2].Value : ""); }
            // Plain substring table: the whole line is replaced by the fixed token of the first
            // entry, in array order, that it contains, so numbers or details in the line are
            // dropped.
            string[][] renderEvents = new string[][] {
                new string[]{"Unable to allocate video decoder context", "decoder-allocate-failed"},
                new string[]{"Unable to open decoder for format", "decoder-open-failed"},
                new string[]{"Test decode failed (avcodec_send_packet)", "decoder-probe-send-failed"},
                new string[]{"Test decode failed (avcodec_receive_frame)", "decoder-probe-receive-failed"},
                new string[]{"Test decode failed (testRenderFrame)", "renderer-probe-failed"},
                new string[]{"Decoder failed to initialize after successful test", "decoder-init-failed"},
                new string[]{"Failed to create decoder thread", "decoder-thread-failed"},
                new string[]{"Unable to find working decoder", "decoder-not-found"},
                new string[]{"Resetting decoder due to consistent failure", "decoder-reset"},
                new string[]{"Failed to recreate decoder after reset", "decoder-reset-failed"},
                new string[]{"Recreating renderer for window event", "renderer-window-reset"},
                new string[]{"Recreating renderer by internal request", "renderer-internal-reset"},
                new string[]{"No renderer can handle output from decoder", "renderer-unavailable"},
                new string[]{"Global video stats", "video-global-stats"},
                new string[]{"Video stream is", "video-stream-state"},
                new string[]{"FFmpeg-based video decoder chosen", "decoder-chosen"},
                new string[]{"Unable to load FFmpeg decoder", "decoder-load-failed"}
            };
            foreach (string[] renderEvent in renderEvents) { if (line.Contains(renderEvent[0])) { return renderEvent[1]; } }
            // The optional "Renderer" suffix lets "Using D3D11VARenderer" and "Chose DXVA2" both
            // report just the back-end name, as in "renderer-select DXVA2".
            Match selected = Regex.Match(line, @"\b(?:Using|Chose|Trying) (D3D11VA|DXVA2|Sdl|EGL|PlVk|Cuda)(?:Renderer)?\b");
            if (selected.Success) { return "renderer-select " + selected.Groups[1].Value; }
            Match sdlBackend = Regex.Match(line, @"SDL renderer backend: (direct3d11|direct3d|opengl|software)\b");
            if (sdlBackend.Success) { return "renderer-backend " + sdlBackend.Groups[1].Value; }
            // Anchored at the start of the line. Value and unit are joined without a space, so
            // "Decoding frame rate: 59.94 FPS" becomes "video-stat Decoding frame rate=59.94FPS".
            // A missing unit leaves group 3 empty, and nothing is added.
            Match stats = Regex.Match(line, @"^(Incoming frame rate from network|Decoding frame rate|Rendering frame rate|Frames dropped by your network connection|Frames dropped due to network jitter|Average decoding time|Average frame queue delay|Average rendering time \(including monitor V-sync latency\)):\s*([0-9.]+)(?:\s*(FPS|ms|%))?");
            return !stats.Success ? null : "video-stat " + stats.Groups[1].Value + "=" + stats.Groups[2].Value + stats.Groups[3].Value;
        }
        private void ResetStages() { lock (diagnosticLock) { stagesSent.Clear(); } }
        /// <summary>
        /// Records the name under the lock and prints "SELTEBEX_STAGE:" plus the name only on first
        /// insertion; the return value tells callers whether this was that first time. The console
        /// write happens outside the lock.
        /// </summary>
        private bool Stage(string name) {
            bool added;
            lock (diagnosticLock) { added = stagesSent.Add(name); }
            if (added) { Console.WriteLine("SELTEBEX_STAGE:" + name); }
            return added;
        }
        /// <summary>
        /// Classifies one engine output line through a first-match chain and falls back to
        /// RenderDiagnostic. Unrecognised lines are dropped, and frequent control samples are
        /// filtered. What remains is appended with a UTC timestamp to the per-process diagnostic
        /// file.
        /// </summary>
        private void EngineDiagnostic(string line) {
            if (String.IsNullOrEmpty(line)) { return; }
            string sanitized = null;
            // Computed up front but used only in its own branch. It needs at least one key=number
            // pair, and only the matched part is kept, so trailing text after the pairs never
            // reaches the log.
            Match enetEvent = Regex.Match(line, @"SELTEBEX_ENET(?:_TIMEOUT|_QOS|_PING|_ACK|_SENDERROR)?(?: [A-Za-z]+=[0-9]+)+");
            Match startup = Regex.Match(line, @"SELTEBEX_STARTUP (host-seek|host-found|session-create|session-ready)");
            // The stage is recorded under the bare name, such as "host-found", while the log line
            // reads "startup-host-found". Auto-reconnect lines are the only ones kept verbatim.
            if (startup.Success) { sanitized = "startup-" + startup.Groups[1].Value; Stage(startup.Groups[1].Value); }
            else if (line.StartsWith("SELTEBEX_AUTO_RECONNECT")) { sanitized = line; }
            else if (enetEvent.Success) { sanitized = enetEvent.Value; if (line.Contains("SELTEBEX_ENET_QOS")) { Stage("control-connected"); } }
            else if (line.Contains("SELTEBEX_ENGINE_PREPARED")) { sanitized = "engine-prepared"; Console.WriteLine("SELTEBEX_ENGINE_PREPARED"); }
            else if (line.Contains("Received first video packet")) { sanitized = "video-first"; }
            else if (line.IndexOf("unexpected disconnect", StringComparison.OrdinalIgnoreCase) >= 0) { sanitized = "control-disconnect"; }
            else if (line.IndexOf("Connection terminated", StringComparison.OrdinalIgnoreCase) >= 0) { sanitized = "connection-terminated"; }
            else if (line.IndexOf("Failed to send ENet", StringComparison.OrdinalIgnoreCase) >= 0) { sanitized = "control-send-failed"; }
            else if (line.IndexOf("Loss Stats", StringComparison.OrdinalIgnoreCase) >= 0) { sanitized = "loss-stats"; }
            else if (line.Contains("Executing request")) {
                // Picks a stage from the request path; any other request leaves stageName null and
                // nothing is logged.
                string stageName = line.Contains("/launch?") ? "app-launch-request" : line.Contains("/resume?") ? "app-resume-request" : line.Contains("/serverinfo?") ? "serverinfo-request" : line.Contains("/applist?") ? "applist-request" : null;
                // Because Stage succeeds only once per name, repeated requests of the same kind
                // are logged just the first time until ResetStages.
                if (stageName != null && Stage(stageName)) { sanitized = "stage-" + stageName; }
            }
            else if (line.Contains("Launch response")) { if (Stage("app-response")) { sanitized = "stage-app-response"; } }
            else if (line.Contains("Starting RTSP handshake")) { if (Stage("rtsp-start")) { sanitized = "stage-rtsp-start"; } }
            else if (line.Contains("Starting control stream")) { if (Stage("control-start")) { sanitized = "stage-control-start"; } }
            else if (line.Contains("has not been paired") || line.Contains("페어링되지 않았습니다")) { sanitized = "engine-unpaired"; if (Stage("engine-unpaired")) { Console.WriteLine("SELTEBEX_ENGINE_UNPAIRED"); } }
            else if (line.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0) { sanitized = "timeout"; }
            // Only lines none of the engine patterns recognised reach the renderer and decoder
            // patterns.
            if (sanitized == null) { sanitized = RenderDiagnostic(line); }
            if (sanitized == null) { return; }
            // PING/ACK repeats very often; keep one sanitized sample and everything meaningful.
            if (sanitized.StartsWith("SELTEBEX_ENET_ACK") || sanitized.StartsWith("SELTEBEX_ENET_PING")) { return; }
            // Only the base "SELTEBEX_ENET " form, followed by a space, is throttled. The _QOS,
            // _TIMEOUT and _SENDERROR variants start with an underscore and are always written.
            if (sanitized.StartsWith("SELTEBEX_ENET ")) {
                DateTime nowSample = DateTime.UtcNow;
                // At most one sample per five seconds: samples at 0 s, 3 s and 6 s write the
                // first, drop the second (3 < 5) and write the third.
                if ((nowSample - lastControlDiagnostic).TotalSeconds < 5) { return; }
                lastControlDiagnostic = nowSample;
            }
            // Any I/O or path failure is swallowed by the empty catch, so diagnostics never
            // interrupt the caller.
            try {
                lock (diagnosticLock) {
                    // The file name carries the UTC start time and the process id, so separate
                    // player processes write separate files.
                    if (diagnosticFile == null) {
                        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelteBex", "Diagnostics");
                        Directory.CreateDirectory(directory);
                        diagnosticFile = Path.Combine(directory, "player-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Process.GetCurrentProcess().Id + ".log");
                    }
                    // The size check runs before each append, so writing stops once the file
                    // reaches 262144 bytes (256 KiB); the last line may push it slightly past
                    // that. Each line starts with the round-trip ("o") UTC timestamp.
                    if (!File.Exists(diagnosticFile) || new FileInfo(diagnosticFile).Length < 262144) { File.AppendAllText(diagnosticFile, DateTime.UtcNow.ToString("o") + " " + sanitized + Environment.NewLine); }
                }
            }
            catch { }
        }

        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int id, KeyboardHook callback, IntPtr module, uint thread);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attrs, string name);
        [DllImport("kernel32.dll")]
        private static extern bool SetInformationJobObject(IntPtr job, int type, IntPtr info, uint length);
        [DllImport("kernel32.dll")]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr h, int n);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr h, int n, int value);
        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr h, int x, int y, int w, int height, bool repaint);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr h, string text);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumProc p, IntPtr data);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int command);
        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr h, uint flags);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint first, uint second, bool attach);
        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr window);
        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();
        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr module, WindowEvent callback, uint process, uint thread, uint flags);
        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int attribute, ref int value, int size);
        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();
        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr h, IntPtr rect, IntPtr region, uint flags);

        /// <summary>
        /// Redraws the waiting text from memberStage and memberClock, but only in deferred member
        /// mode and while not closing. Once a video window exists it stays silent unless the popup
        /// was explicitly shown as waiting. The same text goes to the status label and the centred
        /// progress label.
        /// </summary>
        private void MemberProgress() {
            if (!memberDeferred || closing) { return; }
            if (video != IntPtr.Zero && !memberWaitingVisible) { return; }
            // The cast truncates, so 12.9 elapsed seconds shows as 12.
            string seconds = "경과 " + (int)memberClock.Elapsed.TotalSeconds + "초";
            state.Text = memberStage + " · " + seconds;
            progress.Text = "누리온 PC에 연결 중…\n\n" + memberStage + "\n" + seconds;
            progress.Visible = true;
            progress.BringToFront();
        }
        /// <summary>
        /// Keeps the info for later use, hides the label in fullscreen and in window-full mode, and
        /// rebuilds the title. The title uses the SELTEBEX_PLAYER_LABEL environment variable, or
        /// "PC" when it is unset, and adds WindowFullHint in window-full mode. The text is also
        /// forwarded to the fullscreen exit overlay when one exists.
        /// </summary>
        private void SetMemberInfo(string info) {
            memberInfoText = info;
            memberInfo.Text = info;
            memberInfo.Visible = !fullscreen && !windowFull;
            this.Text = "누리온 · " + (Environment.GetEnvironmentVariable("SELTEBEX_PLAYER_LABEL") ?? "PC") + " · " + info + (windowFull ? WindowFullHint : "");
            if (exitOverlay != null) { exitOverlay.SetInfo(info); }
        }
        /// <summary>
        /// Shows the popup in its waiting state. It does nothing when closing or when
        /// WorkshopStandbyAllowed refuses. Setting memberWaitingVisible lets the progress text keep
        /// updating even if video already arrived; the timer then refreshes it each second, and
        /// SELTEBEX_SHELL_SHOWN reports the change.
        /// </summary>
        private void MemberShow() {
            if (closing || !WorkshopStandbyAllowed()) { return; }
            memberWindowWanted = true;
            memberWaitingVisible = true;
            MemberProgress();
            memberProgressTimer.Start();
            RaisePopup();
            InstallCloseKey();
            Console.WriteLine("SELTEBEX_SHELL_SHOWN");
        }
        /// <summary>
        /// Reveals the session to the user. From hidden standby it falls back to MemberShow while
        /// waitingReady is still set; otherwise it tries ActivateStandby. It then drops the waiting
        /// state, hides the progress label if video exists, runs memberReveal, raises and focuses
        /// the video, and prints SELTEBEX_SHELL_OPEN.
        /// </summary>
        private void MemberOpen() {
            if (closing) { return; }
            memberWindowWanted = true;
            if (standbyHidden) {
                if (waitingReady) { MemberShow(); return; }
                memberWaitingVisible = false;
                memberProgressTimer.Stop();
                if (video != IntPtr.Zero) { progress.Visible = false; }
                ActivateStandby();
                // ActivateStandby is expected to clear standbyHidden; if it is still set, the
                // reveal steps below are skipped.
                if (standbyHidden) { return; }
            }
            memberWaitingVisible = false;
            // The progress timer is stopped here only when WorkshopStandbyAllowed is true.
            if (WorkshopStandbyAllowed()) { memberProgressTimer.Stop(); }
            if (video != IntPtr.Zero) { progress.Visible = false; }
            if (memberReveal != null) { memberReveal(); }
            RaisePopup();
            FocusVideo();
            Console.WriteLine("SELTEBEX_SHELL_OPEN");
        }
        /// <summary>
        /// Accepts only lines starting with "member-", and only in deferred member mode; any other
        /// line returns false so the caller can handle it. The actual work is queued with
        /// BeginInvoke, so it runs later on the UI thread, after this method has already returned
        /// true.
        /// </summary>
        private bool MemberCommand(string line) {
            if (!memberDeferred || !line.StartsWith("member-")) { return false; }
            // BeginInvoke needs the form's window handle to exist; the lambda captures line and is
            // dispatched by exact match or prefix, in the order written.
            BeginInvoke((Action)(() => {
                if (line == "member-close") { Close(); }
                else if (line == "member-show") { MemberShow(); }
                else if (line == "show") { MemberOpen(); }
                else if (line == "hide") {
                    InstallCloseKey();
                    if (!standbyHidden) { ReturnToStandby(); }
                }
                else if (line.StartsWith("member-info:")) { SetMemberInfo(line.Substring("member-info:".Length)); }
                else if (line == "member-schedule-status") { RefreshEndSchedule(); }
                else if (line.StartsWith("member-schedule:")) {
                    // The payload is Base64 of UTF-8 JSON. A bad Base64 string, bad JSON, or an
                    // exception inside ReceiveEndSchedule all end in the same fixed error message.
                    try { ReceiveEndSchedule(Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring("member-schedule:".Length)))); }
                    catch { EndScheduleError("예약 정보를 해석하지 못했습니다."); }
                }
                else if (line.StartsWith("member-schedule-error:")) { EndScheduleError(line.Substring("member-schedule-error:".Length)); }
                else if (line.StartsWith("member-progress:")) {
                    // Stores the new stage first, so both the immediate redraw and later timer
                    // redraws show it.
                    memberStage = line.Substring("member-progress:".Length);
                    MemberProgress();
                }
                else if (line.StartsWith("member-running:")) { state.Text = line.Substring("member-running:".Length); }
                else { HandleMemberLine(line); }
            }));
            // Unmatched "member-" lines fall through to HandleMemberLine, so every such line
            // counts as consumed.
            return true;
        }
        private List<string> args;
        private Process engine;
        private IntPtr video;
        private Panel screen = new Panel();
        private Label state = new Label();
        private FlowLayoutPanel bar = new PlayerToolbar();
        private ComboBox fps = new ComboBox(), resolution = new ComboBox(), rate = new ComboBox();
        private CheckBox auto = new CheckBox();
        private Timer windowTimer = new Timer(), networkTimer = new Timer(), fullscreenTimer = new Timer();
        private bool closing, restarting, probing;
        private int bad, good;
        private double baseline;
        private DateTime lastChange;
        private string address;
        private bool standbyHidden, standbyActivated;
        private string standbyEvent;
        private int standbyEnding;
        private int autoReconnects;
        private DateTime autoReconnectAt;
        private DateTime videoSince;
        private bool windowFull;
        private Button windowFullButton;
        private readonly ComboBox cursorSize = new ComboBox();
        private bool syncingCursorSize;
        private bool fastStandby;
        private bool fastChild;
        private bool fastOpened;
        private bool fastRevealed;
        private bool fastSwitching;
        private bool fastHiding;
        private bool fastDirect;
        private readonly Label fastQualityLabel = new Label { AutoSize = true };
        private SelteBexPlayer fastHigh;
        private readonly Timer fastWatch = new Timer { Interval = 100 };
        private DateTime fastVideoAt;
        private DateTime fastOpenedAt;

        private bool reportedVideo;
        private string reuseFile;
        private bool reusable, parking, parked, hardClose, configurationChanged;
        private DateTime parkSince;

        private DateTime connectionRequestedAt;
        private readonly Timer idleExitTimer = new Timer { Interval = 30000 };
        private readonly Timer audioTimer = new Timer { Interval = 1000 };
        private string audioPreference;
        private readonly CheckBox sound = new CheckBox();
        private bool syncingSound;
        private bool soundEnabled;
        private readonly Timer clipboardTimer = new Timer { Interval = 1000 };
        private string clipboardToken;
        private string lastRemoteClipboard;
        private bool clipboardBusy;
        private DateTime lastActive;
        private uint clipboardSequence;
        private bool clipboardInitialized;
        private bool pasteKeyDown;
        private bool pastePending;
        private DateTime copyPendingUntil;
        private readonly ClipboardOrigin clipboardOrigin = new ClipboardOrigin();
        private bool clipboardWriting;
        /// <summary>
        /// Has the delegate type passed to SetWindowsHookEx. A native hook holds no managed
        /// reference, so the delegate must stay reachable from a field like this while the hook is
        /// installed, or the garbage collector may reclaim it.
        /// </summary>
        private KeyboardHook keyboardCallback;
        /// <summary>
        /// Starts as IntPtr.Zero, meaning no hook handle is held.
        /// </summary>
        private IntPtr keyboardHook = IntPtr.Zero;
        private bool closeKeyDown;
        private IntPtr job;
        private bool popupChromeReady;
        private string seltebexOwner, seltebexUser, seltebexNick, wechatServerUrl, wechatAuthenticationToken, wechatReconnectToken;
        private Form adminPanel;
        private Button restore;

        /// <summary>
        /// Applies a schedule status received from the controller. Missing "rental" or
        /// "scheduledEndSupported" keys count as false. A null or absent "scheduledEnd" clears the
        /// id and the ending flag but leaves the deadline and time fields as they were. The dialog
        /// error text is cleared, and the view is refreshed.
        /// </summary>
        private void ReceiveEndSchedule(string payload) {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var data = serializer.Deserialize<Dictionary<string, object>>(payload);
            endScheduleRental = data.ContainsKey("rental") && Convert.ToBoolean(data["rental"]);
            endScheduleSupported = data.ContainsKey("scheduledEndSupported") && Convert.ToBoolean(data["scheduledEndSupported"]);
            object scheduleValue;
            if (data.TryGetValue("scheduledEnd", out scheduleValue) && scheduleValue != null) {
                // A scheduledEnd that is not a JSON object leaves schedule null and the next line
                // throws; when called from MemberCommand that ends in the parse-error message.
                var schedule = scheduleValue as Dictionary<string, object>;
                endScheduleId = Convert.ToString(schedule["id"]);
                // "at" is milliseconds since the Unix epoch in UTC; it is only used for display,
                // after ToLocalTime.
                endScheduleAt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(schedule["at"]));
                long remaining = Math.Max(0L, Convert.ToInt64(schedule["remainingMs"]));
                // The deadline is stored in endScheduleClock milliseconds: with remainingMs 90000
                // while the clock reads 5000, the deadline is 95000. Negative remainders are
                // clamped to 0 first.
                endScheduleDeadline = endScheduleClock.ElapsedMilliseconds + remaining;
                endScheduleEnding = schedule.ContainsKey("ending") && Convert.ToBoolean(schedule["ending"]);
            } else {
                endScheduleId = null;
                endScheduleEnding = false;
            }
            // Only an acknowledged reply ends the busy state set by RequestEndSchedule; an
            // unacknowledged status leaves the controls disabled.
            if (data.ContainsKey("ack") && Convert.ToBoolean(data["ack"])) { endScheduleBusy = false; }
            if (endScheduleError != null && !endScheduleError.IsDisposed) { endScheduleError.Text = ""; }
            RefreshEndSchedule();
        }
        /// <summary>
        /// Clears busy so the user can try again. The translated message appears in the dialog when
        /// it is open, or in the status label otherwise.
        /// </summary>
        private void EndScheduleError(string message) {
            endScheduleBusy = false;
            if (endScheduleError != null && !endScheduleError.IsDisposed) { endScheduleError.Text = PortalLocale.T(message); }
            else { state.Text = PortalLocale.T(message); }
            RefreshEndSchedule();
        }
        /// <summary>
        /// Builds the countdown text, rounding remaining time up to whole seconds with (ms + 999) /
        /// 1000, so 1 ms shows as 1 second. For example, 3661000 ms gives 3661 s and "01:01:01".
        /// Hours are not wrapped, so seven days shows 168 hours.
        /// </summary>
        private string EndScheduleText() {
            if (endScheduleId == null) { return PortalLocale.T(endScheduleSupported ? "설정된 예약 종료가 없습니다." : "예약 기능을 확인하고 있습니다…"); }
            long remainingMs = Math.Max(0L, endScheduleDeadline - endScheduleClock.ElapsedMilliseconds);
            long seconds = (remainingMs + 999L) / 1000L;
            // A zero countdown is shown as "being processed" rather than 00:00:00, as is a
            // server-reported ending.
            if (endScheduleEnding || seconds == 0L) { return PortalLocale.T("예약 종료를 처리하고 있습니다…"); }
            return PortalLocale.T("종료 예정") + " · " + endScheduleAt.ToLocalTime().ToString("MM-dd HH:mm")
                + "\n" + PortalLocale.T("남은 시간") + " " + (seconds / 3600).ToString("00") + ":" + ((seconds % 3600) / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }
        /// <summary>
        /// Acts only in member mode. The end button's label is always updated, but the dialog's
        /// controls are touched only while the dialog is open.
        /// </summary>
        private void RefreshEndSchedule() {
            if (!memberDeferred) { return; }
            endButton.Text = PortalLocale.T(endScheduleId == null ? "예약 종료" : "예약 종료 · 설정됨");
            if (endScheduleDialog == null || endScheduleDialog.IsDisposed) { return; }
            endScheduleStatus.Text = EndScheduleText();
            // Editing is allowed when the feature is supported, no request is pending, no end is
            // being processed, and either nothing is scheduled or the deadline is still ahead.
            // Cancel also needs an existing schedule.
            bool active = endScheduleSupported && !endScheduleBusy && !endScheduleEnding
                && (endScheduleId == null || endScheduleDeadline > endScheduleClock.ElapsedMilliseconds);
            endScheduleSave.Enabled = active;
            endScheduleCancel.Enabled = active && endScheduleId != null;
            endHours.Enabled = endMinutes.Enabled = active;
        }
        /// <summary>
        /// Sends a set or cancel request to the controller. It does nothing while a request is
        /// pending or when scheduling is unsupported. Busy stays set until ReceiveEndSchedule sees
        /// an ack or EndScheduleError runs.
        /// </summary>
        private void RequestEndSchedule(bool cancel) {
            if (endScheduleBusy || !endScheduleSupported) { return; }
            // For example, 2 hours and 30 minutes gives 150; the value is sent even for a cancel,
            // where it is not range-checked.
            int totalMinutes = (int)endHours.Value * 60 + (int)endMinutes.Value;
            // 10080 minutes is 7 × 24 × 60, the seven-day upper bound.
            if (!cancel && (totalMinutes < 1 || totalMinutes > 10080)) {
                EndScheduleError("예약 시간은 1분부터 7일까지 설정할 수 있습니다.");
                return;
            }
            endScheduleBusy = true;
            endScheduleError.Text = PortalLocale.T("서버에 저장하고 있습니다…");
            RefreshEndSchedule();
            var request = new Dictionary<string, object>() {
                { "operation", cancel ? "cancel" : "set" },
                { "minutes", totalMinutes },
                { "expectedId", endScheduleId }
            };
            string encoded = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(request);
            // Base64 keeps the JSON on a single SELTEBEX_SCHEDULE output line whatever characters
            // it contains.
            Console.WriteLine("SELTEBEX_SCHEDULE:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(encoded)));
        }
        /// <summary>
        /// Reuses an open dialog instead of creating a second one. A new dialog first asks the
        /// controller for fresh status through SELTEBEX_SCHEDULE_STATUS, then is shown as owned by
        /// this form.
        /// </summary>
        private void ShowEndSchedule() {
            if (endScheduleDialog != null && !endScheduleDialog.IsDisposed) { endScheduleDialog.Activate(); return; }
            Form dialog = CreateEndScheduleDialog();
            Console.WriteLine("SELTEBEX_SCHEDULE_STATUS");
            dialog.Show(this);
        }
        private FullscreenExit exitOverlay;
        private bool fullscreen, previousTopMost;
        private Rectangle windowBounds;
        private FormWindowState previousWindowState;
        private IntPtr eventHook;
        /// <summary>
        /// Has the callback delegate type used by SetWinEventHook, which must likewise stay
        /// reachable while the event hook is installed.
        /// </summary>
        private WindowEvent windowEvent;
        private IntPtr connectionWindow;

        private readonly Panel engineUi = new Panel();
        private readonly Label progress = new Label();
        private readonly Button endButton = new Button();
        private Button qualityButton;
        private Form qualityDialog;
        private DateTime connectingSince;
        private DateTime prewarmExpiresAt;
        private bool showingDetails, waitingReady, enginePrewarmed, prewarmHidden;
        private bool poolEngine, poolAssigned;
        private System.Threading.Tasks.TaskCompletionSource<bool> readyCompletion;
        private Button retryButton;

        private NumericUpDown endHours, endMinutes;
        private Form endScheduleDialog;
        private Label endScheduleStatus;
        private Label endScheduleError;
        private Button endScheduleSave, endScheduleCancel;
        /// <summary>
        /// Monotonic time base for endScheduleDeadline, so the countdown does not jump when the
        /// system clock changes.
        /// </summary>
        private readonly Stopwatch endScheduleClock = new Stopwatch();
        private readonly Timer endScheduleTimer = new Timer { Interval = 1000 };
        /// <summary>
        /// Absolute deadline in endScheduleClock milliseconds, not wall-clock time.
        /// </summary>
        private long endScheduleDeadline;
        private string endScheduleId;
        private DateTime endScheduleAt;
        private bool endScheduleSupported;
        /// <summary>
        /// Set while a schedule request awaits its reply; it disables all scheduling controls.
        /// </summary>
        private bool endScheduleBusy;
        private bool endScheduleEnding;
        private bool endScheduleRental;

        private readonly Stopwatch trialClock = new Stopwatch();
        private readonly Timer trialTimer = new Timer { Interval = 500 };
        private long trialDeadline;
        private bool trialLimited;

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr h);
    }
