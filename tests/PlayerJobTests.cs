extern alias player;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

// Player jobs 1-17 (JOBS.md), the player run as the member client runs it.
public class PlayerJobTests
{
    const string S = "stream 127.0.0.1 Desktop", Status = "(PC 연결|키보드 연결됨) · 60 FPS · 1080p";
    static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
    static string Token() { return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N").Substring(0, 16); }
    static string Read(string f) { try { return File.ReadAllText(f).Trim(); } catch { return null; } }
    static void Ready(Player p) { p.WaitFor("^SELTEBEX_STAGE:control-connected$"); X.WaitWindow(Status); }
    // The player's own files without its engine, in a folder the caller deletes.
    static string PlayerCopy()
    {
        string copy = Path.Combine(Path.GetTempPath(), "sbp-copy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(copy);
        foreach (var f in Directory.GetFiles(Proc.Root + "/out/player")) File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
        return copy;
    }
    static void Eventually(Func<bool> f, string what, int ms = 8000) { Assert.True(Proc.Until(f, ms), what); }

    [Fact]
    public void Job01_ConnectEmbedsEngineAndReportsStages()
    {
        using (var p = new Player(S))
        {
            Ready(p);
            foreach (var stage in new[] { "engine-launched", "serverinfo-request", "app-launch-request", "app-response", "rtsp-start", "control-start" })
                Assert.NotNull(p.Find("^SELTEBEX_STAGE:" + stage + "$"));
            Assert.EndsWith("runtime/gpu/moonlight/Moonlight.exe stream 127.0.0.1 Desktop --no-vsync --no-frame-pacing", Player.Cmd(p.Engine()));
            Assert.Matches(@"\n {6,}0x[0-9a-f]+ ""quavito · 127\.0\.0\.1"": \(""SDL_app""", X.Tree());
            Eventually(() => p.Diagnostics().Contains("video-first") && p.Diagnostics().Contains("render-window width="), "diagnostics log");
            Assert.DoesNotContain("127.0.0.1", p.Diagnostics());
        }
    }

    [Fact]
    public void Job02_WrongStartsAreRefused()
    {
        foreach (var c in new[] {
            new[] { "stream 127.0.0.1", "관리 화면의 PC 연결 버튼으로 실행하세요." }, new[] { "play 127.0.0.1 Desktop", "관리 화면의 PC 연결 버튼으로 실행하세요." },
            new[] { S + " --seltebex-reusable --seltebex-trial-ms 999", "무료 이용 허가가 올바르지 않습니다." },
            new[] { S + " --seltebex-trial-ms 5000", "무료 이용 허가가 올바르지 않습니다." },
            new[] { S + " --seltebex-member-deferred", "계정 연결 정보가 필요합니다." } })
            Assert.Equal(c[1], Assert.ThrowsAny<Exception>(() => new player::SelteBexPlayer(c[0].Split(' '))).Message);
        string copy = PlayerCopy();
        try
        {
            using (var p = new Player(S + " --seltebex-reusable --seltebex-wait-ready", copy))
            {
                X.WaitWindow("연결을 준비하고 있습니다…");
                p.Send("start");
                X.WaitWindow("PC 영상 엔진 파일이 없습니다\\.");
                Assert.Empty(p.Engines());
            }
            using (var p = new Player(S, copy))
            {
                X.WaitWindow("quavito PC 연결");
                Assert.Empty(p.Engines());
            }
        }
        finally { Directory.Delete(copy, true); }
    }

    [Fact]
    public void Job03_QualityRestartsEngine()
    {
        using (var p = new Player(S))
        {
            Ready(p);
            X.Pick("60", 5); X.Pick("1080p", 4); X.Pick("15", 4);
            X.Click("설정 적용");
            p.WaitFor("^SELTEBEX_QUALITY:720p:90:10000$");
            Eventually(() => p.Engines().Any(e => Player.Cmd(e).EndsWith("--fps 90 --bitrate 10000 --720")), "toolbar quality");
            X.WaitWindow(@"(PC 연결|키보드 연결됨|지연 \d+ ms) · 90 FPS · 720p");
            X.Click("화질 설정");
            X.Pick("직접 설정", 4);
            X.Click("이 PC에 적용");
            p.WaitFor("^SELTEBEX_QUALITY:480p:12:3000$");
            Eventually(() => p.Engines().Any(e => Player.Cmd(e).EndsWith("--fps 12 --bitrate 3000 --resolution 854x480")), "preset quality");
        }
    }

    [Fact]
    public void Job04_FullScreenAndWindowFull()
    {
        using (var p = new Player(S))
        {
            Ready(p);
            X.Click("전체 화면");
            Eventually(() => X.Window("quavito · 127\\.0\\.0\\.1").Value.Contains("1600x1000+0+0"), "full screen bounds");
            Assert.True(X.Viewable(X.WaitWindow("창 모드 ×").Groups[1].Value));
            Assert.False(X.Viewable(X.Window("설정 적용").Groups[1].Value));
            X.Click("창 모드 ×");
            Eventually(() => X.Window("quavito · 127\\.0\\.0\\.1").Value.Contains("1312x813"), "window mode again");
            Assert.True(X.Viewable(X.Window("설정 적용").Groups[1].Value));
            X.Run("xdotool", "windowsize " + X.Window("quavito · 127\\.0\\.0\\.1").Groups[1].Value + " 800 400");
            Eventually(() => !X.Viewable(X.Window("설정 적용").Groups[1].Value), "compact layout hides the toolbar");
        }
    }

    [Fact]
    public void Job05_SoundFollowsChoiceAndFile()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "off");
        using (var p = new Player(S + " --seltebex-audio-file " + file))
        {
            Ready(p);
            string mute = p.Tmp + "/seltebex-audio-" + p.Engine() + ".txt";
            Eventually(() => Read(mute) == "1" && Read(file + ".status") == "off", "muted");
            X.Click("소리 꺼짐");
            Eventually(() => Read(file) == "on" && Read(mute) == "0" && Read(file + ".status") == "on", "unmuted");
            X.WaitWindow("소리 켜짐");
        }
        File.Delete(file); File.Delete(file + ".status");
    }

