/*
 * Checks the program as a whole: starting through Main, the settings page, and that theme and
 * language reach every control, menu and dialog. SaveSettings sets the settings page's three combo
 * boxes by index and presses a button by its caption, and other test files reuse it. Results are
 * read from the saved catalog, the live form, and each control's colors and text.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Settings, start and the window's look.
/// </summary>
public class WindowTests {
    /// <summary>
    /// The boxes are taken in order as language, card size and theme. The caption to press depends
    /// on the current language, so a caller that has switched to English passes the English
    /// caption.
    /// </summary>
    internal static void SaveSettings(Harness harness, int language, int size, int theme, string save = "Сохранить") {
        harness.Get<Button[]>("navigation")[4].PerformClick();
        ComboBox[] boxes = Harness.All(harness.Get<Panel>("settingsPage")).OfType<ComboBox>().ToArray();
        boxes[0].SelectedIndex = language; boxes[1].SelectedIndex = size; boxes[2].SelectedIndex = theme;
        Dialogs.Press(harness.Get<Panel>("settingsPage"), save);
        Harness.Pump();
    }

    [Fact]
    public void StartOpensHomeOnANewLibraryAndStopsOnAnUnreadableCatalog() {
        using (Harness harness = new Harness(open: false))
        using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 }) {
            Bookshelf started = null; int section = -1;
            closer.Tick += (sender, args) => {
                started = Application.OpenForms.OfType<Bookshelf>().FirstOrDefault(form => form.Visible);
                if (started != null) { section = (int)Harness.Member(started, "viewSection"); started.Close(); }
            };
            closer.Start();
            Assert.Equal(0, Harness.Call(typeof(Bookshelf), "Main"));
            closer.Stop();
            Assert.Equal(0, section);
            Assert.Equal(new[] { "Главная", "Книги", "Полки", "Избранное", "Настройки" },
                ((Button[])Harness.Member(started, "navigation")).Select(button => button.Text));
            Assert.Empty(((BookCatalog)Harness.Member(started, "catalog")).LibraryBooks);
            Assert.True(Directory.Exists(LibraryLocations.DataDirectory));

            File.WriteAllText(Path.Combine(LibraryLocations.DataDirectory, "shelves.xml"), "not a catalog");
            using (Dialogs dialogs = new Dialogs(Dialogs.Ok)) {
                Assert.Equal(1, Harness.Call(typeof(Bookshelf), "Main"));
                Assert.StartsWith("Не удалось запустить «Библиотеку».", dialogs.Seen.Single());
            }
            using (ManualResetEvent held = new ManualResetEvent(false), release = new ManualResetEvent(false))
            using (Dialogs dialogs = new Dialogs(Dialogs.Ok)) {
                // The two events keep the other thread holding the mutex until Main has returned.
                // The release then happens on the owning thread, as a Mutex requires.
                Thread other = new Thread(() => { bool first; using (Mutex mutex = LibraryLocations.OpenSharedMutex(out first)) { held.Set(); release.WaitOne(); mutex.ReleaseMutex(); } });
                other.Start(); held.WaitOne();
                Assert.Equal(0, Harness.Call(typeof(Bookshelf), "Main"));
                release.Set(); other.Join();
                Assert.Equal("Библиотека уже открыта.", dialogs.Seen.Single());
            }
        }
    }

    [Fact]
    public void SettingsSaveAppliesAtOnceCancelKeepsAndAFailedSaveStaysOpen() {
        using (Harness harness = new Harness(new BookCatalog { LibraryBooks = { "/books/a.pdf" } })) {
            harness.Get<Button[]>("navigation")[1].PerformClick();
            Size before = harness.Get<FlowLayoutPanel>("books").Controls[0].Size;
            SaveSettings(harness, 1, 3, 2);
            BookCatalog saved = harness.Saved;
            Assert.True(saved.English); Assert.Equal(2, saved.ThemeIndex); Assert.Equal(130, saved.CardScale);
            Assert.Equal("Library", harness.Form.Text);
            Assert.Equal("Books", harness.Get<Button[]>("navigation")[1].Text);
            Assert.Equal(AppPalette.Options[2].Background, harness.Form.BackColor);
            Assert.True(harness.Get<FlowLayoutPanel>("books").Controls[0].Width > before.Width);
            Assert.False(harness.Get<Panel>("settingsPage").Visible);

            SaveSettings(harness, 0, 1, 0, "Cancel");
            Assert.False(harness.Get<Panel>("settingsPage").Visible);
            Assert.True(harness.Saved.English); Assert.Equal("Library", harness.Form.Text);

            // Replacing the catalog file with a folder of the same name makes the next write fail.
            File.Delete(harness.CatalogFile); Directory.CreateDirectory(harness.CatalogFile);
            using (Dialogs dialogs = new Dialogs(Dialogs.Ok)) {
                SaveSettings(harness, 0, 1, 0, "Save");
                Assert.StartsWith("Could not save changes.", dialogs.Seen.Single());
            }
            Assert.True(harness.Get<Panel>("settingsPage").Visible);
            Assert.True(harness.Live.English);
        }
    }

    [Fact]
    public void ThemeAndLanguageReachEveryControlMenuAndDialog() {
        BookCatalog catalog = new BookCatalog { LibraryBooks = { "/books/a.pdf" }, ShelvesViewAsList = true };
        catalog.Shelves.Add(new Shelf { Name = "Reading", TagIndex = 2, Books = { "/books/a.pdf" } });
        using (Harness harness = new Harness(catalog)) {
            harness.Get<Button[]>("navigation")[2].PerformClick();
            harness.Get<ShelfList>("list").SelectedIndex = 0;
            SaveSettings(harness, 1, 1, 2);
            AppPalette classic = AppPalette.Options[0], dark = AppPalette.Options[2];
            Color[] old = { classic.Background, classic.Surface, classic.Input, classic.Sidebar, classic.Footer, classic.TitleBar, classic.Badge, classic.Accent, classic.Ink };
            Regex russian = new Regex("[А-Яа-яЁё]");
            foreach (Control control in Harness.All(harness.Form)) {
                Assert.DoesNotContain(control.BackColor, old);
                Assert.DoesNotContain(control.ForeColor, old);
                Assert.False(russian.IsMatch(control.Text), control.Text);
            }
            ShelfList list = harness.Get<ShelfList>("list");
            Assert.Same(dark, list.Palette); Assert.True(list.English && list.Dark);

            ContextMenuStrip menu = harness.Get<ContextMenuStrip>("shelfMenu");
            menu.Show(list, Point.Empty); Harness.Pump();
            Assert.Equal(new[] { "Shelf settings", "Show on Home", "Delete shelf" }, menu.Items.Cast<ToolStripItem>().Select(item => item.Text));
            Assert.Equal(dark.Surface, menu.BackColor);
            menu.Close();

            List<Control> dialog = new List<Control>();
            // The dialog form comes first in the list, followed by all its controls. Cancel closes
            // it without changes.
            using (new Dialogs(form => { dialog.Add(form); dialog.AddRange(Harness.All(form)); form.DialogResult = DialogResult.Cancel; })) harness.Click("rename");
            Assert.Equal(dark.Background, dialog[0].BackColor);
            Assert.DoesNotContain(dialog, control => russian.IsMatch(control.Text) || old.Contains(control.BackColor));
        }
    }
}
