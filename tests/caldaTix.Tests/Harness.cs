using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using caldaTix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace caldaTix.Tests;

/// <summary>
/// One UI thread for every test: the program's forms run there under Xvfb, message boxes are
/// answered from a queue and recorded, and modal forms are handed to the handler a test set up.
/// </summary>
public static class Ui
{
    private static readonly SynchronizationContext Context;
    private static readonly HashSet<Form> Seen = new HashSet<Form>();
    private static readonly List<(Type Type, Func<Form, Task> Handler)> Handlers = new List<(Type, Func<Form, Task>)>();
    private static readonly List<Exception> Errors = new List<Exception>();

    public static readonly List<(string Caption, string Text)> Messages = new List<(string, string)>();
    public static readonly Queue<DialogResult> Answers = new Queue<DialogResult>();

    public static string Dir => AppDomain.CurrentDomain.BaseDirectory;
    public static string IniPath => Path.Combine(Dir, "caldaTix.ini");

    static Ui()
    {
        // テストのページは自己署名証明書で配る
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--ignore-certificate-errors");
        SynchronizationContext ctx = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) => Watch();
            timer.Start();
            ready.Set();
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
        Context = ctx;
    }

    /// <summary>Runs a test body on the UI thread and waits for it.</summary>
    public static void Run(Func<Task> body, int timeoutSeconds = 180)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Post(async _ =>
        {
            Messages.Clear(); Answers.Clear(); Handlers.Clear(); Errors.Clear();
            try { await body(); }
            catch (Exception ex) { Errors.Add(ex); }
            // 開いたままのフォーム（と、その chromium）は閉じる
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) { form.Close(); form.Dispose(); }
            done.SetResult(true);
        }, null);
        if (!done.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds))) throw new TimeoutException("UI test timed out; messages: " + string.Join(" | ", Messages));
        if (Errors.Count > 0) throw new AggregateException(Errors);
    }

    /// <summary>The next form of type T that opens is handed to the handler, which closes it.</summary>
    public static void OnForm<T>(Func<T, Task> handler) where T : Form =>
        Handlers.Add((typeof(T), f => handler((T)f)));

    private static void Watch()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.Visible || Seen.Contains(form)) continue;
            if (form.GetType().FullName.Contains("MessageBox"))
            {
                Seen.Add(form);
                string text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                var buttons = (MessageBoxButtons)form.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                lock (Messages) Messages.Add((form.Text, text));
                var answer = Answers.Count > 0 ? Answers.Dequeue() : (buttons == MessageBoxButtons.OK ? DialogResult.OK : DialogResult.Yes);
                form.BeginInvoke((Action)(() => form.DialogResult = answer));
                continue;
            }
            int i = Handlers.FindIndex(h => h.Type.IsInstanceOfType(form));
            if (i < 0) continue;
            Seen.Add(form);
            var handler = Handlers[i].Handler;
            Handlers.RemoveAt(i);
            form.BeginInvoke((Action)(async () =>
            {
                try { await handler(form); }
                catch (Exception ex) { Errors.Add(ex); form.Close(); }
            }));
        }
    }

    public static async Task WaitFor(Func<bool> condition, string what, int timeoutMs = 30000)
    {
        var end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("waited for " + what + "; messages: " + string.Join(" | ", Messages) + "; open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
            await Task.Delay(50);
        }
    }

    public static async Task WaitForScript(Microsoft.Web.WebView2.WinForms.WebView2 view, string script, string expected)
    {
        var end = DateTime.Now.AddSeconds(30);
        string value;
        while ((value = await view.ExecuteScriptAsync(script)) != expected)
        {
            if (DateTime.Now > end) throw new TimeoutException("waited for " + script + ", last " + value);
            await Task.Delay(100);
        }
    }

    public static async Task<(string Caption, string Text)> WaitMessage(string caption)
    {
        await WaitFor(() => Messages.Any(m => m.Caption == caption), "message " + caption);
        // メッセージボックスが閉じ、呼び出し元の処理が終わるまで待つ
        await WaitFor(() => !Application.OpenForms.Cast<Form>().Any(f => f.GetType().FullName.Contains("MessageBox")), "message box closed");
        await Task.Delay(200);
        return Messages.Last(m => m.Caption == caption);
    }

    public static void WriteIni(params string[] lines) => File.WriteAllText(IniPath, string.Join("\n", lines) + "\n");

    public static Dictionary<string, string> ReadIni() => File.ReadAllLines(IniPath)
        .Where(l => l.Contains("=")).GroupBy(l => l.Substring(0, l.IndexOf('=')))
        .ToDictionary(g => g.Key, g => g.Last().Substring(g.Key.Length + 1));

    /// <summary>Opens the main window as Program does, after the licence check, and waits for its browser.</summary>
    public static async Task<Form1> OpenMain(params string[] iniLines)
    {
        WriteIni(iniLines);
        Assert.True(EulaForm.CheckAndShowEula());
        var form = new Form1();
        form.Show();
        await WaitFor(() => Get<Microsoft.Web.WebView2.WinForms.WebView2>(form, "_webView").CoreWebView2 != null && Get<System.Windows.Forms.Timer>(form, "_pollTimer") != null, "main browser", 60000);
        return form;
    }

    public static void Close(Form form)
    {
        form.Close();
        form.Dispose();
    }

    public static T Get<T>(object obj, string name)
    {
        for (var t = obj.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (f != null) return (T)f.GetValue(obj);
            var p = t.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (p != null) return (T)p.GetValue(obj);
        }
        throw new MissingMemberException(obj.GetType().Name, name);
    }

    public static void Set(object obj, string name, object value) =>
        obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(obj, value);

    public static object Call(object obj, string name, params object[] args) =>
        (obj as Type ?? obj.GetType()).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Invoke(obj is Type ? null : obj, args);

    public static async Task<object> CallAsync(object obj, string name, params object[] args)
    {
        var task = (Task)Call(obj, name, args);
        await task;
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    public static void Click(object form, string button) => Get<Button>(form, button).PerformClick();

    /// <summary>A control made as a local variable, found by its text.</summary>
    public static T Find<T>(Control parent, string text) where T : Control =>
        parent.Controls.OfType<T>().FirstOrDefault(c => c.Text == text)
        ?? parent.Controls.Cast<Control>().Select(c => Find<T>(c, text)).FirstOrDefault(c => c != null);
}

