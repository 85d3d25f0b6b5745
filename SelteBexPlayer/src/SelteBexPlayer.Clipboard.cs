/*
 * Handles the player form's side of two channels: command lines from the member process, and a
 * clipboard shared with the remote PC through a local HTTP endpoint. HandleMemberLine decodes each
 * line and changes window state, shows a message or starts the engine, reporting results on
 * standard output. The clipboard methods share clipboardBusy, pastePending, clipboardToken,
 * clipboardSequence and clipboardOrigin. After each awaited request they recheck the token, the
 * sequence number and the origin revision, dropping any result that arrived after one of them
 * changed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
internal partial class SelteBexPlayer : Form {
    private void HandleMemberLine(string line) {
        if (closing) return;
        try {
            // Payloads are base64 UTF-8 after a fixed prefix, and each Substring start is that
            // prefix's length with its space, 16 for "member-schedule "; bad base64 throws into
            // the catch below.
            if (line.StartsWith("member-schedule ")) {
                ReceiveEndSchedule(Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(16))));
                return;
            }
            if (line.StartsWith("member-schedule-error ")) {
                EndScheduleError(Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(22))));
                return;
            }
            if (line == "member-show") { MemberShow(); return; }
            if (line == "member-open") { MemberOpen(); return; }
            if (line == "member-hide") {
                // When standbyHidden is set the window is only hidden, and only while it shows the
                // waiting progress; otherwise the line is ignored.
                if (standbyHidden) {
                    if (memberWaitingVisible) {
                        memberWaitingVisible = false;
                        memberWindowWanted = false;
                        memberProgressTimer.Stop();
                        Hide();
                        Console.WriteLine("SELTEBEX_SHELL_HIDDEN");
                    }
                    return;
                }
                if (ReturnToStandby()) return;
                hardClose = true;
                Close();
                return;
            }
            if (line == "member-close-cancel") { gpClosePending = false; return; }
            if (line.StartsWith("member-system-error ")) {
                PortalLocale.Show(this, Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(20))), "원격 PC 명령 실패");
                return;
            }
            if (line == "member-system-ok") { state.Text = "원격 PC에 명령을 보냈습니다."; return; }
            if (line.StartsWith("member-info ")) {
                string info = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(12)));
                if (info.Length > 0 && info.Length <= 128) SetMemberInfo(info);
                return;
            }
            if (line.StartsWith("member-status ")) {
                string stage = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(14)));
                if (stage.Length <= 1024) { memberStage = stage; MemberProgress(); }
                return;
            }
            // Config lines count only while waitingReady is set, and it is cleared below, so a
            // second config line is ignored.
            if (line.StartsWith("member-config ") && waitingReady) {
                string[] parts = line.Split(' ');
                if (parts.Length != 4) throw new Exception("연결 정보를 확인하지 못했습니다.");
                IPAddress ip; int seconds;
                string host = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                string profile = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                // All checks must pass: an IPv4 host, a profile folder holding portable.dat, and a
                // whole number from 1000 to 70000; any failure throws the same message.
                if (!IPAddress.TryParse(host, out ip) || ip.AddressFamily != AddressFamily.InterNetwork
                    || !Directory.Exists(profile) || !File.Exists(Path.Combine(profile, "portable.dat"))
                    || !int.TryParse(parts[3], out seconds) || seconds < 1000 || seconds > 70000)
                    throw new Exception("연결 정보를 확인하지 못했습니다.");
                address = host;
                args[1] = host;
                Environment.SetEnvironmentVariable("SELTEBEX_PLAYER_PROFILE", profile);
                RenewTrial(seconds);
                waitingReady = false;
                memberStage = "첫 원격 화면을 기다리고 있습니다.";
                StartEngine();
                MemberProgress();
                Console.WriteLine("SELTEBEX_MEMBER_STARTED");
            }
        } catch (Exception exception) {
            // Any failure, including a bad config or bad base64, becomes the shown progress stage
            // and is reported as failed on standard output.
            memberStage = exception.Message;
            MemberProgress();
            Console.WriteLine("SELTEBEX_MEMBER_FAILED");
        }
    }

    private readonly ToolTip restoreTip = new ToolTip();
    private async void FetchRestoreState(object s, EventArgs e) {
        if (memberDeferred) return;
        try {
            string result = await Task.Run(() => RestoreRequest("status", null));
            restore.Visible = true;
            // Once status succeeds the button is shown, but it is enabled only when the reply has
            // canReset true, with any spacing after the colon; an exception hides it.
            restore.Enabled = Regex.IsMatch(result, "\"canReset\"\\s*:\\s*true");
            restoreTip.SetToolTip(restore, PortalLocale.T(restore.Enabled ? "저장된 기준으로 복구합니다." : "복구 구성요소가 준비되지 않았습니다."));
        } catch { restore.Visible = false; }
    }

    private async void ResetRestoreTarget(object s, EventArgs e) {
        if (memberDeferred) return;
        try {
            string result = await Task.Run(() => RestoreRequest("status", null));
            // The reset needs the 64-character lowercase hex hash from the status reply, and
            // without it the method throws before asking the user.
            var hash = Regex.Match(result, "\"hash\"\\s*:\\s*\"([a-f0-9]{64})\"");
            if (!hash.Success) throw new InvalidOperationException("복구 기준을 확인하지 못했습니다.");
            if (Message(this, "선택한 PC를 현재 상태로 복구하도록 기준을 변경합니다.\r\n\r\n복원설정이 포함된 새로운 기준을 만듭니다.\r\n\r\n기준 변경을 시작하시겠습니까?", "복구 기준 변경", MessageBoxButtons.OKCancel) == DialogResult.OK) {
                restore.Enabled = false; state.Text = "복구 기준을 변경하고 있습니다.";
                var started=DateTime.UtcNow;
                await Task.Run(() => RestoreRequest("reset", hash.Groups[1].Value));
                // Status is then polled until it reports idle, written without spaces, or until 40
                // seconds have passed since the reset started.
                while(DateTime.UtcNow-started<TimeSpan.FromSeconds(40))
                    if(RestoreRequest("status",null).Contains("\"state\":\"idle\""))break;
                state.Text = "복구 기준을 변경했습니다.";
                Message(this, "복구 기준을 변경했습니다.", "SelteBex", MessageBoxButtons.OK);
            }
        } catch (Exception exception) { restore.Enabled = true; state.Text = "복구 기준을 변경하지 못했습니다."; Message(this, exception.Message, "복구 기준 변경 실패", MessageBoxButtons.OK); }
    }

    private static DialogResult Message(IWin32Window owner, string text, string title, MessageBoxButtons buttons) {
        return PortalLocale.Show(owner, text, title, buttons, MessageBoxIcon.None);
    }

    private async Task<bool> PushClipboard(string token) {
        if (!WinFormsClipboard.ContainsText()) return false;
        // The sequence number and origin revision are taken before the text is read, so a copy
        // made during the upload is detected afterwards.
        uint begin = GetClipboardSequenceNumber(); int origin = clipboardOrigin.Revision; string text = WinFormsClipboard.GetText();
        if (text.Length > 65535) return false;
        clipboardWriting = true;
        try {
            using (WebClient client = new WebClient()) {
                client.Encoding = Encoding.UTF8;
                client.Headers["Authorization"] = "Bearer " + token;
                client.Headers["Content-Type"] = "application/json";
                // The body carries the UTF-8 text in base64: "abc" is sent as {"base64":"YWJj"}.
                await client.UploadStringTaskAsync("http://127.0.0.1:43120/api/gpu/clipboard", "POST",
                    "{\"base64\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "\"}");
            }
        } finally { clipboardWriting = false; }
        // A changed token or a closing or parking window means the upload no longer belongs to the
        // live session, so nothing is recorded.
        if (token != clipboardToken || closing || parked || parking)
            return false;
        if (begin != GetClipboardSequenceNumber() || origin != clipboardOrigin.Revision) return false;
        clipboardSequence = begin; clipboardInitialized = true; lastRemoteClipboard = text;
        clipboardOrigin.Confirm(token, begin, origin);
        return true;
    }

    private async void PasteCoreIfClipboardReady() {
        await PasteRemoteCore();
    }

    private async Task PasteRemoteCore() {
        // pastePending stops a second paste from starting while one runs, and SyncRemoteClipboard
        // also stands aside while it is set.
        if (pastePending) return;
        pastePending = true;
        bool operationStarted = false;
        string token = clipboardToken;
        try {
            if (!ClipboardActive() || string.IsNullOrEmpty(token)) return;
            ClaimClipboard();
            if (!CanPasteWithoutTransfer(token)) {
                // Waits at most 100 times 50 ms, 5 seconds, for another clipboard operation, then
                // gives up if it is still busy or the session changed.
                for (int attempt = 0; clipboardBusy && attempt < 100; attempt++) await Task.Delay(50);
                if (clipboardBusy || !ClipboardActive() || token != clipboardToken || !OwnClipboard()) return;
                operationStarted = true;
                clipboardBusy = true;
                bool pushed = CanPasteWithoutTransfer(token) || await PushClipboard(token);
                if (!pushed) return;
            }
            if (token != clipboardToken || !ClipboardActive() || !OwnClipboard()) return;
            // Sends Ctrl+V; Ctrl is pressed and released only when the user is not already holding
            // it, so a held Ctrl stays down.
            bool ctrl=(GetAsyncKeyState(17)&0x8000)!=0;
            if(!ctrl)keybd_event(17,0,0,UIntPtr.Zero);
            keybd_event(86,0,0,UIntPtr.Zero); keybd_event(86,0,2,UIntPtr.Zero);
            if(!ctrl)keybd_event(17,0,2,UIntPtr.Zero);
        } catch { state.Text="복사한 내용을 보내지 못했습니다. 다시 붙여넣어 주세요."; }
        finally { if (operationStarted) clipboardBusy = false; pastePending = false; }
    }

    private async void SyncClipboardAfterGuestWrite() {
        await Task.Delay(80);   // Give the guest a brief chance to finish a User copy first.
        // Waits up to 50 times 20 ms, one second, for a running operation; if busy is still set,
        // the sync then returns at once.
        for (int waited = 0; clipboardBusy && waited < 50; waited++) await Task.Delay(20);
        if (!closing && !IsDisposed) await SyncRemoteClipboard();
    }

    private async Task SyncRemoteClipboard() {
        if (fastStandby && (!fastOpened || !Visible)) return;
        if (fastChild && !fastRevealed) return;
        if (closing || clipboardBusy || clipboardToken == null || video == IntPtr.Zero) return;
        bool active=ClipboardActive();
        if (active) { lastActive=DateTime.UtcNow; ClaimClipboard(); }
        if (!OwnClipboard() || (!active && DateTime.UtcNow>copyPendingUntil) || pastePending) return;
        clipboardBusy = true;
        uint local = GetClipboardSequenceNumber(); string token = clipboardToken; int localOrigin=clipboardOrigin.Revision;
        try {
            // Runs when the window is active, before the first sync, or when the local clipboard
            // is unchanged since the last sync, so an inactive window's newer local copy is left
            // alone.
            if (active || !clipboardInitialized || local==clipboardSequence) {
                // Pushes instead of pulling when the window is active, the copy wait has passed,
                // the local clipboard changed since the last sync and clipboardOrigin.IsRemote is
                // false for it.
                if (active && DateTime.UtcNow>copyPendingUntil && (!clipboardInitialized || local!=clipboardSequence)
                    && !clipboardOrigin.IsRemote(token,local)) { await PushClipboard(token); return; }
                using (WebClient client = new WebClient()) {
                    client.Encoding = Encoding.UTF8;
                    client.Headers["Authorization"] = "Bearer " + token;
                    string text = await client.DownloadStringTaskAsync("http://127.0.0.1:43120/api/gpu/clipboard");
                    if (closing||parked||parking||token!=clipboardToken||text.Length>65535||!OwnClipboard()) return;
                    // A local copy made during the download changes the sequence number or
                    // revision, and the remote text is then dropped instead of overwriting it.
                    if (local!=GetClipboardSequenceNumber() || localOrigin!=clipboardOrigin.Revision) return;
                    bool changed = text != lastRemoteClipboard || !clipboardInitialized || local != clipboardSequence;
                    // Empty remote text never clears the local clipboard, though it is still
                    // stored as the last remote value.
                    if (changed && text.Length>0) WinFormsClipboard.SetText(text);
                    lastRemoteClipboard = text;
                    // The sequence number is read again after SetText, so this write is not later
                    // taken for a new local copy and pushed back.
                    clipboardSequence = GetClipboardSequenceNumber();
                    clipboardInitialized = true;
                    clipboardOrigin.Confirm(token,clipboardSequence,localOrigin);
                }
            }
        }
        catch {}
        finally { clipboardBusy = false; }
    }
}
