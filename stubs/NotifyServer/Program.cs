// 通知サーバーの代替品（stand-in）。本物のサーバーはここでは使えないため、プログラムの
// 呼び出し側（Form1, SetupForm, BetListForm, AutoUpdateService）から読み取った API だけを持つ。
// 状態は data/state.json（リクエストごとに読み、変更後に書く）、メールと LINE は data/outbox.txt に 1 行ずつ書く。
// レースの確定・的中・通知は本物のサーバーの仕事で、ここでは state.json に書かれたときだけそうなる。
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string dataDir = Environment.GetEnvironmentVariable("NOTIFY_SERVER_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data");
int port = int.Parse(Environment.GetEnvironmentVariable("NOTIFY_SERVER_PORT") ?? "443");
string statePath = Path.Combine(dataDir, "state.json");
string outboxPath = Path.Combine(dataDir, "outbox.txt");
var gate = new object();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(Path.Combine(dataDir, "cert.pfx"), "")));
var app = builder.Build();

JsonObject Load() => File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath))!.AsObject() : new JsonObject();
void Save(JsonObject state)
{
    // 書き途中のファイルを読ませないよう、別名に書いてから置き換える
    File.WriteAllText(statePath + ".tmp", state.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    File.Move(statePath + ".tmp", statePath, true);
}
JsonObject Accounts(JsonObject state) => (state["accounts"] ??= new JsonObject()).AsObject();
JsonArray Bets(JsonObject state) => (state["bets"] ??= new JsonArray()).AsArray();
string Str(JsonElement body, string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);

void Mail(string to, string subject, string body)
{
    string line = $"{to}\t{subject}\t{body.Replace("\n", " / ")}";
    Console.WriteLine("outbox: " + line);
    File.AppendAllText(outboxPath, line + "\n");
}

JsonObject UserOf(string email, JsonObject acc) => new()
{
    ["email"] = email,
    ["notify_target"] = acc["notify_target"]?.GetValue<string>() ?? "hit_only",
    ["notify_timing"] = acc["notify_timing"]?.GetValue<string>() ?? "per_race",
    ["notify_method"] = acc["notify_method"]?.GetValue<string>() ?? "mail",
    ["line_user_id"] = acc["line_user_id"]?.GetValue<string>() ?? "",
    ["use_racing_viewer"] = acc["use_racing_viewer"]?.GetValue<bool>() ?? false
};

app.MapGet("/api/tuti/auth", (string? email) =>
{
    lock (gate)
    {
        var acc = Accounts(Load())[email ?? ""]?.AsObject();
        return acc == null ? Message(404, "アカウントが見つかりません。") : Results.Json(new JsonObject { ["user"] = UserOf(email!, acc) });
    }
});

app.MapPost("/api/tuti/auth", (JsonElement body) =>
{
    lock (gate)
    {
        var state = Load();
        string email = Str(body, "email");
        var acc = Accounts(state)[email]?.AsObject();
        switch (Str(body, "action"))
        {
            case "issue_password":
                if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Message(400, "メールアドレスの形式が正しくありません。");
                if (acc == null) Accounts(state)[email] = acc = new JsonObject();
                string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
                acc["password"] = password;
                Save(state);
                Mail(email, "【かみのつうち】パスワード発行", "パスワード: " + password);
                return Message(200, "パスワードを送信しました。");
            case "login":
                if (acc == null || acc["password"]?.GetValue<string>() != Str(body, "password"))
                    return Message(401, "メールアドレスまたはパスワードが正しくありません。");
                return Results.Json(new JsonObject { ["user"] = UserOf(email, acc) });
            case "update_settings":
                if (acc == null) return Message(404, "アカウントが見つかりません。");
                foreach (var key in new[] { "notify_target", "notify_timing", "notify_method", "line_user_id" }) acc[key] = Str(body, key);
                acc["use_racing_viewer"] = body.TryGetProperty("use_racing_viewer", out var v) && v.ValueKind == JsonValueKind.True;
                Save(state);
                return Message(200, "設定を保存しました。");
            case "send_test_line":
                string lineId = Str(body, "line_user_id");
                if (!Regex.IsMatch(lineId, "^U[0-9a-fA-F]{32}$")) return Message(400, "LINEユーザーIDの形式が正しくありません。");
                Mail("LINE:" + lineId, "LINEテスト通知", $"かみのつうちからのテスト通知です。({Str(body, "notify_target")} / {Str(body, "notify_timing")})");
                return Message(200, "LINEテスト通知を送信しました。");
            case "send_test_mail":
                if (acc == null) return Message(404, "アカウントが見つかりません。");
                Mail(email, "【かみのつうち】テストメール", $"通知条件: {Str(body, "notify_target")} / 送信単位: {Str(body, "notify_timing")}");
                return Message(200, "テストメールを送信しました。");
        }
        return Message(400, "不明な操作です。");
    }
});

app.MapGet("/api/tuti/bets", (string? email, string? show_all) =>
{
    lock (gate)
    {
        var state = Load();
        var user = UserOf(email ?? "", Accounts(state)[email ?? ""]?.AsObject() ?? new JsonObject());
        var bets = new JsonArray(Bets(state)
            .Where(b => b!["email"]?.GetValue<string>() == email && (show_all == "1" || b["is_notified"]?.GetValue<int>() != 1))
            .Select(b => b!.DeepClone()).ToArray());
        return Results.Json(new JsonObject { ["notify_method"] = user["notify_method"]!.DeepClone(), ["notify_target"] = user["notify_target"]!.DeepClone(), ["notify_timing"] = user["notify_timing"]!.DeepClone(), ["bets"] = bets });
    }
});

app.MapPost("/api/tuti/bets", (JsonElement body) =>
{
    lock (gate)
    {
        var state = Load();
        var bets = Bets(state);
        string email = Str(body, "email");
        switch (Str(body, "action"))
        {
            case "add":
                int id = state["next_id"]?.GetValue<int>() ?? 1;
                var bet = JsonNode.Parse(body.GetRawText())!.AsObject();
                bet.Remove("action");
                bet["id"] = id;
                foreach (var key in new[] { "is_settled", "is_hit", "payoff_amount", "is_notified" }) bet[key] = 0;
                bets.Add(bet);
                state["next_id"] = id + 1;
                Save(state);
                return Results.Json(new { id });
            case "delete":
                int target = body.TryGetProperty("id", out var i) ? i.GetInt32() : body.TryGetProperty("bet_id", out var b) ? b.GetInt32() : 0;
                var found = bets.FirstOrDefault(x => x!["id"]!.GetValue<int>() == target && (email == "" || x["email"]?.GetValue<string>() == email));
                if (found == null) return Message(404, "対象の馬券が見つかりません。");
                bets.Remove(found);
                Save(state);
                return Message(200, "削除しました。");
            case "delete_by_date":
                string date = Str(body, "race_date");
                var removed = bets.Where(x => x!["email"]?.GetValue<string>() == email && x["race_date"]?.GetValue<string>() == date).ToList();
                foreach (var x in removed) bets.Remove(x);
                Save(state);
                return Results.Json(new { deleted = removed.Count });
        }
        return Message(400, "不明な操作です。");
    }
});

app.MapGet("/update/caldaTix_IPAT/{arch}/{file}", (string arch, string file) =>
{
    string path = Path.Combine(dataDir, "update", "caldaTix_IPAT", Path.GetFileName(arch), Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path) : Message(404, "ファイルがありません。");
});

app.Run();
