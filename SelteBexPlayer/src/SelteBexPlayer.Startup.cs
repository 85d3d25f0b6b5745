/*
 * Builds the streaming window from its command-line options. The constructor reads private
 * switches out of the argument list, removing each switch and its value so the rest can be passed
 * on as engine arguments, then sets up timers, toolbar controls and close handling according to
 * the resulting flags. Once shown, the window either starts the engine at once or waits; in
 * reusable mode a background task reads commands from standard input and hands each one to the UI
 * thread with BeginInvoke. PrepareOwner and PrepareRoute point a waiting window at a new IPv4
 * address, and StandbyInit and PrepareStandby switch a hidden waiting window to a separate standby
 * executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class SelteBexPlayer : Form
{
    /// <summary>
    /// Switches are removed from args as they are read, so later IndexOf lookups and the final
    /// argument list see only what is left; args[1] is the address and stays in that slot.
    /// </summary>
    public SelteBexPlayer(string[] options)
    {
        BackColor = PortalBrand.Background;
        // Layout stays suspended for the whole build and is resumed by the two ResumeLayout calls
        // near the end of the constructor.
        SuspendLayout();
        bar.SuspendLayout();
        // Every control added to the bar is themed as it arrives, including those added again when
        // the fast-standby branch rebuilds the bar.
        bar.ControlAdded += delegate(object s, ControlEventArgs e) { PortalBrand.Theme(e.Control); };
        args = new List<string>(options);
        FastInitialize();
        // At least three arguments are required, the first being "stream" and the second the
        // address; anything else throws before any timers start.
        if (args.Count < 3 || args[0] != "stream") throw new Exception("관리 화면의 PC 연결 버튼으로 실행하세요.");
        address = args[1];
        // List.Remove returns whether the item was found, so each of these lines both reads a flag
        // and strips its first occurrence.
        reusable = args.Remove("--seltebex-reusable");
        waitingReady = args.Remove("--seltebex-wait-ready");
        memberDeferred = args.Remove("--seltebex-member-deferred");
        // The switch is always removed, but it only takes effect for a deferred member whose
        // SELTEBEX_MEMBER_KIND is "gp".
        gpExitChoice = args.Remove("--seltebex-gp-exit-choice") && memberDeferred && Environment.GetEnvironmentVariable("SELTEBEX_MEMBER_KIND") == "gp";
        memberWindowWanted = args.Remove("--seltebex-show-wait");
        // A deferred member must be reusable and is forced into waiting mode, so the Shown handler
        // does not start the engine straight away.
        if (memberDeferred) {
            if (!reusable) throw new Exception("계정 연결 정보가 필요합니다.");
            waitingReady = true;
            memberClock.Start();
            memberProgressTimer.Tick += delegate(object s, EventArgs e) { MemberProgress(); };
            memberProgressTimer.Start();
            FormClosed += delegate { memberProgressTimer.Dispose(); };
        }
        int trialIndex = args.IndexOf("--seltebex-trial-ms");
        if (trialIndex >= 0) {
            int requested;
            // The value must follow the switch, be an integer from 1000 to 70000 inclusive, and
            // the window must be reusable; for example "30000" is accepted and "500" throws.
            if (trialIndex + 1 >= args.Count || !int.TryParse(args[trialIndex + 1], out requested) || requested < 1000 || requested > 70000 || !reusable) throw new Exception("무료 이용 허가가 올바르지 않습니다.");
            args.RemoveRange(trialIndex, 2);
            trialLimited = true;
            trialClock.Start();
            RenewTrial(requested);
            // Once trialClock passes trialDeadline the window closes with hardClose set, which
            // skips every cancel path in FormClosing.
            trialTimer.Tick += delegate {
                if (trialClock.ElapsedMilliseconds >= trialDeadline) { hardClose = true; Close(); }
            };
            trialTimer.Start();
            FormClosed += delegate { trialTimer.Dispose(); };
        }
        if (reusable) {
            // Each instance gets its own temp path, which is deleted together with its ".idle"
            // sibling during final teardown.
            reuseFile = Path.Combine(Path.GetTempPath(), "seltebex-engine-" + Guid.NewGuid().ToString("N"));
            idleExitTimer.Tick += delegate { hardClose = true; Close(); };
        }
        // In fast standby a token of "standby" is appended, so the block below finds it and turns
        // on clipboard syncing.
        if (fastStandby) { args.Add("--seltebex-clipboard-token"); args.Add("standby"); }
        int tokenIndex = args.IndexOf("--seltebex-clipboard-token");
        if (tokenIndex >= 0) {
            if (tokenIndex + 1 >= args.Count) throw new Exception("Missing clipboard session");
            clipboardToken = args[tokenIndex + 1];
            args.RemoveRange(tokenIndex, 2);
            // The tick handler is async, so a slow sync does not block the UI thread between
            // ticks.
            clipboardTimer.Tick += async delegate { await SyncRemoteClipboard(); };
            clipboardTimer.Start();
            FormClosed += delegate { clipboardTimer.Dispose(); };
        }
        // With SELTEBEX_FRAME_PACING=1, "--vsync" and "--frame-pacing" are added; otherwise the
        // "--no-" forms are added. An explicit choice already present in either form is left
        // alone.
        bool adaptivePacing = Environment.GetEnvironmentVariable("SELTEBEX_FRAME_PACING") == "1";
        if (!args.Contains("--vsync") && !args.Contains("--no-vsync")) args.Add(adaptivePacing ? "--vsync" : "--no-vsync");
        if (!args.Contains("--frame-pacing") && !args.Contains("--no-frame-pacing")) args.Add(adaptivePacing ? "--frame-pacing" : "--no-frame-pacing");
        int audioIndex = args.IndexOf("--seltebex-audio-file");
        if (audioIndex >= 0) {
            if (audioIndex + 1 >= args.Count) throw new Exception("Missing audio preference path");
            audioPreference = args[audioIndex + 1];
            args.RemoveRange(audioIndex, 2);
        }
        // The audio timer runs whether or not an audio preference file was given.
        audioTimer.Tick += delegate { SyncAudio(); };
        audioTimer.Start();
        FormClosed += delegate { audioTimer.Dispose(); };
        // Reusable instances report closing on standard output.
        FormClosed += delegate { if (reusable) Console.WriteLine("SELTEBEX_CLOSED"); };
        // A hidden prewarm needs every listed condition; it makes the window fully transparent and
        // keeps it out of the taskbar until it is assigned or preparation fails.
        prewarmHidden = waitingReady && reusable && !memberDeferred && !trialLimited && Environment.GetEnvironmentVariable("SELTEBEX_ENGINE_PREWARM") == "1" && Environment.GetEnvironmentVariable("SELTEBEX_PREWARM_HIDDEN") == "1";
        if (prewarmHidden) { Opacity = 0; ShowInTaskbar = false; }
        poolEngine = prewarmHidden && Environment.GetEnvironmentVariable("SELTEBEX_ENGINE_POOL") == "1";
        StandbyInit();
        bool autoEnabled = args.Remove("--seltebex-auto");
        Text = "quavito · " + address;
        Size = new Size(1320, 840);
        MinimumSize = new Size(120, 90);
        BackColor = PortalBrand.Background;
        KeyPreview = true;
        bar.Dock = DockStyle.Top; bar.Height = 76; bar.AutoSize = true; bar.AutoSizeMode = AutoSizeMode.GrowAndShrink; bar.Padding = new Padding(8); bar.BackColor = BackColor;
        bar.Controls.Add(new PictureBox { Image = PortalBrand.Logo(), SizeMode = PictureBoxSizeMode.Zoom, Width = 60, Height = 60 });
        AddCombo(bar, "프레임", fps, new[] { "6", "12", "24", "30", "60", "90", "120" }, Get("--fps", "60"));
        // "--resolution 854x480" selects 480p, otherwise "--720" selects 720p, otherwise 1080p.
        string qualityChoice = Get("--resolution", "") == "854x480" ? "480p" : args.Contains("--720") ? "720p" : "1080p";
        // Any "--1440" or "--4K" is stripped; if one was removed and no "--1080" or "--720"
        // remains, "--1080" is added, so "--4K" alone becomes "--1080".
        if (args.RemoveAll(x => x == "--1440" || x == "--4K") > 0 && !args.Contains("--1080") && !args.Contains("--720")) args.Add("--1080");
        AddCombo(bar, "해상도", resolution, new[] { "480p", "720p", "1080p" }, qualityChoice);
        // The bitrate is in kbps and is shown in Mbps using integer division: 15000 gives "15" and
        // 2500 gives "2". A non-numeric value makes int.Parse throw.
        AddCombo(bar, "Mbps", rate, new[] { "1", "2", "3", "5", "10", "15", "20", "30", "50" }, (int.Parse(Get("--bitrate", "15000")) / 1000).ToString());
        auto.Text = "자동 상태 안내 (화질 유지)"; auto.AutoSize = true; auto.Checked = autoEnabled;
        // Toggling the auto option resets both counters, so earlier samples do not count toward
        // the new setting.
        auto.CheckedChanged += delegate { bad = good = 0; };
        bar.Controls.Add(auto);
        sound.AutoSize = true; sound.AccessibleName = PortalLocale.T("원격 소리 켜기 또는 끄기"); sound.Checked = true; sound.Text = "소리 켜짐";
        sound.CheckedChanged += delegate {
            // syncingSound stops the handler from running again when the catch block below puts
            // the checkbox back.
            if (syncingSound) return;
            bool previousSoundState = soundEnabled;
            soundEnabled = sound.Checked;
            try {
                if (audioPreference != null) File.WriteAllText(audioPreference, soundEnabled ? "on" : "off");
                SyncAudio();
            } catch (Exception error) {
                // If writing the preference file or syncing fails, the flag and the checkbox both
                // return to their earlier state and the error is shown in the status line.
                soundEnabled = previousSoundState;
                syncingSound = true;
                sound.Checked = previousSoundState;
                syncingSound = false;
                state.Text = "소리 설정 실패: " + error.Message;
            }
            // Focus returns to the video only after the click has been fully handled.
            BeginInvoke(new Action(FocusVideo));
        };
        bar.Controls.Add(sound);
        SyncAudio();
        // Apply does nothing while the window is still waiting for the start command.
        AddCursorSize(); Button apply = new Button { Text = "설정 적용", AutoSize = true }; apply.Click += delegate { if (waitingReady) return; UpdateOptions(); Restart("설정을 적용하며 다시 연결합니다."); }; bar.Controls.Add(apply);
        Button fullButton = new Button { Text = "전체 화면", AutoSize = true }; fullButton.Click += delegate { Full(); }; bar.Controls.Add(fullButton);
        AddWindowFull(); FollowFull(fullButton); AddQualityMenu();
        state.BackColor = PortalBrand.Background; state.Dock = DockStyle.Bottom; state.Height = 27; state.Padding = new Padding(8, 4, 0, 0); state.Text = "PC 연결 준비 중…";
        screen.Dock = DockStyle.Fill; screen.BackColor = PortalBrand.Background;
        Controls.Add(screen); Controls.Add(state); Controls.Add(bar); Controls.Add(memberInfo);
        progress.Dock = DockStyle.Fill; progress.TextAlign = ContentAlignment.MiddleCenter; progress.Font = new Font("Segoe UI", 18); progress.ForeColor = Color.FromArgb(91, 60, 145); progress.BackColor = screen.BackColor; engineUi.Dock = DockStyle.Fill; engineUi.Visible = false; screen.Controls.Add(engineUi); screen.Controls.Add(progress);
        AddRemoteButtons();
        endButton.Text = memberDeferred ? "예약 종료" : "원격 종료"; endButton.AutoSize = true;
        endButton.Click += delegate { if (memberDeferred) ShowEndSchedule(); else Close(); };
        bar.Controls.Add(endButton);
        if (memberDeferred) {
            endScheduleTimer.Tick += delegate { RefreshEndSchedule(); };
            endScheduleTimer.Start();
            FormClosed += delegate { endScheduleTimer.Dispose(); if (endScheduleDialog != null) endScheduleDialog.Dispose(); };
        }
        Activated += delegate { if (!closing && (!standbyHidden || memberWaitingVisible)) InstallCloseKey(); };
        screen.Resize += delegate { Fit(); };
        ClientSizeChanged += delegate { UpdateCompactLayout(); };
        KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F11) { Full(); e.Handled = true; } };
        // Close requests pass through a fixed order of checks: fast standby hides the window, the
        // gp exit choice asks once and cancels, then a return to standby, then parking a live
        // engine, and only then real teardown. hardClose skips every cancelling branch.
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (fastStandby && !hardClose) { e.Cancel = true; FastHide(); return; }
            FastCleanup();
            if (gpExitChoice && !hardClose && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                // gpClosePending makes sure the close request is printed only once, however many
                // times the user tries to close.
                if (!gpClosePending) { gpClosePending = true; Console.WriteLine("SELTEBEX_GP_CLOSE_REQUEST"); }
                return;
            }
            if (!configurationChanged && !hardClose && e.CloseReason == CloseReason.UserClosing && ReturnToStandby()) { e.Cancel = true; return; }
            // The engine is parked instead of stopped only when it is reusable, not on trial,
            // unchanged, not already parking or parked, and both its video window and its process
            // are still alive.
            if (reusable && !trialLimited && !configurationChanged && !hardClose && !parking && !parked && video != IntPtr.Zero && IsWindow(video) && engine != null && !engine.HasExited) { e.Cancel = true; ParkEngine(); return; }
            closing = true;
            // As a fallback, the process is forced to exit 2.5 seconds after teardown begins,
            // unless it is a fast child.
            if (!fastChild) Task.Delay(2500).ContinueWith(t => Environment.Exit(0));
            idleExitTimer.Dispose();
            if (reuseFile != null) { File.Delete(reuseFile); File.Delete(reuseFile + ".idle"); }
            if (keyboardHook != IntPtr.Zero) { UnhookWindowsHookEx(keyboardHook); keyboardHook = IntPtr.Zero; }
            fullscreenTimer.Stop();
            if (exitOverlay != null) exitOverlay.Dispose();
            windowTimer.Stop(); networkTimer.Stop(); StopEngine(); if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
        };
        fullscreenTimer.Interval = 100;
        fullscreenTimer.Tick += delegate { UpdateFullscreenExit(); };
        windowTimer.Interval = 50; windowTimer.Tick += delegate { Attach(); AutoReconnectTick(); };
        networkTimer.Interval = 10000; networkTimer.Tick += async delegate { await EngineWatch(); };
        PortalBrand.Dark(this);
        progress.ForeColor = PortalBrand.Accent;
        // Fast standby clears the bar and rebuilds a smaller one; Clear only detaches the
        // controls, so sound and fullButton can be added again.
        if (fastStandby) {
            bar.Controls.Clear();
            bar.AutoSize = false; bar.Height = 48;
            fastQualityLabel.Text = fastDirect ? FastDirectLabel : "저화질 화면 · 고화질 준비 중…";
            bar.Controls.Add(fastQualityLabel);
            if (fastDirect) {
                bar.Controls.Add(sound);
                bar.Controls.Add(fullButton);
                AddQualityMenu();
            }
            AddRemoteButtons();
            bar.Controls.Add(endButton);
        }
        memberInfo.BackColor = Color.FromArgb(48, 40, 60); memberInfo.ForeColor = PortalBrand.Accent;
        memberInfo.Font = new Font("맑은 고딕", 10, FontStyle.Bold);
        bar.ResumeLayout(true);
        ResumeLayout(true);
        popupChromeReady = true;
        // Reading Handle creates the engine panel's native window now, before the Shown handler
        // runs.
        IntPtr engineUiHandle = engineUi.Handle;
        Shown += delegate {
            FastShown(); InstallCloseKey();
            if (memberDeferred) {
                Text = "quavito · " + (Environment.GetEnvironmentVariable("SELTEBEX_PLAYER_LABEL") ?? "PC");
                MemberProgress();
                if (memberWindowWanted) MemberOpen();
            }
            // A prewarm starts the engine core early; any failure is swallowed after stopping the
            // engine, so waiting mode carries on as normal.
            if (waitingReady && reusable && !memberDeferred && !trialLimited && Environment.GetEnvironmentVariable("SELTEBEX_ENGINE_PREWARM") == "1") {
                try {
                    StartEngineCore(true);
                } catch {
                    StopEngine();
                }
            }
            if (!waitingReady) StartEngine();
            else {
                state.Text = progress.Text = "연결을 준비하고 있습니다…";
                // The prewarmed window is hidden, but ShowInTaskbar is turned back on so that a
                // later Show makes it appear normally.
                if (prewarmHidden) { Hide(); ShowInTaskbar = true; }
                else if (standbyHidden) {
                    if (!memberDeferred || !memberWindowWanted) Hide();
                    ShowInTaskbar = true;
                }
                else if (!memberDeferred || memberWindowWanted) RaisePopup();
            }
            windowTimer.Start();
            if (!standbyHidden) networkTimer.Start();
            // The command loop runs on a worker thread until standard input ends, when ReadLine
            // returns null; the finally block then closes the window for good.
            if (reusable && !fastChild) Task.Run(delegate {
                try {
                    string input;
                    while ((input = Console.ReadLine()) != null) {
                        string line = input;
                        // Member and standby commands get the first chance at each line; the
                        // prefixes below are only checked if neither of them takes it.
                        if (MemberCommand(line)) continue;
                        if (StandbyCommand(line)) continue;
                        if (line.StartsWith("owner-auth ")) {
                            Action authorize = delegate {
                                try {
                                    // The payload after the 11-character prefix is Base64 UTF-8
                                    // JSON; a missing key, bad Base64 or bad JSON throws and is
                                    // silently ignored, which can leave only some of the fields
                                    // set.
                                    Dictionary<string, string> session = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(11))));
                                    seltebexOwner = session["id"];
                                    seltebexUser = session["user"];
                                    seltebexNick = session["nick"];
                                    wechatServerUrl = session["server"];
                                    wechatAuthenticationToken = session["token"];
                                    wechatReconnectToken = session["reconnect"];
                                    StandbySetOwner(seltebexOwner);
                                    if (adminPanel != null && !adminPanel.IsDisposed) adminPanel.Close();
                                } catch { }
                            };
                            BeginInvoke(authorize);
                        } else if (line.StartsWith("prepare-owner ")) {
                            BeginInvoke(new Action(() => { PrepareOwner(line); }));
                        } else if (line.StartsWith("prepare-route ")) {
                            BeginInvoke(new Action(() => { PrepareRoute(line); }));
                        } else if (line.StartsWith("trial-lease ")) {
                            int lease;
                            // The lease follows the 12-character prefix; a value that is not an
                            // integer is dropped.
                            if (int.TryParse(line.Substring(12), out lease)) BeginInvoke(new Action(delegate { RenewTrial(lease); }));
                        } else if (line == "start" && waitingReady && !memberDeferred) {
                            Action start = delegate {
                                // The state is checked again on the UI thread, because it may have
                                // changed between reading the line and running this delegate.
                                if (closing || !waitingReady) return;
                                waitingReady = false;
                                try { StartEngine(); } catch (Exception error) { state.Text = progress.Text = error.Message; }
                            };
                            BeginInvoke(start);
                        } else if (line.StartsWith("prepare-detail ")) {
                            // The detail text is decoded on the reader thread, and only the
                            // display step is sent to the UI thread.
                            string detail = PreparationDetail(line);
                            BeginInvoke(new Action(delegate {
                                if (!closing && waitingReady && !memberDeferred) { state.Text = progress.Text = detail; RaisePopup(); }
                            }));
                        } else if (line == "prepare-failed") {
                            Action failed = delegate {
                                if (enginePrewarmed) StopEngine();
                                // A hidden prewarmed window is made visible so that the failure
                                // message can be seen.
                                if (prewarmHidden) { prewarmHidden = false; Opacity = 1; ShowInTaskbar = true; Show(); }
                                state.Text = progress.Text = "PC 연결 준비에 실패했습니다. 창을 닫고 다시 연결해 주세요.";
                            };
                            BeginInvoke(failed);
                        } else if (line == "retry") {
                            Action retry = delegate { if (!closing && !waitingReady && !parking && !parked) Restart("quavito PC에 다시 연결 중…"); };
                            BeginInvoke(retry);
                        } else if (line == "focus") {
                            Action focus = delegate { RaisePopup(); FocusVideo(); };
                            BeginInvoke(focus);
                        } else if (fastStandby) {
                            Action command = delegate { FastHandleCommand(line); };
                            BeginInvoke(command);
                        } else if (line.StartsWith("resume ")) {
                            Action resume = delegate { ResumeEngine(line.Substring(7)); };
                            BeginInvoke(resume);
                        }
                    }
                } finally {
                    // BeginInvoke can throw if the window handle is already gone; that is ignored
                    // because the window is closing anyway.
                    try { Action close = delegate { hardClose = true; Close(); }; BeginInvoke(close); } catch { }
                }
            });
        };
    }
    /// <summary>
    /// Any null, wrongly prefixed or over-4096-character line, invalid Base64, or blank decoded
    /// text returns the generic failure message; otherwise the text after the 15-character prefix
    /// is decoded from Base64.
    /// </summary>
    static string PreparationDetail(string line) {
        try {
            if (line == null || !line.StartsWith("prepare-detail ") || line.Length > 4096) return "PC 연결 준비에 실패했습니다. 창을 닫고 다시 연결해 주세요.";
            string detail = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(15)));
            return string.IsNullOrWhiteSpace(detail) ? "PC 연결 준비에 실패했습니다. 창을 닫고 다시 연결해 주세요." : detail;
        } catch {
            return "PC 연결 준비에 실패했습니다. 창을 닫고 다시 연결해 주세요.";
        }
    }
    /// <summary>
    /// The account is used in the file name unchanged; PrepareOwner checks that it is exactly nine
    /// digits before calling this.
    /// </summary>
    static string OwnerAudioFile(string account) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server", "seltebex-data", "gpu-audio-" + account + ".txt"); }
    /// <summary>
    /// This works only for a pooled prewarm engine that is still unassigned and waiting;
    /// poolAssigned makes it a one-time operation.
    /// </summary>
    bool PrepareOwner(string command) {
        if (!poolEngine || poolAssigned || !waitingReady || memberDeferred || trialLimited || command.Length > 8192) return false;
        try {
            Dictionary<string, string> owner = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(Convert.FromBase64String(command.Substring(14))));
            string account = owner["id"];
            string route = owner["address"];
            string token = owner["token"];
            IPAddress parsedAddress;
            // The account must be exactly nine digits, the token non-empty and at most 4096
            // characters, and the address IPv4; for example "::1" is rejected.
            if (!Regex.IsMatch(account, "^\\d{9}$") || string.IsNullOrEmpty(token) || token.Length > 4096 || !IPAddress.TryParse(route, out parsedAddress) || parsedAddress.AddressFamily != AddressFamily.InterNetwork) return false;
            address = route;
            // args[1] is the address slot, so it is updated together with address.
            args[1] = route;
            clipboardToken = token;
            // The clipboard sync is reset because the token has just changed.
            ResetClipboardSync();
            audioPreference = OwnerAudioFile(account);
            Text = "SelteBex - " + route;
            poolAssigned = true;
            if (prewarmHidden) {
                prewarmHidden = false;
                Opacity = 1;
                ShowInTaskbar = true;
                Show();
                RaisePopup();
            }
            return true;
        } catch {
            return false;
        }
    }
    /// <summary>
    /// This returns true for any line with the prefix, even when it ignores the route; false means
    /// the line was not a route command.
    /// </summary>
    bool PrepareRoute(string command) {
        if (!command.StartsWith("prepare-route ")) return false;
        string route = command.Substring(14);
        IPAddress parsedAddress;
        if (!waitingReady || memberDeferred || !IPAddress.TryParse(route, out parsedAddress) || parsedAddress.AddressFamily != AddressFamily.InterNetwork) return true;
        // A prewarmed engine that is not pooled and was started for another address is stopped
        // before the address changes.
        if (enginePrewarmed && !poolEngine && address != route) StopEngine();
        address = route;
        args[1] = route;
        Text = "quavito · " + route;
        return true;
    }
    bool WorkshopStandbyAllowed() {
        return memberDeferred && trialLimited && Environment.GetEnvironmentVariable("SELTEBEX_MEMBER_KIND") == "workshop" && Environment.GetEnvironmentVariable("SELTEBEX_WORKSHOP_STANDBY") == "1";
    }
    void StandbyInit() {
        bool workshopMember = WorkshopStandbyAllowed();
        // Standby applies to workshop members, or otherwise needs SELTEBEX_PLAYER_STANDBY=1 with
        // neither a deferred member nor a trial.
        if (!workshopMember && (Environment.GetEnvironmentVariable("SELTEBEX_PLAYER_STANDBY") != "1" || memberDeferred || trialLimited)) return;
        // It also needs a reusable waiting window that is not a hidden prewarm, and the standby
        // executable must exist.
        if (!reusable || !waitingReady || prewarmHidden) return;
        if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "gpu", "moonlight-reuse", "Moonlight-Standby.exe"))) return;
        standbyHidden = true;
        // The event name is unique to this instance in the Local namespace and is passed to the
        // child process through PrepareStandby.
        standbyEvent = "Local\\SelteBexStandby-" + Guid.NewGuid().ToString("N");
        Opacity = 0; ShowInTaskbar = workshopMember && memberWindowWanted;
        // Polling timers are stopped while the window stays hidden in standby.
        audioTimer.Stop(); clipboardTimer.Stop(); networkTimer.Stop(); if (workshopMember) memberProgressTimer.Stop();
    }
    void PrepareStandby(ProcessStartInfo launch) {
        // The launch settings change only while standby is pending and has not yet been activated;
        // otherwise the normal executable is used.
        if (!standbyHidden || standbyActivated) return;
        launch.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "gpu", "moonlight-reuse", "Moonlight-Standby.exe");
        launch.EnvironmentVariables["SELTEBEX_STANDBY"] = "1";
        launch.EnvironmentVariables["SELTEBEX_STANDBY_EVENT"] = standbyEvent;
    }
}
