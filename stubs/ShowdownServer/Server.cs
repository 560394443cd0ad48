// Stand-in of the game's online server: a small in-memory HTTP server on 127.0.0.1 that answers
// the paths the game's clients call with the {ok, data, error} envelopes they read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ShowdownServer
{
    public sealed partial class GameServer
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        private readonly Dictionary<string, Func<ServerRequest, ServerReply>> _routes = new Dictionary<string, Func<ServerRequest, ServerReply>>();
        private readonly List<Action> _ticks = new List<Action>();
        private HttpListener _listener;
        private Timer _timer;

        /// <summary>Port 0 picks a free port.</summary>
        public GameServer(int port)
        {
            Port = port != 0 ? port : FreePort();
            MapAccounts();
            MapSocial();
            MapRooms();
            MapMatch();
            MapRanked();
            MapChat();
        }

        public int Port { get; }
        /// <summary>Every handler and tick runs while holding this lock.</summary>
        public object Sync { get; } = new object();
        /// <summary>The clock behind Now; tests set it to age tokens and deadlines.</summary>
        public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
        public DateTimeOffset Now => Clock();
        /// <summary>Every account by id.</summary>
        public Dictionary<string, Account> Accounts { get; } = new Dictionary<string, Account>();

        public void Map(string method, string path, Func<ServerRequest, ServerReply> handler)
        {
            _routes[method + " " + path] = handler;
        }

        /// <summary>Runs the work every 250 ms under Sync.</summary>
        public void OnTick(Action tick)
        {
            _ticks.Add(tick);
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            _timer = new Timer(_ => Tick(), null, 250, 250);
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
            try { _listener?.Close(); } catch (ObjectDisposedException) { }
        }

        /// <summary>Runs one request through the routes, as the listener does.</summary>
        public ServerReply Handle(ServerRequest request)
        {
            lock (Sync)
            {
                request.Account = FindAccountByAccessToken(request.Token);
                if (request.Account != null) request.Account.LastSeen = Now;
                if (!_routes.TryGetValue(request.Method + " " + request.Path, out var handler))
                    return ServerReply.Fail(404, "not_found", "No such path: " + request.Method + " " + request.Path);
                try
                {
                    return handler(request);
                }
                catch (JsonException)
                {
                    return ServerReply.Fail(400, "invalid_request", "The request body is not valid JSON.");
                }
            }
        }

        private void Tick()
        {
            lock (Sync)
            {
                foreach (var tick in _ticks.ToArray())
                {
                    try { tick(); }
                    catch (Exception error) { Console.Error.WriteLine("tick failed: " + error); }
                }
            }
        }

        private async Task AcceptLoop()
        {
            while (_listener != null && _listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            ServerReply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                string path = context.Request.Url.AbsolutePath;
                if (path.StartsWith("/v1/", StringComparison.Ordinal) || path == "/v1") path = path.Substring(3);
                var query = new Dictionary<string, string>();
                foreach (string key in context.Request.QueryString.AllKeys)
                    if (key != null) query[key] = context.Request.QueryString[key];
                string auth = context.Request.Headers["Authorization"];
                reply = Handle(new ServerRequest
                {
                    Method = context.Request.HttpMethod,
                    Path = path.Length > 1 ? path.TrimEnd('/') : path,
                    Query = query,
                    Body = body,
                    Token = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null
                });
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("request failed: " + error);
                reply = ServerReply.Fail(500, "server_error", "The server failed on this request.");
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Json);
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    public sealed class ServerRequest
    {
        public string Method;
        /// <summary>The path without a leading "/v1" and without the query.</summary>
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public string Body;
        /// <summary>The Bearer token sent, or null.</summary>
        public string Token;
        /// <summary>The account of a valid access token, or null.</summary>
        public Account Account;

        public T Read<T>() where T : new()
        {
            if (string.IsNullOrWhiteSpace(Body)) return new T();
            return JsonSerializer.Deserialize<T>(Body, GameServer.Json) ?? new T();
        }
    }

    public sealed class ServerReply
    {
        public int Status;
        public string Json;

        public static ServerReply Ok(object data)
        {
            return new ServerReply { Status = 200, Json = "{\"ok\":true,\"data\":" + JsonSerializer.Serialize(data, data?.GetType() ?? typeof(object), GameServer.Json) + "}" };
        }

        public static ServerReply Fail(int status, string code, string message)
        {
            return new ServerReply { Status = status, Json = JsonSerializer.Serialize(new { ok = false, error = new { code, message } }, GameServer.Json) };
        }

        /// <summary>The reply to a call that needs a signed-in account and has no valid access token.</summary>
        public static ServerReply Unauthorized()
        {
            return Fail(401, "invalid_access_token", "The access token is missing, invalid or expired.");
        }
    }
}
