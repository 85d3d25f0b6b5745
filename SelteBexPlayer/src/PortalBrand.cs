/*
 * Gives the WinForms windows a dark theme, clipboard copying, a corner logo and start-at-logon
 * switches, and translates their Korean interface text at run time into the chosen language.
 * PortalBrand.Dark hands each form to PortalLocale.Attach, which follows every control's Text and
 * rewrites it through the one PortalTextTranslator whenever the text changes or the language is
 * switched. PortalLocale reads the language code from a text file and the translation table from
 * an embedded tab-separated resource once, when the class is first used. Message boxes go through
 * PortalLocale.Show so that their message and title are translated too.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

internal static class PortalBrand
{
    public static readonly Color Background = Color.FromArgb(0x1e, 0x20, 0x27);
    public static readonly Color Surface = Color.FromArgb(0x27, 0x2a, 0x33);
    public static readonly Color Text = Color.FromArgb(0xe8, 0xe7, 0xef);
    public static readonly Color Accent = Color.FromArgb(0xc5, 0xb2, 0xed);
    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);


    public static void CopyText(string text)
    {
        // Null or empty text leaves the clipboard untouched.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            // Keeps the data on the clipboard after the program exits and retries up to 5 times,
            // 100 ms apart, while another process holds the clipboard. Only after the retries fail
            // does ExternalException reach the handler below.
            Clipboard.SetDataObject(text, true, 5, 100);
        }
        catch (ExternalException)
        {
            PortalLocale.Show("다른 프로그램이 클립보드를 사용 중입니다. 잠시 후 다시 복사해 주세요.", "포탈랩", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (System.Threading.ThreadStateException)
        {
            // Raised when the calling thread is not a single-threaded apartment, which clipboard
            // access requires.
            PortalLocale.Show("복사하지 못했습니다. 창을 다시 열고 시도해 주세요.", "포탈랩");
        }
    }

    /// <summary>
    /// Colors the control and then, recursively, its whole child tree: text boxes and combo boxes
    /// get the lighter Surface and everything else gets Background. Controls added after this call
    /// are not themed.
    /// </summary>
    public static void Theme(Control control)
    {
        control.BackColor = (control is TextBoxBase || control is ComboBox) ? Surface : Background;
        control.ForeColor = Text;
        if (control is Button button)
        {
            // Visual styles must be off, or the custom BackColor of the button is not drawn.
            button.UseVisualStyleBackColor = false;
            button.BackColor = Color.FromArgb(0x46, 0x3b, 0x5b);
            button.ForeColor = Text;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(0x63, 0x53, 0x7f);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(0x59, 0x49, 0x74);
        }
        if (control is ComboBox combo) combo.FlatStyle = FlatStyle.Flat;
        foreach (Control child in control.Controls) Theme(child);
    }

    public static void Dark(Form form)
    {
        // Attaching the locale first translates the form and its children before they are shown.
        // Attach ignores repeat calls for the same control.
        PortalLocale.Attach(form);
        Theme(form);
        // If the icon can't be read, the form keeps its default icon.
        try { form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }
        // Request dark title bar immediately (before the window is shown).
        // Fallback to HandleCreated only when Dark() is called before the handle exists.
        Action title = delegate
        {
            // Reading form.Handle would create the handle, which is why the call waits for
            // HandleCreated when no handle exists yet. The returned result is ignored.
            try { int v = 1; DwmSetWindowAttribute(form.Handle, 20, ref v, 4); }
            catch { /* Ignore on systems without the DWM attribute. */ }
        };
        if (form.IsHandleCreated) { title(); }
        else form.HandleCreated += delegate { title(); };
    }
    public static Image Logo()
    {
        // Returns null when the resource is absent. The stream is not disposed, because
        // Image.FromStream needs it open for as long as the image lives.
        System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SelteBex.Logo");
        return stream == null ? null : Image.FromStream(stream);
    }
    public static void Apply(Form f)
    {
        Dark(f);
        Image image = Logo();
        if (image == null) return;
        // At 105 px from the right edge and 88 px wide, the logo leaves a 17 px margin. Anchoring
        // to Top and Right keeps it in the corner on resize, and BringToFront draws it above
        // overlapping controls.
        PictureBox logo = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(f.ClientSize.Width - 105, 8), Size = new Size(88, 100), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        f.Controls.Add(logo); logo.BringToFront();
    }
    static int TaskCommand(string args)
    {
        // Runs schtasks with no window and returns its exit code, where 0 means success. Both
        // redirected streams are read to the end before WaitForExit, so a full output pipe can't
        // stall the child process.
        using (Process process = Process.Start(new ProcessStartInfo("schtasks.exe", args) { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true }))
        {
            process.StandardOutput.ReadToEnd(); process.StandardError.ReadToEnd(); process.WaitForExit(); return process.ExitCode;
        }
    }
    public static bool AutoStart(string name)
    {
        // This one name is kept as a scheduled task, and every other name is a value in the
        // current user's Run key. Exit code 0 from /Query means the task exists.
        if (name == "SelteBexClientUI") return TaskCommand("/Query /TN SelteBexClientUI") == 0;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return key != null && key.GetValue(name) != null;
    }
    public static void AutoStart(string name, bool enabled)
    {
        if (name == "SelteBexClientUI")
        {
            // /SC ONLOGON with /IT runs the task in the user's session at logon, /RL HIGHEST runs
            // it with the highest privileges, and /F replaces an existing task. Escaped quotes
            // keep a path containing spaces together as one /TR argument.
            string args = enabled ? "/Create /TN SelteBexClientUI /SC ONLOGON /IT /RL HIGHEST /F /TR \"\\\"" + Application.ExecutablePath + "\\\"\"" : "/Delete /TN SelteBexClientUI /F";
            if (TaskCommand(args) != 0) PortalLocale.Show("자동 실행 설정을 적용하지 못했습니다.", "포탈랩");
            return;
        }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            // The path is quoted because it may contain spaces. DeleteValue with false does
            // nothing when the value is missing.
            if (enabled) key.SetValue(name, "\"" + Application.ExecutablePath + "\"");
            else key.DeleteValue(name, false);
        }
    }
}

