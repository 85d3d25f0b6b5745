/*
 * Tests the player's private line rules by calling them through reflection. RenderDiagnostic turns
 * a recognised log line into a short diagnostic string, or returns null for anything else.
 * PreparationDetail decodes a base64 payload after "prepare-detail ", or returns the shared Failed
 * text.
 */
extern alias player;
using System;
using System.Reflection;
using Xunit;

public class PlayerRuleTests
{
    const string Failed = "PC 연결 준비에 실패했습니다. 창을 닫고 다시 연결해 주세요.";
    /// <summary>
    /// Looks up a non-public static method by name and invokes it with the single line. The result
    /// stays typed as object, so a null result compares equal to a null expectation.
    /// </summary>
    static object Call(string name, string line) =>
        typeof(player::SelteBexPlayer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { line });

    [Theory]
    [InlineData("x SELTEBEX_RENDER_WINDOW width=1280 height=720", "render-window width=1280 height=720")]
    [InlineData("D3D11CreateDevice(hw, 0) failed: 0x887A0004 end", "video-error D3D11CreateDevice code=887A0004")]
    [InlineData("IDXGISwapChain::Present() failed", "video-error IDXGISwapChain::Present")]
    [InlineData("Test decode failed (testRenderFrame)", "renderer-probe-failed")]
    [InlineData("Chose D3D11VA renderer", "renderer-select D3D11VA")]
    [InlineData("SDL renderer backend: opengl", "renderer-backend opengl")]
    [InlineData("Rendering frame rate: 59.94 FPS", "video-stat Rendering frame rate=59.94FPS")]
    [InlineData("user typed Rendering frame rate: 60", null)]
    [InlineData("hello world", null)]
    public void RenderDiagnosticSanitizes(string line, string expected)
    {
        // A null expectation means the line must yield no diagnostic. Examples are ordinary text,
        // and the frame-rate phrase when it is not at the start of the line.
        Assert.Equal(expected, Call("RenderDiagnostic", line));
    }

    [Fact]
    public void RenderDiagnosticDropsOverlongLines()
    {
        // The prefix alone gives "renderer-backend opengl" in the theory above. Padding it to 28 +
        // 4096 = 4124 characters must turn that into null, so length alone decides the result.
        Assert.Null(Call("RenderDiagnostic", "SDL renderer backend: opengl" + new string(' ', 4096)));
    }

    [Theory]
    [InlineData("7J207ZWY64qUIOykkQ==", "이하는 중")]
    [InlineData("ICAg", Failed)]
    [InlineData("not base64!", Failed)]
    [InlineData(null, Failed)]
    public void PreparationDetailDecodes(string payload, string expected)
    {
        // A null payload stands for a long one: 3100 bytes encode to 1034 base64 groups of 4,
        // which is 4136 characters.
        string line = payload == null ? "prepare-detail " + Convert.ToBase64String(new byte[3100]) : "prepare-detail " + payload;
        Assert.Equal(expected, Call("PreparationDetail", line));
    }
}
