// 直播平台（微赞）HTTP API 与登录页的替代服务：数据来自同目录的 data.json，
// 登录签名(sign)与自动登录码(pwdcode)是内存中的随机串；另提供视频链接背后的 m3u8 播放列表与 .ts 分片。
// 只监听 127.0.0.1，默认 http://127.0.0.1:5080，可用 --urls 覆盖。
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

const string DataBase = "http://127.0.0.1:5080";
const int SegmentCount = 3;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls(DataBase);
}
var app = builder.Build();

app.UseRouting();

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
var users = data["users"].AsArray();
var rooms = data["rooms"].AsArray();
var channels = data["channels"].AsArray();
var topics = data["topics"].AsArray();
var vods = data["vods"].AsArray();
var appVersion = data["appVersion"];

var signs = new ConcurrentDictionary<string, string>();    // sign -> uid
var pwdcodes = new ConcurrentDictionary<string, string>(); // uid -> pwdcode
var jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
string[] loginFields = { "uid", "Id", "loginId", "headimgurl", "nickname", "openid", "phone", "sex", "unionid", "vzuid", "zbid", "DomainUrl", "ServerUrl" };

// 视频名（/vod/{name}.m3u8 中的 name）
var videoNames = topics.Concat(vods)
    .SelectMany(v => new[] { (string)v["playurl"], (string)v["cururl"] })
    .Where(u => !string.IsNullOrEmpty(u))
    .Select(u => Path.GetFileNameWithoutExtension(new Uri(u).AbsolutePath))
    .ToHashSet();

IResult Json(JsonNode node, int status = 200) =>
    Results.Text(node.ToJsonString(jsonOptions), "application/json; charset=utf-8", Encoding.UTF8, status);

IResult Api(bool ok, string msg, string code, JsonNode dataObj, int status = 200) =>
    Json(new JsonObject { ["isok"] = ok, ["Msg"] = msg, ["code"] = code, ["dataObj"] = dataObj }, status);

IResult BadSign() => Api(false, "登录已失效，请重新登录", "1004", null);

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

JsonNode FindUser(string uid) => users.FirstOrDefault(u => (string)u["uid"] == uid);

JsonNode SignUser(string sign) =>
    !string.IsNullOrEmpty(sign) && signs.TryGetValue(sign, out var uid) ? FindUser(uid) : null;

// 登录成功后交给 VMUserInfo.AutoLogin 的 JSON：新签名 + 该 uid 的自动登录码
JsonObject LoginInfo(JsonNode user)
{
    var uid = (string)user["uid"];
    var info = new JsonObject();
    foreach (var f in loginFields)
    {
        info[f] = user[f]?.DeepClone();
    }
    var sign = NewToken();
    signs[sign] = uid;
    info["sign"] = sign;
    info["pwdcode"] = pwdcodes.GetOrAdd(uid, _ => NewToken());
    return info;
}

// 数据中的链接指向默认地址，换成本次请求实际访问的地址（--urls 改了端口时也能下载）
JsonNode WithBase(JsonNode item, HttpRequest req)
{
    var copy = item.DeepClone();
    var baseUrl = $"{req.Scheme}://{req.Host}";
    foreach (var f in new[] { "playurl", "cururl" })
    {
        if (copy[f] is JsonNode v)
        {
            copy[f] = ((string)v).Replace(DataBase, baseUrl);
        }
    }
    return copy;
}

int CompareValues(JsonNode a, JsonNode b)
{
    if (a is JsonValue va && b is JsonValue vb && va.GetValueKind() == JsonValueKind.Number && vb.GetValueKind() == JsonValueKind.Number)
    {
        return ((double)a).CompareTo((double)b);
    }
    return string.CompareOrdinal(a?.ToString(), b?.ToString());
}

