// Stand-in for the launcher's back-end server (the real one is not ours and cannot be had).
// Everything lives in memory; it is for local runs and tests only and listens on 127.0.0.1:80, :8000
// and :8210, the ports in the launcher's address lists.
//   Start (from the repo root): dotnet run --project stubs/server
// Data: stubs/server/data, found by walking up from the running binary (see root below).
//   www/        files served as they are: games.json, news.json, launcher-version.json, img/, pages
//   games/<id>/ zipped on request as /games/<id>.zip (games/nebula/Nebula.exe is built from game/)
//   launcher/   zipped on request as /launcher/ZalnoLix-<any version>.zip
//   services.json    [{name,host,port}] checked by TCP connect for /api/status
//   moderators.json  {"name":"password"}: these accounts exist from the start and may approve/reject
// STUB_DATA=<folder>: a folder laid out like data/ whose entries win over data/, path by path
//   (e.g. only www/launcher-version.json), so tests can change single files. A file auth/<path> there
//   is sent as it is in place of the reply to /api/auth/<path>, as a proxy in between would answer.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

// The project folder: the first folder above the running binary that holds server.csproj
// (bin/...) or stubs/server/server.csproj (a copy in another output folder of the repo).
var dir = new DirectoryInfo(AppContext.BaseDirectory);
while (dir != null && !File.Exists(Path.Combine(dir.FullName, "server.csproj")) && !File.Exists(Path.Combine(dir.FullName, "stubs", "server", "server.csproj")))
    dir = dir.Parent;
if (dir == null) throw new Exception("server.csproj not found above " + AppContext.BaseDirectory);
var root = File.Exists(Path.Combine(dir.FullName, "server.csproj")) ? dir.FullName : Path.Combine(dir.FullName, "stubs", "server");
var dataDir = Path.Combine(root, "data");
var overlay = Environment.GetEnvironmentVariable("STUB_DATA");
string DataPath(string rel)
{
    if (!string.IsNullOrEmpty(overlay))
    {
        var p = Path.Combine(overlay, rel);
        if (File.Exists(p) || Directory.Exists(p)) return p;
    }
    return Path.Combine(dataDir, rel);
}
var uiFile = Path.GetFullPath(Path.Combine(root, "..", "..", "src", "web", "ui.html"));
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
T ReadData<T>(string rel) => JsonSerializer.Deserialize<T>(File.ReadAllText(DataPath(rel)), json);

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:80", "http://127.0.0.1:8000", "http://127.0.0.1:8210");
builder.WebHost.ConfigureKestrel(o =>
{
    o.Limits.MaxRequestBodySize = null;                 // uploaded game archives may be large
    o.RequestHeaderEncodingSelector = _ => Encoding.UTF8; // x-filename may be Cyrillic
});
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();

var store = new Store();
foreach (var m in ReadData<Dictionary<string, string>>("moderators.json"))
{
    store.Users[m.Key] = new User { Name = m.Key, Pass = m.Value };
    store.Moderators.Add(m.Key);
}
var uploads = Path.Combine(Path.GetTempPath(), "stub-server-uploads");
if (Directory.Exists(uploads)) Directory.Delete(uploads, true);

// ---- files ----
var www = new List<IFileProvider>();
if (!string.IsNullOrEmpty(overlay) && Directory.Exists(Path.Combine(overlay, "www"))) www.Add(new PhysicalFileProvider(Path.GetFullPath(Path.Combine(overlay, "www"))));
www.Add(new PhysicalFileProvider(Path.Combine(dataDir, "www")));
app.UseStaticFiles(new StaticFileOptions { FileProvider = new CompositeFileProvider(www) });
app.UseWebSockets();

app.MapGet("/web/ui.html", () => File.Exists(uiFile) ? Results.File(uiFile, "text/html; charset=utf-8") : Results.NotFound());

