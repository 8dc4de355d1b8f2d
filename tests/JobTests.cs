// One test a job: ClipApp created and run as Program runs it, driven through its own controls,
// with the hotkeys pressed on the X display (xdotool) and a real text box as the foreground app.
// test.sh provides the display, the user32 stand-in and the stand-in server (CLOUDCLIP_SERVER).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudClip.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards. Parallel runs are
    /// switched off for the assembly, so only one test at a time uses the static Settings.Root, the
    /// X display and the pointer.
    /// </summary>
    public class JobTests : IDisposable
    {
        internal static readonly string Server = Environment.GetEnvironmentVariable("CLOUDCLIP_SERVER");
        /// <summary>
        /// app is created on the UI thread, and shown is set there by the Shown event. edited is
        /// written by the editor's output reader, so both flags are volatile. editor is the
        /// foreground process and edited is the last line it printed.
        /// </summary>
        ClipApp app; Thread thread; volatile bool shown; Process editor; volatile string edited;

        // Each test gets its own settings and cache folder.
        public JobTests() { Settings.Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); }
        /// <summary>
        /// Runs after every test, passed or failed. The editor process is killed, and a
        /// still-running app is closed through BeginInvoke, because a form must be closed on the
        /// thread that runs its message loop. The wait for that thread is capped at 5 seconds.
        /// </summary>
        public void Dispose()
        {
            if (editor != null) editor.Kill();
            if (thread != null && thread.IsAlive) { app.BeginInvoke((Action)app.Close); thread.Join(5000); }
        }

        internal static Settings Account(string user = null)
        {
            var settings = new Settings { Server = Server };
            settings.SetToken((string)new Api(settings).Json("/register", "POST", new { username = user ?? "t" + Guid.NewGuid().ToString("N"), password = "pw", deviceName = "test" })["token"]);
            return settings;
        }
        /// <summary>
        /// Writes each byte array to its own temporary file and sends them all as one item of the
        /// given kind, with a progress callback that does nothing. It then returns what Latest
        /// reports.
        /// </summary>
        internal static Dictionary<string, object> Upload(Api api, string kind, params byte[][] contents)
        {
            var paths = contents.Select(bytes => { string p = Path.GetTempFileName(); File.WriteAllBytes(p, bytes); return p; }).ToList();
            api.Upload(kind, paths, delegate { });
            return api.Latest();
        }
        /// <summary>
        /// Reads a private instance field by reflection; a name that doesn't exist makes GetField
        /// return null, and the call then throws.
        /// </summary>
        static object Field(object owner, string name) { return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }

        // Starts the program as Program.Main does, on a UI thread of its own, with Settings.Root's settings.
        void Start()
        {
            // ClipApp is constructed on this thread so that its handle and message loop belong
            // here; WinForms and the clipboard need STA.
            thread = new Thread(() => { app = new ClipApp(); app.Shown += delegate { shown = true; }; Application.Run(app); });
            // A background thread: one left behind by a failed test doesn't keep the runner alive.
            thread.SetApartmentState(ApartmentState.STA); thread.IsBackground = true; thread.Start();
            // Invoke needs a created handle, so nothing may go through On before this wait ends.
            Until(() => app != null && app.IsHandleCreated, "the form");
        }
        /// <summary>
        /// Runs f on the UI thread and waits for its result.
        /// </summary>
        T On<T>(Func<T> f) { return (T)app.Invoke(f); }
        void On(Action a) { app.Invoke(a); }
        /// <summary>
        /// Polls every 50 ms for up to 30 seconds. Once the form has a handle, the check runs on
        /// the UI thread, so it may read controls; before that it runs on the calling thread. A
        /// timeout names the awaited step and adds the overlay's current text.
        /// </summary>
        void Until(Func<bool> done, string what)
        {
            for (var end = DateTime.UtcNow.AddSeconds(30); !(app != null && app.IsHandleCreated ? On(done) : done()); Thread.Sleep(50))
                if (DateTime.UtcNow > end) throw new TimeoutException(what + "; overlay: " + Overlay());
        }
        /// <summary>
        /// Text of the first control on ClipApp's private overlay form. It is empty when there is
        /// no app or the app is disposed, so a check made after closing still gets a value.
        /// </summary>
        string Overlay() { return app == null || app.IsDisposed ? "" : On(() => ((Form)Field(app, "overlay")).Controls[0].Text); }
        /// <summary>
        /// Runs xdotool to the end, then waits 200 ms so the event is handled before the next step.
        /// </summary>
        static void Xdo(string args) { using (var p = Process.Start("xdotool", args)) p.WaitForExit(); Thread.Sleep(200); }
        /// <summary>
        /// Waits for the Shown event before pressing, so keys are never sent to an app that is
        /// still starting.
        /// </summary>
        void Hotkey(string keys) { Until(() => shown, "start-up"); Xdo("key " + keys); }

        // The foreground app: another process with one text box whose text is selected, the pointer
        // over it; it prints its text on each change.
        static void Main(string[] args)
        {
            // Runs when this test assembly is started as a program (see Editor); args[0] is a file
            // holding the starting text.
            string text = File.ReadAllText(args[0]);
            // The fixed place, 100,100 with size 420x120, puts the screen point 250,110 that
            // Editor moves the pointer to inside this window.
            var form = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(100, 100), Size = new Size(420, 120) };
            var box = new TextBox { Width = 380 }; form.Controls.Add(box);
            // Mono's TextBox lays out a long text far too slowly, so a long text is kept aside and copied by hand.
            if (text.Length > 1000) { box.ShortcutsEnabled = false; box.KeyDown += (sender, e) => { if (e.KeyData == (Keys.Control | Keys.C)) Clipboard.SetText(text); }; }
            else box.Text = text;
            // Each change is printed as one line, which the test reads back as edited.
            box.TextChanged += delegate { Console.WriteLine(box.Text); };
            // Selecting all makes a copy take the whole text and a paste replace it; "ready" tells
            // Editor that the window is up.
            form.Shown += delegate { box.SelectAll(); Console.WriteLine("ready"); };
            Application.Run(form);
        }
        /// <summary>
        /// Replaces any earlier editor with a new one showing text, waits until it reports ready,
        /// then puts the pointer over its window.
        /// </summary>
        void Editor(string text)
        {
            if (editor != null) editor.Kill();
            // edited is cleared so that a line from an earlier editor can't satisfy the wait for
            // "ready" or a later check.
            string file = Path.GetTempFileName(); File.WriteAllText(file, text); edited = null;
            // Starts this same test assembly under mono, which runs Main above; output can only be
            // redirected with UseShellExecute off.
            editor = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(JobTests).Assembly.Location + "\" " + file) { UseShellExecute = false, RedirectStandardOutput = true });
            // Lines arrive on another thread. edited keeps only the latest one and becomes null
            // when the stream ends.
            editor.OutputDataReceived += (sender, e) => edited = e.Data; editor.BeginOutputReadLine();
            Until(() => edited == "ready", "the editor");
            Xdo("mousemove 250 110");
        }

        /// <summary>
        /// Waits for an open form titled "CloudClip 설정" and returns the first one; the search runs
        /// on the UI thread through Until.
        /// </summary>
        Form Dialog() { Form f = null; Until(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "CloudClip 설정")) != null, "the settings dialog"); return f; }
        /// <summary>
        /// The dialog's text boxes in control order. The tests use 0 for the server, 1 for the user
        /// name, 2 for the password, 3 and 4 for the copy and paste hotkeys, and 5 for the size
        /// limit in MB, as the values saved in SettingsDialogValidatesAndSavesRecordedHotkeys show.
        /// </summary>
        List<TextBox> Boxes(Form f) { return On(() => f.Controls[0].Controls.OfType<TextBox>().ToList()); }
        /// <summary>
        /// The dialog's last label holds its status text. A disposed dialog gives an empty string,
        /// so Until can keep polling after the dialog closes.
        /// </summary>
        string Status(Form f) { return On(() => f.IsDisposed ? "" : f.Controls[0].Controls.OfType<Label>().Last().Text); }
        /// <summary>
        /// Single throws unless the button row holds exactly one button with this text.
        /// </summary>
        void Press(Form f, string button) { On(() => f.Controls[0].Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Button>().Single(b => b.Text == button).PerformClick()); }
        /// <summary>
        /// Clicks the first tray menu item whose text begins with text. BeginInvoke queues the
        /// click without waiting for it, which leaves the test thread free to find a dialog the
        /// item opens or to see the app close.
        /// </summary>
        void Menu(string text) { app.BeginInvoke((Action)(() => ((NotifyIcon)Field(app, "tray")).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(text)).PerformClick())); }

        [Fact]
        public void StartBindsHotkeysAndCleansOldCacheFolders()
        {
            // Saved so that ClipApp starts signed in.
            Account().Save();
            string received = Path.Combine(Settings.Root, "received");
            // Makes a folder under received holding one file, dated the given number of days back.
            Func<string, int, string> folder = (name, days) =>
            {
                string path = Path.Combine(received, name); Directory.CreateDirectory(path); File.WriteAllText(Path.Combine(path, "a.txt"), "a");
                // Mono reads a folder's creation time from its last write time.
                Directory.SetCreationTimeUtc(path, DateTime.UtcNow.AddDays(-days)); Directory.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-days));
                return path;
            };
            // old has a GUID name and is 8 days old, recent has a GUID name and is 1 day old, and
            // other is named keep and is 8 days old. Only old is expected to be gone.
            string old = folder(Guid.NewGuid().ToString("N"), 8), recent = folder(Guid.NewGuid().ToString("N"), 1), other = folder("keep", 8);
            Start();
            Hotkey("ctrl+shift+v");
            // The no-items message, which Api.Latest throws for an empty account, shows that the
            // app runs with its paste hotkey bound. The folders are checked only after this point.
            Until(() => Overlay() == "아직 복사한 항목이 없습니다.", "the paste hotkey");
            Assert.False(Directory.Exists(old)); Assert.True(Directory.Exists(recent)); Assert.True(Directory.Exists(other));
        }

        [Fact]
        public void SettingsDialogCreatesAccountThenLogsIn()
        {
            string user = "u" + Guid.NewGuid().ToString("N");
            Start();
            var f = Dialog(); var boxes = Boxes(f);
            On(() => { boxes[0].Text = Server; boxes[1].Text = user; boxes[2].Text = "pw1"; });
            // Saving before signing in is refused, and the dialog stays open with this status.
            Press(f, "설정 저장");
            Assert.Equal("먼저 로그인 또는 계정 생성을 해주세요.", Status(f));
            Press(f, "계정 생성");
            // Creating the account closes the dialog and leaves a saved token.
            Until(() => f.IsDisposed, "create account");
            Assert.NotEqual("", Settings.Load().GetToken());
            Hotkey("ctrl+shift+v");
            Until(() => Overlay() == "아직 복사한 항목이 없습니다.", "the paste hotkey");
            // Close must run on the UI thread; the join waits for Application.Run to return.
            On(app.Close); thread.Join(5000);

            // A fresh settings folder: a wrong password shows the server's text, the right one signs in.
            Settings.Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // app and shown are reset so that Start and Hotkey wait for the new instance, not the
            // closed one.
            app = null; shown = false; Start();
            f = Dialog(); boxes = Boxes(f);
            On(() => { boxes[0].Text = Server; boxes[1].Text = user; boxes[2].Text = "wrong"; });
            Press(f, "로그인");
            Until(() => Status(f) == "아이디 또는 비밀번호가 올바르지 않습니다.", "the login error");
            On(() => boxes[2].Text = "pw1");
            Press(f, "로그인");
            Until(() => f.IsDisposed, "log in");
            Assert.NotEqual("", Settings.Load().GetToken());

            // Closing the dialog while a sign-in is still running drops its answer; the program keeps running.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            Menu("설정"); f = Dialog(); boxes = Boxes(f);
            On(() => { boxes[0].Text = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; boxes[2].Text = "pw1"; });
            Press(f, "로그인");
            // The dialog is closed while the connection is held open; the client is disposed only
            // after the dialog is gone.
            using (listener.AcceptTcpClient()) { On(f.Close); Until(() => f.IsDisposed, "close"); }
            // The one-second pause gives the dropped request time to end before the checks.
            listener.Stop(); Thread.Sleep(1000);
            Menu("상태");
            Until(() => Overlay() == "대기 중", "the status");
            Assert.Equal(Server, Settings.Load().Server);
        }

        [Fact]
        public void SettingsDialogValidatesAndSavesRecordedHotkeys()
        {
            Account().Save(); Start(); Until(() => shown, "start-up");
            Menu("설정");
            var f = Dialog(); var boxes = Boxes(f);
            // Applies a change, presses save, and expects the dialog to stay open with the given
            // status.
            Action<Action, string> refused = (change, message) => { On(change); Press(f, "설정 저장"); Assert.Equal(message, Status(f)); };
            // A plain HTTP address to a remote host is refused.
            refused(() => boxes[0].Text = "http://example.com", "HTTPS 서버 주소를 입력하세요. 로컬 테스트만 HTTP가 허용됩니다.");
            // 100 MB is outside the allowed range of 1 to 99.
            refused(() => { boxes[0].Text = Server; boxes[5].Text = "100"; }, "용량은 1~99MB입니다.");
            // With the limit back at 5, a paste hotkey equal to the copy hotkey is refused;
            // ctrl+shift+c is the copy hotkey that CopyHotkeyUploadsSelectedTextWithinTheLimit
            // presses.
            refused(() => { boxes[5].Text = "5"; boxes[4].Text = "ctrl+shift+c"; }, "두 단축키는 달라야 합니다.");
            // Each ShortcutBox records the combination pressed on the keyboard.
            var point = On(() => f.PointToScreen(new Point(f.Width / 2, 10)));
            Xdo("mousemove " + point.X + " " + point.Y);
            On(() => boxes[3].Focus()); Xdo("key ctrl+alt+k");
            On(() => boxes[4].Focus()); Xdo("key ctrl+alt+j");
            // Recorded keys appear as Ctrl+Alt+K, the same form in which the Copy and Paste
            // settings are saved.
            Assert.Equal("Ctrl+Alt+K", On(() => boxes[3].Text)); Assert.Equal("Ctrl+Alt+J", On(() => boxes[4].Text));
            Press(f, "설정 저장");
            Until(() => f.IsDisposed, "save");
            var saved = Settings.Load();
            // The limit of 5 and both recorded hotkeys are saved.
            Assert.Equal(new object[] { 5, "Ctrl+Alt+K", "Ctrl+Alt+J" }, new object[] { saved.LimitMB, saved.Copy, saved.Paste });
            Assert.NotEqual("", saved.GetToken());
            // The app answers the new paste hotkey after saving, so the hotkeys were bound again.
            Hotkey("ctrl+alt+j");
            Until(() => Overlay() == "아직 복사한 항목이 없습니다.", "the new paste hotkey");
        }

        [Fact]
        public void CopyHotkeyUploadsSelectedTextWithinTheLimit()
        {
            // The 1 MB limit is what the oversized text below runs into.
            var account = Account(); account.LimitMB = 1; account.Save(); var api = new Api(account);
            Start();
            string text = "CloudClip 복사 " + Guid.NewGuid();
            Editor(text);
            Hotkey("ctrl+shift+c");
            // The overlay's success text marks the end of the upload.
            Until(() => Overlay() == "✓ 전송 완료", "the upload");
            var item = api.Latest();
            // Download returns the local paths of the item's files; the first one holds the
            // selected text.
            Assert.Equal(text, File.ReadAllText(api.Download(item, delegate { })[0]));

            // 333,334 characters of three bytes each in UTF-8 make 1,000,002 bytes, which the test
            // expects to exceed the 1 MB limit. Being over 1,000 characters, this text is copied
            // by hand in the editor.
            Editor(new string('가', 333334));
            Hotkey("ctrl+shift+c");
            Until(() => Overlay() == "설정 용량을 초과했습니다. 작은 파일을 선택하세요.", "the limit");
            // The refused copy uploaded nothing: the newest item is still the first text.
            Assert.Equal(item["id"], api.Latest()["id"]);
        }

        [Fact]
        public void PasteHotkeyPastesNewestTextUnderThePointer()
        {
            var account = Account(); account.Save(); var api = new Api(account);
            // Two items are sent in order; the second one is the newer.
            Upload(api, "text", Encoding.UTF8.GetBytes("older"));
            Upload(api, "text", Encoding.UTF8.GetBytes("붙여넣기 newest"));
            Start();
            // The editor starts empty, so any text it prints can only come from the paste.
            Editor("");
            Hotkey("ctrl+shift+v");
            // The paste replaced the selected text with the newest item, not the older one.
            Until(() => edited == "붙여넣기 newest", "the paste");
        }

        [Fact]
        public void TrayMenuShowsStatusAndExitsUnlessBusy()
        {
            Account().Save(); Start(); Until(() => shown, "start-up");
            Menu("상태");
            // Waits for the status text shown when nothing is being sent.
            Until(() => Overlay() == "대기 중", "the status");
            // The overlay shows at the bottom right of the working area from its first message on.
            Assert.Equal(On(() => new Point(Screen.PrimaryScreen.WorkingArea.Right - 364, Screen.PrimaryScreen.WorkingArea.Bottom - 88)), On(() => ((Form)Field(app, "overlay")).Location));
            // busy is set directly by reflection, as during a transfer, so exiting can be tested
            // without one.
            var busy = typeof(ClipApp).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance);
            On(() => busy.SetValue(app, true));
            Menu("종료");
            // While busy, the exit item only shows a refusal, and the UI thread keeps running.
            Until(() => Overlay() == "전송이 완료된 뒤 종료해 주세요.", "the refusal");
            Assert.True(thread.IsAlive);
            On(() => busy.SetValue(app, false));
            Menu("종료");
            // With busy cleared, the same item ends Application.Run within 5 seconds.
            Assert.True(thread.Join(5000));
        }
    }
}
