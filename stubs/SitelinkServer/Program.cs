// Stand-in of the support service (not the real service), on 127.0.0.1, everything in memory:
// - sign-in (authorize, token, backend and team tokens, teams, owner JWT, leases): a plain stand-in that
//   takes the data file's one user as signed in;
// - the support directory (desks, pairings, support, pair and unpair requests, support sessions): a small
//   working replacement that checks each call's lease signature;
// - the paired machines: a plain stand-in that accepts or refuses sessions from the data and serves a
//   login-protected page under /proxy.
// Run: dotnet run --project stubs/SitelinkServer -- stubs/SitelinkServer/sample.json --urls http://127.0.0.1:5080
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SiteLinkPCL;

namespace SitelinkServer;

public static class Program
{
    public static void Main(string[] args)
    {
        string data = null, url = "http://127.0.0.1:5080";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--urls" && i + 1 < args.Length) url = args[++i];
            else if (!args[i].StartsWith("--") && data == null) data = args[i];
        }
        if (data == null)
        {
            Console.Error.WriteLine("usage: SitelinkServer <data.json> [--urls http://127.0.0.1:5080]");
            Environment.Exit(2);
        }
        var app = Start(data, url);
        Console.WriteLine("Sitelink stand-in on " + string.Join(", ", app.Urls) + " with " + data);
        app.WaitForShutdown();
    }

    /// <summary>
    /// Builds and starts the stand-in with the data file on url (port 0 takes a free port; app.Urls
    /// tells which). Its state is app.Services.GetRequiredService&lt;Store&gt;().
    /// </summary>
    public static WebApplication Start(string dataPath, string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        var store = new Store(JObject.Parse(File.ReadAllText(dataPath)));
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        store.Map(app);
        app.Start();
        return app;
    }
}

/// <summary>
/// The service's state: the data file as read (changed by the calls) and what was issued.
/// </summary>
public class Store
{
    public readonly JObject Data;
    readonly object Gate = new();
    readonly Dictionary<string, Issued> Tokens = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Session> Sessions = new(StringComparer.OrdinalIgnoreCase);
    readonly byte[] JwtKey = RandomNumberGenerator.GetBytes(32);

    record Issued(string Kind, string Team, DateTime Expires, string Secret);
    class Session { public string Id, Secret, Team, Facility, Status; public JObject Pairing; }

    public Store(JObject data) { Data = data; }

    int TokenSeconds => (int?)Data["token_seconds"] ?? 3600;
    int PageSize => (int?)Data["page_size"] ?? 100;
    IEnumerable<JObject> Teams => Data["teams"].Children<JObject>();
    JObject Team(string id) => Teams.FirstOrDefault(t => Same((string)t["id"], id));
    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static JArray List(JObject team, string name) => (JArray)(team[name] ??= new JArray());
    static JObject Find(JObject team, string list, string id) => List(team, list).Children<JObject>().FirstOrDefault(x => Same((string)x["uuid"], id));
    static string Route(HttpContext c, string key) => (string)c.Request.RouteValues[key];
    static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static IResult Json(JToken t) => Results.Content(t.ToString(Formatting.None), "application/json");
    static IResult Fail(int status, string why) => Results.Content(new JObject { ["error"] = why }.ToString(Formatting.None), "application/json", null, status);
    static IResult NotFound() => Fail(404, "not found");
    static IResult Values(IEnumerable<JObject> values) => Json(new JObject { ["values"] = new JArray(values) });
    static IResult Answer(JToken uuid, string status, JToken client) => Json(new JObject { ["uuid"] = uuid, ["status"] = status, ["client"] = client });

    string Issue(string kind, string team, string token = null, string secret = null)
    {
        token ??= Guid.NewGuid().ToString("N");
        Tokens[token] = new Issued(kind, team, DateTime.UtcNow.AddSeconds(TokenSeconds), secret);
        return token;
    }

    /// <summary>The issued, unexpired token of that kind, or null.</summary>
    Issued Valid(string token, string kind) =>
        token != null && Tokens.TryGetValue(token, out var i) && i.Kind == kind && i.Expires > DateTime.UtcNow ? i : null;

    static string Bearer(HttpContext c)
    {
        string h = c.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ") ? h[7..] : null;
    }