    [Fact]
    public void Job06_CursorSizeSavedAndSynced()
    {
        using (var p = new Player(S))
        {
            Ready(p);
            string file = p.Data + "/SelteBex/cursor-size.txt";
            X.Pick("커서", 5, 55);
            Eventually(() => Read(file) == "100", "saved 100");
            X.Pick("커서", 4, 55);
            Eventually(() => Read(file) == "75", "saved 75");
        }
    }

    [Fact]
    public void Job07_ClipboardPullsRemoteCopyAndPushesLocalCopy()
    {
        string token = Token();
        using (var service = new Service(token))
        using (var p = new Player(S + " --seltebex-clipboard-token " + token))
        {
            Ready(p);
            // this thread owns the X clipboard until the test ends its loop through the owner control
            var owner = new System.Windows.Forms.Control(); var owned = new ManualResetEvent(false);
            var local = new Thread(() => { owner.CreateControl(); System.Windows.Forms.Clipboard.SetText("로컬"); owned.Set(); System.Windows.Forms.Application.Run(); }) { IsBackground = true };
            local.SetApartmentState(ApartmentState.STA); local.Start();
            Assert.True(owned.WaitOne(10000));
            try { service.WaitFor("^clipboard set " + token.Substring(0, 8) + " 2 chars$", 10000); }
            finally { owner.BeginInvoke(new Action(System.Windows.Forms.Application.ExitThread)); local.Join(5000); }
            using (var c = new WebClient())
            {
                c.Headers["Authorization"] = "Bearer " + token; c.Headers["Content-Type"] = "application/json";
                c.UploadString("http://127.0.0.1:43120/api/gpu/clipboard", "{\"base64\":\"" + B64("원격 복사") + "\"}");
            }
            int mark = service.Mark;
            X.Key(0xffe3, 0x63);
            service.WaitFor("^clipboard get " + token.Substring(0, 8) + " 5 chars$", 10000, mark);
        }
    }