IResult Zip(string dir)
{
    if (!Directory.Exists(dir)) return Results.NotFound();
    var ms = new MemoryStream();
    ZipFile.CreateFromDirectory(dir, ms);
    return Results.Bytes(ms.ToArray(), "application/zip");
}
app.MapGet("/games/{id}.zip", (string id) =>
    id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_') ? Zip(DataPath(Path.Combine("games", id))) : Results.NotFound());
app.MapGet("/launcher/ZalnoLix-{ver}.zip", (string ver) => Zip(DataPath("launcher")));

// ---- status: a real TCP connect to each service ----
app.MapGet("/api/status", async () =>
{
    var list = ReadData<List<Service>>("services.json");
    var up = await Task.WhenAll(list.Select(async s =>
    {
        try
        {
            using var c = new TcpClient();
            using var cts = new CancellationTokenSource(1000);
            await c.ConnectAsync(s.Host, s.Port, cts.Token);
            return true;
        }
        catch { return false; }
    }));
    return Results.Json(new { services = list.Select((s, i) => new { name = s.Name, up = up[i] }) });
});

// ---- account API ----
app.MapPost("/api/auth/{**path}", async (string path, HttpRequest req) =>
{
    var body = new Dictionary<string, string>();
    try
    {
        using var doc = await JsonDocument.ParseAsync(req.Body);
        foreach (var p in doc.RootElement.EnumerateObject())
            body[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
    }
    catch { }
    var proxied = DataPath(Path.Combine("auth", path));
    if (File.Exists(proxied)) return Results.Text(File.ReadAllText(proxied), "text/html; charset=utf-8");
    object reply;
    lock (store) reply = store.Auth(path, k => body.TryGetValue(k, out var v) ? v ?? "" : "");
    return reply == null ? Results.NotFound() : Results.Json(reply);
});

app.MapPost("/api/submit/file", async (HttpRequest req) =>
{
    Submission sub;
    lock (store)
    {
        var user = store.UserByToken(req.Headers["x-token"]);
        if (user == null) return Results.StatusCode(403);
        if (!store.Subs.TryGetValue(req.Headers["x-sid"].ToString(), out sub)) return Results.NotFound();
        if (sub.Author != user.Name) return Results.StatusCode(403);
    }
    var name = Path.GetFileName(req.Headers["x-filename"].ToString());
    if (name == "") name = "file";
    var dir = Path.Combine(uploads, sub.Sid);
    Directory.CreateDirectory(dir);
    long size;
    using (var f = File.Create(Path.Combine(dir, name)))
    {
        await req.Body.CopyToAsync(f);
        size = f.Length;
    }
    lock (store)
    {
        sub.Files.RemoveAll(x => x.Name == name);
        sub.Files.Add(new FileEntry(name, size));
    }
    return Results.Ok();
});

// ---- screen share: latest JPEG frame per room ----
var frames = new ConcurrentDictionary<string, byte[]>();
app.MapPost("/api/screen/{room}", async (string room, HttpRequest req) =>
{
    var ms = new MemoryStream();
    await req.Body.CopyToAsync(ms);
    if (ms.Length == 0) return Results.BadRequest();
    frames[room] = ms.ToArray();
    return Results.Ok();
});
app.MapGet("/api/screen/{room}", (string room) => frames.TryGetValue(room, out var f) ? Results.File(f, "image/jpeg") : Results.NotFound());

// ---- voice rooms ----
var rooms = new Dictionary<string, List<Peer>>();
async Task Send(Peer p, byte[] data, WebSocketMessageType type)
{
    await p.Lock.WaitAsync();
    try { if (p.Ws.State == WebSocketState.Open) await p.Ws.SendAsync(data, type, true, CancellationToken.None); }
    catch { }
    finally { p.Lock.Release(); }
}
Task SendJson(Peer p, object o) => Send(p, JsonSerializer.SerializeToUtf8Bytes(o, json), WebSocketMessageType.Text);
List<Peer> Members(string room)
{
    lock (rooms) return rooms.TryGetValue(room, out var l) ? l.ToList() : new List<Peer>();
}
async Task AnnounceMembers(string room)
{
    var peers = Members(room);
    var names = peers.Select(p => p.Name).Distinct().ToArray();
    foreach (var p in peers) await SendJson(p, new { a = "members", members = names });
}
async Task Leave(Peer peer)
{
    var room = peer.Room;
    if (room == null) return;
    peer.Room = null;
    lock (rooms)
    {
        rooms[room].Remove(peer);
        if (rooms[room].Count == 0) rooms.Remove(room);
    }
    await AnnounceMembers(room);
}

app.Map("/voice", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var peer = new Peer { Ws = ws };
    var buf = new byte[16384];
    var msg = new MemoryStream();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            msg.Write(buf, 0, r.Count);
            if (msg.Length > 1 << 20) break;
            if (!r.EndOfMessage) continue;
            var data = msg.ToArray();
            msg.SetLength(0);
            if (r.MessageType == WebSocketMessageType.Text)
            {
                Dictionary<string, JsonElement> m;
                try { m = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(data); } catch { continue; }
                string Str(string k) => m != null && m.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
                if (Str("a") != "join") continue;
                User user;
                lock (store) user = store.UserByToken(Str("token"));
                var room = Str("room");
                if (user == null) { await SendJson(peer, new { a = "err", err = "Войди в аккаунт заново: сессия недействительна" }); continue; }
                if (room == "") { await SendJson(peer, new { a = "err", err = "Не указана комната" }); continue; }
                await Leave(peer);
                peer.Name = user.Name;
                peer.Room = room;
                lock (rooms)
                {
                    if (!rooms.TryGetValue(room, out var l)) rooms[room] = l = new List<Peer>();
                    l.Add(peer);
                }
                await AnnounceMembers(room);
            }
            else if (peer.Room != null)
            {
                // [0][name length][name utf-8][audio], the layout the launcher's VoiceRecvLoop reads
                var name = Encoding.UTF8.GetBytes(peer.Name);
                var packet = new byte[2 + name.Length + data.Length];
                packet[1] = (byte)name.Length;
                name.CopyTo(packet, 2);
                data.CopyTo(packet, 2 + name.Length);
                foreach (var p in Members(peer.Room))
                    if (p != peer) await Send(p, packet, WebSocketMessageType.Binary);
            }
        }
    }
    catch { }
    await Leave(peer);
    try { if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
});

