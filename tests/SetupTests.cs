/*
 * Runs the member setup form inside the test process, with the data and desktop folders redirected
 * to a fresh temp folder through XDG variables. Install drives one run of the form. Its timer
 * answers every message box and records what it says, while the test reads the form's title,
 * button state and whether it closed. The tests then check the installed file set, the language
 * file, the desktop shortcuts, the programs started from the install folder, and the error paths.
 * Dispose kills those programs, restores the variables, clears immutable flags and deletes the
 * temp folder.
 */
extern alias setup;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Jobs 19-21: the member setup in this process on an STA thread, against a temporary data and desktop folder.
public class SetupTests : IDisposable
{
    /// <summary>
    /// A new name is made for each test, since xUnit builds one instance per test.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initialisers run before the constructor body, so these are the values from before the
    /// redirect.
    /// </summary>
    readonly string[] saved = { Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR") };
    string Root => Path.Combine(home, "data", "Programs", "SelteBexWorkshop");
    string Desk => Path.Combine(home, "Desktop");
    /// <summary>
    /// The file URI of the installed exe. A shortcut containing it counts as one of ours.
    /// </summary>
    string Url => new Uri(Path.Combine(Root, "SelteBex-Workshop.exe")).AbsoluteUri;

    public SetupTests()
    {
        Directory.CreateDirectory(Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desk);
    }

    public void Dispose()
    {
        // Stops any leftover program from the install folder before its files are deleted, waiting
        // up to 5 s for each to exit.
        foreach (var p in Installed()) { p.Kill(); p.WaitForExit(5000); }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved[0]);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", saved[1]);
        // Clears the immutable flag set by the error test. Without this, Directory.Delete would
        // fail on the locked folder.
        X.Run("chattr", "-R -i " + home);
        Directory.Delete(home, true);
    }

    /// <summary>
    /// MainModule throws for processes that cannot be inspected, and those count as not ours. The
    /// trailing "/" keeps a sibling folder whose name starts with Root from matching.
    /// </summary>
    List<Process> Installed() => Process.GetProcesses().Where(p => { try { return p.MainModule.FileName.StartsWith(Root + "/"); } catch { return false; } }).ToList();

