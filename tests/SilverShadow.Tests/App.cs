using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The main window as Main opens it once the licence check has passed, with its data folder in a
/// fresh temporary folder. Tests drive it on their own thread and pump its messages while they wait.
/// </summary>
internal sealed class App : IDisposable
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    public readonly string Home;
    public readonly SilverShadowForm Form;
    /// <summary>
    /// Title and text of every message box the program has shown, answered with MessageAnswer
    /// where it offers that button and with its first button otherwise.
    /// </summary>
    public readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();
    public string MessageAnswer = "No";
    private readonly System.Windows.Forms.Timer messageBoxes = new System.Windows.Forms.Timer { Interval = 50 };

    public App(string settings = null) : this(settings, null, null) { }

    /// <summary>
    /// A window set up for the radio: its port and model in the settings and its capability map
    /// cached, as after an earlier session.
    /// </summary>
    public App(Radio radio, string address = "94", string settings = "")
        : this("Language=EN\r\nLastCom=" + radio.Link + "\r\nRadioModel=" + radio.Model + "\r\n" + settings, radio.CapabilityCache(address), "capability_" + radio.Model + "_" + address + ".sscap") { }

    private App(string settings, string cache, string cacheName)
    {
        Home = Path.Combine(Path.GetTempPath(), "ss-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(DataDir(Home), "RadioReports"));
        if (settings != null) File.WriteAllText(Path.Combine(DataDir(Home), "settings.ini"), settings);
        if (cache != null) File.WriteAllText(Path.Combine(DataDir(Home), "RadioReports", cacheName), cache);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        // The pointer rests in a corner, so no window opens under it (a hover can pause a display).
        Cursor.Position = new System.Drawing.Point(1919, 1079);
        messageBoxes.Tick += delegate { AnswerMessageBoxes(); };
        messageBoxes.Start();
        Form = new SilverShadowForm();
        Form.Show();
        // A full-HD window, as maximized on a desktop, so every lane of the layout is shown.
        Form.Bounds = new System.Drawing.Rectangle(0, 0, 1900, 1040);
        Pump(300);
    }

    /// <summary>
    /// Clicks CONNECT and waits until the link is up and the radio's frequency has been read.
    /// </summary>
    public void Connect()
    {
        Click("btnConnect");
        if (!WaitFor(() => Get<bool>("connected") && Get<long>("currentFreq") > 0, 8000))
            throw new InvalidOperationException("no connection: " + Get<string>("statusText") + " " + Get<string>("lastError"));
        // The automatic radio-setup check reads the radio in quiet mode right after connecting.
        WaitFor(() => Get<bool>("recommendedRadioInitialCheckComplete") && Get<int>("recommendedRadioSetupBusy") == 0, 10000);
    }

    public static string DataDir(string home) { return Path.Combine(home, "data", "SilverShadow"); }
    public string DataDir() { return DataDir(Home); }
    public string SettingsFile { get { return Path.Combine(DataDir(), "settings.ini"); } }

    public T Get<T>(string field) { return (T)Field(field).GetValue(Form); }
    public void Set(string field, object value) { Field(field).SetValue(Form, value); }

    public object Call(string method, params object[] args)
    {
        try { return typeof(SilverShadowForm).GetMethod(method, Members | BindingFlags.Static).Invoke(Form, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    /// <summary>
    /// Clicks a control or menu item that a field of the form holds.
    /// </summary>
    public void Click(string field)
    {
        object item = Field(field).GetValue(Form);
        if (item is ToolStripItem) ((ToolStripItem)item).PerformClick();
        else ((Button)item).PerformClick();
        Pump(50);
    }

    private static FieldInfo Field(string name)
    {
        FieldInfo f = typeof(SilverShadowForm).GetField(name, Members);
        if (f == null) throw new MissingFieldException("SilverShadowForm", name);
        return f;
    }

    public static void Pump(int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        do { Application.DoEvents(); Thread.Sleep(5); } while (sw.ElapsedMilliseconds < ms);
    }

    public static bool WaitFor(Func<bool> condition, int ms = 5000)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            if (condition()) return true;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return condition();
    }

    /// <summary>
    /// Answers the next modal window whose title contains the given text: the action runs inside
    /// its message loop, then the window is closed unless the action closed it.
    /// </summary>
    public static void WhenDialog(string title, Action<Form> answer)
    {
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
            {
                if (f.Text == null || f.Text.IndexOf(title, StringComparison.OrdinalIgnoreCase) < 0 || !f.Visible) continue;
                t.Stop();
                t.Dispose();
                answer(f);
                if (!f.IsDisposed && f.Visible) f.Close();
                return;
            }
        };
        t.Start();
    }

    private void AnswerMessageBoxes()
    {
        foreach (Form f in new System.Collections.Generic.List<Form>(Application.OpenForms.Cast<Form>()))
        {
            FieldInfo text = f.GetType().GetField("msgbox_text", Members);
            if (text == null || !f.Visible || f.IsDisposed) continue;
            Messages.Add(f.Text + "\n" + text.GetValue(f));
            Button answer = Find<Button>(f, b => b.Text.Replace("&", "") == MessageAnswer) ?? Find<Button>(f, b => true);
            if (answer != null) answer.PerformClick(); else f.Close();
        }
    }

    public bool WaitForMessage(string part, int ms = 8000)
    {
        return WaitFor(() => Messages.Exists(m => m.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0), ms);
    }

    /// <summary>
    /// Clicks the Tools menu item whose text starts with the last text given, at any depth below
    /// the items the texts before it name.
    /// </summary>
    public void Menu(params string[] path)
    {
        ToolStripItemCollection items = Get<ContextMenuStrip>("toolsMenu").Items;
        ToolStripMenuItem item = null;
        foreach (string text in path)
        {
            item = FindItem(items, text);
            if (item == null) throw new InvalidOperationException("no menu item " + text);
            items = item.DropDownItems;
        }
        item.PerformClick();
        Pump(50);
    }

    /// <summary>
    /// An item of a pop-up menu the program has just shown (one it keeps in no field).
    /// </summary>
    public static ToolStripItem ShownMenuItem(string text)
    {
        var strips = (System.Collections.Generic.List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        foreach (WeakReference w in strips.ToArray())
        {
            ContextMenuStrip menu = w.Target as ContextMenuStrip;
            if (menu == null || !menu.Visible) continue;
            foreach (ToolStripItem i in menu.Items) if (i.Text == text) return i;
        }
        return null;
    }

    private static ToolStripMenuItem FindItem(ToolStripItemCollection items, string text)
    {
        foreach (ToolStripItem i in items)
        {
            ToolStripMenuItem mi = i as ToolStripMenuItem;
            if (mi == null) continue;
            if (mi.Text != null && mi.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase)) return mi;
            ToolStripMenuItem inner = FindItem(mi.DropDownItems, text);
            if (inner != null) return inner;
        }
        return null;
    }

    /// <summary>
    /// Answers the next file dialog with this title: types the full path and confirms.
    /// </summary>
    public static void FileDialog(string title, string path)
    {
        WhenDialog(title, f =>
        {
            Find<ComboBox>(f, c => c.GetType() == typeof(ComboBox) && !c.Text.Contains("(*.")).Text = path;
            Find<Button>(f, b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save").PerformClick();
        });
    }

    /// <summary>
    /// Runs blocking work (a network client) off this thread while the window keeps pumping.
    /// </summary>
    public static T Off<T>(Func<T> work, int ms = 10000)
    {
        var task = System.Threading.Tasks.Task.Run(work);
        if (!WaitFor(() => task.IsCompleted, ms)) throw new TimeoutException();
        return task.Result;
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            T hit = c as T;
            if (hit != null && match(hit)) return hit;
            T inner = Find(c, match);
            if (inner != null) return inner;
        }
        return null;
    }

    public void Dispose()
    {
        messageBoxes.Dispose();
        if (!Form.IsDisposed) { Form.Close(); Form.Dispose(); }
        Pump(100);
        try { Directory.Delete(Home, true); } catch { }
    }
}
