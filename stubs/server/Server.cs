// Stand-in for the CloudClip sync server, which these machines can't reach: a small working
// replacement that serves only the /api endpoints the client calls, on 127.0.0.1, keeping
// accounts, uploads and items in memory. Start: mono Server.exe PORT (0 picks a free port);
// it prints its address once it listens. It is not the real server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace CloudClip.Stub
{
    class Item { public int Id; public string User, Kind; public List<string> Names = new List<string>(); public List<long> Sizes = new List<long>(); public List<MemoryStream> Data = new List<MemoryStream>(); public bool Committed; }

    class Fail : Exception { public int Status; public Fail(int status, string message) : base(message) { Status = status; } }

    static class Server
    {
        static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static Dictionary<string, string> passwords = new Dictionary<string, string>(), tokens = new Dictionary<string, string>();
        static List<Item> items = new List<Item>(); static int nextId = 1;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            // Port 0 asks the system for a free loopback port, then listens there.
            if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
            var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
            Console.WriteLine("http://127.0.0.1:" + port); Console.Out.Flush();
            // One request at a time, so the in-memory state needs no locks.
            while (true)
            {
                var context = listener.GetContext(); int status = 200; byte[] body;
                // The whole request body is read first, so an error reply never cuts off an upload.
                var input = new MemoryStream(); context.Request.InputStream.CopyTo(input);
                try { body = Handle(context.Request, input.ToArray(), context.Response); }
                catch (Fail e) { status = e.Status; body = Encoding.UTF8.GetBytes(json.Serialize(new { error = e.Message })); }
                catch (Exception e) { status = 400; body = Encoding.UTF8.GetBytes(json.Serialize(new { error = "잘못된 요청입니다: " + e.Message })); }
                try
                {
                    context.Response.StatusCode = status; context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close();
                }
                catch (Exception) { context.Response.Abort(); }
            }
        }

        static byte[] Reply(object value) { return Encoding.UTF8.GetBytes(json.Serialize(value)); }

        static Dictionary<string, object> Body(byte[] input)
        {
            return json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(input)) ?? new Dictionary<string, object>();
        }

        static string Field(Dictionary<string, object> body, string name)
        {
            object value; body.TryGetValue(name, out value);
            if (!(value is string) || (string)value == "") throw new Fail(400, "아이디, 비밀번호, 기기 이름을 모두 입력하세요.");
            return (string)value;
        }

        static Item Find(string user, string id)
        {
            var item = items.FirstOrDefault(i => i.User == user && i.Id.ToString() == id);
            if (item == null) throw new Fail(404, "항목을 찾을 수 없습니다.");
            return item;
        }

        static byte[] Handle(HttpListenerRequest request, byte[] input, HttpListenerResponse response)
        {
            string method = request.HttpMethod; string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (path[0] != "api" || path.Length < 2) throw new Fail(404, "없는 주소입니다.");
            if (method == "POST" && path.Length == 2 && (path[1] == "register" || path[1] == "login"))
            {
                var body = Body(input); string name = Field(body, "username"), password = Field(body, "password"); Field(body, "deviceName");
                if (path[1] == "register")
                {
                    if (passwords.ContainsKey(name)) throw new Fail(409, "이미 사용 중인 아이디입니다.");
                    passwords[name] = password;
                }
                else if (!passwords.ContainsKey(name) || passwords[name] != password) throw new Fail(401, "아이디 또는 비밀번호가 올바르지 않습니다.");
                string token = Guid.NewGuid().ToString("N"); tokens[token] = name;
                return Reply(new { token });
            }
            string auth = request.Headers["Authorization"] ?? "", user;
            if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out user)) throw new Fail(401, "로그인이 필요합니다.");
            if (method == "POST" && path.Length == 2 && path[1] == "uploads")
            {
                var body = Body(input); var item = new Item { Id = nextId++, User = user, Kind = (string)body["kind"] };
                foreach (Dictionary<string, object> file in (System.Collections.IEnumerable)body["files"])
                {
                    item.Names.Add((string)file["name"]); item.Sizes.Add(Convert.ToInt64(file["size"])); item.Data.Add(new MemoryStream());
                }
                items.Add(item);
                return Reply(new { id = item.Id });
            }
            if (method == "PUT" && path.Length == 4 && path[1] == "uploads")
            {
                var item = Find(user, path[2]); int index = int.Parse(path[3]);
                if (item.Committed || index < 0 || index >= item.Data.Count) throw new Fail(400, "업로드할 수 없는 파일입니다.");
                var data = item.Data[index];
                if (request.Headers["Upload-Offset"] != data.Length.ToString()) throw new Fail(409, "업로드 위치가 맞지 않습니다.");
                if (data.Length + input.Length > item.Sizes[index]) throw new Fail(400, "선언한 크기를 넘었습니다.");
                data.Write(input, 0, input.Length);
                return Reply(new { });
            }
            if (method == "POST" && path.Length == 4 && path[1] == "uploads" && path[3] == "commit")
            {
                var item = Find(user, path[2]);
                if (item.Committed) throw new Fail(409, "이미 완료된 업로드입니다.");
                for (int i = 0; i < item.Data.Count; i++) if (item.Data[i].Length != item.Sizes[i]) throw new Fail(409, "아직 받지 못한 파일이 있습니다.");
                item.Committed = true;
                // A copy started later and committed first stays the newest; this one is kept below it.
                return Reply(new { superseded = items.Any(i => i.User == user && i.Committed && i.Id > item.Id) });
            }
            if (method == "GET" && path.Length == 2 && path[1] == "items")
                return Reply(new { items = items.Where(i => i.User == user && i.Committed).OrderByDescending(i => i.Id).Select(i => new { id = i.Id, kind = i.Kind, files = i.Names.Select((n, k) => new { name = n, size = i.Sizes[k] }) }) });
            if (method == "GET" && path.Length == 5 && path[1] == "items" && path[3] == "files")
            {
                var item = Find(user, path[2]); int index = int.Parse(path[4]);
                if (!item.Committed || index < 0 || index >= item.Data.Count) throw new Fail(404, "파일을 찾을 수 없습니다.");
                response.ContentType = "application/octet-stream";
                return item.Data[index].ToArray();
            }
            if (method == "DELETE" && path.Length == 3 && path[1] == "items") { items.Remove(Find(user, path[2])); return Reply(new { }); }
            throw new Fail(404, "없는 주소입니다.");
        }
    }
}