    /// <summary>The team of the lease that signed this call, or null when the signature or lease fails.</summary>
    string SignedBy(HttpContext c)
    {
        var parts = Bearer(c)?.Split('.');
        if (parts?.Length != 2) return null;
        try
        {
            string credential = SelvatroOneHelper.DecodeBase64(parts[0]);
            var lease = Valid((string)JObject.Parse(credential)["lease"], "lease");
            if (lease == null) return null;
            string query = c.Request.QueryString.Value?.TrimStart('?') ?? "";
            string signed = SelvatroOneHelper.GenerateSelvatroOneSignature(credential, c.Request.Method, c.Request.Path.Value, query, c.Request.Headers.Date.ToString(), null);
            return SelvatroOneHelper.HMACSHA1ForString(signed, lease.Secret) == parts[1] ? lease.Team : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidCastException) { return null; }
    }

    void On(WebApplication app, string method, string pattern, Func<HttpContext, JObject, IResult> handle) =>
        app.MapMethods(pattern, new[] { method }, async (HttpContext c) =>
        {
            string text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            var body = text.Trim().Length > 0 ? JObject.Parse(text) : new JObject();
            IResult result;
            lock (Gate) result = handle(c, body);
            await result.ExecuteAsync(c);
        });

    /// <summary>A support directory call: refused with 401 unless signed with a valid lease; handle gets the lease's team.</summary>
    void Dir(WebApplication app, string method, string pattern, Func<HttpContext, JObject, JObject, IResult> handle) =>
        On(app, method, pattern, (c, body) => SignedBy(c) is string team ? handle(c, Team(team), body) : Fail(401, "signature refused"));

    static JObject Desk(JObject team, HttpContext c) => Same((string)team["desk"]["uuid"], Route(c, "desk")) ? (JObject)team["desk"] : null;

    /// <summary>A pairing as the directory shows it: without the machine's web login.</summary>
    static JObject Public(JObject pairing)
    {
        var p = (JObject)pairing.DeepClone();
        p.Remove("web_login");
        return p;
    }

    /// <summary>The requests of a list with their pairing (by pairing_uuid) put under key; those whose pairing is gone are left out.</summary>
    static IEnumerable<JObject> WithPairing(JObject team, string list, string key) =>
        List(team, list).Children<JObject>().Select(r => (r, p: Find(team, "pairings", (string)r["pairing_uuid"]))).Where(x => x.p != null).Select(x =>
        {
            var o = (JObject)x.r.DeepClone();
            o.Remove("pairing_uuid");
            o[key] = Public(x.p);
            return o;
        });

    IResult TokenAnswer(string kind, string team) =>
        Json(new JObject { ["access_token"] = Issue(kind, team), ["token_type"] = "Bearer", ["expires_in"] = TokenSeconds });

