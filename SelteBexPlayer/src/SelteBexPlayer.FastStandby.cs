using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal partial class SelteBexPlayer : Form
{
    /// <summary>
    /// Reads the restore status, which must contain a 64-hex baselineId, a creation time and
    /// canReset true. It then asks for confirmation with No as the default, and posts the same hash
    /// back with confirmed true. Both requests run on a pool thread. The button stays disabled
    /// until finally, which also runs when the user declines.
    /// </summary>
    async void BtnRestoreReset_Click(object s, EventArgs e)
    {
        if (closing || video == IntPtr.Zero) return;
        restore.Enabled = false;
        try
        {
            string r = await System.Threading.Tasks.Task.Run(() =>
                SelteBexApi.Raw(adminToken.Text.Trim(), "GET", "/api/restore/status", false, null));
            System.Text.RegularExpressions.Match hash = System.Text.RegularExpressions.Regex.Match(r, "\"baselineId\"\\s*:\\s*\"([a-f0-9]{64})\"");
            System.Text.RegularExpressions.Match createdMatch = System.Text.RegularExpressions.Regex.Match(r, "\"baselineCreatedUtc\"\\s*:\\s*\"([^\"]+)\"");
            string createdText = createdMatch.Groups[1].Value;
            if (!hash.Success || !createdMatch.Success
                || !System.Text.RegularExpressions.Regex.IsMatch(r, "\"canReset\"\\s*:\\s*true"))
                throw new Exception(PortalLocale.T("복구 구성요소가 준비되지 않았습니다."));
            DateTime createdUtc;
            // A parseable time is shown in local short format; otherwise the raw text is shown.
            string created = DateTime.TryParse(createdText, out createdUtc)
                ? createdUtc.ToLocalTime().ToString("g") : createdText;
            DialogResult confirmed = MessageBox.Show(this,
                PortalLocale.T("복구 기준: ") + created + "\n" + PortalLocale.T("저장된 기준으로 초기화 후 재부팅할까요? C 드라이브의 이후 변경 내용은 삭제됩니다."), PortalLocale.T("관리자 복구"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirmed != DialogResult.Yes) return;
            await System.Threading.Tasks.Task.Run(() => SelteBexApi.Raw(adminToken.Text.Trim(), "POST", "/api/restore/reset", false,
                "{\"hash\":\"" + hash.Groups[1].Value + "\",\"confirmed\":true}"));
            state.Text = PortalLocale.T("복구 작업과 재부팅을 예약했습니다.");
        }
        catch (Exception ex) { PortalLocale.Show(this, PortalLocale.T("원격 PC 명령을 보내지 못했습니다.") + "\n" + ex.Message); }
        finally { restore.Enabled = true; }
    }

    /// <summary>
    /// Needs a connected video window. In member-deferred mode the action goes to stdout as
    /// SELTEBEX_SYSTEM:action instead of over HTTP. Otherwise a session token is first read from
    /// the local service and sent as a header, and the player token and action go in the JSON body.
    /// A missing session token or player token raises an error that is shown in a message box.
    /// </summary>
    async void SystemAction(string action)
    {
        if (closing || video == IntPtr.Zero) { PortalLocale.Show(this, "원격 화면이 연결된 뒤 사용해 주세요."); return; }
        if (memberDeferred) { Console.WriteLine("SELTEBEX_SYSTEM:" + action); return; }
        try
        {
            string playerToken = clipboardToken;
            if (string.IsNullOrEmpty(playerToken)) throw new Exception("PC에 다시 연결한 뒤 사용해 주세요.");
            await System.Threading.Tasks.Task.Run(delegate
            {
                using (WebClient c = new WebClient())
                {
                    c.Encoding = Encoding.UTF8;
                    string session = c.DownloadString("http://127.0.0.1:43120/api/session");
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(session, "\"token\"\\s*:\\s*\"([^\"]+)\"");
                    if (!m.Success) throw new Exception("관리자 인증을 확인해 주세요.");
                    c.Headers["X-SelteBex-Token"] = m.Groups[1].Value; c.Headers["Content-Type"] = "application/json";
                    c.UploadString("http://127.0.0.1:43120/api/player-system", "{\"token\":\"" + playerToken + "\",\"action\":\"" + action + "\"}");
                }
            });
            state.Text = "원격 PC에 명령을 보냈습니다.";
        }
        catch (Exception ex) { PortalLocale.Show(this, PortalLocale.T("원격 PC 명령을 보내지 못했습니다.") + "\n" + RemoteSystemError(ex)); }
    }

    /// <summary>
    /// Progress text changes only while waiting for readiness.
    /// </summary>
    void ProgressText(string detail)
    {
        if (!closing && waitingReady) { state.Text = progress.Text = detail; }
    }

    async void FastClipboardSync(object s, EventArgs e)
    {
        await SyncRemoteClipboard();
    }

    /// <summary>
    /// Overlapping calls are harmless because EngineWatch returns while a probe is still running.
    /// </summary>
    async void FastAuto(object s, EventArgs e)
    {
        await EngineWatch();
    }

    /// <summary>
    /// Modal variant of the quality dialog whose presets run upward: 0 is 480p/12/3, 1 is 720p/24/5
    /// and 2 is 1080p/60/15. Editing resolution or FPS switches the preset to custom, but editing
    /// Mbps does not. The selectors are added only when Session.PlayerMode is false.
    /// </summary>
    void FastQuality(object s, EventArgs e)
    {
        Form dialog = new Form();
        dialog.Text = "재생품질";
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.ClientSize = new Size(390, 190);
        dialog.BackColor = Color.White;
        Label profileLabel = Line("재생품질", 34);
        ComboBox profile = Combo(76, 34, 150);
        profile.Items.AddRange(new object[] { PortalLocale.T("낮음 (느림 망·발표용)"), PortalLocale.T("보통 (일반 권장)"), PortalLocale.T("높음 (유선·짧은 텍스트)"), PortalLocale.T("직접 설정") });
        Label sizeLabel = Line("해상도", 82);
        ComboBox size = Combo(76, 82, 120); size.Items.AddRange(new object[] { "480p", "720p", "1080p" });
        Label frameLabel = Line("FPS", 130);
        ComboBox frames = Combo(76, 130, 120); frames.Items.AddRange(new object[] { "12", "24", "48", "60" });
        Label bitrateLabel = Line("Mbps", 178);
        ComboBox bandwidth = Combo(76, 178, 120); bandwidth.Items.AddRange(new object[] { "3", "5", "8", "15", "25" });
        // Resolution text containing "480" or "1080" picks that entry; anything else picks 720p.
        size.Text = resolution.Text.Contains("480") ? "480p" : resolution.Text.Contains("1080") ? "1080p" : "720p";
        frames.Text = fps.Text; bandwidth.Text = rate.Text;
        bool syncing = false;
        EventHandler manual = delegate { if (!syncing) profile.SelectedIndex = 3; }; size.SelectedIndexChanged += manual; frames.SelectedIndexChanged += manual;
        EventHandler fromProfile = delegate {
            int value = profile.SelectedIndex; if (value < 0 || value >= 3) return;
            syncing = true; size.SelectedIndex = value; frames.SelectedItem = new[] { "12", "24", "60" }[value];
            bandwidth.SelectedItem = new[] { "3", "5", "15" }[value]; syncing = false;
        };
        profile.SelectedIndexChanged += fromProfile;
        if (!Session.PlayerMode)
        {
            dialog.Controls.AddRange(new Control[] { profileLabel, profile, sizeLabel, size, frameLabel, frames, bitrateLabel, bandwidth });
        }
        dialog.Owner = this;
        StyleDialog(dialog, false, false);
        Button cancel = FlatButton("Cancel", 238), apply = FlatButton("Apply", 310);
        cancel.BackColor = Color.White; cancel.ForeColor = SelteBexPlayer.Ink; cancel.FlatAppearance.BorderColor = SelteBexPlayer.GreenDark; cancel.FlatAppearance.BorderSize = 1; apply.Tag = "toolbarBlue";
        dialog.Controls.AddRange(new Control[] { cancel, apply });
        cancel.Click += delegate { dialog.Close(); }; apply.Click += delegate {
            int framesValue, bitrateValue;
            // Apply needs numeric FPS and Mbps. The size index picks the token, and the dialog
            // closes only when ApplyQuality accepts.
            if (int.TryParse(frames.Text, out framesValue) && int.TryParse(bandwidth.Text, out bitrateValue) && ApplyQuality(new[] { "480p", "720p", "1080p" }[size.SelectedIndex], framesValue, bitrateValue)) dialog.Close();
        };
        dialog.ShowDialog(this);
        // A dialog shown with ShowDialog is not disposed on close, so it is disposed here.
        dialog.Dispose();
    }

    static readonly Color Ink = Color.FromArgb(33, 33, 33), GreenDark = Color.FromArgb(27, 94, 32);
    static class Session { public static readonly bool PlayerMode = true; }
    readonly TextBox adminToken;
    static Label Line(string text, int top) { return new Label { Text = text, Left = 12, Top = top, AutoSize = true }; }
    static ComboBox Combo(int left, int top, int width) { return new ComboBox { Left = left, Top = top, Width = width, DropDownStyle = ComboBoxStyle.DropDownList }; }
    static Button FlatButton(string text, int left) { return new Button { Text = text, Left = left, FlatStyle = FlatStyle.Flat }; }
    static void StyleDialog(Form dialog, bool sizable, bool help) { PortalBrand.Dark(dialog); }

    static class SelteBexApi
    {
        /// <summary>
        /// A null body sends a GET through DownloadString whatever method is passed; a body is
        /// posted as JSON with the given method. Every request carries the token header.
        /// </summary>
        public static string Raw(string token, string method, string path, bool quiet, string body)
        {
            using (WebClient c = new WebClient())
            {
                c.Encoding = Encoding.UTF8;
                c.Headers["X-SelteBex-Token"] = token;
                if (body == null) return c.DownloadString("http://127.0.0.1:43120" + path);
                c.Headers["Content-Type"] = "application/json";
                return c.UploadString("http://127.0.0.1:43120" + path, method, body);
            }
        }
    }

    /// <summary>
    /// Only one probe runs at a time, guarded by the probing flag. A failed ping counts as 2000 ms.
    /// baseline is the lowest successful round trip. A probe is slow when it fails or exceeds the
    /// larger of 1.8×baseline and baseline+80: a 20 ms baseline gives a 100 ms threshold, and a 200
    /// ms baseline gives 360. bad and good count consecutive slow and fast probes. After 6 slow
    /// probes with auto on, only a hint appears; quality is not changed.
    /// </summary>
    async System.Threading.Tasks.Task EngineWatch()
    {
        if (probing || closing || engine == null || engine.HasExited || video == IntPtr.Zero) return;
        probing = true;
        try
        {
            using (Ping ping = new Ping())
            {
                PingReply reply = await ping.SendPingAsync(address, 2000);
                if (closing) return;
                bool ok = reply.Status == IPStatus.Success;
                double value = ok ? reply.RoundtripTime : 2000;
                if (ok) baseline = baseline == 0 ? value : Math.Min(baseline, value);
                bool slow = !ok || value > Math.Max(baseline * 1.8, baseline + 80);
                bad = slow ? bad + 1 : 0;
                good = slow ? 0 : good + 1;
                state.Text = (ok ? "지연 " + value + " ms" : "지연 측정 응답 없음") + " · " + fps.Text + " FPS · " + resolution.Text + (auto.Checked ? " · 자동" : "");
                if (auto.Checked && baseline > 0 && bad >= 6)
                    state.Text = PortalLocale.T("연결 지연이 지속됩니다. 현재 화질은 유지합니다. 필요하면 Mbps를 낮춰 주세요.");
            }
        }
        catch { if (!closing) state.Text = "지연 측정을 사용할 수 없습니다. 현재 영상 설정을 유지합니다."; }
        finally { probing = false; }
    }

    /// <summary>
    /// Does nothing while waiting. Prints FAST_READY once, when video is first seen. Closes with
    /// FAST_FAILED if there is no engine, or if it exited with no prospect of reconnecting. The
    /// rest manages the higher-quality instance until it is revealed.
    /// </summary>
    async void FastTimer(object s, EventArgs e)
    {
        if (waitingReady) return;
        if (reportedVideo && video != IntPtr.Zero && fastVideoAt == DateTime.MinValue) { fastVideoAt = DateTime.UtcNow; Console.WriteLine("FAST_READY"); }
        if (engine == null || (engine.HasExited && (!hadVideo || !AutoReconnectAllowed())))
        {
            Console.WriteLine("FAST_FAILED"); hardClose = true; Close(); return;
        }
        if (fastHigh != null && !fastSwitching && !fastHigh.fastRevealed)
        {
            if (fastHigh.reportedVideo && fastHigh.video != IntPtr.Zero)
            {
                if (fastHigh.fastVideoAt == DateTime.MinValue) { fastHigh.fastVideoAt = DateTime.UtcNow; }
                else if ((DateTime.UtcNow - fastHigh.fastVideoAt).TotalSeconds >= 3)
                {
                    // Focus moves to the new window only if this window, or a window whose
                    // GetAncestor(…, 2) is this one, currently has the foreground.
                    fastSwitching = true; SelteBexPlayer next = fastHigh; IntPtr fastForeground = GetForegroundWindow(); bool promote = fastForeground == Handle || GetAncestor(fastForeground, 2) == Handle;
                    next.Bounds = Bounds; next.FastTaskbar(true); next.fastRevealed = true; next.WindowState = WindowState; next.Show();
                    if (promote) { next.BringToFront(); next.Activate(); SetForegroundWindow(next.Handle); }
                    // Fades in over 10 steps of 20 ms. The fade stops if the new window is
                    // disposed or fastOpened is cleared, and fastSwitching blocks re-entry across
                    // the awaits.
                    for (int q = 1; q <= 10 && !next.IsDisposed && fastOpened; q++)
                    {
                        next.Opacity = q / 10D;
                        await System.Threading.Tasks.Task.Delay(20);
                    }
                    if (!next.IsDisposed && fastOpened)
                    {
                        next.FastTaskbar(true);
                        Hide();
                        next.SyncAudio();
                        if (promote) next.FocusVideo();
                        Console.WriteLine("FAST_HIGH");
                        Console.WriteLine("FAST_HIGH_VISIBLE:" + next.Visible + ":" + IsWindow(next.video));
                    }
                    fastSwitching = false;
                }
            }
            else if ((DateTime.UtcNow - fastOpenedAt).TotalSeconds > 25)
            {
                // With no video 25 s after fastOpenedAt, the higher-quality instance is closed and
                // dropped, and this lower-quality window stays.
                SelteBexPlayer failed = fastHigh; fastHigh = null; failed.Close(); state.Text = "고화질 연결을 준비하지 못했습니다. 저화질 화면을 유지합니다."; Console.WriteLine("FAST_HIGH_FAILED");
            }
        }
    }

    /// <summary>
    /// StartEngineCore marshals ExtendedLimits, which contains this struct, with
    /// Marshal.StructureToPtr for SetInformationJobObject. The field order and types fix that
    /// native layout, so fields must not be reordered or resized.
    /// </summary>
    struct BasicLimits
    {
        public long ProcessTime;
        public long JobTime;
        public uint Flags;
        public UIntPtr Min;
        public UIntPtr Max;
        public uint Active;
        public UIntPtr Affinity;
        public uint Priority;
        public uint Scheduling;
    }

    delegate bool EnumProc(IntPtr h, IntPtr p);

    struct ExtendedLimits
    {
        public BasicLimits Basic;
        public IoCounters Io;
        public UIntPtr ProcessMemory;
        public UIntPtr JobMemory;
        public UIntPtr PeakProcess;
        public UIntPtr PeakJob;
    }

    struct IoCounters
    {
        public ulong ReadOperations;
        public ulong WriteOperations;
        public ulong OtherOperations;
        public ulong ReadBytes;
        public ulong WriteBytes;
        public ulong OtherBytes;
    }

    delegate IntPtr KeyboardHook(int code, IntPtr message, IntPtr data);

    /// <summary>
    /// Signature of the windowEvent callback given to SetWinEventHook in StartEngineCore.
    /// </summary>
    delegate void WindowEvent(IntPtr hook, uint type, IntPtr hwnd, int objectId, int childId, uint thread, uint time);
}