/// <summary>The server stand-in's state file and outbox (stubs/NotifyServer/data).</summary>
public static class Server
{
    public static string Data => Environment.GetEnvironmentVariable("NOTIFY_SERVER_DATA")
        ?? Path.GetFullPath(Path.Combine(Ui.Dir, "../../../../../stubs/NotifyServer/data"));

    public static JsonObject State() => JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "state.json"))).AsObject();

    public static void Seed(string email, string[] accountFields, params string[] bets)
    {
        string acc = "{" + string.Join(",", new[] { "\"password\":\"pw\"" }.Concat(accountFields)) + "}";
        string path = Path.Combine(Data, "state.json");
        File.WriteAllText(path + ".seed", $"{{\"accounts\":{{\"{email}\":{acc}}},\"bets\":[{string.Join(",", bets)}],\"next_id\":100}}");
        if (File.Exists(path)) File.Replace(path + ".seed", path, null); else File.Move(path + ".seed", path);
    }

    public static string Bet(int id, string email, DateTime date, string extra = "")
    {
        var bet = JsonNode.Parse($"{{\"id\":{id},\"email\":\"{email}\",\"race_date\":\"{date:yyyy-MM-dd}\",\"jyo_name\":\"中山\",\"race_num\":{id % 12 + 1},\"ticket_type\":\"馬連\",\"bet_numbers\":\"1-{id % 9 + 2}\",\"amount\":100,\"is_settled\":0,\"is_hit\":0,\"payoff_amount\":0,\"is_notified\":0,\"is_taiken\":0}}").AsObject();
        foreach (var field in JsonNode.Parse("{" + extra.TrimStart(',') + "}").AsObject().ToList()) bet[field.Key] = field.Value.DeepClone();
        return bet.ToJsonString();
    }

    public static List<JsonObject> Bets(string email) =>
        State()["bets"].AsArray().Select(b => b.AsObject()).Where(b => (string)b["email"] == email).ToList();

    public static string Outbox()
    {
        string path = Path.Combine(Data, "outbox.txt");
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }
}

/// <summary>Serves the files of tests/data over HTTPS on this machine with the stand-in's certificate.</summary>
public sealed class PageServer : IDisposable
{
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _cert = new X509Certificate2(Path.Combine(Server.Data, "cert.pfx"), "");

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string Url(string path) => $"https://127.0.0.1:{Port}/{path}";

    public PageServer()
    {
        _listener.Start();
        Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
            // chromium の先行接続が何も送らずに待つこともあるので、スレッドプールを使わず時間を切る
            client.ReceiveTimeout = 5000;
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var ssl = new SslStream(client.GetStream()))
        {
            try
            {
                ssl.AuthenticateAsServer(_cert, false, System.Security.Authentication.SslProtocols.Tls12, false);
                var reader = new StreamReader(ssl, Encoding.ASCII);
                string path = reader.ReadLine()?.Split(' ')[1].Split('?')[0] ?? "/";
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                string file = Path.Combine(Ui.Dir, "data", Path.GetFileName(path));
                byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("<html><body>test page</body></html>");
                byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                ssl.Write(head);
                ssl.Write(body);
                ssl.Flush();
            }
            catch { }
        }
    }

    public void Dispose() => _listener.Stop();
}