// 话题/小视频列表：按直播间(zbid)或频道(cid，"0"为全部频道)筛选，key 搜 Id 或标题，orderby/orderfiled 排序，pindex/psize 分页，总数放在 code
async Task<IResult> VideoList(HttpRequest req, JsonArray source, bool withChannelName)
{
    var form = await req.ReadFormAsync();
    if (SignUser(form["sign"]) == null)
    {
        return BadSign();
    }
    string zbid = form["zbid"], cid = form["cid"], key = form["key"], orderby = form["orderby"], field = form["orderfiled"];
    IEnumerable<JsonNode> list = source;
    if (!string.IsNullOrEmpty(zbid))
    {
        list = list.Where(v => (string)v["zbid"] == zbid);
    }
    if (!string.IsNullOrEmpty(cid) && cid != "0")
    {
        list = list.Where(v => (string)v["cid"] == cid);
    }
    if (!string.IsNullOrWhiteSpace(key))
    {
        list = list.Where(v => v["Id"].ToString() == key.Trim() || ((string)v["title"]).Contains(key.Trim(), StringComparison.OrdinalIgnoreCase));
    }
    if (orderby == "asc" || orderby == "desc")
    {
        if (string.IsNullOrEmpty(field))
        {
            field = "sort";
        }
        var sorted = list.ToList();
        sorted.Sort((a, b) => CompareValues(a[field], b[field]) * (orderby == "desc" ? -1 : 1));
        list = sorted;
    }
    var all = list.ToList();
    int pindex = int.TryParse(form["pindex"], out var pi) && pi > 0 ? pi : 1;
    int psize = int.TryParse(form["psize"], out var ps) && ps > 0 ? ps : 10;
    var page = new JsonArray();
    foreach (var v in all.Skip((pindex - 1) * psize).Take(psize))
    {
        var item = WithBase(v, req);
        if (withChannelName)
        {
            item["cname"] = (string)channels.FirstOrDefault(c => (string)c["Id"] == (string)v["cid"])?["Name"];
        }
        page.Add(item);
    }
    return Api(true, "", all.Count.ToString(), page);
}

// ---------- 登录页 ----------

// 表单登录（username、password，以及登录页地址上的 machineCode）：成功返回 AutoLogin 读取的 JSON
app.MapPost("/login", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    string name = form["username"], password = form["password"];
    var user = users.FirstOrDefault(u =>
        ((string)u["account"] == name || ((string)u["phone"] != "" && (string)u["phone"] == name)) && (string)u["password"] == password);
    if (user == null)
    {
        return Api(false, "账号或密码错误", "1001", null, 401);
    }
    return Json(LoginInfo(user));
});

// ---------- 下载器 API（multipart 表单） ----------

app.MapPost("/api/GetLoginInfoByCode", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    string uid = form["uid"], pwdcode = form["pwdcode"];
    var user = FindUser(uid);
    if (user == null || string.IsNullOrEmpty(pwdcode) || !pwdcodes.TryGetValue(uid, out var code) || code != pwdcode)
    {
        return Api(false, "登录凭证已失效，请重新登录", "1001", null);
    }
    return Api(true, "", "0", LoginInfo(user));
});

app.MapPost("/api/GetDownloaderToken", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    string sign = form["sign"];
    if (string.IsNullOrEmpty(sign) || !signs.TryRemove(sign, out var uid))
    {
        return BadSign();
    }
    var newSign = NewToken();
    signs[newSign] = uid;
    return Api(true, "", "0", newSign);
});

app.MapPost("/api/DownloaderCheckOut", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    signs.TryRemove(form["sign"].ToString(), out _);
    return Api(true, "", "0", null);
});

app.MapPost("/api/GetMyManageLiveList", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    var user = SignUser(form["sign"]);
    if (user == null)
    {
        return BadSign();
    }
    JsonArray Pick(JsonArray source, string idsField) =>
        new(user[idsField].AsArray()
            .Select(id => source.FirstOrDefault(x => (string)x["Id"] == (string)id)?.DeepClone())
            .Where(x => x != null).ToArray());
    return Api(true, "", "0", new JsonObject
    {
        ["createData"] = Pick(rooms, "createRooms"),
        ["manageData"] = Pick(rooms, "manageRooms"),
        ["channelData"] = Pick(channels, "manageChannels"),
    });
});

// zbid 是直播间时返回它的频道；是频道（“我管理的频道”）时返回该频道本身
app.MapPost("/api/GetChannellist", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    if (SignUser(form["sign"]) == null)
    {
        return BadSign();
    }
    string zbid = form["zbid"];
    var list = channels.Where(c => (string)c["zbid"] == zbid || (string)c["Id"] == zbid).Select(c => c.DeepClone());
    return Api(true, "", "0", new JsonArray(list.ToArray()));
});

app.MapPost("/api/GetDownloaderTopicList", (HttpRequest req) => VideoList(req, topics, true));