app.Run();

record Service(string Name, string Host, int Port);
record FileEntry(string Name, long Size);

class Peer
{
    public WebSocket Ws;
    public string Name, Room;
    public readonly SemaphoreSlim Lock = new(1, 1);
}

class User
{
    public string Name, Pass;
    public SortedSet<string> Friends = new(StringComparer.OrdinalIgnoreCase);
    public List<Note> Notes = new();
}

class Note
{
    public string Text, Date;
    public bool Read;
}

class Submission
{
    public string Sid, Author, Title = "", Desc = "", Genre = "", Gver = "", Gexe = "", Arch = "", Status = "draft", Reason = "", Date;
    public List<FileEntry> Files = new();
}

class Group
{
    public string Id, Name, Owner;
    public List<string> Members = new();
}

// All account state; every call runs under lock(store).
class Store
{
    public readonly Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> Moderators = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> Tokens = new();
    public readonly Dictionary<string, Submission> Subs = new();
    public readonly List<Group> Groups = new();
    int nextSid, nextGroup;

    static string Now() => DateTime.Now.ToString("dd.MM.yyyy HH:mm");
    static object Ok() => new { ok = true, err = "" };
    static object Fail(string err) => new { ok = false, err };

    public User UserByToken(string token) =>
        token != null && Tokens.TryGetValue(token, out var name) ? Users[name] : null;

    void Notify(string user, string text) => Users[user].Notes.Add(new Note { Text = text, Date = Now() });