    [Fact]
    public void Job08_RemoteCommandsGoThroughService()
    {
        string token = Token();
        using (var service = new Service(token))
        using (var p = new Player(S + " --seltebex-clipboard-token " + token, null, "SELTEBEX_MEMBER_KIND=pc"))
        {
            Ready(p);
            service.WaitFor("^player-system restore-options token=" + token.Substring(0, 8));
            Eventually(() => X.Viewable(X.WaitWindow("초기화 후 재부팅").Groups[1].Value), "restore button");
            X.Click("Ctrl+Alt+Del");
            service.WaitFor("^player-system restore-fkey-refresh token=" + token.Substring(0, 8));
            string fresh = service.WaitFor("^owner-auth ").Substring(11);
            service.WaitFor("^player-system restore-cad token=" + fresh);
            X.WaitWindow("quavito PC 시스템");
        }
    }

    [Fact]
    public void Job09_NetworkWatchShowsDelay()
    {
        using (var p = new Player(S))
        {
            Ready(p);
            X.WaitWindow(@"지연 \d+ ms · 60 FPS · 1080p", 15000);
        }
    }

    [Fact]
    public void Job10_EngineEndReconnectsAfterThreeSeconds()
    {
        using (var p = new Player(S))
        {
            Ready(p);
            int first = p.Engine();
            Process.GetProcessById(first).Kill();
            var clock = Stopwatch.StartNew();
            X.WaitWindow("영상 통신이 끊겨 다시 연결하는 중입니다…", 3000);
            Eventually(() => p.Engines().Any(e => e != first), "new engine", 10000);
            Assert.InRange(clock.ElapsedMilliseconds, 2500, 6000);
            Assert.Equal(2, p.Lines.Count(l => l == "SELTEBEX_STAGE:engine-launched"));
        }
    }

    [Fact]
    public void Job11_ManagedSessionParksResumesAndIdlesOut()
    {
        using (var p = new Player(S + " --seltebex-reusable --seltebex-wait-ready"))
        {
            X.WaitWindow("연결을 준비하고 있습니다…");
            p.Send("prepare-detail " + B64("원격 PC를 깨우는 중"));
            X.WaitWindow("원격 PC를 깨우는 중");
            p.Send("prepare-route 127.0.0.2");
            X.WaitWindow("quavito · 127\\.0\\.0\\.2");
            Assert.Empty(p.Engines());
            p.Send("start");
            p.WaitFor("^SELTEBEX_WINDOW_READY$"); p.WaitFor("^SELTEBEX_VIDEO_MS:\\d+$");
            int first = p.Engine();
            Assert.Contains("moonlight-reuse/Moonlight.exe stream 127.0.0.2 Desktop", Player.Cmd(first));
            int mark = p.Mark;
            p.Send("retry");
            p.WaitFor("^SELTEBEX_WINDOW_READY$", 15000, mark);
            int second = p.Engine();
            Assert.NotEqual(first, second);
            X.Click("원격 종료");
            p.WaitFor("^SELTEBEX_IDLE$");
            Assert.Equal(new[] { second }, p.Engines());
            mark = p.Mark;
            p.Send("resume " + Token());
            p.WaitFor("^SELTEBEX_RESUMED$", 5000, mark);
            p.WaitFor("^SELTEBEX_VIDEO_MS:\\d+$", 10000, mark);
            mark = p.Mark;
            X.Click("원격 종료");
            p.WaitFor("^SELTEBEX_IDLE$", 10000, mark);
            Assert.False(p.Exits(25000));
            Assert.True(p.Exits(10000));
            Assert.Equal("SELTEBEX_CLOSED", p.Lines.Last());
        }
    }