app.MapPost("/api/GetDownloaderVodList", (HttpRequest req) => VideoList(req, vods, false));

// 版本检查（multipart versionCode）：code 0 无新版本，1 有新版本，2 低于 minVersion 须强制更新
app.MapPost("/version", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    if (!Version.TryParse(form["versionCode"], out var current))
    {
        return Api(false, "版本号无效", "0", null);
    }
    var newest = Version.Parse((string)appVersion["version"]);
    var code = current < Version.Parse((string)appVersion["minVersion"]) ? "2" : newest > current ? "1" : "0";
    return Api(true, "", code, new JsonObject
    {
        ["title"] = (string)appVersion["title"],
        ["content"] = (string)appVersion["content"],
        ["version"] = newest.ToString(),
        ["renewAddress"] = ((string)appVersion["renewAddress"]).Replace(DataBase, $"{req.Scheme}://{req.Host}"),
    });
});

// ---------- 资源归档查询（JSON {url}） ----------

app.MapPost("/filestorage/isurlarchive", async (HttpRequest req) =>
{
    var body = await JsonNode.ParseAsync(req.Body);
    var url = (string)body?["url"];
    var path = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.AbsolutePath : null;
    var archived = path != null && topics.Concat(vods).Any(v => v["archived"] != null && (bool)v["archived"] &&
        new[] { (string)v["playurl"], (string)v["cururl"] }.Any(l => !string.IsNullOrEmpty(l) && new Uri(l).AbsolutePath == path));
    var result = new JsonObject
    {
        ["code"] = archived ? 403 : 0,
        ["data"] = archived,
        ["msg"] = archived ? "资源已归档，暂不可下载" : "",
        ["requestId"] = NewToken(),
    };
    return archived ? Api(false, "资源已归档，暂不可下载", "403", result) : Api(true, "", "0", result);
});

// ---------- 视频：m3u8 播放列表与 .ts 分片 ----------

app.MapGet("/vod/{file}", (string file) =>
{
    if (file.EndsWith(".m3u8") && videoNames.Contains(file[..^5]))
    {
        var name = file[..^5];
        var sb = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:10\n#EXT-X-MEDIA-SEQUENCE:0\n#EXT-X-PLAYLIST-TYPE:VOD\n");
        for (int i = 0; i < SegmentCount; i++)
        {
            sb.Append("#EXTINF:10.000,\n").Append(name).Append('_').Append(i).Append(".ts\n");
        }
        sb.Append("#EXT-X-ENDLIST\n");
        return Results.Text(sb.ToString(), "application/vnd.apple.mpegurl");
    }
    var sep = file.LastIndexOf('_');
    if (file.EndsWith(".ts") && sep > 0 && videoNames.Contains(file[..sep])
        && int.TryParse(file[(sep + 1)..^3], out var index) && index >= 0 && index < SegmentCount)
    {
        return Results.Bytes(Segment(file[..sep], index), "video/mp2t");
    }
    return Results.NotFound();
});

// 简单页面：帮助、创建直播间、新版本下载
var pages = new Dictionary<string, string>
{
    ["help"] = "帮助",
    ["createliveroom"] = "创建直播间",
    ["download"] = "下载新版本",
};
app.MapGet("/{name}", (string name) => pages.TryGetValue(name, out var title)
    ? Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1></body></html>", "text/html; charset=utf-8")
    : Results.NotFound());

app.Run();

// 生成确定的类 MPEG-TS 数据：40 个 188 字节的包，同步字节 0x47，负载由视频名与分片序号决定
static byte[] Segment(string name, int index)
{
    const int packets = 40;
    var seed = (byte)(name.Sum(c => c) + index * 31);
    var bytes = new byte[packets * 188];
    for (int p = 0; p < packets; p++)
    {
        int o = p * 188;
        bytes[o] = 0x47;
        bytes[o + 1] = (byte)(p == 0 ? 0x41 : 0x01); // PID 0x100，首包置 payload_unit_start
        bytes[o + 2] = 0x00;
        bytes[o + 3] = (byte)(0x10 | (p & 0x0F)); // 仅负载 + 连续计数
        for (int k = 4; k < 188; k++)
        {
            bytes[o + k] = (byte)(seed + p * 7 + k);
        }
    }
    return bytes;
}