    object Session(User u)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Tokens[token] = u.Name;
        return new { ok = true, err = "", token, user = u.Name };
    }

    static object SubView(Submission s) => new
    {
        sid = s.Sid, title = s.Title, author = s.Author, status = s.Status, desc = s.Desc, genre = s.Genre,
        gver = s.Gver, gexe = s.Gexe, arch = s.Arch, reason = s.Reason, date = s.Date,
        files = s.Files.Select(f => new { name = f.Name, size = f.Size })
    };

    // Returns the reply for /api/auth/<path>, or null for an unknown path (404).
    public object Auth(string path, Func<string, string> q)
    {
        string userName = q("user").Trim(), pass = q("pass");
        if (path == "login")
        {
            return Users.TryGetValue(userName, out var u) && u.Pass == pass ? Session(u) : Fail("Неверный логин или пароль");
        }
        if (path == "register")
        {
            if (userName == "" || pass == "") return Fail("Введи логин и пароль");
            if (userName.Length > 32) return Fail("Логин слишком длинный (до 32 символов)");
            if (Users.ContainsKey(userName)) return Fail("Такой логин уже занят");
            var u = Users[userName] = new User { Name = userName, Pass = pass };
            return Session(u);
        }
        var known = new[] { "logout", "me", "friends", "friends/add", "friends/remove", "friends/search", "submit/new", "submit/done",
            "submit/approve", "submit/reject", "submissions/list", "groups/list", "groups/create", "groups/join", "groups/leave",
            "groups/delete", "notifications/unread", "notifications/list" };
        if (!known.Contains(path)) return null;
        var me = UserByToken(q("token"));
        if (me == null) return Fail("Сессия истекла — войди снова");
        string nick = q("nick").Trim(), sid = q("sid"), id = q("id");
        Users.TryGetValue(nick, out var other);
        Subs.TryGetValue(sid, out var sub);
        var group = Groups.FirstOrDefault(g => g.Id == id);
        switch (path)
        {
            case "logout":
                Tokens.Remove(q("token"));
                return Ok();
            case "me":
                return new { ok = true, err = "", user = me.Name };
            case "friends":
                return new { ok = true, err = "", friends = me.Friends.ToArray() };
            case "friends/add":
                if (other == null) return Fail("Пользователь «" + nick + "» не найден");
                if (other == me) return Fail("Нельзя добавить самого себя");
                if (me.Friends.Contains(other.Name)) return Fail(other.Name + " уже у тебя в друзьях");
                me.Friends.Add(other.Name);
                other.Friends.Add(me.Name);
                Notify(other.Name, me.Name + " добавил(а) тебя в друзья");
                return Ok();
            case "friends/remove":
                if (other == null || !me.Friends.Contains(other.Name)) return Fail("«" + nick + "» нет в друзьях");
                me.Friends.Remove(other.Name);
                other.Friends.Remove(me.Name);
                return Ok();
            case "friends/search":
                var text = q("q").Trim();
                return new
                {
                    ok = true, err = "",
                    users = Users.Keys.Where(n => n != me.Name && n.Contains(text, StringComparison.OrdinalIgnoreCase)).OrderBy(n => n).ToArray()
                };
            case "submit/new":
                var s = new Submission { Sid = (++nextSid).ToString(), Author = me.Name, Date = Now() };
                Subs[s.Sid] = s;
                return new { ok = true, err = "", sid = s.Sid };
            case "submit/done":
                if (sub == null || sub.Author != me.Name) return Fail("Заявка не найдена");
                if (q("title").Trim() == "") return Fail("Заполни название");
                sub.Title = q("title").Trim(); sub.Desc = q("desc"); sub.Genre = q("genre");
                sub.Gver = q("gver"); sub.Gexe = q("gexe"); sub.Arch = q("arch");
                sub.Status = "pending";
                return Ok();
            case "submit/approve":
            case "submit/reject":
                if (!Moderators.Contains(me.Name)) return Fail("Только для модераторов");
                if (sub == null) return Fail("Заявка не найдена");
                if (sub.Status != "pending") return Fail("Эта заявка не ждёт проверки");
                var approve = path == "submit/approve";
                sub.Status = approve ? "approved" : "rejected";
                sub.Reason = approve ? "" : q("reason");
                Notify(sub.Author, approve
                    ? "Твоя игра «" + sub.Title + "» одобрена модератором"
                    : "Твоя игра «" + sub.Title + "» отклонена" + (sub.Reason != "" ? ": " + sub.Reason : ""));
                return Ok();
            case "submissions/list":
                return new
                {
                    ok = true, err = "", moderator = Moderators.Contains(me.Name),
                    submissions = Subs.Values.Where(x => Moderators.Contains(me.Name) || x.Author == me.Name).Select(SubView).ToArray()
                };
            case "groups/list":
                return new
                {
                    ok = true, err = "",
                    groups = Groups.Select(g => new { id = g.Id, name = g.Name, owner = g.Owner, members = g.Members.ToArray() }).ToArray()
                };
            case "groups/create":
                var gname = q("name").Trim();
                if (gname == "") return Fail("Введи название группы");
                if (Groups.Any(g => g.Name.Equals(gname, StringComparison.OrdinalIgnoreCase))) return Fail("Группа с таким названием уже есть");
                var ng = new Group { Id = (++nextGroup).ToString(), Name = gname, Owner = me.Name, Members = { me.Name } };
                Groups.Add(ng);
                return new { ok = true, err = "", id = ng.Id };
            case "groups/join":
                if (group == null) return Fail("Группа не найдена");
                if (group.Members.Contains(me.Name)) return Fail("Ты уже в этой группе");
                group.Members.Add(me.Name);
                return Ok();
            case "groups/leave":
                if (group == null || !group.Members.Contains(me.Name)) return Fail("Ты не состоишь в этой группе");
                if (group.Owner == me.Name) return Fail("Владелец не может выйти — удали группу");
                group.Members.Remove(me.Name);
                return Ok();
            case "groups/delete":
                if (group == null) return Fail("Группа не найдена");
                if (group.Owner != me.Name) return Fail("Удалить группу может только владелец");
                Groups.Remove(group);
                return Ok();
            case "notifications/unread":
                return new { ok = true, err = "", count = me.Notes.Count(n => !n.Read) };
            default: // notifications/list: newest first, then all are marked read
                var items = me.Notes.AsEnumerable().Reverse().Select(n => new { text = n.Text, date = n.Date, read = n.Read }).ToArray();
                me.Notes.ForEach(n => n.Read = true);
                return new { ok = true, err = "", items };
        }
    }
}
