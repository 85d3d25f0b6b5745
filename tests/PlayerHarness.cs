using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// A started program whose stdout is read line by line.
class Proc : IDisposable
{
    public static readonly string Root = FindRoot();
    public Process P;
    public readonly List<string> Lines = new List<string>();
    static string FindRoot()
    {
        var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Makefile"))) d = d.Parent;
        return d.FullName;
    }
    protected void Start(ProcessStartInfo s)
    {
        s.UseShellExecute = false; s.RedirectStandardOutput = s.RedirectStandardInput = true;
        s.StandardOutputEncoding = System.Text.Encoding.UTF8;
        P = Process.Start(s);
        P.OutputDataReceived += (o, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
        P.BeginOutputReadLine();
    }
    public int Mark { get { lock (Lines) return Lines.Count; } }
    public string Find(string pattern, int from = 0)
    {
        lock (Lines) return Lines.Skip(from).FirstOrDefault(l => Regex.IsMatch(l, pattern));
    }
    public string WaitFor(string pattern, int ms = 20000, int from = 0)
    {
        string line = null;
        Assert.True(Until(() => (line = Find(pattern, from)) != null, ms), "no line /" + pattern + "/ in:\n" + string.Join("\n", Lines));
        return line;
    }
    public static bool Until(Func<bool> f, int ms)
    {
        var w = Stopwatch.StartNew();
        while (!f()) { if (w.ElapsedMilliseconds > ms) return false; Thread.Sleep(100); }
        return true;
    }
    public void Send(string line) { P.StandardInput.WriteLine(line); P.StandardInput.Flush(); }
    public static IEnumerable<int> Children(int pid)
    {
        foreach (var d in Directory.GetDirectories("/proc"))
        {
            int c; string stat;
            if (!int.TryParse(Path.GetFileName(d), out c)) continue;
            try { stat = File.ReadAllText(d + "/stat"); } catch { continue; }
            if (stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == pid.ToString()) yield return c;
        }
    }
    public virtual void Dispose()
    {
        foreach (int c in Children(P.Id).ToList()) try { Process.GetProcessById(c).Kill(); } catch { }
        try { if (!P.HasExited) { P.Kill(); P.WaitForExit(3000); } } catch { }
    }
}

sealed class Service : Proc
{
    public Service(params string[] tokens)
    {
        Start(new ProcessStartInfo("mono", "\"" + Root + "/out/server/SelteBexServer.exe\" " + string.Join(" ", tokens)));
        WaitFor("^listening");
    }
}

// The player as the member client starts it, in fresh HOME/TMPDIR folders.
sealed class Player : Proc
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "sbp-" + Guid.NewGuid().ToString("N"));
    public string Data { get { return Dir + "/home/.local/share"; } }
    public string Tmp { get { return Dir + "/tmp"; } }
    public Player(string args, string playerDir = null, params string[] env)
    {
        Directory.CreateDirectory(Data); Directory.CreateDirectory(Tmp);
        var s = new ProcessStartInfo("mono", "SelteBexPlayer.exe " + args) { WorkingDirectory = playerDir ?? Root + "/out/player" };
        s.EnvironmentVariables["MONO_CONFIG"] = Root + "/stubs/win32/config";
        s.EnvironmentVariables["LD_LIBRARY_PATH"] = Root + "/out/lib";
        s.EnvironmentVariables["HOME"] = Dir + "/home";
        s.EnvironmentVariables["XDG_DATA_HOME"] = Data;
        s.EnvironmentVariables["TMPDIR"] = Tmp;
        foreach (var e in env) s.EnvironmentVariables[e.Split('=')[0]] = e.Substring(e.IndexOf('=') + 1);
        Start(s);
    }
    public int[] Engines() { return Children(P.Id).Where(c => Cmd(c).Contains("Moonlight")).ToArray(); }
    public int Engine(int ms = 15000)
    {
        int[] e = null;
        Assert.True(Until(() => (e = Engines()).Length > 0, ms), "no engine");
        return e[0];
    }
    public static string Cmd(int pid) { try { return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ').Trim(); } catch { return ""; } }
    public string Diagnostics()
    {
        var d = Data + "/SelteBex/Diagnostics";
        return Directory.Exists(d) ? string.Concat(Directory.GetFiles(d).Select(File.ReadAllText)) : "";
    }
    public bool Exits(int ms) { return P.WaitForExit(ms); }
    public override void Dispose() { base.Dispose(); try { Directory.Delete(Dir, true); } catch { } }
}

// Reads the X window tree (names, places) and types or clicks through XTest.
static class X
{
    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern int XFlush(IntPtr d);
    [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr d, UIntPtr sym);
    [DllImport("libXtst.so.6")] static extern int XTestFakeMotionEvent(IntPtr d, int screen, int x, int y, UIntPtr delay);
    [DllImport("libXtst.so.6")] static extern int XTestFakeButtonEvent(IntPtr d, uint button, bool press, UIntPtr delay);
    [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr d, uint key, bool press, UIntPtr delay);
    static IntPtr display;
    static IntPtr D { get { if (display == IntPtr.Zero) display = XOpenDisplay(IntPtr.Zero); return display; } }
    public static string Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 });
        string t = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return t;
    }
    public static string Tree() { return Run("xwininfo", "-root -tree"); }
    // A window line: groups id, w, h, absolute x, y.
    public static Match Window(string name)
    {
        return Regex.Match(Tree(), @"(0x[0-9a-f]+) ""(?:" + name + @")"": \([^)]*\)\s+(\d+)x(\d+)\+-?\d+\+-?\d+\s+\+(-?\d+)\+(-?\d+)");
    }
    public static Match WaitWindow(string name, int ms = 15000)
    {
        Match m = null;
        Assert.True(Proc.Until(() => (m = Window(name)).Success, ms), "no window " + name + "\n" + Tree());
        return m;
    }
    public static bool Viewable(string id)
    {
        return Run("xwininfo", "-id " + id).Contains("IsViewable");
    }
    static int N(Match m, int g) { return int.Parse(m.Groups[g].Value); }
    public static void Click(string name, uint button = 1, int dx = 0)
    {
        var m = WaitWindow(Regex.Escape(name));
        XTestFakeMotionEvent(D, -1, N(m, 4) + N(m, 2) / 2 + dx, N(m, 5) + N(m, 3) / 2, UIntPtr.Zero);
        XTestFakeButtonEvent(D, button, true, UIntPtr.Zero); XTestFakeButtonEvent(D, button, false, UIntPtr.Zero);
        XFlush(D); Thread.Sleep(600);
    }
    // Focuses a combo box (open and close its list), then turns the wheel once (4 up, 5 down).
    public static void Pick(string name, uint wheel, int dx = 0) { Click(name, 1, dx); Click(name, 1, dx); Click(name, wheel, dx); }
    public static void Key(params uint[] syms)
    {
        foreach (var s in syms) XTestFakeKeyEvent(D, XKeysymToKeycode(D, (UIntPtr)s), true, UIntPtr.Zero);
        XFlush(D); Thread.Sleep(150);
        foreach (var s in syms.Reverse()) XTestFakeKeyEvent(D, XKeysymToKeycode(D, (UIntPtr)s), false, UIntPtr.Zero);
        XFlush(D); Thread.Sleep(600);
    }
}
