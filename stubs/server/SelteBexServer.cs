// Stand-in for the local SelteBex service (http://127.0.0.1:43120/) that the player talks to:
// /api/session, /api/player-system and /api/gpu/clipboard, with only the calls the player makes.
// State (tokens, restore baseline, remote clipboards) is kept in memory; each command is printed.
// Usage: mono SelteBexServer.exe <player token> [<player token> ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class SelteBexServer
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly HashSet<string> Players = new HashSet<string>();
    static readonly Dictionary<string, string> Clipboards = new Dictionary<string, string>();
    static string admin = Hex(32), baseline = Hex(32);
    static DateTime busyUntil = DateTime.MinValue;

    class Failure : Exception { public int Code; public Failure(int code, string message) : base(message) { Code = code; } }

    static string Hex(int bytes)
    {
        var data = new byte[bytes];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
        return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
    }

    static void Log(string line) { Console.WriteLine(line); Console.Out.Flush(); }
    static string Short(string token) { return token == null ? "-" : token.Substring(0, Math.Min(8, token.Length)); }

    static void Main(string[] args)
    {
        foreach (string token in args) Players.Add(token);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:43120/");
        listener.Start();
        Log("admin-token " + admin);
        Log("listening http://127.0.0.1:43120/ players=" + Players.Count);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            int code = 200; string type = "application/json", body;
            try { body = Handle(context.Request, ref type); }
            catch (Failure f) { code = f.Code; type = "application/json"; body = Json.Serialize(new Dictionary<string, object> { { "error", f.Message } }); Log("error " + code + " " + f.Message); }
            catch (Exception e) { code = 400; type = "application/json"; body = Json.Serialize(new Dictionary<string, object> { { "error", "요청을 처리하지 못했습니다." } }); Log("error 400 " + e.Message); }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            try
            {
                context.Response.StatusCode = code;
                context.Response.ContentType = type + "; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e) { Log("response failed: " + e.Message); }
        }
    }

    static Dictionary<string, object> ReadJson(HttpListenerRequest request)
    {
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            var body = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            if (body == null) throw new Failure(400, "요청 형식이 올바르지 않습니다.");
            return body;
        }
    }

    static string Field(Dictionary<string, object> body, string name)
    {
        object value;
        return body.TryGetValue(name, out value) ? value as string : null;
    }

    static string Handle(HttpListenerRequest request, ref string type)
    {
        string path = request.Url.AbsolutePath, method = request.HttpMethod;
        if (path == "/api/session" && method == "GET")
        {
            Log("session");
            return Json.Serialize(new Dictionary<string, object> { { "token", admin } });
        }
        if (path == "/api/player-system" && method == "POST")
            return PlayerSystem(request, ref type);
        if (path == "/api/gpu/clipboard" && (method == "GET" || method == "POST"))
        {
            string auth = request.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : null;
            if (token == null || !Players.Contains(token)) throw new Failure(403, "플레이어 인증이 필요합니다.");
            string text;
            if (method == "GET")
            {
                Clipboards.TryGetValue(token, out text);
                Log("clipboard get " + Short(token) + " " + (text ?? "").Length + " chars");
                type = "text/plain";
                return text ?? "";
            }
            string base64 = Field(ReadJson(request), "base64");
            if (base64 == null) throw new Failure(400, "클립보드 내용이 없습니다.");
            try { text = Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
            catch (FormatException) { throw new Failure(400, "클립보드 내용이 올바르지 않습니다."); }
            Clipboards[token] = text;
            Log("clipboard set " + Short(token) + " " + text.Length + " chars");
            return Json.Serialize(new Dictionary<string, object> { { "status", "ok" } });
        }
        throw new Failure(404, "알 수 없는 요청입니다.");
    }

    static string PlayerSystem(HttpListenerRequest request, ref string type)
    {
        if (request.Headers["X-SelteBex-Token"] != admin) throw new Failure(403, "관리자 인증이 필요합니다.");
        var body = ReadJson(request);
        string token = Field(body, "token"), action = Field(body, "action");
        if (token == null || !Players.Contains(token)) throw new Failure(403, "플레이어 인증이 필요합니다.");
        object confirm;
        bool confirmed = body.TryGetValue("confirm", out confirm) && confirm is bool && (bool)confirm
            && Field(body, "expectedBaseline") == baseline;
        Log("player-system " + action + " token=" + Short(token) + (confirmed ? " confirmed" : ""));
        var reply = new Dictionary<string, object>();
        switch (action)
        {
            case "restore-options":
                reply["baseline"] = baseline;
                reply["allowsCurrent"] = DateTime.UtcNow >= busyUntil;
                break;
            case "restore-fkey-refresh":
                string fresh = Hex(24);
                Players.Add(fresh);
                Log("owner-auth " + Short(fresh));
                type = "text/plain";
                return "owner-auth " + fresh;
            case "restore-cad": case "restore-reboot": case "cad": case "reboot":
                reply["status"] = "requested";
                break;
            case "restore-restore-settings":
                reply["status"] = confirmed ? "restored" : "baseline";
                if (!confirmed) reply["baseline"] = baseline;
                break;
            case "restore-status":
                bool busy = DateTime.UtcNow < busyUntil;
                reply["state"] = busy ? "resetting" : "idle";
                reply["canReset"] = !busy;
                reply["hash"] = baseline;
                break;
            case "restore-reset":
                if (!confirmed) throw new Failure(409, "복구 기준이 변경되었습니다. 다시 시도해 주세요.");
                baseline = Hex(32);
                busyUntil = DateTime.UtcNow.AddSeconds(2);
                Log("baseline " + Short(baseline));
                reply["status"] = "requested";
                break;
            default:
                throw new Failure(400, "알 수 없는 명령입니다.");
        }
        return Json.Serialize(reply);
    }
}
