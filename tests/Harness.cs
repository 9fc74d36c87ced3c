/*
 * Gives the UI tests a real window to work on. Harness creates a temporary folder and config
 * location for each test, writes a catalog file there and opens the Bookshelf form on it. It
 * reaches private fields, properties and methods by reflection. Tests read the window through Get
 * and Live and the disk through Saved, and they call Pump after actions whose effects arrive
 * through the message loop. Dialogs answers modal dialogs from a timer while the test thread is
 * blocked showing them. Dispose closes the form before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Opens the real window on a catalog in a temporary folder and reaches its private members.
/// </summary>
internal sealed class Harness : IDisposable {
    /// <summary>
    /// Covers public, private, instance and static members, so Get and Call reach private fields
    /// and the static Main alike.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// A new GUID per instance keeps the folders of different tests apart.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "bookshelf-" + Guid.NewGuid().ToString("N"));
    public readonly string CatalogFile;
    public Bookshelf Form;

    public Harness(BookCatalog catalog = null, bool open = true) {
        Directory.CreateDirectory(Folder);
        // Points XDG_CONFIG_HOME into the test folder for the whole process. Dispose does not
        // reset it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        CatalogFile = Path.Combine(Folder, "shelves.xml");
        // With open false, no catalog file is written and Form stays null, for tests that start
        // the program through Main.
        if (open) Open(catalog ?? new BookCatalog());
    }

    public void Open(BookCatalog catalog) {
        Catalog.Save(CatalogFile, catalog);
        // Pump after Show lets the first layout and load run before the test looks at controls.
        Form = new Bookshelf(CatalogFile); Form.Show(); Pump();
    }

    public string Pdf(string name, int pages = 1) {
        string file = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, MakePdf(pages));
        return file;
    }

    /// <summary>
    /// A small valid PDF with the given number of pages, each with a filled square.
    /// </summary>
    public static byte[] MakePdf(int pages) {
        // Object 1 is the catalog and object 2 is reserved for the page tree, which is filled in
        // once the pages are known. An object's number is its list index plus one.
        List<string> objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        List<string> kids = new List<string>();
        for (int page = 0; page < pages; page++) {
            // Each page fills a blue 300-point square placed 50 points higher than on the previous
            // page.
            string content = "0 0 1 rg 72 " + (100 + page * 50) + " 300 300 re f";
            objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            // After the stream is added, objects.Count is the stream's object number. After the
            // page is added, it is the page's own number. On the first page the stream is 3, so
            // the page refers to 3 0 R and becomes kid 4 0 R.
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents " + objects.Count + " 0 R >>");
            kids.Add(objects.Count + " 0 R");
        }
        objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + pages + " >>";
        StringBuilder text = new StringBuilder("%PDF-1.4\n");
        List<int> offsets = new List<int>();
        // Offsets are taken before each object is written, because the xref table needs each
        // object's byte position. ASCII keeps characters and bytes equal.
        for (int index = 0; index < objects.Count; index++) {
            offsets.Add(text.Length);
            text.Append(index + 1).Append(" 0 obj\n").Append(objects[index]).Append("\nendobj\n");
        }
        int xref = text.Length;
        // Entry 0 is the free-list head, so the table and Size both count objects.Count + 1
        // entries. The offsets are written as ten-digit numbers.
        text.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (int offset in offsets) text.Append(offset.ToString("D10")).Append(" 00000 n \n");
        text.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.ASCII.GetBytes(text.ToString());
    }

    public T Get<T>(string name) { return (T)Member(Form, name); }
    public object Call(string name, params object[] args) { return Call(Form, name, args); }
    public static object Call(object target, string name, params object[] args) {
        Type type = target as Type ?? target.GetType();
        // Takes the first method with the given name and argument count, so overloads with the
        // same count are not told apart. A Type target invokes a static method with no instance.
        MethodInfo method = type.GetMethods(Any).First(item => item.Name == name && item.GetParameters().Length == args.Length);
        return method.Invoke(target is Type ? null : target, args);
    }
    public static object Member(object target, string name) {
        FieldInfo field = target.GetType().GetField(name, Any);
        // Falls back to a property when no field has that name.
        return field != null ? field.GetValue(target) : target.GetType().GetProperty(name, Any).GetValue(target);
    }
    public static void Set(object target, string name, object value) { target.GetType().GetField(name, Any).SetValue(target, value); }
    /// <summary>
    /// Saved reloads the file on each read, so it shows only what the form has written. Live is the
    /// form's in-memory catalog.
    /// </summary>
    public BookCatalog Saved { get { return Catalog.Load(CatalogFile); } }
    public BookCatalog Live { get { return Get<BookCatalog>("catalog"); } }
    public void Click(string button) { Get<Button>(button).PerformClick(); Pump(); }

    public static void Pump(int milliseconds = 30) {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        // Runs the message loop at least once and for at least the given time.
        do Application.DoEvents(); while (DateTime.Now < end);
    }

    public static IEnumerable<Control> All(Control control) {
        // Depth-first, yielding each parent before its children.
        foreach (Control child in control.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; }
    }

    public void Dispose() {
        if (Form != null && !Form.IsDisposed) { Form.Close(); Form.Dispose(); }
        Pump();
        // A folder that cannot be deleted does not fail the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Answers the modal dialogs that the program opens, one action each, in the order they come.
/// </summary>
internal sealed class Dialogs : IDisposable {
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so it keeps running inside the modal loop that
    /// blocks the test.
    /// </summary>
    private readonly Timer timer = new Timer { Interval = 60 };
    private readonly Queue<Action<Form>> answers;
    /// <summary>
    /// The dialog answered last, so a dialog that is still closing is not answered twice.
    /// </summary>
    private Form last;
    public readonly List<string> Seen = new List<string>();

    public Dialogs(params Action<Form>[] answers) {
        this.answers = new Queue<Action<Form>>(answers);
        timer.Tick += (sender, args) => {
            // The topmost visible modal form counts as the current dialog.
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && form.Visible);
            if (dialog == null || this.answers.Count == 0 || dialog == last) return;
            // On Mono's message box, the private msgbox_text field holds the message body. Other
            // dialogs are recorded by their caption.
            FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            Seen.Add(message != null ? (string)message.GetValue(dialog) : dialog.Text);
            // The answer runs after this tick, because Mono does not tick a timer again while its
            // handler runs, and an answer may open the next dialog.
            Action<Form> answer = this.answers.Dequeue();
            last = dialog;
            dialog.BeginInvoke((Action)(() => answer(dialog)));
        };
        timer.Start();
    }

    public int Left { get { return answers.Count; } }
    public static readonly Action<Form> Yes = form => form.DialogResult = DialogResult.Yes;
    public static readonly Action<Form> No = form => form.DialogResult = DialogResult.No;
    public static readonly Action<Form> Ok = form => form.DialogResult = DialogResult.OK;
    public static readonly Action<Form> Cancel = form => form.DialogResult = DialogResult.Cancel;

    /// <summary>
    /// Picks files in the file dialog by typing their quoted paths and pressing Open.
    /// </summary>
    public static Action<Form> Pick(params string[] files) {
        // A single file is typed as is and several as space-separated quoted paths. The last plain
        // ComboBox in the dialog is taken as the file name box.
        return form => {
            Harness.All(form).OfType<ComboBox>().Last(box => box.GetType() == typeof(ComboBox)).Text =
                files.Length == 1 ? files[0] : string.Join(" ", files.Select(file => "\"" + file + "\""));
            Press(form, "Open");
        };
    }

    public static void Press(Control form, string text) {
        // Compares button captions with & mnemonics removed.
        Harness.All(form).OfType<Button>().First(button => button.Text.Replace("&", "") == text).PerformClick();
    }

    public void Dispose() { timer.Dispose(); }
}
