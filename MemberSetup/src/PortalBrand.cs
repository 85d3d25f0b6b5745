/*
 * Gives the setup program's forms a shared dark look and a switchable interface language.
 * PortalBrand styles a form's control tree, sets the icon, a dark title bar and an optional
 * embedded logo, copies text to the clipboard and switches start at logon through a scheduled task
 * or the per-user Run key. PortalLocale reads the saved language code and loads an embedded
 * catalog into a PortalTextTranslator. It then retranslates hooked controls when they are
 * attached, when their text changes and when Set picks a new language.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

static class PortalBrand
{
    public static readonly Color Background = Color.FromArgb(30, 32, 39);
    public static readonly Color Surface = Color.FromArgb(39, 42, 51);
    public static readonly Color Text = Color.FromArgb(232, 231, 239);
    public static readonly Color Accent = Color.FromArgb(197, 178, 237);

    public static void CopyText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The true argument keeps the text after the process exits, and the call retries 5 times,
        // 100 ms apart, before throwing ExternalException.
        try { Clipboard.SetDataObject(text, true, 5, 100); }
        catch (ExternalException)
        { PortalLocale.Show("다른 프로그램이 클립보드를 사용 중입니다. 잠시 후 다시 복사해 주세요.",
            "quavito", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch (System.Threading.ThreadStateException)
        { PortalLocale.Show("복사하지 못했습니다. 창을 다시 열고 시도해 주세요.", "quavito"); }
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute,
        ref int value, int size);

    public static void Theme(Control control)
    {
        control.BackColor = (control is TextBoxBase || control is ComboBox) ? Surface : Background;
        control.ForeColor = Text;
        Button button = control as Button;
        if (button != null)
        {
            button.UseVisualStyleBackColor = false;
            button.BackColor = Color.FromArgb(70, 59, 91);
            button.ForeColor = Text;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(99, 83, 127);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(89, 73, 116);
        }
        ComboBox combo = control as ComboBox;
        if (combo != null) combo.FlatStyle = FlatStyle.Flat;
        foreach (Control child in control.Controls) Theme(child);
    }

    public static void Dark(Form form)
    {
        PortalLocale.Attach(form);
        Theme(form);
        try
        {
            form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch { }
        Action title = delegate
        {
            // 실패할 수 있는 것은 장식인 어두운 제목줄뿐이며 창의 동작은 바꾸지 않는다.
            try { int on = 1;
                DwmSetWindowAttribute(form.Handle, 20, ref on, sizeof(int)); }
            catch { }
        };
        // Reading form.Handle would create the window if it did not exist yet, so before creation
        // the call waits for HandleCreated.
        if (form.IsHandleCreated) title();
        else form.HandleCreated += delegate { title(); };
    }

    // 이미지가 스트림을 계속 읽으므로 스트림을 닫지 않는다.
    public static System.Drawing.Image Logo()
    {
        // Returns null when the resource is missing, and Apply then adds no logo; each call builds
        // a new Image from a new stream.
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelteBex.Logo");
        return s == null ? null : System.Drawing.Image.FromStream(s);
    }

    public static void Apply(Form f)
    {
        Dark(f);
        System.Drawing.Image img = Logo();
        if (img != null)
        {
            // The box is 88 px wide and starts 105 px from the right edge, leaving 17 px: on a 600
            // px client width it spans x 495 to 583.
            PictureBox pb = new PictureBox { Image = img, SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(f.ClientSize.Width - 105, 8), Size = new Size(88, 100),
                Anchor = AnchorStyles.Right | AnchorStyles.Top };
            f.Controls.Add(pb); pb.BringToFront();
        }
    }

    static int TaskCommand(string args)
    {
        // Both redirected streams are drained before WaitForExit, so schtasks cannot stall on a
        // full pipe; callers treat exit code 0 as success.
        using (Process p = Process.Start(new ProcessStartInfo("schtasks.exe", args)
        { UseShellExecute = false, CreateNoWindow = true,
          RedirectStandardOutput = true, RedirectStandardError = true }))
        { p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
          p.WaitForExit(); return p.ExitCode; }
    }

    public static bool AutoStart(string name)
    {
        // Only this name is checked as a scheduled task, where query exit code 0 means it exists;
        // every other name is looked up in the Run key.
        if (name == "SelteBexClientUI")
            return TaskCommand("/Query /TN SelteBexClientUI") == 0;
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run")) // 열린 상태만 읽으며 쓰지 않는다.
            return key != null && key.GetValue(name) != null;
    }

    public static void AutoStart(string name, bool enabled)
    {
        if (name == "SelteBexClientUI")
        {
            // The /TR value wraps the path in escaped quotes, so a path such as C:\Program
            // Files\app.exe stays one command; /F replaces an existing task.
            string task = enabled
                ? "/Create /TN SelteBexClientUI /SC ONLOGON /IT /RL HIGHEST /F /TR " +
                  "\"\\\"" + Application.ExecutablePath + "\\\"\""
                : "/Delete /TN SelteBexClientUI /F";
            if (TaskCommand(task) != 0)
                PortalLocale.Show("자동 실행 설정을 적용하지 못했습니다.", "quavito");
            return;
        }
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            if (enabled) key.SetValue(name, "\"" + Application.ExecutablePath + "\"");
            else key.DeleteValue(name, false);
        }
    }
}

static class PortalLocale
{
    public static readonly string[] Codes = { "ko", "zh-CN", "vi", "en" };
    /// <summary>
    /// Static initializers run top to bottom, so the language is read and the catalog loaded before
    /// translator is built from that catalog.
    /// </summary>
    static string current = Read();
    static System.Collections.Generic.Dictionary<string, string[]> catalog = Load();
    static readonly PortalTextTranslator translator = new PortalTextTranslator(catalog);
    static readonly System.Collections.Generic.Dictionary<Control, string[]> source =
        new System.Collections.Generic.Dictionary<Control, string[]>();
    static readonly System.Collections.Generic.HashSet<Control> attached =
        new System.Collections.Generic.HashSet<Control>();
    public static string Language { get { return current; } }

    static string Read()
    {
        foreach (string dir in new[] { AppDomain.CurrentDomain.BaseDirectory,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelteBex") })
        {
            // The program folder is tried before the shared data folder; a missing file, read
            // error or unknown code moves on, and with no match the result is Korean.
            try { string code = File.ReadAllText(Path.Combine(dir, "seltebex-language.txt")).Trim('\uFEFF', ' ', '\r', '\n');
                if (Codes.Contains(code)) return code; } catch { }
        }
        return "ko";
    }

    static System.Collections.Generic.Dictionary<string, string[]> Load()
    {
        var result = new System.Collections.Generic.Dictionary<string, string[]>();
        Stream s = typeof(PortalLocale).Assembly.GetManifestResourceStream("SelteBex.UiLocales");
        if (s == null) return result;
        using (StreamReader r = new StreamReader(s))
        { string line; while ((line = r.ReadLine()) != null)
        {
            string[] parts = line.Split('\t');
            // A row needs exactly four tab-separated base64 cells, the Korean key and then the
            // zh-CN, vi and en texts; other rows are skipped.
            if (parts.Length != 4) continue;
            try { string[] fields = parts.Select(x => Encoding.UTF8.GetString(Convert.FromBase64String(x))).ToArray();
                if (fields[0].Length > 0) result[fields[0]] = fields.Skip(1).ToArray(); } catch (FormatException) { }
        } }
        return result;
    }

    /// <summary>
    /// The catalog column is the language position minus one: ko gives -1, which returns the text
    /// unchanged, and zh-CN, vi and en give 0, 1 and 2.
    /// </summary>
    public static string T(string text) { return translator.T(text, Array.IndexOf(Codes, current) - 1); }

    public static void Set(string code)
    {
        if (!Codes.Contains(code)) return;
        current = code;
        // The program folder is written first; if that fails the shared data folder is used, and
        // if that fails too the choice stays only in memory.
        try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seltebex-language.txt"), code, Encoding.UTF8); }
        catch { try { string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelteBex");
            Directory.CreateDirectory(shared); File.WriteAllText(Path.Combine(shared, "seltebex-language.txt"), code, Encoding.UTF8); } catch { } }
        // Every live attached control is translated again from its stored source, so open forms
        // switch language at once.
        foreach (Control c in attached.ToArray()) if (!c.IsDisposed) Translate(c);
    }

    static void Translate(Control c)
    {
        if (c is ComboBox || (c is TextBoxBase && !((TextBoxBase)c).ReadOnly) || Equals(c.Tag, "no-translate")) return;
        // Stored values are the source and the last shown text. Text that differs from the last
        // shown was set by other code and becomes the new source, so a label reset to Korean after
        // showing English is translated again from that Korean.
        string[] values; if (!source.TryGetValue(c, out values) || c.Text != values[1]) values = new[] { c.Text, c.Text };
        // Text is written only when it differs, because the write raises TextChanged and runs
        // Translate again, which then finds nothing to change.
        values[1] = T(values[0]); source[c] = values; if (c.Text != values[1]) c.Text = values[1];
    }

    public static void Attach(Control c)
    {
        if (!attached.Add(c)) return;
        Translate(c);
        c.TextChanged += (s, e) => Translate(c);
        c.ControlAdded += (s, e) => Attach(e.Control);
        c.Disposed += (s, e) => { attached.Remove(c); source.Remove(c); };
        foreach (Control child in c.Controls) Attach(child);
    }

    public static void Picker(Form form)
    {
        int original = form.ClientSize.Height;
        var old = form.Controls.Cast<Control>().ToDictionary(c => c, c => c.Bounds);
        // Growing the client area by 42 px moves or stretches anchored controls, so their saved
        // bounds are restored right after.
        form.ClientSize = new Size(form.ClientSize.Width, original + 42);
        foreach (var pair in old) pair.Key.Bounds = pair.Value;
        // The picker and label sit in the new strip, anchored to the bottom, with the box kept at
        // least 120 px from the left; on a 400 px wide form it starts at 225.
        var choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
           Width = 150, Left = Math.Max(120, form.ClientSize.Width - 175),
           Top = original + 7, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
       // Display names follow the order of Codes, so SelectedIndex equals the code's position.
       choice.Items.AddRange(new object[] { "한국어", "简体中文", "Tiếng Việt", "English" });
       choice.SelectedIndex = Array.IndexOf(Codes, current);
       choice.SelectedIndexChanged += (s, e) => Set(Codes[choice.SelectedIndex]);
       form.Controls.Add(new Label { Text = "Language", AutoSize = true,
           Left = 25, Top = original + 10, Anchor = AnchorStyles.Bottom | AnchorStyles.Left });
       form.Controls.Add(choice);
    }

    public static string WebScript()
    {
        Assembly a = typeof(PortalLocale).Assembly;
        using (Stream d = a.GetManifestResourceStream("SelteBex.UiJson"))
        using (Stream r = a.GetManifestResourceStream("SelteBex.UiRuntime"))
        {
            // An empty string is returned when either resource is missing; otherwise the script
            // sets the current code, assigns the data, then appends the runtime.
            if (d == null || r == null) return "";
            using (StreamReader data = new StreamReader(d), runtime = new StreamReader(r))
                return "window.portalNativeLanguage='" + current + "';window.PortalLocaleData=" +
                    data.ReadToEnd() + ";" + runtime.ReadToEnd();
        }
    }

    public static DialogResult Show(string message)
    {
        return MessageBox.Show(T(message));
    }

    public static DialogResult Show(string message, string title)
    {
        return MessageBox.Show(T(message), T(title));
    }

    public static DialogResult Show(string message, string title, MessageBoxButtons buttons,
        MessageBoxIcon icon)
    {
        return MessageBox.Show(T(message), T(title), buttons, icon);
    }

    public static DialogResult Show(string message, string title, MessageBoxButtons buttons,
        MessageBoxIcon icon, MessageBoxDefaultButton button)
    {
        return MessageBox.Show(T(message), T(title), buttons, icon, button);
    }

    public static DialogResult Show(IWin32Window owner, string message)
    {
        return MessageBox.Show(owner, T(message));
    }

    public static DialogResult Show(IWin32Window owner, string message, string title)
    {
        return MessageBox.Show(owner, T(message), T(title));
    }

    public static DialogResult Show(IWin32Window owner, string message, string title,
        MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        return MessageBox.Show(owner, T(message), T(title), buttons, icon);
    }

    public static DialogResult Show(IWin32Window owner, string message, string title,
        MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton button)
    {
        return MessageBox.Show(owner, T(message), T(title), buttons, icon, button);
    }
}