internal static class PortalLocale
{
    public static readonly string[] Codes = { "ko", "zh-CN", "vi", "en" };
    static string current = Read();
    static Dictionary<string, string[]> catalog = Load();
    /// <summary>
    /// Static initializers run in textual order, so catalog has to be loaded before translator is
    /// built from it.
    /// </summary>
    static readonly PortalTextTranslator translator = new PortalTextTranslator(catalog);
    /// <summary>
    /// source maps each control to {original text, last text written by Translate}. attached
    /// records the controls already hooked, so their handlers are never added twice.
    /// </summary>
    static readonly Dictionary<Control, string[]> source = new Dictionary<Control, string[]>();
    static readonly HashSet<Control> attached = new HashSet<Control>();
    public static string Language { get { return current; } }

    static string Read()
    {
        // The program folder is tried before the shared data folder, and the first file holding
        // one of Codes wins. A missing, unreadable or unknown value falls through to Korean.
        // Trimming removes a BOM and the line ending, so "en\r\n" becomes "en".
        string[] roots = { AppDomain.CurrentDomain.BaseDirectory, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelteBex") };
        foreach (string root in roots)
        try
        {
            string code = File.ReadAllText(Path.Combine(root, "seltebex-language.txt")).Trim('\uFEFF', ' ', '\r', '\n');
            if (Codes.Contains(code)) return code;
        }
        catch { }
        return "ko";
    }

    static Dictionary<string, string[]> Load()
    {
        Dictionary<string, string[]> result = new Dictionary<string, string[]>();
        // Each row holds four Base64 cells separated by tabs: the Korean key, then the zh-CN, vi
        // and en texts. Rows with another cell count, invalid Base64 or an empty key are skipped,
        // and a repeated key keeps its last row. A missing resource gives an empty table, which
        // turns every translation into a no-op.
        using (Stream stream = typeof(PortalLocale).Assembly.GetManifestResourceStream("SelteBex.UiLocales")) if (stream == null) return result; else using (StreamReader reader = new StreamReader(stream))
        {
            string row;
            while ((row = reader.ReadLine()) != null)
            {
                string[] cells = row.Split('\t'); if (cells.Length != 4) continue;
                try
                {
                    string[] values = cells.Select(x => Encoding.UTF8.GetString(Convert.FromBase64String(x))).ToArray();
                    if (values[0].Length > 0) result[values[0]] = values.Skip(1).ToArray();
                }
                catch (FormatException) { }
            }
        }
        return result;
    }
    static void Translate(Control c)
    {
        // Combo boxes, editable text boxes and controls tagged no-translate keep whatever text
        // they were given.
        if (c is ComboBox || (c is TextBoxBase && !((TextBoxBase)c).ReadOnly) || Equals(c.Tag, "no-translate")) return;
        // Text that differs from the last translation written here is new text set by code, so it
        // becomes the new original. A label set to a Korean key is stored as {key, key} and gets
        // its translation in state[1]. After a language switch, translation starts again from
        // state[0], the Korean key, and not from the earlier translation.
        string[] state; if (!source.TryGetValue(c, out state) || c.Text != state[1]) state = new[] { c.Text, c.Text };
        // Writing only when the text differs ends the recursion. The write raises TextChanged,
        // Translate runs again, finds Text equal to state[1] and writes nothing.
        state[1] = T(state[0]); source[c] = state; if (c.Text != state[1]) c.Text = state[1];
    }
    public static void Attach(Control c)
    {
        // Each control is hooked once. Its handlers retranslate it on every text change, hook
        // controls added later, and remove its entries from both collections when it is disposed.
        if (!attached.Add(c)) return; Translate(c);
        c.TextChanged += delegate { Translate(c); };
        c.ControlAdded += delegate(object s, ControlEventArgs e) { Attach(e.Control); };
        c.Disposed += delegate { attached.Remove(c); source.Remove(c); };
        foreach (Control child in c.Controls) Attach(child);
    }
    public static void Picker(Form form)
    {
        // Adds a 42 px strip below the existing layout for the language chooser. Bounds are saved
        // before the resize and restored after it, because controls anchored to the bottom would
        // otherwise move or stretch into the new strip.
        int original = form.ClientSize.Height;
        Dictionary<Control,Rectangle> old = form.Controls.Cast<Control>().ToDictionary(c=>c,c=>c.Bounds);
        form.ClientSize = new Size(form.ClientSize.Width, original + 42);
        foreach (var item in old) item.Key.Bounds = item.Value;
        ComboBox choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, Left = Math.Max(120, form.ClientSize.Width - 175), Top = original + 7, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        // The item order must match Codes, because the selected index is also used as the index
        // into Codes.
        choice.Items.AddRange(new object[] { "한국어", "简体中文", "Tiếng Việt", "English" }); choice.SelectedIndex = Array.IndexOf(Codes, current);
        // SelectedIndex is set before this handler is added, so building the picker does not call
        // Set.
        choice.SelectedIndexChanged += delegate { Set(Codes[choice.SelectedIndex]); };
        form.Controls.Add(new Label { Text = "Language", AutoSize = true, Left = 25, Top = original + 10, Anchor = AnchorStyles.Bottom | AnchorStyles.Left }); form.Controls.Add(choice);
    }
    /// <summary>
    /// Unknown codes are ignored. A failure to save is silent and affects only which language Read
    /// finds at the next start.
    /// </summary>
    public static void Set(string code) { if (!Codes.Contains(code)) return; current = code; try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seltebex-language.txt"), code, Encoding.UTF8); }
        // A program folder that can't be written falls back to the shared data folder, which Read tries second.
        catch { try { string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelteBex"); Directory.CreateDirectory(shared); File.WriteAllText(Path.Combine(shared, "seltebex-language.txt"), code, Encoding.UTF8); } catch { } }
        // Loops over a copy of attached, skips disposed controls, and retranslates each remaining
        // control from its stored original.
        foreach (Control c in attached.ToArray()) if (!c.IsDisposed) Translate(c); }
    /// <summary>
    /// Korean is the source language: its position 0 in Codes becomes -1, which Translate returns
    /// unchanged, while zh-CN, vi and en map to table columns 0, 1 and 2.
    /// </summary>
    public static string T(string text) { return translator.T(text, Array.IndexOf(Codes, current) - 1); }
    public static string WebScript()
    {
        System.Reflection.Assembly assembly = typeof(PortalLocale).Assembly;
        using (System.IO.Stream jsonStream = assembly.GetManifestResourceStream("SelteBex.UiJson"))
        using (System.IO.Stream scriptStream = assembly.GetManifestResourceStream("SelteBex.UiRuntime"))
        {
            // Both resources are needed, and if either is missing the result is empty. Otherwise
            // the script sets the language code and the JSON table as page globals, then appends
            // the runtime script text.
            if (jsonStream == null || scriptStream == null) return "";
            using (System.IO.StreamReader json = new System.IO.StreamReader(jsonStream))
            using (System.IO.StreamReader script = new System.IO.StreamReader(scriptStream))
                return "window.portalNativeLanguage='" + current + "';window.PortalLocaleData=" + json.ReadToEnd() + ";" + script.ReadToEnd();
        }
    }

    /// <summary>
    /// Each overload translates the message and, where given, the title before showing them, so
    /// callers pass Korean text.
    /// </summary>
    public static DialogResult Show(string message) { return System.Windows.Forms.MessageBox.Show(T(message)); }
    public static DialogResult Show(string message, string title) { return System.Windows.Forms.MessageBox.Show(T(message), T(title)); }
    public static DialogResult Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon) { return System.Windows.Forms.MessageBox.Show(T(message), T(title), buttons, icon); }
    public static DialogResult Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton button) { return System.Windows.Forms.MessageBox.Show(T(message), T(title), buttons, icon, button); }
    public static DialogResult Show(IWin32Window owner, string message) { return System.Windows.Forms.MessageBox.Show(owner, T(message)); }
    public static DialogResult Show(IWin32Window owner, string message, string title) { return System.Windows.Forms.MessageBox.Show(owner, T(message), T(title)); }
    public static DialogResult Show(IWin32Window owner, string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon) { return System.Windows.Forms.MessageBox.Show(owner, T(message), T(title), buttons, icon); }
    public static DialogResult Show(IWin32Window owner, string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton button) { return System.Windows.Forms.MessageBox.Show(owner, T(message), T(title), buttons, icon, button); }
}

internal sealed class PortalTextTranslator
{
    /// <summary>
    /// A catalog key with {slot} placeholders, compiled into an anchored regex. Literal holds the
    /// key's longest fixed piece, which serves as a cheap substring check before the regex runs.
    /// </summary>
    sealed class Template
    {
        public string Key, Literal;
        public string[] Slots;
        public Regex Pattern;
    }

