/*
 * Checks both copies of PortalTextTranslator against one small catalog in which each Korean key
 * maps to a translation per language index. T(text, index) translates whole keys, fills templates
 * slot by slot, and replaces known words inside longer text. A second test runs the same
 * translator over the player's shipped catalog. The last test copies the player output beside an
 * English language file and waits for its English-titled window.
 */
extern alias player;
extern alias setup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class TranslatorTests
{
    /// <summary>
    /// Position 0, 1 and 2 of each array is the translation for that language index. Templates name
    /// their slots in braces.
    /// </summary>
    static readonly Dictionary<string, string[]> Catalog = new Dictionary<string, string[]> {
        ["설치"] = new[] { "安装", "Cài đặt", "Install" },
        ["시간 초과"] = new[] { "超时", "Hết giờ", "timed out" },
        ["연결 실패: {reason} ({n}회)"] = new[] { "失败: {reason} ({n})", "Lỗi: {reason} ({n})", "Failed: {reason} ({n} tries)" } };

    // The player's and the setup's translators are separate copies; both must keep the same rules.
    public static TheoryData<string> Copies => new TheoryData<string> { "player", "setup" };
    /// <summary>
    /// Returns the T method of either copy as a delegate, so one test body covers both.
    /// </summary>
    static Func<string, int, string> Make(string copy, Dictionary<string, string[]> catalog)
    {
        if (copy == "player") return new player::PortalTextTranslator(catalog).T;
        return new setup::PortalTextTranslator(catalog).T;
    }

    [Theory, MemberData(nameof(Copies))]
    public void TranslatesKeysTemplatesAndWords(string copy)
    {
        var t = Make(copy, Catalog);
        // Surrounding spaces and the newline are kept; only the key itself is replaced.
        Assert.Equal("  Install \n", t("  설치 \n", 2));
        Assert.Equal("Cài đặt", t("설치", 1));
        // The template matches: {reason} captures "시간 초과", which is translated on its own. {n}
        // keeps "1,250" together with its comma.
        Assert.Equal("Failed: timed out (1,250 tries)", t("연결 실패: 시간 초과 (1,250회)", 2));
        // a numeric slot takes digits only: the template does not match, the words still do
        Assert.Equal("연결 실패: timed out (세회)", t("연결 실패: 시간 초과 (세회)", 2));
        // Only the separate word is replaced. 재설치 and 설치됨 contain 설치 but stay unchanged.
        Assert.Equal("재설치 · Install · 설치됨", t("재설치 · 설치 · 설치됨", 2));
        // Index -1 returns the text exactly as given.
        Assert.Equal("  설치 ", t("  설치 ", -1));
        Assert.Equal("알 수 없는 문장", t("알 수 없는 문장", 2));
    }

    [Fact]
    public void ShippedCatalogTranslatesTheStatusLine()
    {
        // Load is non-public and static and takes no arguments. It supplies the shipped catalog.
        var load = typeof(player::PortalLocale).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static);
        var t = new player::PortalTextTranslator((Dictionary<string, string[]>)load.Invoke(null, null));
        Assert.Equal("PC connected · 60 FPS · 1080p", t.T("PC 연결 · 60 FPS · 1080p", 2));
        Assert.Equal("Reconnecting to quavito PC…", t.T("quavito PC에 다시 연결 중…", 2));
    }

    // Job 18: a player copy with seltebex-language.txt = en beside it; its refused start's message box is titled in English.
    [Fact]
    public void PlayerUsesTheLanguageFileBesideIt()
    {
        string from = Proc.Root + "/out/player";
        string dir = Path.Combine(Path.GetTempPath(), "lang-" + Guid.NewGuid().ToString("N"));
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the player output, so subfolders are reproduced
            // in the copy.
            string to = dir + f.Substring(from.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to);
        }
        File.WriteAllText(Path.Combine(dir, "seltebex-language.txt"), "en");
        // Passes once a window with the English title appears while the player is running. The
        // copied folder is deleted even on failure.
        try { using (new Player("stream", dir)) X.WaitWindow("quavito PC connection"); }
        finally { Directory.Delete(dir, true); }
    }
}