    [Fact]
    public void Job12_PrewarmAndPool()
    {
        using (var p = new Player(S + " --seltebex-reusable --seltebex-wait-ready", null, "SELTEBEX_ENGINE_PREWARM=1"))
        {
            int engine = p.Engine();
            Thread.Sleep(1500);
            Assert.Null(p.Find("SELTEBEX_STAGE:serverinfo-request"));
            p.Send("start");
            p.WaitFor("^SELTEBEX_PREWARM_RELEASED$");
            p.WaitFor("^SELTEBEX_WINDOW_READY$");
            Assert.Equal(new[] { engine }, p.Engines());
        }
        using (var p = new Player("stream 10.0.0.1 Desktop --seltebex-reusable --seltebex-wait-ready", null,
            "SELTEBEX_ENGINE_PREWARM=1", "SELTEBEX_PREWARM_HIDDEN=1", "SELTEBEX_ENGINE_POOL=1"))
        {
            p.Engine();
            p.Send("prepare-owner " + B64("{\"id\":\"12345678\",\"address\":\"127.0.0.1\",\"token\":\"t\"}"));
            Thread.Sleep(1500);
            Assert.DoesNotContain("SelteBex - ", X.Tree());
            p.Send("prepare-owner " + B64("{\"id\":\"123456789\",\"address\":\"127.0.0.1\",\"token\":\"t\"}"));
            Assert.True(X.Viewable(X.WaitWindow("SelteBex - 127\\.0\\.0\\.1").Groups[1].Value));
            p.Send("start");
            p.WaitFor("^SELTEBEX_PREWARM_RELEASED$");
            p.WaitFor("^SELTEBEX_WINDOW_READY$");
            p.WaitFor("^SELTEBEX_STAGE:app-launch-request$");
        }
    }

    // Job 13 is not run (Mono shares no named events), but the standby engine's stderr lines reach the player.
    [Fact]
    public void Job13_StandbyEngineFirstFrameTimeIsReported()
    {
        string copy = PlayerCopy();
        try
        {
            foreach (var e in new[] { "moonlight/Moonlight.exe", "moonlight-reuse/Moonlight.exe", "moonlight-reuse/Moonlight-Standby.exe" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(copy + "/runtime/gpu/" + e));
                File.WriteAllText(copy + "/runtime/gpu/" + e, "#!/bin/sh\necho 'SELTEBEX_STANDBY_FIRST_FRAME ms=1234' >&2\nsleep 30\n");
            }
            X.Run("chmod", "-R +x " + copy + "/runtime");
            using (var p = new Player(S + " --seltebex-reusable --seltebex-wait-ready", copy, "SELTEBEX_ENGINE_PREWARM=1", "SELTEBEX_PLAYER_STANDBY=1"))
                Assert.Equal("SELTEBEX_STANDBY_ACTIVE:1234", p.WaitFor("^SELTEBEX_STANDBY_ACTIVE:"));
        }
        finally { Directory.Delete(copy, true); }
    }

