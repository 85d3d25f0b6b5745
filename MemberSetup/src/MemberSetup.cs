/*
 * Installs a packaged desktop program into the user's local Programs folder from a single window
 * with one install button. Clicking it runs Run, which first stops any process whose executable
 * lies under the install folder, asking the user before doing so. It then unpacks the zip embedded
 * in the assembly under the resource name SelteBex.Payload, saves the language choice and writes a
 * desktop shortcut. Finally it launches the installed executable. The shortcutName field carries
 * the shortcut's actual name from Install to Run's fallback completion message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;

internal class MemberSetup : Form
{
    /// <summary>
    /// Resolves to LocalApplicationData\Programs\SelteBexWorkshop; process matching, extraction and
    /// the final launch all derive their paths from it.
    /// </summary>
    static string Root
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "Programs", Folder);
        }
    }
    const string Folder = "SelteBexWorkshop";
    const string Exe = "SelteBex-Workshop.exe";
    const string SetupTitle = "quavito 작업장";
    const string AskClose = "실행 중인 ‘quavito 작업장’을 종료하고 설치할까요?\n" +
        "원격 화면을 보고 있었다면 잠시 끊기며, 설치 후 다시 열면 됩니다.";
    // 방금 설치한 바로가기의 실제 이름. 완료 안내에 쓴다.
    string shortcutName;

    static string Desktop
    {
        get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
    }

    static void Say(string text, string title)
    {
        PortalSetupLanguage.Show(text, title);
    }

    bool Ask(string text)
    {
        return PortalSetupLanguage.Show(
            this, text, SetupTitle,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1) == DialogResult.Yes;
    }

    static void Launch(string exe)
    {
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
    }

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MemberSetup());
    }

    MemberSetup()
    {
        shortcutName = SetupTitle;
        Text = "quavito 작업장 설치";
        ClientSize = new Size(520, 270);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("맑은 고딕", 10F);
        Controls.Add(new Label { Text =
            "quavito 작업장 프로그램을 이 PC에 설치합니다.\n\n" +
            "가입한 회원 아이디와 비밀번호로 로그인하세요.\n" +
            "PC 목록과 이용 권한은 로그인한 계정에 따라 표시됩니다.\n" +
            "Windows 10/11 64비트 · 인터넷 연결 필요",
            Location = new Point(25, 25), Size = new Size(470, 145) });
        // 설치 전에는 실행할 새 프로그램이 없으므로 '닫기'가 아닌 실제 작업을 가리킨다.
        Button b = new Button { Text = "설치", Location = new Point(25, 195), Size = new Size(470, 45) };
        // The button stays disabled while Run blocks the UI thread, so repeated clicks cannot
        // start a second install; on failure it is re-enabled for a retry.
        b.Click += delegate {
            b.Enabled = false;
            if (Run()) Close(); else b.Enabled = true;
        };
        Controls.Add(b);
        PortalSetupLanguage.Attach(this, Root);
        PortalBrand.Dark(this);
    }

    bool Run()
    {
        try
        {
            // False here means the user declined to close the running program, so nothing is
            // installed and no message is shown.
            if (!StopRunning()) return false;
            Install();
        }
        catch (UnauthorizedAccessException) { Say("설치 파일을 저장하지 못했습니다. 보안 프로그램이 막았을 수 있으니 담당자에게 문의해 주세요.", SetupTitle); return false; }
        catch (IOException) { Say("설치할 파일이 아직 사용 중입니다. PC를 재부팅한 뒤 이 설치 파일을 다시 실행해 주세요.", SetupTitle); return false; }
        catch { Say("프로그램을 종료한 뒤 다시 설치해 주세요.", SetupTitle); return false; }
        string exe = Path.Combine(Root, Exe);
        // If the launch throws, the install itself still succeeded, so Run still returns true and
        // the message points to the shortcut name that Install stored.
        try { Launch(exe); Say("설치가 완료되었습니다. 새 버전을 실행합니다.", SetupTitle); }
        catch { Say("설치가 완료되었습니다. 바탕화면의 ‘" + shortcutName + "’을 실행하세요.", SetupTitle); }
        return true;
    }

    static System.Collections.Generic.List<Process> Running()
    {
        // The trailing separator makes the prefix test match only files inside the folder, so a
        // sibling folder such as SelteBexWorkshop2 does not match.
        string folder = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var found = new System.Collections.Generic.List<Process>();
        foreach (Process p in Process.GetProcesses())
        {
            bool mine = false;
            try
            {
                string path = p.MainModule.FileName;
                mine = path != null && Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            // The returned processes become the caller's to dispose; every other process is
            // disposed here.
            if (mine) found.Add(p); else p.Dispose();
        }
        return found;
    }

    bool StopRunning()
    {
        if (!Directory.Exists(Root)) return true;
        var running = Running();
        if (running.Count == 0) return true;
        try
        {
            // Returning here still passes through the finally block, so the collected processes
            // are disposed even when the user declines.
            if (!Ask(AskClose)) return false;
            // 주 프로그램을 먼저 종료한다.
            running.Sort(delegate (Process a, Process b) { return Rank(a).CompareTo(Rank(b)); });
            foreach (Process p in running)
            {
                try { if (!p.HasExited) p.Kill(); } catch { }
                // Each kill waits up to 5 seconds for the process to exit before the next one is
                // stopped.
                try { p.WaitForExit(5000); } catch { }
            }
        }
        finally
        {
            foreach (Process p in running) p.Dispose();
        }
        // 정식 클라이언트가 백그라운드에서 다시 띄운 예비 실행 파일이 나타날 수 있어
        // 잠시 감시하면서 새로 발견한 프로세스도 모두 정리한다.
        for (int pass = 0; pass < 20; pass++)
        {
            var again = Running();
            int before = again.Count;
            foreach (Process p in again) { try { if (!p.HasExited) p.Kill(); } catch { } p.Dispose(); }
            if (before == 0) break;
            Thread.Sleep(250);
        }
        return true;
    }

    /// <summary>
    /// Rank 0 puts the two named main programs first in the sort; every other process, including
    /// one whose name cannot be read, gets 1.
    /// </summary>
    static int Rank(Process p)
    {
        try
        {
            string name = p.ProcessName;
            return name.Equals("SelteBex-Member", StringComparison.OrdinalIgnoreCase)
                || name.Equals("SelteBex-Workshop", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        }
        catch { return 1; }
    }

    static void Extract(ZipArchiveEntry entry, string target)
    {
        // Attempts 0 to 24 give 25 tries with 24 waits of 250 ms, about 6 seconds, before the
        // IOException reaches Run.
        for (int attempt = 0; ; attempt++)
        {
            try { entry.ExtractToFile(target, true); return; }
            catch (IOException)
            {
                // 방금 종료한 프로세스의 핸들과 검사기가 풀리는 시간만 기다린다.
                if (attempt >= 24) throw;
                Thread.Sleep(250);
            }
        }
    }

    void Install()
    {
        string root = Root;
        Directory.CreateDirectory(root);
        using (Stream payload = GetType().Assembly.GetManifestResourceStream("SelteBex.Payload"))
        using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read))
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                // An entry such as ../x resolves outside the root and aborts the install; Run's
                // catch-all reports it.
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new Exception();
                // Zip entries whose names end in a slash are directories and carry no data to
                // extract.
                if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    Extract(entry, target);
                }
            }

        PortalSetupLanguage.Save(root);
        string exe = Path.Combine(root, Exe);
        // The name returned here can differ from SetupTitle, which is why Run's fallback message
        // uses this field.
        shortcutName = PortalSetupLanguage.WriteShortcut(Desktop, SetupTitle, new Uri(exe).AbsoluteUri, exe);
    }
}