    /// <summary>
    /// Uses the "title|text" format built by the timer in Install.
    /// </summary>
    const string Done = "quavito 작업장|설치가 완료되었습니다. 새 버전을 실행합니다.";
    static string Out(string part) => Path.Combine(Proc.Root, "out", part);
    /// <summary>
    /// Returns paths relative to dir; the +1 drops the separator after dir.
    /// </summary>
    static IEnumerable<string> Files(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1));
    string Shortcut(string name) { var f = Path.Combine(Desk, name + ".url"); return File.Exists(f) ? File.ReadAllText(f) : null; }
    /// <summary>
    /// Polls up to 100 × 100 ms, about 10 s, until a program from the install folder appears, then
    /// returns what is running.
    /// </summary>
    List<Process> Started() { for (int i = 0; i < 100 && Installed().Count == 0; i++) Thread.Sleep(100); return Installed(); }

    [Fact]
    public void InstallsInTheChosenLanguage()
    {
        Directory.CreateDirectory(Desk);
        string ours = "[InternetShortcut]\r\nURL=" + Url + "\r\nIconFile=" + Path.Combine(Root, "SelteBex-Workshop.exe") + "\r\n";
        // An existing shortcut that points at the installed exe under the Korean name. It must be
        // removed (checked at 104).
        File.WriteAllText(Path.Combine(Desk, "quavito 작업장.url"), ours);
        // A foreign shortcut occupying the English name. It must survive, so the new shortcut
        // takes "quavito Workshop (2)".
        File.WriteAllText(Path.Combine(Desk, "quavito Workshop.url"), "[InternetShortcut]\r\nURL=https://example.invalid/\r\n");
        // Index 3 selects English here, as the title and message assertions show.
        var o = Install(3, true);
        Assert.Equal(new[] { "quavito Workshop Setup", "Install" }, new[] { o.Title, o.Button });
        Assert.Equal(new[] { "quavito Workshop|Installation complete. Starting the new version." }, o.Said);
        Assert.True(o.Closed);
        // The expected install set is the player output without .pdb files, plus the workshop
        // output, plus the language file.
        var payload = Files(Out("player")).Where(f => !f.EndsWith(".pdb")).Concat(Files(Out("workshop"))).Append("seltebex-language.txt");
        Assert.Equal(payload.OrderBy(f => f), Files(Root).OrderBy(f => f));
        Assert.Equal("en", File.ReadAllText(Path.Combine(Root, "seltebex-language.txt")));
        Assert.Null(Shortcut("quavito 작업장"));
        Assert.Contains("example.invalid", Shortcut("quavito Workshop"));
        Assert.Contains("URL=" + Url + "\r\n", Shortcut("quavito Workshop (2)"));
        // Exactly one program starts, and its main module is Root/SelteBex-Workshop, not the .exe
        // file the shortcut names.
        Assert.Equal(Path.Combine(Root, "SelteBex-Workshop"), Started().Single().MainModule.FileName);
    }

    [Fact]
    public void ReinstallAsksThenStopsTheRunningPrograms()
    {
        Assert.Equal(new[] { Done }, Install(0, true).Said);
        var main = Started().Single();
        // a second program running from the install folder
        string helper = Path.Combine(Root, "helper");
        // /bin/sleep copied into the install folder acts as a second running program, started for
        // 600 s.
        File.Copy("/bin/sleep", helper);
        X.Run("chmod", "+x " + helper);
        var other = Process.Start(helper, "600");
        // Removing the player exe lets the test see whether a later install actually copied files.
        File.Delete(Path.Combine(Root, "SelteBexPlayer.exe"));
        string ask = "quavito 작업장|실행 중인 ‘quavito 작업장’을 종료하고 설치할까요?\n원격 화면을 보고 있었다면 잠시 끊기며, 설치 후 다시 열면 됩니다.";
        // Answering with the last button declines. Nothing may be stopped or copied, and the form
        // must stay open and usable.
        var no = Install(0, false);
        Assert.Equal(new[] { ask }, no.Said);
        Assert.True(no.Enabled && !no.Closed);
        Assert.False(main.HasExited || other.HasExited || File.Exists(Path.Combine(Root, "SelteBexPlayer.exe")));
        // Accepting shows the same question, then the completion message. Both programs must exit
        // and the exe must return.
        Assert.Equal(new[] { ask, Done }, Install(0, true).Said);
        Assert.True(main.WaitForExit(5000) && other.WaitForExit(5000));
        Assert.True(File.Exists(Path.Combine(Root, "SelteBexPlayer.exe")));
        Assert.NotEqual(main.Id, Started().Single().Id);
    }

    [Fact]
    public void InstallErrorsLeaveTheButtonUsable()
    {
        Directory.CreateDirectory(Root);
        // An exclusive write handle (FileShare.None) on the target file makes the copy fail with
        // the "still in use" message.
        using (new FileStream(Path.Combine(Root, "SelteBexPlayer.exe"), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var o = Install(0, true);
            Assert.Equal(new[] { "quavito 작업장|설치할 파일이 아직 사용 중입니다. PC를 재부팅한 뒤 이 설치 파일을 다시 실행해 주세요." }, o.Said);
            Assert.True(o.Enabled && !o.Closed);
        }
        // root writes through chmod, so the folder is also made immutable
        string locked = Path.Combine(home, "locked");
        Directory.CreateDirectory(locked);
        X.Run("chmod", "555 " + locked); X.Run("chattr", "+i " + locked);
        // Points the data folder at the locked one. Dispose restores the variable from saved.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", locked);
        var denied = Install(0, true);
        Assert.Equal(new[] { "quavito 작업장|설치 파일을 저장하지 못했습니다. 보안 프로그램이 막았을 수 있으니 담당자에게 문의해 주세요." }, denied.Said);
        Assert.True(denied.Enabled && !denied.Closed);
        // No program may start after either failure.
        Assert.Empty(Installed());
    }

    sealed class Outcome { public List<string> Said = new List<string>(); public string Title, Button; public bool Enabled, Closed; }

    // Shows the setup, picks a language, clicks 설치 and answers each message box; records what it says.
    Outcome Install(int language, bool yes)
    {
        // The error from the UI thread is carried out here, because an exception thrown there
        // would not fail the test.
        var o = new Outcome(); Exception error = null;
        var thread = new Thread(() =>
        {
            try
            {
                // The true argument allows a non-public constructor.
                var form = (Form)Activator.CreateInstance(typeof(setup::MemberSetup), true);
                // The message text is read from a private field of the message box form in the
                // WinForms implementation in use, because the public Text holds only the title.
                var text = typeof(Form).Assembly.GetType("System.Windows.Forms.MessageBox+MessageBoxForm").GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                // This is a WinForms timer, so its ticks also run inside a modal message box's
                // loop and can answer it.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    // ToArray takes a snapshot, since clicking a button closes the box and changes
                    // OpenForms.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToArray())
                    {
                        o.Said.Add(box.Text + "|" + text.GetValue(box));
                        var buttons = box.Controls.OfType<Button>().ToList();
                        // yes presses the first button and no presses the last.
                        buttons[yes ? 0 : buttons.Count - 1].PerformClick();
                    }
                };
                form.FormClosed += delegate { o.Closed = true; };
                form.Shown += delegate
                {
                    // The timer must run before the click, because PerformClick does not return
                    // while message boxes are open.
                    timer.Start();
                    form.Controls.OfType<ComboBox>().Single().SelectedIndex = language;
                    var install = form.Controls.OfType<Button>().Single();
                    o.Title = form.Text; o.Button = install.Text;
                    install.PerformClick();
                    o.Enabled = install.Enabled; timer.Stop();
                    // Closed is saved first, because form.Close fires FormClosed and would set it
                    // to true. The saved value tells whether the setup closed itself.
                    bool closed = o.Closed;
                    if (!closed) form.Close();
                    o.Closed = closed;
                };
                Application.Run(form);
            }
            catch (Exception e) { error = e; }
        }) { IsBackground = true };
        // WinForms needs an STA thread. A background thread also keeps a hung form from holding
        // the process open.
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
        Assert.True(thread.Join(60000));
        Assert.Null(error);
        return o;
    }
}
