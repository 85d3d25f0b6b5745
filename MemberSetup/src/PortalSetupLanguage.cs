/*
 * Translates installer text from Korean into Chinese, Vietnamese or English using a JSON catalog
 * embedded in the assembly, and writes a desktop .url shortcut under the translated title.
 * PortalTextTranslator tries an exact catalog match first, then {slot} templates, then replaces
 * known words inside the text. PortalSetupLanguage keeps the chosen language in static state.
 * Attach restores a saved choice, adds a language selector to a form, and retranslates every
 * control from its remembered Korean text. WriteShortcut removes this installer's shortcuts left
 * under other language titles.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

internal sealed class PortalTextTranslator
{
	/// <summary>
	/// Maps source text to three translations, where column 0 is zh-CN, column 1 is vi and column 2
	/// is en (the codes order minus one).
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<string, string[]> catalog;
	/// <summary>
	/// Stays null when no catalog key lacks placeholders; the word fallback then returns text
	/// unchanged.
	/// </summary>
	private readonly System.Text.RegularExpressions.Regex words;
	private readonly System.Collections.Generic.List<Template> templates = new System.Collections.Generic.List<Template>();
	private static readonly System.Text.RegularExpressions.Regex slots =
		new System.Text.RegularExpressions.Regex(@"\{([a-zA-Z][a-zA-Z0-9]*)\}");
	/// <summary>
	/// Slots with these names capture only a digit run such as "1,024.5", which keeps a lazy
	/// neighbouring slot from absorbing numbers.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex numeric =
		new System.Text.RegularExpressions.Regex(@"^(n\d*|m|count|hours?|minutes?|seconds?|days?|percent|amount|price|size)$");
	/// <summary>
	/// Slots with these names have their captured value translated as well.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex translated =
		new System.Text.RegularExpressions.Regex(@"^(time|duration|text|reason|message|status|operation)$");
	private static readonly System.Text.RegularExpressions.Regex korean =
		new System.Text.RegularExpressions.Regex("[가-힣]");

	public PortalTextTranslator(System.Collections.Generic.Dictionary<string, string[]> source)
	{
		// Drops empty keys and any entry without exactly three non-null translations, so later
		// indexing with 0 to 2 cannot fail.
		catalog = source.Where(p => p.Key.Length > 0 && p.Value != null && p.Value.Length == 3 && p.Value.All(v => v != null)).ToDictionary(p => p.Key, p => p.Value);
		var literals = new System.Collections.Generic.List<string>();
		// Keys are taken longest first, so the word alternation prefers a longer literal over its
		// prefix, and longer templates are tried first.
		foreach (var key in catalog.Keys.OrderByDescending(k => k.Length))
		{
			var matches = slots.Matches(key);
			if (matches.Count == 0) literals.Add(key);
			else
			{
				// A template without Hangul is never matched and is skipped.
				if (!korean.IsMatch(key)) continue;
				var pattern = new System.Text.StringBuilder("^");
				var ids = new System.Collections.Generic.List<string>();
				int at = 0; string anchor = "";
				foreach (System.Text.RegularExpressions.Match match in matches)
				{
					string literal = key.Substring(at, match.Index - at);
					string id = match.Groups[1].Value;
					// The longest fixed piece becomes the prefilter. For "{n}개 복사 중" the text
					// before the slot is empty, so the anchor is "개 복사 중".
					if (literal.Length > anchor.Length) anchor = literal;
					pattern.Append(System.Text.RegularExpressions.Regex.Escape(literal));
					pattern.Append(numeric.IsMatch(id) ? "([0-9][0-9,.]*)" : "(.+?)");
					ids.Add(id); at = match.Index + match.Length;
				}
				string tail = key.Substring(at);
				if (tail.Length > anchor.Length) anchor = tail;
				pattern.Append(System.Text.RegularExpressions.Regex.Escape(tail)); pattern.Append('$');
				templates.Add(new Template { Key = key, Literal = anchor, Slots = ids.ToArray(),
					Pattern = new System.Text.RegularExpressions.Regex(pattern.ToString(), System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)) });
			}
		}
		// The lookarounds stop a word from matching inside a longer Hangul word.
		if (literals.Count > 0) words = new System.Text.RegularExpressions.Regex(@"(?<![가-힣])(?:" +
			string.Join("|", literals.Select(System.Text.RegularExpressions.Regex.Escape).ToArray()) +
			@")(?![가-힣])", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
	}

	public string T(string text, int index) { return Translate(text, index, 0); }

	private string Translate(string text, int index, int depth)
	{
		// Korean maps to index -1 and returns the text unchanged, as do blank text and an empty
		// catalog.
		if (index < 0 || index > 2 || string.IsNullOrWhiteSpace(text) || catalog.Count == 0) return text;
		var trimmed = text.Trim();
		string result = null;
		string[] whole;
		if (catalog.TryGetValue(trimmed, out whole)) result = whole[index];
		else
		{
			foreach (var template in templates)
			{
				// A cheap ordinal search skips templates whose anchor cannot appear in the text.
				if (trimmed.IndexOf(template.Literal, StringComparison.Ordinal) < 0) continue;
				System.Text.RegularExpressions.Match match;
				try { match = template.Pattern.Match(trimmed); }
				catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { continue; }
				if (!match.Success) continue;
				var vars = new System.Collections.Generic.Dictionary<string, string>();
				for (int s = 0; s < template.Slots.Length; s++)
				{
					string id = template.Slots[s], raw = match.Groups[s + 1].Value;
					// Recursion is capped, so nested slot values are translated at most two levels
					// deep.
					vars[id] = depth < 2 && translated.IsMatch(id) ? Translate(raw, index, depth + 1) : raw;
				}
				// Fills the target translation's placeholders by name and leaves unknown ones as
				// written. Only the first matching template is used.
				result = slots.Replace(catalog[template.Key][index], m => vars.ContainsKey(m.Groups[1].Value) ? vars[m.Groups[1].Value] : m.Value);
				break;
			}
		}
		if (result != null)
		{
			// The trimmed text begins at the first non-whitespace character, so start equals the
			// length of the leading whitespace, which is put back around the result.
			int start = text.IndexOf(trimmed, StringComparison.Ordinal);
			return text.Substring(0, start) + result + text.Substring(start + trimmed.Length);
		}
		// Each match is exactly a catalog key, so the lookup cannot miss. A timeout returns the
		// untouched text.
		try { return words == null ? text : words.Replace(text, m => catalog[m.Value][index]); }
		catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return text; }
	}

	private sealed class Template { public string Key, Literal; public string[] Slots; public System.Text.RegularExpressions.Regex Pattern; }
}

internal static class PortalSetupLanguage
{
	private static System.Collections.Generic.Dictionary<string,string[]> Load()
	{
		using (var stream = typeof(PortalSetupLanguage).Assembly.GetManifestResourceStream("SelteBex.SetupLanguages"))
		using (var reader = new StreamReader(stream))
			return new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,string[]>>(reader.ReadToEnd());
	}
	/// <summary>
	/// Shared by T, Save, Attach and WriteShortcut; Attach overwrites it from the saved file.
	/// </summary>
	private static string language="ko";
	/// <summary>
	/// This order sets both the combo box items and the catalog column (index minus one).
	/// </summary>
	private static readonly string[] codes={"ko","zh-CN","vi","en"};
	private static readonly System.Collections.Generic.Dictionary<string,string[]> texts=Load();
	private static readonly PortalTextTranslator translator=new PortalTextTranslator(texts);
	public static string Code { get { return language; } }
	/// <summary>
	/// For "en": IndexOf gives 3, so column 2 is used.
	/// </summary>
	public static string T(string text) { return translator.T(text, Array.IndexOf(codes,language)-1); }
	public static void Save(string root)
	{
		Directory.CreateDirectory(root);
		File.WriteAllText(Path.Combine(root,"seltebex-language.txt"),language,System.Text.Encoding.UTF8);
	}
	public static System.Windows.Forms.DialogResult Show(string text,string title)
	{ return System.Windows.Forms.MessageBox.Show(T(text),T(title)); }
	public static System.Windows.Forms.DialogResult Show(System.Windows.Forms.IWin32Window owner,string text,string title,System.Windows.Forms.MessageBoxButtons buttons,System.Windows.Forms.MessageBoxIcon icon,System.Windows.Forms.MessageBoxDefaultButton button)
	{ return System.Windows.Forms.MessageBox.Show(owner,T(text),T(title),buttons,icon,button); }
	/// <summary>
	/// Returns the saved code only if it is one of the four codes. A missing or unreadable file, or
	/// a blank root, gives "ko".
	/// </summary>
	public static string ExistingLanguage(string root)
	{
		try
		{
			if (!String.IsNullOrWhiteSpace(root))
			{
				// Removes a byte order mark and line endings that the file may carry.
				string code=File.ReadAllText(Path.Combine(root,"seltebex-language.txt")).Trim(new[] {'\uFEFF',' ','\r','\n'});
				if (codes.Contains(code)) return code;
			}
		}
		catch (IOException) {}
		catch (UnauthorizedAccessException) {}
		catch (ArgumentException) {}
		return "ko";
	}
	private static int FormWidth(System.Windows.Forms.Form form) { return form.ClientSize.Width; }
	public static void Attach(System.Windows.Forms.Form form, string existingRoot = null)
	{
		language=ExistingLanguage(existingRoot);
		var original=new System.Collections.Generic.Dictionary<System.Windows.Forms.Control,string>();
		Action<System.Windows.Forms.Control> remember=null;
		// Records the starting text of the form and every nested control, so each switch
		// translates from the Korean source and not from an earlier translation.
		remember=(c)=>{original[c]=c.Text;foreach(System.Windows.Forms.Control child in c.Controls)remember(child);};
		remember(form);
		foreach(var control in original.Keys) control.Tag="no-translate";
		// Makes the client area at least 760 wide. Starting at 600 gives widen = 160.
		int widen=Math.Max(0,760-form.ClientSize.Width);
		foreach(System.Windows.Forms.Control c in form.Controls)
		{
			// Only top-level controls shift down 54 px to make room for the language row. Controls
			// wider than 300 stretch, and controls further right than 350 move right.
			c.Top+=54;if(c.Width>300)c.Width+=widen;else if(c.Left>350)c.Left+=widen;
		}
		form.ClientSize=new System.Drawing.Size(form.ClientSize.Width+widen,form.ClientSize.Height+54);
		var label=new System.Windows.Forms.Label{Text="언어 / Language",AutoSize=true,Location=new System.Drawing.Point(25,18)};
		// Spans from x = 175 to 25 px short of the right edge and stretches with the form.
		var choice=new System.Windows.Forms.ComboBox{DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDownList,
			Location=new System.Drawing.Point(175,12),Width=FormWidth(form)-200,
			Anchor=System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Left|System.Windows.Forms.AnchorStyles.Right};
		choice.Items.AddRange(new object[]{"한국어","简体中文","Tiếng Việt","English"});
		choice.SelectedIndex=Array.IndexOf(codes,language);
		choice.SelectedIndexChanged+=(s,e)=>{language=codes[choice.SelectedIndex];foreach(var pair in original)pair.Key.Text=T(pair.Value);};
		// The selector is enabled only while at least one remembered button is enabled.
		EventHandler updateChoice=(s,e)=>choice.Enabled=original.Keys.OfType<System.Windows.Forms.Button>().Any(b=>b.Enabled);
		foreach(var b in original.Keys.OfType<System.Windows.Forms.Button>()) b.EnabledChanged+=updateChoice;
		// Set after resizing, so the form cannot shrink below the enlarged layout.
		form.Controls.Add(label);form.Controls.Add(choice);form.MinimumSize=form.Size;
		foreach(var pair in original) pair.Key.Text=T(pair.Value);
	}

	public static string WriteShortcut(string desktop,string title,string targetUrl,string iconFile)
	{
		// The trailing separator makes the StartsWith containment check respect directory
		// boundaries.
		string root=Path.GetFullPath(desktop).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
		Directory.CreateDirectory(root);
		// Collects the catalog title, all of its translations and the current translation, so
		// shortcuts written in another language are recognised.
		var titles=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase){title};
		string[] translated;
		if(texts.TryGetValue(title,out translated)) foreach(string value in translated) titles.Add(value);
		string current=T(title);titles.Add(current);
		// Each title must be a single valid file name.
		foreach(string value in titles) if(String.IsNullOrWhiteSpace(value)||value.IndexOfAny(Path.GetInvalidFileNameChars())>=0||value!=Path.GetFileName(value))throw new ArgumentException("Invalid shortcut title");
		Func<string,string> pathOf=(n)=>{string p=Path.GetFullPath(Path.Combine(root,n+".url"));if(!p.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Shortcut outside desktop");return p;};
		// Recognises a shortcut written by this method: a regular file up to 64 KiB whose
		// [InternetShortcut] section has exactly one URL equal to targetUrl and one IconFile equal
		// to iconFile. Read errors count as not ours.
		Func<string,bool> ours=(p)=>{try{if(!File.Exists(p)||(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0||new FileInfo(p).Length>65536)return false;string url=null;string icon=null;bool section=false;bool duplicate=false;foreach(string line in File.ReadAllLines(p)){string trimmed=line.Trim().TrimStart(new[]{'\uFEFF'});if(trimmed.StartsWith("[")){section=trimmed.Equals("[InternetShortcut]",StringComparison.OrdinalIgnoreCase);continue;}if(!section)continue;int n=trimmed.IndexOf('=');if(n<0)continue;string key=trimmed.Substring(0,n).Trim();string value=trimmed.Substring(n+1).Trim();if(key.Equals("URL",StringComparison.OrdinalIgnoreCase)){if(url!=null)duplicate=true;url=value;}else if(key.Equals("IconFile",StringComparison.OrdinalIgnoreCase)){if(icon!=null)duplicate=true;icon=value;}}return !duplicate&&String.Equals(url,targetUrl,StringComparison.Ordinal)&&String.Equals(icon,iconFile,StringComparison.OrdinalIgnoreCase);}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}};
		var sameTitle=new System.Collections.Generic.HashSet<string>(titles,StringComparer.OrdinalIgnoreCase);
		foreach(string existing in Directory.GetFiles(root,"*.url",SearchOption.TopDirectoryOnly))
		{
			string name=Path.GetFileNameWithoutExtension(existing);
			// Adds numbered names. For "Portal (3)" with base "Portal", the text between "(" and
			// ")" is "3", which parses to a number above 1.
			foreach(string baseTitle in titles) if(name.StartsWith(baseTitle+" (",StringComparison.OrdinalIgnoreCase)&&name.EndsWith(")")){int number;if(Int32.TryParse(name.Substring(baseTitle.Length+2,name.Length-baseTitle.Length-3),out number)&&number>1)sameTitle.Add(name);}
		}
		// Tries the current title, then " (2)", " (3)" and so on, skipping names held by a
		// directory or by a file that is not ours. A file of ours at that name is overwritten.
		string chosen=current;int index=2;while((File.Exists(pathOf(chosen))&&!ours(pathOf(chosen)))||Directory.Exists(pathOf(chosen)))chosen=current+" ("+index++ +")";
		string path=pathOf(chosen);
		File.WriteAllText(path,"[InternetShortcut]\r\nURL="+targetUrl+"\r\nIconFile="+iconFile+"\r\nIconIndex=0\r\n",new System.Text.UTF8Encoding(false));
		// Deletes every other shortcut of ours under any title variant, keeping only the one just
		// written.
		foreach(string old in sameTitle){string existing=pathOf(old);if(!existing.Equals(path,StringComparison.OrdinalIgnoreCase)&&ours(existing))File.Delete(existing);}
		return chosen;
	}
}