    static readonly Regex slots = new Regex(@"\{([a-zA-Z][a-zA-Z0-9]*)\}");
    /// <summary>
    /// Slot names matching this pattern capture only a number with digits, commas and dots, and the
    /// captured value is copied unchanged.
    /// </summary>
    static readonly Regex numeric = new Regex("^(n\\d*|m|count|hours?|minutes?|seconds?|days?|percent|amount|price|size)$");
    /// <summary>
    /// Values captured for these slot names are themselves translated.
    /// </summary>
    static readonly Regex translated = new Regex("^(time|duration|text|reason|message|status|operation)$");
    static readonly Regex korean = new Regex("[가-힣]");
    readonly Dictionary<string, string[]> catalog;
    readonly List<Template> templates = new List<Template>();
    readonly Regex words;

    public PortalTextTranslator(Dictionary<string, string[]> source)
    {
        // Only entries with a non-empty key and exactly three non-null texts are kept, so
        // exact[index] exists for every index from 0 to 2.
        catalog = source.Where(p => p.Key.Length > 0 && p.Value != null && p.Value.Length == 3 && p.Value.All(v => v != null)).ToDictionary(p => p.Key, p => p.Value);
        List<string> plain = new List<string>();
        // Keys are taken longest first. Longer templates are therefore tried before shorter ones,
        // and in the alternation built below a longer plain key wins over a shorter key it begins
        // with.
        foreach (string key in catalog.Keys.OrderByDescending(k=>k.Length))
        {
            MatchCollection matches = slots.Matches(key);
            if (matches.Count == 0) { plain.Add(key); continue; }
            // Placeholder keys that contain no Hangul syllable are not used as templates.
            if (!korean.IsMatch(key)) continue;
            StringBuilder pattern = new StringBuilder("^");
            List<string> found = new List<string>();
            int position = 0; string longest = "";
            foreach (Match match in matches)
            {
                string literal = key.Substring(position, match.Index - position), slot = match.Groups[1].Value;
                if (literal.Length > longest.Length) longest = literal;
                pattern.Append(Regex.Escape(literal));
                // For the key "파일 {n}개" this builds ^파일\ ([0-9][0-9,.]*)개$ with Literal "파일 ",
                // since that piece (3 characters) is longer than the tail "개". A slot that isn't
                // numeric would capture lazily with (.+?).
                pattern.Append(numeric.IsMatch(slot) ? "([0-9][0-9,.]*)" : "(.+?)");
                found.Add(slot); position = match.Index + match.Length;
            }
            string tail = key.Substring(position); if (tail.Length > longest.Length) longest = tail;
            pattern.Append(Regex.Escape(tail)); pattern.Append("$");
            templates.Add(new Template { Key = key, Literal = longest, Slots = found.ToArray(), Pattern = new Regex(pattern.ToString(), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)) });
        }
        // Plain keys are joined into one alternation that matches only where no Hangul syllable
        // touches either side, so a key inside a longer Korean word is not replaced. words stays
        // null when there are no plain keys.
        if (plain.Count > 0) words = new Regex("(?<![가-힣])(?:" + string.Join("|", plain.Select(Regex.Escape).ToArray()) + ")(?![가-힣])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    }

    public string T(string text, int index) { return Translate(text, index, 0); }
    string Translate(string text, int index, int depth)
    {
        // Columns out of range (including -1 for Korean), blank text and an empty catalog all
        // return the input unchanged.
        if (index < 0 || index > 2 || string.IsNullOrWhiteSpace(text) || catalog.Count == 0) return text;
        string trimmed = text.Trim();
        string translatedTemplate = null;
        string[] exact;
        if (catalog.TryGetValue(trimmed, out exact)) translatedTemplate = exact[index];
        else foreach (Template template in templates)
        {
            // A template whose longest literal is absent can't match, so its regex is skipped; a
            // match timeout also just moves on to the next template.
            if (trimmed.IndexOf(template.Literal, StringComparison.Ordinal) < 0) continue;
            Match match;
            try { match = template.Pattern.Match(trimmed); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!match.Success) continue;
            Dictionary<string, string> vars = new Dictionary<string, string>();
            for (int i = 0; i < template.Slots.Length; i++)
            {
                string slot = template.Slots[i], raw = match.Groups[i + 1].Value;
                // Slots named like time or message are translated in turn, at most two levels deep
                // (depth 0 to 1 to 2). Every other slot, including numbers, is copied as captured.
                vars[slot] = depth < 2 && translated.IsMatch(slot) ? Translate(raw, index, depth + 1) : raw;
            }
            // Placeholders in the target text are filled from the captures, and a placeholder with
            // no capture is left as written. Only the first template that matches is used.
            translatedTemplate = slots.Replace(catalog[template.Key][index], m => vars.ContainsKey(m.Groups[1].Value) ? vars[m.Groups[1].Value] : m.Value);
            break;
        }
        if (translatedTemplate != null)
        {
            // Puts back the whitespace removed by Trim. For "  저장 " the trimmed text starts at
            // index 2, so the two leading spaces and the one trailing space surround the
            // translation.
            int start = text.IndexOf(trimmed, StringComparison.Ordinal);
            return text.Substring(0, start) + translatedTemplate + text.Substring(start + trimmed.Length);
        }

        // When neither the whole text nor a template matches, each plain key found inside the text
        // is replaced by its translation. A regex timeout leaves the whole text untranslated.
        try { return words == null ? text : words.Replace(text, m => catalog[m.Value][index]); }
        catch (RegexMatchTimeoutException) { return text; }
    }
}
