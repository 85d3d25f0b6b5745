/*
 * Handles the session side of the player. It builds the end-schedule dialog, enforces the trial
 * deadline, and parks or resumes the engine without ending an authorized session. It coordinates
 * clipboard ownership across player processes through a per-session owner file and the
 * ClipboardOrigin record. Remote system actions (Ctrl+Alt+Del, reboot, restore) go through a local
 * HTTP service, first getting a fresh owner authorization and then sending the action. A low-level
 * keyboard hook catches Ctrl+V, Ctrl+C/X and a close key. Audio muting, cloaked window reveal and
 * focus forwarding to the native video window complete the window's behaviour, and Main starts it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class SelteBexPlayer : Form
{
    // Creates the reservation editor used by a PC member. The explicit form
    // dimensions keep the close/cancel buttons visible regardless of DPI.
    private Form CreateEndScheduleDialog()
    {
        var dialog = new Form
        {
            Text = "예약 종료",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(520, 455),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            Font = new Font("맑은 고딕", 10F)
        };
        // Kept in a field so RequestEndSchedule and RefreshEndSchedule can reach the dialog and
        // its controls.
        endScheduleDialog = dialog;

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(22),
            ColumnCount = 1,
            RowCount = 6
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        endScheduleStatus = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Height = 56,
            Font = new Font("맑은 고딕", 12F, FontStyle.Bold)
        };
        panel.Controls.Add(endScheduleStatus, 0, 0);

        // The member kind from the environment picks one of three explanation texts; rental
        // sessions take priority.
        var isPedestal = Environment.GetEnvironmentVariable("SELTEBEX_MEMBER_KIND") == "gp";
        var explanation = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(470, 0),
            Text = endScheduleRental
                ? "예약 시각에 대여를 종료하고 PC를 반납·재부팅합니다. 작업을 저장해 주세요. 접속기를 닫아도 예약은 유지되며, 이미 시작한 고정 24시간 요금의 차감은 유지됩니다."
                : (isPedestal
                ? "예약 시각에 피시방 이용과 시간 차감을 끝내고 고정을 해제합니다. PC는 일반 이용 종료와 같이 재부팅되므로 작업을 저장해 주세요. 접속기를 닫고 PC를 유지해도 예약은 유지됩니다."
                : "예약 시각에 이 원격 연결을 종료합니다. 원격 PC와 실행 중인 작업은 계속 켜져 있습니다.")
        };
        panel.Controls.Add(explanation, 0, 1);

        var presets = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 4) };
        // Preset durations in minutes. Each button splits its value into hours and minutes (120
        // gives 2 h 0 m, 30 gives 0 h 30 m) and saves at once; the foreach variable is captured
        // fresh on each pass.
        int[] preset = { 30, 60, 120, 360 };
        foreach (int value in preset)
        {
            var button = new Button { Text = value == 30 ? "30분" : (value / 60) + "시간", AutoSize = true };
            button.Click += delegate { endHours.Value = value / 60; endMinutes.Value = value % 60; RequestEndSchedule(false); };
            presets.Controls.Add(button);
        }
        panel.Controls.Add(presets, 0, 2);

        var custom = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        // 168 hours caps a custom schedule at seven days.
        endHours = new NumericUpDown { Minimum = 0, Maximum = 168, Value = 1, Width = 75, AccessibleName = "시간" };
        endMinutes = new NumericUpDown { Minimum = 0, Maximum = 59, Value = 0, Width = 70, AccessibleName = "분" };
        custom.Controls.Add(endHours);
        custom.Controls.Add(new Label { Text = "시간", AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
        custom.Controls.Add(endMinutes);
        custom.Controls.Add(new Label { Text = "분 뒤 종료", AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
        panel.Controls.Add(custom, 0, 3);

        endScheduleError = new Label { AutoSize = true, MaximumSize = new Size(470, 0), MinimumSize = new Size(0, 32) };
        panel.Controls.Add(endScheduleError, 0, 4);

        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        endScheduleSave = new Button { Text = "예약 저장", AutoSize = true };
        endScheduleCancel = new Button { Text = "예약 취소", AutoSize = true };
        var close = new Button { Text = "닫기", AutoSize = true };
        endScheduleSave.Click += delegate { RequestEndSchedule(false); };
        endScheduleCancel.Click += delegate { RequestEndSchedule(true); };
        close.Click += delegate { dialog.Close(); };
        actions.Controls.Add(endScheduleSave);
        actions.Controls.Add(endScheduleCancel);
        actions.Controls.Add(close);
        panel.Controls.Add(actions, 0, 5);

        // Escape closes the dialog through the close button.
        dialog.CancelButton = close;
        dialog.Controls.Add(panel);
        PortalBrand.Dark(dialog);
        endScheduleError.ForeColor = Color.FromArgb(255, 184, 184);
        // Fills in the status and button state before the caller shows the dialog.
        RefreshEndSchedule();
        return dialog;
    }

    // Extends the trial deadline; an out-of-range value ends the session.
    private void RenewTrial(int milliseconds)
    {
        // Does nothing outside a trial or while closing. Valid extensions are 1 to 70000 ms,
        // measured against trialClock: at 5000 ms elapsed, a renewal of 60000 sets the deadline to
        // 65000. Any other value forces a hard close.
        if (!trialLimited || closing) return;
        if (milliseconds < 1 || milliseconds > 70000)
        {
            hardClose = true;
            Close();
        }
        else trialDeadline = trialClock.ElapsedMilliseconds + milliseconds;
    }

    // Hides this window while keeping the already-authorised session alive.
    private void ParkEngine()
    {
        parking = true;
        parkSince = DateTime.UtcNow;
        ResetClipboardSync();
        // Hiding must explicitly disable host timers and session audio.
        Hide();
        clipboardTimer.Stop();
        networkTimer.Stop();
        audioTimer.Stop();
        try { SessionAudio.SetMuted(engine.Id, true); } catch { }
        // Repeats Full's fullscreen exit, but without restoring the window state, re-running
        // layout or taking focus, because the window is already hidden.
        if (fullscreen)
        {
            fullscreen = false;
            fullscreenTimer.Stop();
            if (exitOverlay != null) exitOverlay.Hide();
            TopMost = previousTopMost;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = windowBounds;
            bar.Visible = true;
            state.Visible = true;
        }
        File.Delete(reuseFile + ".idle");
        // 0x10 is WM_CLOSE, posted so the native video window closes without this thread waiting
        // on it.
        PostMessage(video, 0x10, IntPtr.Zero, IntPtr.Zero);
    }
    private void ResumeEngine(string token)
    {
        // Only a parked engine can resume. The old video handle is cleared so the next video
        // window is adopted, and a fresh token resets clipboard sync.
        if (!parked || closing) return;
        idleExitTimer.Stop();
        clipboardToken = token;
        ResetClipboardSync();
        parked = false; reportedVideo = false; video = IntPtr.Zero;
        connectionRequestedAt = connectingSince = DateTime.UtcNow;
        ResetStages(); progress.Visible = true; progress.Text = "quavito PC에 다시 연결 중…"; progress.BringToFront();
        File.Delete(reuseFile + ".idle");
        // Writing "resume" into the reuse file is the request to reconnect; the idle marker was
        // removed first.
        File.WriteAllText(reuseFile, "resume");
        base.Show(); UpdateCompactLayout(); Activate();
        clipboardTimer.Start(); networkTimer.Start(); audioTimer.Start();
        Console.WriteLine("SELTEBEX_RESUMED");
    }
    private void ResetClipboardSync()
    {
        // Reset also bumps ClipboardOrigin's revision, so any confirmation still pending is
        // ignored.
        lastRemoteClipboard = null;
        clipboardInitialized = false;
        copyPendingUntil = DateTime.MinValue;
        clipboardOrigin.Reset();
    }
    private void NoteRemoteCopy()
    {
        // Takes clipboard ownership for this process and records the current sequence number, so a
        // later paste can tell whether the clipboard still holds the remote copy; the pending
        // window lasts 3 seconds.
        ClaimClipboard();
        clipboardOrigin.CopiedInRemote(clipboardToken, GetClipboardSequenceNumber());
        copyPendingUntil = DateTime.UtcNow.AddSeconds(3);
    }
    /// <summary>
    /// True only for the same token, when no local clipboard write is in progress and the clipboard
    /// still holds the copy made in the remote session.
    /// </summary>
    private bool CanPasteWithoutTransfer(string token)
    {
        return token == clipboardToken && !clipboardWriting &&
               clipboardOrigin.IsRemote(token, GetClipboardSequenceNumber());
    }
    private string ClipboardOwnerFile
    {
        get
        {
            // One owner file per Windows session, shared by every player process in it; the last
            // process to write it owns the clipboard.
            return Path.Combine(Path.GetTempPath(),
                "SelteBex-clipboard-owner-" + Process.GetCurrentProcess().SessionId + ".txt");
        }
    }
    private bool ClipboardActive()
    {
        if (closing || parked || parking || !Visible || WindowState == FormWindowState.Minimized) return false;
        IntPtr foreground = GetForegroundWindow();
        uint activePid;
        GetWindowThreadProcessId(foreground, out activePid);
        // Clipboard polling is only active while this window or the member's own
        // visible remote viewport is in the foreground.
        return foreground == Handle || GetAncestor(foreground, 2) == Handle ||
            (engine != null && !engine.HasExited && (int)activePid == engine.Id);
    }
    private void ClaimClipboard()
    {
        try { File.WriteAllText(ClipboardOwnerFile, Process.GetCurrentProcess().Id.ToString()); }
        catch { }
    }
    private bool OwnClipboard()
    {
        // Any read failure counts as not owning the clipboard.
        try { return File.ReadAllText(ClipboardOwnerFile) == Process.GetCurrentProcess().Id.ToString(); }
        catch { return false; }
    }
    /// <summary>
    /// These wrappers let queued actions start the async clipboard work.
    /// </summary>
    async void PasteRemote() { await PasteRemoteCore(); }
    async void PullAfterCopy() { await SyncRemoteClipboard(); }

    private Boolean CloseKeyActive()
    {
        // The close key is off for "gp" members; otherwise it uses the same foreground test as
        // clipboard polling.
        if (Environment.GetEnvironmentVariable("SELTEBEX_MEMBER_KIND") == "gp") return false;
        if (!Visible || WindowState == FormWindowState.Minimized || closing) return false;
        IntPtr foreground = GetForegroundWindow();
        if (foreground == Handle || GetAncestor(foreground, 2) == Handle) return true;
        uint pid;
        GetWindowThreadProcessId(foreground, out pid);
        return engine != null && !engine.HasExited && (int)pid == engine.Id;
    }

    private void AddRemoteButtons()
    {
        var cad = new Button { Text = "Ctrl+Alt+Del", AutoSize = true };
        cad.Click += delegate { RemoteSystem("cad"); };
        bar.Controls.Add(cad);

        var reboot = new Button { Text = "PC 재부팅", AutoSize = true };
        reboot.Click += delegate
        {
            if (PortalLocale.Show(this, "연결된 원격 PC를 재부팅할까요?\n저장하지 않은 작업은 사라지고 원격 연결이 끊깁니다.", "원격 PC 재부팅", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                RemoteSystem("reboot");
        };
        bar.Controls.Add(reboot);

        // The restore button stays hidden and disabled until the check at Shown finds a baseline.
        restore = new Button { Text = "초기화 후 재부팅", AutoSize = true, Visible = false, Enabled = false };
        bar.Controls.Add(restore);
        Shown += delegate
        {
            try
            {
                string kind = Environment.GetEnvironmentVariable("SELTEBEX_MEMBER_KIND");
                // Runs only for "pc" or "gp" members with a token who are not deferred; any
                // failure in the block leaves the button hidden.
                if ((kind != "pc" && kind != "gp") || String.IsNullOrEmpty(clipboardToken) || memberDeferred)
                    return;
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    string session = client.DownloadString("http://127.0.0.1:43120/api/session");
                    Match token = Regex.Match(session,
                        "\"token\"\\s*:\\s*\"([^\"]+)\"");
                    if (!token.Success) return;
                    client.Headers["X-SelteBex-Token"] = token.Groups[1].Value;
                    Match index = Regex.Match(session,
                        "\"(?:pedestalIndex|pcMemberIndex)\"\\s*:\\s*(\\d+)");
                    string body = "{\"token\":\"" + clipboardToken +
                        "\",\"action\":\"restore-options\"" +
                        (index.Success ? ",\"pedestalIndex\":\"" + index.Groups[1].Value + "\"" : "") + "}";
                    client.Headers["Content-Type"] = "application/json";
                    string json = client.UploadString("http://127.0.0.1:43120/api/player-system", body);
                    // Both a 7–64 character hex baseline and the allowsCurrent flag are needed
                    // before the button appears.
                    Match baseline = Regex.Match(json, "\"baseline\"\\s*:\\s*\"([a-f0-9]{7,64})\"");
                    Match allowsCurrent = Regex.Match(json, "\"allowsCurrent\"\\s*:\\s*(true|false)");
                    if (baseline.Success && allowsCurrent.Success)
                    {
                        // When the current state does not allow restore, the button is shown but
                        // disabled, the member text is reworded and the title gets a warning
                        // prefix.
                        if (allowsCurrent.Groups[1].Value == "true") memberInfo.ForeColor = Color.FromArgb(220, 205, 255);
                        else
                        {
                            memberInfo.ForeColor = Color.FromArgb(255, 184, 184);
                            memberInfo.Text = memberInfo.Text.Replace("1회 선택 사용",
                                "현재 상태에는 복원 선택 사용 불가");
                            Text = "복원 불가 상태입니다 - " + Text;
                        }
                        restore.Tag = baseline.Groups[1].Value;
                        restore.Visible = true;
                        restore.Enabled = allowsCurrent.Groups[1].Value == "true";
                    }
                }
            }
            catch { }
        };
        restore.Click += delegate
        {
            string kind = Environment.GetEnvironmentVariable("SELTEBEX_MEMBER_KIND");
            string name = kind == "gp" ? "피시방" : "PC";
            // The action "restore-settings" goes through RemoteSystem, which sends it only after a
            // fresh owner authorization.
            if (PortalLocale.Show(this, name + "에서 선택한 운영체제만 초기 기준으로 되돌리고 재부팅할까요?\n\n선택 저장 위치와 한글 포탈 삭제를 선택했다면 바탕화면 SelteBex 트리와 User Files 하위 폴더도 함께 비웁니다. 저장하지 않은 작업과 선택하지 않은 공간은 복원되지 않습니다.", kind == "gp" ? "피시방 초기화" : "PC 초기화", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                RemoteSystem("restore-settings");
        };

    }
    /// <summary>
    /// Throws a member-facing message when deferred or without a token. The action field is always
    /// "restore-" plus the given name: "cad" with no baseline sends
    /// {"token":…,"action":"restore-cad"}, and a baseline adds confirm true and expectedBaseline.
    /// </summary>
    private string RestoreRequest(string action, string baseline)
    {
        // Members cannot use this without an authenticated local session/player token.
        if (memberDeferred || String.IsNullOrEmpty(clipboardToken)) throw new Exception("PC에 다시 연결한 뒤 사용해 주세요.");
        using (var client = new WebClient())
        {
            client.Encoding = Encoding.UTF8;
            string session = client.DownloadString("http://127.0.0.1:43120/api/session");
            Match localToken = Regex.Match(session,
                "\"token\"\\s*:\\s*\"([^\"]+)\"");
            if (!localToken.Success) throw new Exception("관리자 인증을 확인해 주세요.");
            client.Headers["X-SelteBex-Token"] = localToken.Groups[1].Value;
            client.Headers["Content-Type"] = "application/json";
            return client.UploadString("http://127.0.0.1:43120/api/player-system",
                "{\"token\":\"" + clipboardToken + "\",\"action\":\"restore-" + action + "\"" +
                (baseline == null ? "" :
                ",\"confirm\":true,\"expectedBaseline\":\"" + baseline + "\"") + "}");
        }
    }

    /// <summary>
    /// Deferred members use SystemAction instead. Otherwise a refresh call must return an
    /// owner-auth line, and the action is then sent; both blocking calls run on the thread pool and
    /// resume on the UI thread.
    /// </summary>
    async void RemoteSystem(string action)
    {
        if (memberDeferred) { SystemAction(action); return; }
        try
        {
            string refreshed = await Task.Run(() => RestoreRequest("fkey-refresh", null));
            if (!RefreshOwnerAuthorization(refreshed))
            {
                string refreshStatus = Regex.Match(refreshed, "\"status\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
                // A "canceled" status ends quietly with no message.
                if (refreshStatus == "canceled") return;
                throw new Exception("PC member authorization rejected");
            }
            string line = await Task.Run(() => RestoreRequest(action, null));
            string restoreStatus = Regex.Match(line, "\"status\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            if (restoreStatus == "canceled") return;
            // A reply without requested or restored is accepted only with status "baseline". After
            // the member confirms, the request is sent again with that baseline, and a second
            // refusal is reported as an error.
            if (!Regex.IsMatch(line, "requested|restored"))
            {
                if (restoreStatus != "baseline")
                    throw new Exception("remote system request was not accepted");
                if (PortalLocale.Show(this, "이 PC의 설치 구성이 변경되었습니다. 계속 진행할까요?", "구성 변경 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                line = await Task.Run(() => RestoreRequest(action,
                    Regex.Match(line, "\"baseline\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value));
                if (!Regex.IsMatch(line, "requested|restored")) throw new Exception("remote system request was not accepted");
            }
            PortalLocale.Show(this, action == "cad" ? "원격 PC에 Ctrl+Alt+Del을 보냈습니다."
                : (action.StartsWith("restore-") ? "원격 PC를 선택한 기본 운영체제 시점으로 재부팅 중입니다. 시작 파일과 예약 작업 설정이 변경되지 않는 경우 과거 백업 데이터는 자동 삭제되지 않으므로 1GB 이하를 유지하세요. 저장 공간까지 초기화할 때는 마지막 경고의 '예'를 선택하세요."
                    : "원격 PC 재부팅 요청을 보냈습니다. 연결이 끊길 수 있습니다."),
                "quavito PC 시스템", MessageBoxButtons.OK,
                action == "cad" ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // Errors are shown through RemoteSystemError, which prefers the server's own message.
            PortalLocale.Show(this, RemoteSystemError(ex), "quavito PC 시스템", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    private bool RefreshOwnerAuthorization(string line)
    {
        // The response must begin with "owner-auth " (11 characters). While closing, deferred, on
        // trial or parking, the line still counts as accepted but the token is kept.
        if (line == null || !line.StartsWith("owner-auth ")) return false;
        if (closing || memberDeferred || trialLimited || parking || parked) return true;
        string token = line.Substring(11);
        // Only a 48-character lowercase hex value replaces the token; that change resets clipboard
        // sync.
        if (Regex.IsMatch(token, @"\A[a-f0-9]{48}\z"))
        {
            clipboardToken = token;
            ResetClipboardSync();
        }
        return true;
    }
    private static string RemoteSystemError(Exception error)
    {
        var web = error as WebException;
        if (web != null && web.Response != null)
        {
            try
            {
                using (var response = web.Response)
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // Reads at most 8193 characters. If all 8193 arrive, the body is longer than
                    // 8192 and is skipped.
                    char[] buffer = new char[8193];
                    int count = 0;
                    int read;
                    while (count < buffer.Length && (read = reader.Read(buffer, count, buffer.Length - count)) > 0)
                        count += read;
                    if (count <= 8192)
                    {
                        var serializer = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 8 };
                        var body = serializer.Deserialize<Dictionary<string, object>>(new string(buffer, 0, count));
                        object raw;
                        if (body != null && body.TryGetValue("error", out raw) && raw is string)
                        {
                            var message = ((string)raw).Trim();
                            // A trimmed "error" string of 1 to 2048 characters is localized and
                            // returned; every other case falls back to the exception message.
                            if (message.Length > 0 && message.Length <= 2048) return PortalLocale.T(message);
                        }
                    }
                }
            }
            catch { }
        }
        return error.Message;
    }

    private void RemoveCloseKey()
    {
        if (keyboardHook != IntPtr.Zero) { UnhookWindowsHookEx(keyboardHook); keyboardHook = IntPtr.Zero; }
        closeKeyDown = pasteKeyDown = false;
    }
    private void InstallCloseKey()
    {
        if (standbyHidden && !memberWaitingVisible) { RemoveCloseKey(); return; }
        // The hook is reinstalled from scratch. The callback is kept in a field so the delegate
        // stays reachable while the native hook points to it.
        if (keyboardHook != IntPtr.Zero) { UnhookWindowsHookEx(keyboardHook); keyboardHook = IntPtr.Zero; }
        keyboardCallback = delegate(int code, IntPtr message, IntPtr data)
        {
            // Injected keys are ignored; Ctrl+V is handled locally before the
            // remote key, Ctrl+C/X record a remote copy.
            if (code >= 0 && clipboardToken != null &&
                (Marshal.ReadInt32(data, 8) & 0x10) == 0)
            {
                int vk = Marshal.ReadInt32(data);
                long action = message.ToInt64();
                bool down = action == 0x100 || action == 0x104;
                bool up = action == 0x101 || action == 0x105;
                // Swallows the V key-up that matches a swallowed Ctrl+V down, so the remote never
                // sees an unpaired release.
                if (vk == 0x56 && up && pasteKeyDown) { pasteKeyDown = false; return (IntPtr)1; }
                // 0x11 is VK_CONTROL; the high bit of GetAsyncKeyState means the key is held down.
                if (ClipboardActive() && (GetAsyncKeyState(0x11) & 0x8000) != 0)
                {
                    if (vk == 0x56 && down)
                    {
                        // Ctrl+V is swallowed, and the paste runs once per press, even if the key
                        // auto-repeats.
                        if (!pasteKeyDown) { pasteKeyDown = true; BeginInvoke(new Action(PasteRemote)); }
                        return (IntPtr)1;
                    }
                    // Ctrl+C and Ctrl+X are not swallowed, so the remote still copies; the copy is
                    // recorded and a pull of the remote clipboard is queued.
                    if ((vk == 0x43 || vk == 0x58) && down)
                    {
                        NoteRemoteCopy();
                        BeginInvoke(new Action(PullAfterCopy));
                    }
                }
            }
            // The close key is matched by virtual key 0xC0 or by scan code 41.
            if (code >= 0 && (Marshal.ReadInt32(data) == 0xC0 || Marshal.ReadInt32(data, 4) == 41))
            {
                long action = message.ToInt64();
                bool down = action == 0x100 || action == 0x104;
                bool up = action == 0x101 || action == 0x105;
                bool usable = CloseKeyActive();
                if (down && usable && !closing)
                {
                    if (!closeKeyDown)
                    {
                        closeKeyDown = true;
                        // The close runs once per press and checks CloseKeyActive again, because
                        // focus may have moved before the queued call runs.
                        BeginInvoke(new Action(delegate { if (!IsDisposed && CloseKeyActive()) Close(); }));
                    }
                    return (IntPtr)1;
                }
                if (up && closeKeyDown)
                {
                    closeKeyDown = false;
                    return (IntPtr)1;
                }
            }
            return CallNextHookEx(keyboardHook, code, message, data);
        };
        // 13 is WH_KEYBOARD_LL; thread id 0 installs the hook for the whole desktop.
        keyboardHook = SetWindowsHookEx(13, keyboardCallback, GetModuleHandle(null), 0);
    }
    private void SyncAudio()
    {
        try
        {
            // A pooled standby capture stays silent until it is opened.
            if ((fastStandby && (!fastDirect || !fastOpened)) ||
                (fastChild && !fastRevealed))
            {
                if (engine != null && !engine.HasExited) SessionAudio.SetMuted(engine.Id, true);
                return;
            }
            if (standbyHidden) return;
            // The preference file may have been changed by another process; only "on" enables
            // sound.
            if (audioPreference != null && File.Exists(audioPreference))
                soundEnabled = File.ReadAllText(audioPreference).Trim() == "on";
            // syncingSound keeps the checkbox's own change handler from reacting to this update.
            syncingSound = true;
            sound.Checked = soundEnabled;
            sound.Text = soundEnabled ? "소리 켜짐" : "소리 꺼짐";
            syncingSound = false;
            // The status file is written only when muting the engine's audio session succeeds.
            if (engine != null && !engine.HasExited &&
                SessionAudio.SetMuted(engine.Id, !soundEnabled) && audioPreference != null)
                File.WriteAllText(audioPreference + ".status", soundEnabled ? "on" : "off");
        }
        catch { syncingSound = false; }
    }
    private static bool CloakPopup(IntPtr h, bool cloak)
    {
        // Attribute 13 is DWMWA_CLOAK; a return of 0 means it worked.
        try { int v = cloak ? 1 : 0; return DwmSetWindowAttribute(h, 13, ref v, 4) == 0; }
        catch { return false; }
    }
    private void PaintPopupChrome()
    {
        Control[] controls = { bar, state, memberInfo };
        foreach (Control control in controls)
            if (control.Visible && control.IsHandleCreated)
                RedrawWindow(control.Handle, IntPtr.Zero, IntPtr.Zero, 0x185);
    }
    protected override void SetVisibleCore(bool value)
    {
        // Only a hidden-to-visible change with the chrome ready, outside hidden standby or
        // prewarm, is cloaked; every other change goes straight through.
        if (!value || Visible || !popupChromeReady ||
            (standbyHidden && !memberWaitingVisible) || prewarmHidden)
        {
            base.SetVisibleCore(value);
            return;
        }
        IntPtr original = Handle;
        bool cloaked = CloakPopup(original, true);
        try
        {
            base.SetVisibleCore(value);
            if (Visible && !IsDisposed)
            {
                PaintPopupChrome();
                // DwmFlush waits for composition, so the first uncloaked frame already shows the
                // painted toolbar.
                if (cloaked) { try { DwmFlush(); } catch { } }
            }
        }
        finally
        {
            // Reveal on either the original or .NET-recreated handle.
            if (cloaked)
            {
                CloakPopup(original, false);
                if (IsHandleCreated && Handle != original) CloakPopup(Handle, false);
            }
        }
    }
    protected override void OnShown(EventArgs e)
    {
        PaintPopupChrome();
        base.OnShown(e);
    }
    private void RaisePopup()
    {
        if (closing || IsDisposed || parking || parked) return;
        // base.Show is called directly, and a transparent window is made opaque before it is
        // raised.
        if (!Visible) base.Show();
        if (Opacity <= 0) Opacity = 1;
        if (WindowState == FormWindowState.Minimized)
            WindowState = windowFull ? FormWindowState.Maximized : FormWindowState.Normal;

        uint ignored;
        uint current = GetWindowThreadProcessId(GetForegroundWindow(), out ignored);
        uint me = GetCurrentThreadId();
        bool attached = false;
        try
        {
            // Attaching to the foreground window's input thread lets SetForegroundWindow succeed;
            // it is detached in the finally block.
            if (current != 0 && current != me)
                attached = AttachThreadInput(me, current, true);
            bool wasTopMost = TopMost;
            // Turning TopMost on and back off moves the window to the top of the z-order while
            // keeping its earlier setting.
            TopMost = true;
            TopMost = wasTopMost;
            BringToFront();
            Activate();
            SetForegroundWindow(Handle);
        }
        finally
        {
            if (attached) AttachThreadInput(me, current, false);
        }
    }
    private void FocusVideo()
    {
        if (fastStandby && (!fastOpened || !Visible)) return;
        if (fastChild && !fastRevealed) return;
        if (standbyHidden) return;
        // Skipped while the cursor is over the fullscreen overlay, so focusing does not take the
        // click meant for its button.
        if (fullscreen && exitOverlay != null && exitOverlay.Visible &&
            exitOverlay.Bounds.Contains(Cursor.Position))
            return;
        if (video == IntPtr.Zero || !IsWindow(video) || showingDetails || closing) return;
        RaisePopup();
        InstallCloseKey();
        uint ownerProcess;
        uint ownerThread = GetWindowThreadProcessId(video, out ownerProcess);
        uint me = GetCurrentThreadId();
        bool attached = false;
        try
        {
            // SetFocus works only within a shared input queue, so this thread attaches to the
            // thread that owns the video window.
            if (ownerThread != me)
                attached = AttachThreadInput(me, ownerThread, true);
            SetForegroundWindow(Handle);
            SetFocus(video);
            // The status line reports whether keyboard focus actually reached the video window.
            state.Text = GetFocus() == video
                ? "키보드 연결됨 · " + fps.Text + " FPS · " + resolution.Text
                : "영상 화면을 클릭해 키보드를 연결하세요.";
        }
        finally
        {
            if (attached) AttachThreadInput(me, ownerThread, false);
        }
    }

    protected override void WndProc(ref Message m)
    {
        // 0x210 is WM_PARENTNOTIFY with a left-button-down in its low word, and 0x021 is
        // WM_MOUSEACTIVATE.
        bool activate = m.Msg == 0x210 && ((m.WParam.ToInt64() & 0xFFFF) == 0x201)
            || m.Msg == 0x021;
        base.WndProc(ref m);
        if (activate && !closing && video != IntPtr.Zero && !showingDetails &&
            screen.RectangleToScreen(screen.ClientRectangle).Contains(Cursor.Position))
        {
            // The real window procedure has dispatched the click first. Provide
            // one follow-up focus pass so the member does not click twice to type.
            BeginInvoke(new Action(FocusVideo));
        }
    }

    /// <summary>
    /// Windows Forms and the clipboard require a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // An exception thrown while building or running the window is shown in a message box, and
        // the program then ends.
        try { Application.Run(new SelteBexPlayer(args)); }
        catch (Exception ex) { PortalLocale.Show(ex.Message, "quavito PC 연결"); }
    }
}
