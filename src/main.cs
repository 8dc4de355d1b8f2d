/*
 * Holds the entry point, which has three test modes and a normal single-instance run, along with
 * the pieces it relies on: Win32 key imports, per-user settings with an encrypted token and a
 * cache cleaner, an HTTP client for a clipboard server, a popup status window and a text box that
 * captures shortcuts. Api reads the server address and token from a shared Settings object on
 * every request. Download writes into folders under Settings.Root, and CleanCache later prunes
 * those folders. An upload declares its files first, then sends them in chunks tagged with
 * offsets, then commits. A download fetches each file by index and checks its size.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace CloudClip
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and the clipboard calls used here need a single-threaded apartment on the
        /// main thread.
        /// </summary>
        [System.STAThread]
        private static void Main(string[] args)
        {
            // Sets TLS 1.2 for the whole process before any request is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (args.Length > 0 && args[0] == "--self-test")
            {
                var input = Native.InputFor((ushort)Keys.C, false);
                // The union takes the size of its larger member, MOUSEINPUT. On 64-bit that gives
                // 4 (type) + 4 padding + 32 (8 + 12 + 4 padding + 8 pointer) = 40 bytes. On 32-bit
                // it gives 4 + 24 = 28. SendInput rejects a wrong size.
                if (Marshal.SizeOf(input) != (IntPtr.Size == 8 ? 40 : 28)) throw new Exception("INPUT layout");
                var sample = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>("{\"items\":[{\"kind\":\"text\"}]}");
                // Checks that Api.Array can flatten whatever enumerable type the serializer
                // produces for a JSON array.
                if (Api.Array(sample["items"]).Length != 1) throw new Exception("JSON arrays");
                Console.WriteLine("INPUT layout and JSON arrays OK");
                return;
            }
            if (args.Length > 0 && args[0] == "--smoke-test")
            {
                Application.EnableVisualStyles();
                var smokeSettings = new Settings { Copy = "Ctrl+Alt+Shift+F9", Paste = "Ctrl+Alt+Shift+F10" };
                smokeSettings.SetToken("smoke-test");
                var form = new ClipApp(smokeSettings);
                // The first tick comes after 2 seconds and only records a baseline. The second
                // tick comes 10 seconds later and reports usage measured since that baseline.
                var timer = new Timer { Interval = 2000 };
                TimeSpan cpu = TimeSpan.Zero; DateTime start = DateTime.UtcNow;
                bool sampled = false;
                timer.Tick += delegate
                {
                    var p = Process.GetCurrentProcess();
                    if (!sampled)
                    {
                        sampled = true; cpu = p.TotalProcessorTime; start = DateTime.UtcNow;
                        timer.Interval = 10000; return;
                    }
                    timer.Stop();
                    Console.WriteLine(new JavaScriptSerializer().Serialize(new
                    {
                        workingSetMb = p.WorkingSet64 / 1000000.0,
                        privateMb = p.PrivateMemorySize64 / 1000000.0,
                        cpuPercent = (p.TotalProcessorTime - cpu).TotalMilliseconds / (DateTime.UtcNow - start).TotalMilliseconds * 100.0
                    }));
                    form.Close();
                };
                timer.Start();
                Application.Run(form);
                return;
            }
            if (args.Length > 0 && args[0] == "--integration-test")
            {
                try
                {
                    // args[1] must be the server URL. Without it, the IndexOutOfRangeException is
                    // caught below and the process exits with code 1.
                    var testSettings = new Settings { Server = args[1] };
                    var client = new Api(testSettings);
                    string username = "native_" + Guid.NewGuid().ToString("N").Substring(0, 12);
                    // Api reads the token through Settings on every request, so setting it after
                    // the client is built still takes effect.
                    testSettings.SetToken((string)client.Json("/register", "POST", new
                    {
                        username,
                        password = "native-test-password",
                        deviceName = "integration test"
                    })["token"]);
                    string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                    // Redirects Settings.Root to a temporary folder, so Download writes inside it
                    // and the Delete below removes everything.
                    Directory.CreateDirectory(root); Settings.Root = root;
                    string source = Path.Combine(root, "text.txt");
                    File.WriteAllText(source, "CloudClip 한글 테스트", new UTF8Encoding(false));
                    client.Upload("text", new List<string> { source }, delegate(int p) { });
                    var latest = client.Latest();
                    var files = client.Download(latest, delegate(int p) { });
                    if (File.ReadAllText(files[0]) != "CloudClip 한글 테스트") throw new Exception("Roundtrip failed");
                    Directory.Delete(root, true);
                    Console.WriteLine("Native clipboard upload / download OK");
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                    Environment.ExitCode = 1;
                }
                return;
            }
            bool created;
            // The "Local\" name scopes the mutex to the session, and the user name makes it per
            // user. The using keeps the mutex held for as long as Application.Run lasts, so a
            // second launch sees created == false and exits.
            using (var mutex = new Mutex(true, @"Local\CloudClip-" + Environment.UserName, out created))
            {
                if (!created) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ClipApp());
            }
        }
    }

    internal static class Native
    {
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] public static extern uint SendInput(uint count, INPUT[] input, int size);
        [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr icon);

        [StructLayout(LayoutKind.Sequential)] public struct INPUT { public uint type; public UNION data; }
        [StructLayout(LayoutKind.Explicit)] public struct UNION { [FieldOffset(0)] public KEYBDINPUT keyboard; [FieldOffset(0)] public MOUSEINPUT mouse; }
        [StructLayout(LayoutKind.Sequential)] public struct KEYBDINPUT { public ushort vk; public ushort scan; public uint flags; public uint time; public IntPtr extra; }
        [StructLayout(LayoutKind.Sequential)] public struct MOUSEINPUT { public int x, y; public uint data, flags, time; public IntPtr extra; }

        public static INPUT InputFor(ushort vk, bool up)
        {
            // Type 1 selects the keyboard member of the union. Flag 2 marks a key release, and 0
            // marks a press.
            return new INPUT { type = 1, data = new UNION { keyboard = new KEYBDINPUT { vk = vk, flags = up ? 2u : 0u } } };
        }

        public static void SendCtrl(ushort key)
        {
            // Sends the key as a press and release wrapped inside a press and release of Ctrl.
            var inputs = new[] { InputFor((ushort)Keys.ControlKey, false), InputFor(key, false), InputFor(key, true), InputFor((ushort)Keys.ControlKey, true) };
            // SendInput returns how many events it injected. Anything short of all four is treated
            // as a failure.
            if (SendInput(4, inputs, Marshal.SizeOf(typeof(INPUT))) != 4)
                throw new Exception("키 입력을 전달하지 못했습니다. 대상 앱의 권한을 확인하세요.");
        }

        public static bool ModifiersDown()
        {
            Keys[] keys = { Keys.ShiftKey, Keys.ControlKey, Keys.Menu, Keys.LWin, Keys.RWin };
            // The high bit 0x8000 of GetAsyncKeyState means the key is down at the moment of the
            // call. Any one held modifier is enough to return true.
            foreach (Keys key in keys) if ((GetAsyncKeyState((int)key) & 0x8000) != 0) return true;
            return false;
        }
    }

    internal class Settings
    {
        /// <summary>
        /// This is static and writable, and every path under it reads its current value, including
        /// settings, received files and the cache cleaner.
        /// </summary>
        public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CloudClip");
        public string Server = "https://clip.example";
        public string Copy = "Ctrl+Shift+C";
        public string Paste = "Ctrl+Shift+V";
        public string Token = "";
        public bool Startup;
        public int LimitMB = 20;

        public static Settings Load()
        {
            // A missing file, unreadable JSON or any other failure silently falls back to the
            // defaults.
            try { return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(Path.Combine(Root, "settings.json"))); }
            catch { return new Settings(); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "settings.json"), new JavaScriptSerializer().Serialize(this));
        }

        public string GetToken()
        {
            if (Token == "") return "";
            // The token is stored as DPAPI-encrypted Base64 tied to the current Windows user. If
            // decryption fails, for example because the data came from another account or the
            // Base64 is corrupt, the result is an empty token rather than an error.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Token), null, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }

        public void SetToken(string token)
        {
            Token = token == "" ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Deletes download folders under received that are older than seven days. It keeps any
        /// folder that the clipboard still points into, or that has a file open somewhere else.
        /// </summary>
        public static void CleanCache()
        {
            try
            {
                string cacheRoot = Path.GetFullPath(Path.Combine(Root, "received"));
                if (!Directory.Exists(cacheRoot)) return;
                var protectedPaths = new List<string>();
                if (Clipboard.ContainsFileDropList())
                    foreach (string path in Clipboard.GetFileDropList())
                        protectedPaths.Add(Path.GetFullPath(path));
                foreach (string directory in Directory.GetDirectories(cacheRoot))
                {
                    // Only folders named as 32-digit GUIDs, the form Download creates, are
                    // candidates. Other folders are never touched.
                    if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) continue;
                    if (Directory.GetCreationTimeUtc(directory) > DateTime.UtcNow.AddDays(-7)) continue;
                    // Skips junctions and symbolic links so the recursive delete never runs
                    // through them into another location.
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                    bool usedByClipboard = false;
                    // The trailing separator stops a folder "…\ab" from matching a clipboard path
                    // inside "…\abc".
                    string prefix = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
                    foreach (string path in protectedPaths)
                        if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) usedByClipboard = true;
                    if (usedByClipboard) continue;
                    try
                    {
                        foreach (string child in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                            using (var lockTest = new FileStream(child, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                        Directory.Delete(directory, true);
                    }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            catch { }
        }
    }

    internal class Api
    {
        Settings settings; JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Raises the response size limit to 2,000,000 characters for large item lists.
        /// </summary>
        public Api(Settings s) { settings = s; json.MaxJsonLength = 2000000; }

        public static Dictionary<string, object> Map(object o) { return (Dictionary<string, object>)o; }
        public static object[] Array(object value)
        {
            var list = new List<object>();
            foreach (object item in (System.Collections.IEnumerable)value) list.Add(item);
            return list.ToArray();
        }

        public HttpWebRequest Request(string path, string method)
        {
            var url = settings.Server.TrimEnd('/') + "/api" + path;
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Timeout is 10 minutes for the whole request. ReadWriteTimeout is 30 seconds for each
            // stream read or write, so a stalled transfer fails quickly even if a long one is
            // allowed.
            request.Method = method; request.AllowAutoRedirect = false; request.Timeout = 600000; request.ReadWriteTimeout = 30000;
            request.Headers["Authorization"] = "Bearer " + settings.GetToken();
            return request;
        }

        public Dictionary<string, object> Json(string path, string method, object body)
        {
            var request = Request(path, method);
            // A null body sends no content at all, which is how GET and DELETE calls are made.
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
                request.ContentType = "application/json"; request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            return Read(request);
        }

        public Dictionary<string, object> Read(HttpWebRequest r)
        {
            try
            {
                using (var response = r.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream()))
                    return json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            catch (WebException e)
            {
                // The Exception built from the server's "error" field is not an ArgumentException,
                // so it escapes to the caller. Only an error body that fails to parse falls
                // through to the generic connection message.
                if (e.Response != null) using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    try { throw new Exception((string)json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd())["error"]); }
                    catch (ArgumentException) { }
                throw new Exception("서버 연결 실패: " + e.Message);
            }
        }

        public bool Upload(string kind, List<string> paths, Action<int> progress)
        {
            // Converts byte progress to a percentage. For example, 1,500,000 of 3,000,000 gives
            // 50. Zero total bytes reports 100 to avoid dividing by zero.
            return UploadDetailed(kind, paths, delegate(long done, long total) { progress(total == 0 ? 100 : (int)(done * 100 / total)); });
        }

        public bool UploadDetailed(string kind, List<string> paths, Action<long, long> progress)
        {
            var files = new List<object>(); long total = 0;
            foreach (string path in paths) { var info = new FileInfo(path); files.Add(new { name = info.Name, size = info.Length }); total += info.Length; }
            // Declares every file's name and size up front, and the server returns the id that the
            // chunk and commit URLs use.
            int id = Convert.ToInt32(Json("/uploads", "POST", new { kind, files = files })["id"]);
            long done = 0;
            try
            {
                for (int i = 0; i < paths.Count; i++)
                {
                    using (var input = File.OpenRead(paths[i]))
                    {
                        do
                        {
                            // A file is sent in pieces of at most 4,000,000 bytes. A
                            // 9,000,000-byte file goes as 4M at offset 0, 4M at offset 4,000,000,
                            // then 1M at offset 8,000,000. Because this is a do-while loop, an
                            // empty file still sends one zero-length PUT.
                            long chunk = Math.Min(4000000L, input.Length - input.Position);
                            var request = Request("/uploads/" + id + "/" + i, "PUT");
                            // With buffering off, the body streams straight to the network. That
                            // is why ContentLength must be set before the stream is opened.
                            request.ContentLength = chunk; request.AllowWriteStreamBuffering = false;
                            request.Headers["Upload-Offset"] = input.Position.ToString();
                            using (var stream = request.GetRequestStream())
                            {
                                byte[] buffer = new byte[65536]; long remaining = chunk;
                                // A zero read before the chunk is complete means the file got
                                // shorter after its size was declared.
                                while (remaining > 0) { int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining)); if (read == 0) throw new IOException("전송 중 파일이 변경되었습니다."); stream.Write(buffer, 0, read); remaining -= read; done += read; progress(done, total); }
                            }
                            // Reading each chunk's response surfaces a server rejection before the
                            // next chunk is sent.
                            Read(request);
                        } while (input.Position < input.Length);
                    }
                }
                // The commit reply tells the caller whether the upload was "superseded".
                return Convert.ToBoolean(Json("/uploads/" + id + "/commit", "POST", new { })["superseded"]);
            }
            catch { try { Json("/items/" + id, "DELETE", null); } catch { } throw; }
        }

        public Dictionary<string, object> Latest()
        {
            // Returns the first entry in server order whose kind is not "transfer". If there is
            // none, it throws.
            foreach (object value in Array(Json("/items", "GET", null)["items"]))
            {
                var item = Map(value); if ((string)item["kind"] != "transfer") return item;
            }
            throw new Exception("아직 복사한 항목이 없습니다.");
        }

        public List<string> Download(Dictionary<string, object> item, Action<int> progress)
        {
            // A fresh GUID folder per download matches the naming that CleanCache looks for.
            string root = Path.Combine(Settings.Root, "received", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var paths = new List<string>(); var files = Array(item["files"]); long total = 0, done = 0;
            foreach (object value in files) total += Convert.ToInt64(Map(value)["size"]);
            try
            {
                for (int i = 0; i < files.Length; i++)
                {
                    var file = Map(files[i]); string name = (string)file["name"];
                    // Replaces invalid characters and trims trailing spaces and dots. For example,
                    // "a/b. " becomes "a_b", and ".." trims to "" and becomes "file". Path
                    // separators are replaced, so the name stays a single component inside its
                    // folder.
                    foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
                    name = name.TrimEnd(' ', '.'); if (name == "") name = "file";
                    // Each file gets its own numbered subfolder, so two files with the same name
                    // do not overwrite each other.
                    string directory = Path.Combine(root, i.ToString());
                    Directory.CreateDirectory(directory);
                    string output = Path.Combine(directory, name);
                    using (var response = Request("/items/" + item["id"] + "/files/" + i, "GET").GetResponse())
                    using (var stream = response.GetResponseStream()) using (var target = File.Create(output))
                    {
                        byte[] buffer = new byte[65536]; int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { target.Write(buffer, 0, read); done += read; progress(total == 0 ? 100 : (int)(done * 100 / total)); }
                    }
                    // A short body is caught by comparing the bytes written against the size the
                    // item declared.
                    if (new FileInfo(output).Length != Convert.ToInt64(file["size"])) throw new IOException("파일이 완전히 다운로드되지 않았습니다.");
                    paths.Add(output);
                }
                return paths;
            }
            catch { Directory.Delete(root, true); throw; }
        }
    }

    internal class Overlay : Form
    {
        Label label = new Label(); Timer timer = new Timer();
        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// Adds extra extended window styles to the ones the base Form provides.
        /// </summary>
        protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x080000A0; return p; } }
        public Overlay()
        {
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; ShowInTaskbar = false; TopMost = true; Opacity = .88;
            BackColor = Color.FromArgb(27, 43, 37); Size = new Size(340, 64);
            label.Dock = DockStyle.Fill; label.TextAlign = ContentAlignment.MiddleLeft; label.Padding = new Padding(18, 0, 12, 0);
            label.ForeColor = Color.White; label.Font = new Font("맑은 고딕", 10F);
            Controls.Add(label);
            timer.Tick += delegate { timer.Stop(); Hide(); };
        }
        /// <summary>
        /// Each call restarts the hide timer. A value of zero or less leaves the popup showing
        /// until a later call sets a timeout.
        /// </summary>
        public void Status(string text, Color color, int milliseconds)
        {
            timer.Stop(); label.Text = text; label.ForeColor = color;
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Places the popup in the bottom-right corner of the work area on the screen under the
            // cursor, with a 24-pixel margin. On a 1920×1040 work area it sits at (1556, 952).
            Location = new Point(area.Right - Width - 24, area.Bottom - Height - 24);
            Show();
            if (milliseconds > 0) { timer.Interval = milliseconds; timer.Start(); }
        }
    }

    internal class ShortcutBox : TextBox
    {
        public ShortcutBox() { ReadOnly = true; ShortcutsEnabled = false; }
        /// <summary>
        /// Builds the text in the order Ctrl, Shift, Alt, Win, the same format as the defaults in
        /// Settings. Returning true swallows every key except Tab, so the read-only box never acts
        /// on input itself.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            // Tab goes to the base handler so focus can still move between controls.
            if (key == Keys.Tab) return base.ProcessCmdKey(ref msg, keyData);
            if (key == Keys.Escape) return true;
            // A modifier pressed on its own is ignored while the box waits for the main key of the
            // combination.
            if (key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin) return true;
            // keyData has no Win flag, so the Windows keys are polled directly. A negative state
            // means the high bit is set, which means the key is down.
            bool win = Native.GetAsyncKeyState((int)Keys.LWin) < 0 || Native.GetAsyncKeyState((int)Keys.RWin) < 0;
            string text = "";
            if ((keyData & Keys.Control) != 0) text += "Ctrl+";
            if ((keyData & Keys.Shift) != 0) text += "Shift+";
            if ((keyData & Keys.Alt) != 0) text += "Alt+";
            if (win) text += "Win+";
            // A key without at least one modifier leaves the text unchanged. For example,
            // Ctrl+Shift+K shows "Ctrl+Shift+K", while a plain K is ignored.
            if (text != "" && key != Keys.None) Text = text + key;
            return true;
        }
    }
}