    [Fact]
    public void Job14_DeferredMember()
    {
        string profile = Path.Combine(Path.GetTempPath(), "sbp-profile-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile); File.WriteAllText(profile + "/portable.dat", "");
        using (var p = new Player(S + " --seltebex-member-deferred --seltebex-reusable", null, "SELTEBEX_MEMBER_KIND=pc"))
        {
            p.Send("member-status " + B64("계정 확인 중"));
            X.WaitWindow(@"계정 확인 중 · 경과 \d+초");
            p.Send("member-open");
            p.WaitFor("^SELTEBEX_SHELL_OPEN$");
            p.Send("member-config " + B64("127.0.0.1") + " " + B64(profile + "/missing") + " 5000");
            p.WaitFor("^SELTEBEX_MEMBER_FAILED$");
            p.Send("member-config " + B64("127.0.0.1") + " " + B64(profile) + " 5000");
            p.WaitFor("^SELTEBEX_MEMBER_STARTED$");
            p.WaitFor("^SELTEBEX_WINDOW_READY$");
            Assert.Equal(profile, X.Run("readlink", "/proc/" + p.Engine() + "/cwd").Trim());
            p.Send("member-info " + B64("무료 10:00"));
            X.WaitWindow("누리온 · PC · 무료 10:00");
            X.Click("예약 종료");
            p.WaitFor("^SELTEBEX_SCHEDULE_STATUS$");
            p.Send("member-schedule " + B64("{\"scheduledEndSupported\":true}"));
            X.WaitWindow("설정된 예약 종료가 없습니다\\.");
            X.Click("30분");
            string request = Encoding.UTF8.GetString(Convert.FromBase64String(p.WaitFor("^SELTEBEX_SCHEDULE:").Substring(18)));
            Assert.Equal("{\"operation\":\"set\",\"minutes\":30,\"expectedId\":null}", request);
            long at = (long)(DateTime.UtcNow.AddMinutes(30) - new DateTime(1970, 1, 1)).TotalMilliseconds;
            p.Send("member-schedule " + B64("{\"scheduledEndSupported\":true,\"ack\":true,\"scheduledEnd\":{\"id\":\"s1\",\"at\":" + at + ",\"remainingMs\":1800000}}"));
            X.WaitWindow("종료 예정 · [^\"]*남은 시간 00:(29|30):\\d\\d");
            X.Click("닫기");
            X.Click("Ctrl+Alt+Del");
            p.WaitFor("^SELTEBEX_SYSTEM:cad$");
            p.Send("member-system-ok");
            X.WaitWindow("원격 PC에 명령을 보냈습니다\\.");
            p.Send("member-hide");
            p.WaitFor("^SELTEBEX_CLOSED$");
            Assert.True(p.Exits(5000));
        }
        Directory.Delete(profile, true);
        using (var g = new Player(S + " --seltebex-member-deferred --seltebex-reusable --seltebex-gp-exit-choice", null, "SELTEBEX_MEMBER_KIND=gp"))
        {
            g.Send("member-open");
            g.WaitFor("^SELTEBEX_SHELL_OPEN$");
            g.Send("member-close");
            g.WaitFor("^SELTEBEX_GP_CLOSE_REQUEST$");
            Assert.False(g.Exits(1500));
        }
    }

    [Fact]
    public void Job15_TrialClosesAtDeadlineUnlessRenewed()
    {
        using (var p = new Player(S + " --seltebex-reusable --seltebex-trial-ms 6000"))
        {
            p.WaitFor("^SELTEBEX_WINDOW_READY$");
            p.Send("trial-lease 5000");
            Assert.False(p.Exits(4000));
            p.WaitFor("^SELTEBEX_CLOSED$", 3000);
            Assert.True(p.Exits(5000));
        }
    }

    [Fact]
    public void Job16_FastStandbyOpensHighQualityAndHides()
    {
        using (var p = new Player(S + " --fast-standby --seltebex-reusable"))
        {
            p.WaitFor("^SELTEBEX_WINDOW_READY$");
            int low = p.Engine();
            p.Send("open " + Token() + " 30 5000 720p 0");
            p.WaitFor("^FAST_OPEN$");
            p.WaitFor("^FAST_READY$");
            p.WaitFor("^FAST_HIGH$", 20000);
            int high = p.Engines().Single(e => e != low);
            Assert.Contains("--fps 30 --bitrate 5000", Player.Cmd(high));
            Assert.Contains(" --720 ", Player.Cmd(high));
            p.Send("close");
            p.WaitFor("^FAST_IDLE$");
            Eventually(() => p.Engines().SequenceEqual(new[] { low }), "high engine ended");
            Thread.Sleep(5000);
            Assert.False(p.P.HasExited, "the standby ended after close");
            int mark = p.Mark;
            p.Send("open " + Token() + " 30 3000 480p 0");
            p.WaitFor("^FAST_OPEN$", 20000, mark);
        }
    }

    [Fact]
    public void Job17_CloseKeyEndsPlayerButNotGp()
    {
        using (var g = new Player(S, null, "SELTEBEX_MEMBER_KIND=gp"))
        {
            Ready(g);
            X.Key(0x60);
            Assert.False(g.Exits(2000));
        }
        using (var p = new Player(S))
        {
            Ready(p);
            X.Key(0x60);
            Assert.True(p.Exits(6000));
        }
    }
}
