/*
 * Runs Easy Scan's page jobs as ScanWindow wires them: its menu items, the file drop, the Open
 * Recent menu and the window's own book. Where the program would first open a modal dialog or
 * question box, the test makes the calls that ScanWindow makes after it. Private members are
 * reached by reflection.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ScanWindowTests : IDisposable
{
    /// <summary>
    /// Covers static and instance, public and non-public members, so one lookup reaches private
    /// fields as well as the static Main.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    readonly string root = Path.Combine(Path.GetTempPath(), "easyscan-" + Guid.NewGuid().ToString("N"));
    readonly LocalFiles files;

    public ScanWindowTests()
    {
        Directory.CreateDirectory(root);
        // The store sits inside the test folder, so Dispose removes it along with everything else.
        files = new LocalFiles(Path.Combine(root, "store"));
    }

    public void Dispose()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
        Directory.Delete(root, true);
    }

    internal static object Member(object owner, string name)
    {
        FieldInfo field = owner.GetType().GetField(name, Any);
        // Tries a field first, then a property. A name that is neither throws
        // NullReferenceException from the null PropertyInfo.
        return field != null ? field.GetValue(owner) : owner.GetType().GetProperty(name, Any).GetValue(owner);
    }

    // Calls a private method and lets its own exception through.
    internal static object Call(object owner, string name, params object[] args)
    {
        // Invoke wraps the method's exception in TargetInvocationException. Rethrowing the inner
        // one through ExceptionDispatchInfo keeps its type and stack, so Assert.Throws sees
        // IOException. The name must not be overloaded, or GetMethod throws
        // AmbiguousMatchException.
        try { return owner.GetType().GetMethod(name, Any).Invoke(owner, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    string Picture(string name, Color color)
    {
        string path = Path.Combine(root, name);
        // Every picture is 150 by 100, so a quarter turn shows as width 100. The file is always
        // PNG data whatever the extension, so green.bmp holds a PNG.
        using (Bitmap b = new Bitmap(150, 100))
        {
            using (Graphics g = Graphics.FromImage(b)) g.Clear(color);
            b.Save(path, ImageFormat.Png);
        }
        return path;
    }

    ScanWindow Open()
    {
        ScanWindow window = new ScanWindow(files);
        window.Show();
        return window;
    }

    static void Drop(ScanWindow window, params string[] paths)
    {
        // Calls the drop handler directly with a FileDrop data object, so no real drag is
        // involved.
        Call(window, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
    }

    static void Click(ScanWindow window, string label)
    {
        // Looks one level into each top menu. Single fails if the label is missing or appears
        // twice.
        window.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripItem>()).Single(i => i.Text == label).PerformClick();
    }

    static ListBox List(ScanWindow window) { return (ListBox)Member(window, "list"); }
    static ScanBook Book(ScanWindow window) { return (ScanBook)Member(window, "book"); }

    [Fact]
    public void SelfTestModeRunsOnlyInANewFolder()
    {
        MethodInfo main = typeof(ScanWindow).GetMethod("Main", Any);
        // The string array is wrapped as the one argument Main takes. The same folder is used for
        // both runs.
        object[] args = { new[] { "--self-test", Path.Combine(root, "self") } };
        Assert.Equal(0, main.Invoke(null, args));
        Assert.True(File.Exists(Path.Combine(root, "self", "self-test.json")));
        // The second run returns 1 because the folder now exists and already holds self-test.json.
        Assert.Equal(1, main.Invoke(null, args));
    }

    [Fact]
    public void DroppedPicturesBecomePagesAndAnUnsupportedFileStopsTheRest()
    {
        ScanWindow window = Open();
        // The upper-case .PNG extension is accepted too. After a drop, the last added page is
        // selected.
        Drop(window, Picture("navy.png", Color.Navy), Picture("orange.PNG", Color.Orange));
        Assert.Equal(2, List(window).Items.Count);
        Assert.Equal(1, List(window).SelectedIndex);
        // The cast passes the array as a single argument instead of spreading it as params.
        // green.bmp is added, notes.txt throws, and blue.png is never reached. That leaves 3 pages
        // with index 2 selected.
        Assert.Throws<IOException>(() => Call(window, "Append", (object)new[] { Picture("green.bmp", Color.Green), Path.Combine(root, "notes.txt"), Picture("blue.png", Color.Blue) }));
        Assert.Equal(3, Book(window).Pages.Count);
        Assert.Equal(2, List(window).SelectedIndex);
    }

    [Fact]
    public void AScannedFileBecomesAPage()
    {
        ScanWindow window = Open();
        string raw = Path.Combine(files.Root, Guid.NewGuid().ToString("N") + ".scan");
        File.Move(Picture("scan.png", Color.Gray), raw);
        Book(window).Add(raw);
        // The raw .scan file is deleted before the refresh. The preview must still show the page
        // at its drawn width of 150.
        File.Delete(raw);
        Call(window, "RefreshPages", 0);
        Assert.Equal(150, ((PictureBox)Member(window, "preview")).Image.Width);
    }

    [Fact]
    public void PageMenuTurnsMovesAndRemovesTheSelectedPage()
    {
        ScanWindow window = Open();
        Drop(window, Picture("navy.png", Color.Navy), Picture("orange.png", Color.Orange));
        string orange = Book(window).Pages[1].FileId;
        Click(window, "Rotate right");
        // After the drop, orange at index 1 is selected, so it is the page that turns. Its preview
        // width goes from 150 to 100.
        Assert.Equal(1, Book(window).Pages[1].Turns);
        Assert.Equal(100, ((PictureBox)Member(window, "preview")).Image.Width);
        Click(window, "Move up");
        Assert.Equal(orange, Book(window).Pages[0].FileId);
        Assert.Equal(0, List(window).SelectedIndex);
        // A second Move up on the top page changes nothing.
        Click(window, "Move up");
        Assert.Equal(orange, Book(window).Pages[0].FileId);
        Click(window, "Move down");
        Assert.Equal(orange, Book(window).Pages[1].FileId);
        Assert.Equal(1, List(window).SelectedIndex);
        Click(window, "Rotate left");
        Click(window, "Rotate left");
        // Turns go 1, 0, then wrap to 3 on the second left turn.
        Assert.Equal(3, Book(window).Pages[1].Turns);
        Click(window, "Remove");
        Assert.Single(Book(window).Pages);
        // Removing the last page moves the selection to the page that remains.
        Assert.Equal(0, List(window).SelectedIndex);
    }

    [Fact]
    public void UndoBringsBackEditsAndAClearedScan()
    {
        ScanWindow window = Open();
        Drop(window, Picture("navy.png", Color.Navy), Picture("orange.png", Color.Orange));
        Click(window, "Move down");
        Click(window, "Rotate right");
        Click(window, "Undo");
        Assert.Equal(0, Book(window).Pages[1].Turns);
        // Start a new scan does this once its question is answered with OK.
        Book(window).Change(0, "clear");
        // Refreshes the list after the clear, the same as ScanWindow does once the question is
        // answered.
        Call(window, "RefreshPages", -1);
        Assert.Empty(List(window).Items);
        Click(window, "Undo");
        Assert.Equal(2, List(window).Items.Count);
        // Three more undos are enough to take the book back to no pages.
        for (int i = 0; i < 3; i++) Click(window, "Undo");
        Assert.Empty(Book(window).Pages);
    }

    [Fact]
    public void ExportsWriteAPdfAndATurnedPictureOutsideTheRecoveryFolder()
    {
        ScanBook book = new ScanBook(files);
        book.Add(Picture("navy.png", Color.Navy));
        book.Add(Picture("orange.png", Color.Orange));
        book.Change(0, "right");
        string pdf = Path.Combine(root, "out.pdf"), png = Path.Combine(root, "page.png"), jpg = Path.Combine(root, "page.jpeg");
        book.ExportPdf(pdf);
        files.Record(pdf);
        string text = File.ReadAllText(pdf);
        Assert.StartsWith("%PDF-", text);
        Assert.Contains("/Count 2", text);
        // The turned navy page is 100 by 150 pixels, and 75 by 112.5 is that size times 0.75.
        Assert.Contains("/MediaBox [0 0 75 112.5]", text);
        book.ExportImage(0, png);
        files.Record(png);
        book.ExportImage(1, jpg);
        using (Image image = Image.FromFile(png)) Assert.Equal(new Size(100, 150), image.Size);
        // The .jpeg extension alone picks JPEG as the output format.
        using (Image image = Image.FromFile(jpg)) Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
        Assert.Throws<IOException>(() => book.ExportPdf(Path.Combine(files.Root, "inside.pdf")));
        Assert.Throws<IOException>(() => book.ExportImage(0, Path.Combine(files.Root, "inside.png")));
        // Only recorded files are listed, newest first. The JPEG was never recorded, so it is
        // absent.
        Assert.Equal(new[] { png, pdf }, files.Recent());
    }

    [Fact]
    public void OpenRecentListsNewestFirstReopensPicturesAndClears()
    {
        string older = Picture("older.png", Color.Red), newer = Picture("newer.png", Color.Blue);
        files.Record(older);
        files.Record(newer);
        ScanWindow window = Open();
        ToolStripMenuItem recent = (ToolStripMenuItem)Member(window, "recent");
        ((ToolStripMenuItem)window.MainMenuStrip.Items[0]).ShowDropDown();
        recent.ShowDropDown();
        // The two trailing empty tooltips belong to the items after the two files, one of which is
        // Clear Menu.
        Assert.Equal(new[] { newer, older, "", "" }, recent.DropDownItems.Cast<ToolStripItem>().Select(i => i.ToolTipText ?? ""));
        recent.DropDownItems[1].PerformClick();
        Assert.Contains(window.OwnedForms, f => f.Text == "older.png");
        // Reopening a file opens a window titled with its name and moves it to the front of the
        // list.
        Assert.Equal(older, files.Recent()[0]);
        File.Delete(newer);
        Assert.Throws<IOException>(() => Call(window, "Review", newer));
        // A file that is gone makes Review throw, but its entry stays in the list.
        Assert.Contains(newer, files.Recent());
        recent.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Clear Menu").PerformClick();
        Assert.Empty(files.Recent());
    }

    [Fact]
    public void ANewWindowOverTheSameStoreShowsTheStoredPages()
    {
        ScanWindow first = Open();
        Drop(first, Picture("navy.png", Color.Navy), Picture("orange.png", Color.Orange));
        Click(first, "Rotate right");
        first.Dispose();
        ScanWindow second = Open();
        Assert.Equal(2, List(second).Items.Count);
        // The turn made in the first window is stored, so the second window shows a 100 by 150
        // preview.
        Assert.Equal(new Size(100, 150), ((PictureBox)Member(second, "preview")).Image.Size);
    }

    [Fact]
    public void AddRefusesAFileThatIsNotAPicture()
    {
        ScanBook book = new ScanBook(files);
        string fake = Path.Combine(root, "fake.png");
        File.WriteAllText(fake, "not a picture");
        Assert.ThrowsAny<ArgumentException>(() => book.Add(fake));
        Assert.Empty(book.Pages);
        // A failed add leaves no page behind and writes no pages.json.
        Assert.False(File.Exists(Path.Combine(files.Root, "pages.json")));
    }

    [Fact]
    public void LocalFilesRefusesLineBreaksAndTheRecoveryFolderButNotASibling()
    {
        Assert.Throws<IOException>(() => LocalFiles.PathFor(Path.Combine(root, "a\nb.pdf")));
        // A relative name is resolved against the current directory.
        Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "x.pdf"), LocalFiles.PathFor("x.pdf"));
        // A sibling folder whose name only starts with the store path, such as the root plus "2",
        // is allowed. A folder inside the store is refused.
        files.CheckOutput(files.Root + "2" + Path.DirectorySeparatorChar + "x.pdf");
        Assert.Throws<IOException>(() => files.CheckOutput(Path.Combine(files.Root, "sub", "x.pdf")));
        string kept = Picture("kept.png", Color.Red);
        File.WriteAllLines(Path.Combine(files.Root, "recent.txt"), new[] { kept, "relative.png", kept.ToUpperInvariant() });
        // Recent keeps only the existing absolute entry. It drops the relative name and the
        // upper-cased copy.
        Assert.Equal(new[] { kept }, files.Recent());
    }
}