    public void Map(WebApplication app)
    {
        // Sign-in: the one user of the data is taken as signed in.
        On(app, "GET", "/services/oauth2/authorize", (c, _) =>
        {
            string back = c.Request.Query["redirect_uri"];
            if (string.IsNullOrEmpty(back)) return Fail(400, "redirect_uri missing");
            // Redirects straight back with a new code and shows no sign-in page. It also passes
            // back no state parameter the caller sent, where an OAuth 2 server returns that state
            // unchanged along with the code.
            return Results.Redirect(back + (back.Contains('?') ? "&" : "?") + "code=" + Issue("code", null));
        });
        On(app, "POST", "/services/oauth2/token", (c, b) =>
        {
            string grant = (string)b["grant_type"];
            string kind = grant == "authorization_code" ? "code" : grant == "refresh_token" ? "refresh" : null;
            if (kind == null) return Fail(400, "unsupported grant_type");
            string token = (string)b[kind == "code" ? "code" : "refresh_token"];
            if (Valid(token, kind) == null) return Fail(400, "invalid_grant: " + kind + " unknown or expired");
            if (kind == "code") Tokens.Remove(token);
            return Json(new JObject
            {
                ["access_token"] = Issue("signin", null), ["token_type"] = "Bearer", ["expires_in"] = TokenSeconds,
                ["refresh_token"] = Issue("refresh", null), ["user"] = Data["user"]
            });
        });
        On(app, "POST", "/v1/auth/token", (c, b) =>
        {
            if (Valid(Bearer(c), "signin") != null) return TokenAnswer("backend", null);
            if (Valid(Bearer(c), "backend") == null) return Fail(401, "token unknown or expired");
            if ((string)b["grant_type"] != "team") return Fail(400, "grant_type must be team");
            var team = Team((string)b["account_id"]);
            return team == null ? Fail(403, "no such team") : TokenAnswer("team", (string)team["id"]);
        });
        On(app, "GET", "/v1/teams", (c, _) => Valid(Bearer(c), "backend") == null ? Fail(401, "token unknown or expired")
            : Json(new JArray(Teams.Select(t => new JObject { ["id"] = t["id"], ["name"] = t["name"], ["role"] = "owner" }))));
        On(app, "GET", "/v1/teams/{id}/owner", (c, _) =>
        {
            var t = Valid(Bearer(c), "team");
            if (t == null || !Same(t.Team, Route(c, "id"))) return Fail(401, "team token unknown, expired or of another team");
            string sub = (string)Data["user"]["id"];
            long exp = DateTimeOffset.UtcNow.AddSeconds(TokenSeconds).ToUnixTimeSeconds();
            string head = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string claims = B64Url(Encoding.UTF8.GetBytes(new JObject { ["exp"] = exp, ["sub"] = sub }.ToString(Formatting.None)));
            string jwt = head + "." + claims + "." + B64Url(HMACSHA256.HashData(JwtKey, Encoding.UTF8.GetBytes(head + "." + claims)));
            Issue("jwt", t.Team, jwt);
            return Json(new JObject { ["owner_uuid"] = sub, ["jwt"] = new JArray(jwt) });
        });
        On(app, "POST", "/v1/leases", (c, _) =>
        {
            var jwt = Valid(Bearer(c), "jwt");
            if (jwt == null) return Fail(401, "owner JWT unknown or expired");
            string id = Guid.NewGuid().ToString(), secret = Secret();
            Issue("lease", jwt.Team, id, secret);
            return Json(new JObject
            {
                ["credential"] = new JObject { ["lease"] = id }, ["secret"] = secret,
                ["directory_host"] = c.Request.Scheme + "://" + c.Request.Host, ["support_desk_uuid"] = Team(jwt.Team)["desk"]["uuid"]
            });
        });

        // The support directory.
        Dir(app, "GET", "/v1/support_desks/{desk}", (c, team, _) =>
        {
            var desk = (JObject)Desk(team, c)?.DeepClone();
            if (desk == null) return NotFound();
            desk["pairing_count"] = List(team, "pairings").Count;
            desk["pair_request_count"] = List(team, "pair_requests").Count;
            return Json(desk);
        });
        Dir(app, "GET", "/v1/support_desks/{desk}/pairings", (c, team, _) =>
        {
            if (Desk(team, c) == null) return NotFound();
            int first = int.TryParse(c.Request.Query["first_index"], out var f) ? f : 0, size = PageSize;
            var page = List(team, "pairings").Children<JObject>().Skip(first).Take(size).Select(Public).ToList();
            return Json(new JObject { ["values"] = new JArray(page), ["first_index"] = first, ["next_index"] = first + size, ["returned_size"] = page.Count });
        });
        Dir(app, "GET", "/v1/support_desks/{desk}/support_requests", (c, team, _) =>
            Desk(team, c) == null ? NotFound() : Values(WithPairing(team, "support_requests", "pairing")));
        Dir(app, "GET", "/v1/support_desks/{desk}/pair_requests", (c, team, _) =>
            Desk(team, c) == null ? NotFound() : Values(List(team, "pair_requests").Children<JObject>()));
        Dir(app, "GET", "/v1/support_desks/{desk}/unpair_requests", (c, team, _) =>
            Desk(team, c) == null ? NotFound() : Values(WithPairing(team, "unpair_requests", "pair_request")));
        foreach (var kind in new[] { "pair", "unpair" })
            Dir(app, "POST", "/v1/" + kind + "_requests/{id}/{verdict}", (c, team, _) =>
            {
                var request = Find(team, kind + "_requests", Route(c, "id"));
                string verdict = Route(c, "verdict");
                if (request == null || verdict is not ("approve" or "deny")) return NotFound();
                request.Remove();
                bool approve = verdict == "approve";
                JObject pairing;
                if (kind == "pair")
                {
                    pairing = new JObject { ["uuid"] = Guid.NewGuid().ToString(), ["client"] = request["client"], ["tags"] = request["tags"] ?? new JObject(), ["facilities"] = request["facilities"] ?? new JArray() };
                    if (approve) List(team, "pairings").Add(pairing);
                }
                else
                {
                    pairing = Find(team, "pairings", (string)request["pairing_uuid"]);
                    if (approve) pairing?.Remove();
                }
                return Answer(request["uuid"], approve ? "APPROVED" : "DENIED", pairing?["client"]);
            });
        Dir(app, "DELETE", "/v1/pairings/{id}", (c, team, _) =>
        {
            var pairing = Find(team, "pairings", Route(c, "id"));
            if (pairing == null) return NotFound();
            pairing.Remove();
            return Answer(pairing["uuid"], "DELETED", pairing["client"]);
        });
        Dir(app, "PUT", "/v1/pairings/{id}", (c, team, tags) =>
        {
            var pairing = Find(team, "pairings", Route(c, "id"));
            if (pairing == null) return NotFound();
            pairing["tags"] = tags;
            return Answer(pairing["uuid"], "UPDATED", pairing["client"]);
        });
        Dir(app, "PUT", "/v1/support_requests/{id}", (c, team, b) =>
        {
            var request = Find(team, "support_requests", Route(c, "id"));
            if (request == null) return NotFound();
            request["status"] = b["status"];
            request["message"] = b["message"];
            request["update_date"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            return Answer(request["uuid"], (string)request["status"], Find(team, "pairings", (string)request["pairing_uuid"])?["client"]);
        });

        // Support sessions: the machine answers at the second poll.
        Dir(app, "POST", "/v1/support_sessions", (c, team, b) =>
        {
            var pairing = List(team, "pairings").Children<JObject>().FirstOrDefault(p =>
                p["client"]?["connections"] is JArray a && a.Any(k => Same((string)k["uuid"], (string)b["connection_uuid"])));
            if (pairing == null) return Fail(404, "no machine with that connection");
            var s = new Session { Id = Guid.NewGuid().ToString(), Secret = Secret(), Team = (string)team["id"], Facility = (string)b["facility"], Pairing = pairing };
            Sessions[s.Id] = s;
            return Json(new JObject { ["uuid"] = s.Id, ["secret"] = s.Secret, ["client_uuid"] = pairing["client"]["uuid"], ["support_desk_uuid"] = team["desk"]["uuid"] });
        });
        Dir(app, "GET", "/v1/support_sessions/{id}", (c, team, _) =>
        {
            if (!Sessions.TryGetValue(Route(c, "id"), out var s) || s.Team != (string)team["id"]) return NotFound();
            if (s.Status == null) s.Status = "PENDING";
            else if (s.Status == "PENDING")
            {
                bool offered = s.Pairing["facilities"] is JArray f && f.Any(x => (string)x == s.Facility);
                bool known = s.Facility == "httpproxy" || s.Facility?.StartsWith("vnc.") == true;
                s.Status = (bool?)s.Pairing["client"]["connected"] == true && offered && known ? "ACCEPTED" : "REFUSED";
            }
            var answer = new JObject { ["status"] = s.Status };
            if (s.Status == "ACCEPTED")
                answer["facility_data"] = new JObject { ["url"] = (s.Facility == "httpproxy" ? "http://" + c.Request.Host + "/proxy/" : "ws://" + c.Request.Host + "/vnc/") + s.Id };
            return Json(answer);
        });

        // The machine's web page, reached through an accepted httpproxy session.
        On(app, "GET", "/proxy/{id}", (c, _) =>
        {
            string auth = null;
            try { auth = SelvatroOneHelper.DecodeBase64(c.Request.Query["authorization"].ToString()); } catch (FormatException) { }
            if (!Sessions.TryGetValue(Route(c, "id"), out var s) || s.Facility != "httpproxy" || s.Status != "ACCEPTED" || auth != s.Id + ":" + s.Secret)
                return Fail(403, "no such proxy session");
            string name = (string)s.Pairing["client"]["machine_name"];
            var login = s.Pairing["web_login"];
            string basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login?["user"] + ":" + login?["password"]));
            if (login == null || c.Request.Headers.Authorization.ToString() != basic)
            {
                c.Response.Headers.WWWAuthenticate = "Basic realm=\"" + name + "\"";
                return Results.Text("login required", "text/plain", null, 401);
            }
            string html = WebUtility.HtmlEncode(name);
            return Results.Content("<html><head><title>" + html + "</title></head><body><h1>" + html + "</h1><p>Machine settings</p></body></html>", "text/html");
        });
    }
}
