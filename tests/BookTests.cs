/*
 * xUnit tests that drive the Bookshelf window through Harness: rename a book's title or file, view
 * a PDF, copy a shelf's PDFs into the library, and hand off to an installer. Each test builds a
 * BookCatalog in code and opens it. It presses navigation buttons and calls private members by
 * name through Harness.Call, and answers dialogs with the handlers passed to Dialogs. It then
 * checks harness.Saved and the files on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Edit a title, open a book, store a shelf's PDFs, install an update.
/// </summary>
public class BookTests {
    /// <summary>
    /// Fills the rename dialog: the single text box gets the title, and the "На диске" box is set
    /// to onDisk. The button pressed is the one whose caption fits that mode. Single throws if the
    /// dialog holds any other number of text boxes.
    /// </summary>
    private static Action<Form> Title(string title, bool onDisk = false) {
        return dialog => {
            Harness.All(dialog).OfType<TextBox>().Single().Text = title;
            Harness.All(dialog).OfType<CheckBox>().Single(box => box.Text == "На диске").Checked = onDisk;
            Dialogs.Press(dialog, onDisk ? "Переименовать и сохранить" : "Сохранить");
        };
    }

    [Fact]
    public void EditTitleOnDiskTakesAFreeNameAndOnTheShelfKeepsTheFile() {
        using (Harness harness = new Harness(open: false)) {
            // A second file already named Atlas.pdf takes that name, so the on-disk rename to
            // "Atlas" is expected to land on "Atlas 1.pdf".
            string file = harness.Pdf("old.pdf"), renamed = Path.Combine(harness.Folder, "Atlas 1.pdf");
            harness.Pdf("Atlas.pdf");
            harness.Open(new BookCatalog { LibraryBooks = { file } });
            // Button 1 opens the books view, so the card label for the renamed book can be checked
            // later in the test.
            harness.Get<Button[]>("navigation")[1].PerformClick();
            using (new Dialogs(Title("Atlas", true))) harness.Call("RenameBook", file);
            Assert.True(File.Exists(renamed) && !File.Exists(file));
            Assert.Equal(new[] { renamed }, harness.Saved.LibraryBooks);

            // Without "На диске" only the stored title changes; the file keeps its name and the
            // card shows the title.
            using (new Dialogs(Title("Atlas"))) harness.Call("RenameBook", renamed);
            Assert.Equal("Atlas", harness.Saved.TitleOf(renamed));
            Assert.True(File.Exists(renamed));
            Assert.Equal("Atlas", harness.Get<FlowLayoutPanel>("books").Controls[0].Controls.OfType<Label>().Single().Text);

            // First a blank title, then an on-disk rename to "Atlas" and a cancel. Seen[1] and
            // Seen[3] are the messages expected after the two attempts. Left being 0 shows that
            // every handler given was used.
            using (Dialogs dialogs = new Dialogs(Title(" "), Dialogs.Ok, Title("Atlas", true), Dialogs.Ok, Dialogs.Cancel)) {
                harness.Call("RenameBook", renamed);
                Assert.Equal(new[] { "Введите название.", "Введите новое имя файла." }, new[] { dialogs.Seen[1], dialogs.Seen[3] });
                Assert.Equal(0, dialogs.Left);
            }
            Assert.True(File.Exists(renamed));
        }
    }

    [Fact]
    public void CaseOnlyRenameOnDiskMovesTheFileThroughATemporaryName() {
        using (Harness harness = new Harness(open: false)) {
            string file = harness.Pdf("atlas.pdf");
            harness.Open(new BookCatalog { LibraryBooks = { file } });
            using (new Dialogs(Title("Atlas", true))) harness.Call("RenameBook", file);
            // Only the new casing is left in the folder, with no second or temporary file.
            Assert.Equal(new[] { "Atlas.pdf" }, Directory.GetFiles(harness.Folder, "*.pdf").Select(Path.GetFileName));
            Assert.Equal(new[] { Path.Combine(harness.Folder, "Atlas.pdf") }, harness.Saved.LibraryBooks);
        }
    }

    [Fact]
    public void ViewerDrawsEveryPageGoesBackAndFindsAMovedBook() {
        using (Harness harness = new Harness(open: false)) {
            // The page counts, 3 and 2, are what the viewer checks count as PictureBoxes. The path
            // gone is never created, and broken holds text rather than PDF data.
            string book = harness.Pdf("three.pdf", 3), found = harness.Pdf("moved/found.pdf", 2);
            string gone = Path.Combine(harness.Folder, "gone.pdf"), broken = Path.Combine(harness.Folder, "broken.pdf");
            File.WriteAllText(broken, "not a pdf");
            harness.Open(new BookCatalog { LibraryBooks = { book, gone, broken } });
            harness.Get<Button[]>("navigation")[1].PerformClick();
            TextBox search = harness.Get<TextBox>("search");
            // The search box gets focus first, so the test can check that closing the viewer gives
            // it back.
            harness.Form.Activate(); search.Focus(); Harness.Pump();
            Harness.Call(harness.Get<FlowLayoutPanel>("books").Controls[0], "OnDoubleClick", EventArgs.Empty);
            Viewer viewer = harness.Get<Viewer>("pdfViewer");
            Assert.Equal(3, Harness.All(viewer).OfType<PictureBox>().Count());
            Assert.False(harness.Get<Panel>("libraryPage").Visible);
            Dialogs.Press(viewer, "‹  Назад");
            Assert.Null(harness.Get<Viewer>("pdfViewer"));
            Assert.True(harness.Get<Panel>("libraryPage").Visible);
            Assert.True(search.Focused);

            // A file that exists but isn't a PDF opens the viewer with the failure label and no
            // pages.
            harness.Call("OpenBook", null, broken);
            Assert.Contains(Harness.All(harness.Get<Viewer>("pdfViewer")).OfType<Label>(), label => label.Text.StartsWith("Не удалось открыть PDF"));
            harness.Call("ClosePdfViewer");

            using (new Dialogs(Dialogs.No)) harness.Call("OpenBook", null, gone);
            Assert.Null(harness.Get<Viewer>("pdfViewer"));
            // Answering Yes and picking the moved file puts found in place of gone, at the same
            // position in LibraryBooks, and opens its 2 pages.
            using (new Dialogs(Dialogs.Yes, Dialogs.Pick(found))) harness.Call("OpenBook", null, gone);
            Assert.Equal(new[] { book, found, broken }, harness.Saved.LibraryBooks);
            Assert.Equal(2, Harness.All(harness.Get<Viewer>("pdfViewer")).OfType<PictureBox>().Count());
        }
    }

    [Fact]
    public void StoreCopiesTheShelfsPdfsIntoTheLibraryOnce() {
        using (Harness harness = new Harness(open: false)) {
            string first = harness.Pdf("outside/a.pdf"), second = harness.Pdf("outside/b.pdf"), missing = Path.Combine(harness.Folder, "outside/c.pdf");
            // An a.pdf already in Books forces the copy of the first book to a 1.pdf. The missing
            // c.pdf is not copied and stays on the shelf under its old path.
            string books = Path.Combine(LibraryLocations.DataDirectory, "Books");
            Directory.CreateDirectory(books); File.WriteAllText(Path.Combine(books, "a.pdf"), "taken");
            BookCatalog catalog = new BookCatalog { ShelvesViewAsList = true, LibraryBooks = { first, second, missing } };
            catalog.Shelves.Add(new Shelf { Name = "Reading", Books = { first, second, missing } });
            harness.Open(catalog);
            harness.Get<Button[]>("navigation")[2].PerformClick();
            harness.Get<ShelfList>("list").SelectedIndex = 0;
            // Storing runs twice, waiting each time for storingBooks to clear. The second run must
            // copy nothing, which leaves 3 files: the taken a.pdf and the two copies.
            for (int press = 0; press < 2; press++) {
                harness.Click("storeShelfBooks");
                while (harness.Get<bool>("storingBooks")) Harness.Pump();
            }
            string[] copies = { Path.Combine(books, "a 1.pdf"), Path.Combine(books, "b.pdf") };
            Assert.Equal(new[] { copies[0], copies[1], missing }, harness.Saved.Shelves[0].Books);
            Assert.Equal(new[] { first, second }, harness.Saved.StoredBooks.Select(stored => stored.Original));
            Assert.Equal(3, Directory.GetFiles(books).Length);
            Assert.True(File.Exists(first) && File.Exists(second));
            Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(copies[0]));
        }
    }

    [Fact]
    public void UpdateRunsThePickedInstallerAfterTheProgramEnds() {
        using (Harness harness = new Harness(open: false))
        using (Timer user = new Timer { Interval = 100 }) {
            string installer = Path.Combine(harness.Folder, "setup.sh"), marker = Path.Combine(harness.Folder, "ran");
            // The installer is a shell script, made executable with chmod, that writes the marker
            // file when it runs.
            File.WriteAllText(installer, "#!/bin/sh\necho done > '" + marker + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + installer).WaitForExit();
            bool openAfterCancel = false;
            user.Tick += (sender, args) => {
                Bookshelf form = Application.OpenForms.OfType<Bookshelf>().FirstOrDefault(item => item.Visible);
                if (form == null) return;
                user.Stop();
                ((Button[])Harness.Member(form, "navigation"))[4].PerformClick();
                Control page = (Control)Harness.Member(form, "settingsPage");
                using (new Dialogs(Dialogs.Cancel)) Dialogs.Press(page, "Установить обновление…");
                // A cancelled file pick must leave the window open and no pending update set.
                openAfterCancel = form.Visible && Harness.Member(form, "pendingUpdate") == null;
                using (new Dialogs(Dialogs.Pick(installer))) Dialogs.Press(page, "Установить обновление…");
            };
            user.Start();
            Assert.Equal(0, Harness.Call(typeof(Bookshelf), "Main"));
            Assert.True(openAfterCancel);
            // The installer runs after the program has ended, so the test polls for the marker for
            // up to 50 × 100 ms, or 5 seconds.
            for (int wait = 0; wait < 50 && !File.Exists(marker); wait++) System.Threading.Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }
    }
}
