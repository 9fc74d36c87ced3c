/*
 * Checks the shelf settings page and dialog, deleting a shelf, and the shelf menu's Home toggle,
 * all in the Russian interface the window starts with. TwoShelves supplies Reading and Poems and
 * is shared with HomeTests. Choice finds a settings control by its accessible name or text, so
 * these tests depend on those labels. Dialogs answers the warnings and the settings dialog, and
 * each result is checked both in the saved file and in the on-screen lists.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// New shelf, shelf settings, delete shelf, show on Home.
/// </summary>
public class ShelfTests {
    /// <summary>
    /// Poems has TagIndex 4 and Reading no tag. asList sets whether the Shelves section starts as a
    /// list.
    /// </summary>
    internal static BookCatalog TwoShelves(bool asList = true) {
        BookCatalog catalog = new BookCatalog { ShelvesViewAsList = asList };
        catalog.Shelves.Add(new Shelf { Name = "Reading" });
        catalog.Shelves.Add(new Shelf { Name = "Poems", TagIndex = 4 });
        return catalog;
    }

    /// <summary>
    /// Returns the first control of type T, depth-first, whose AccessibleName or Text equals the
    /// given name.
    /// </summary>
    private static T Choice<T>(Control page, string name) where T : Control {
        return Harness.All(page).OfType<T>().First(control => control.AccessibleName == name || control.Text == name);
    }

    [Fact]
    public void NewShelfIsSavedWithItsSettingsAndRefusesAnEmptyOrUsedName() {
        using (Harness harness = new Harness(TwoShelves(false))) {
            harness.Get<Button[]>("navigation")[2].PerformClick();
            harness.Click("createShelf");
            Panel page = harness.Get<Panel>("settingsPage");
            TextBox name = Harness.All(page).OfType<TextBox>().First();
            // Saving with an empty name and then with " reading " shows the same warning both
            // times, so names are trimmed and compared with the existing ones regardless of case.
            // Two Ok answers close the two warnings, and the page stays open with nothing saved.
            using (Dialogs dialogs = new Dialogs(Dialogs.Ok, Dialogs.Ok)) {
                Dialogs.Press(page, "Сохранить");
                name.Text = " reading ";
                Dialogs.Press(page, "Сохранить");
                Assert.Equal(2, dialogs.Seen.Count(text => text == "Введите непустое и уникальное название."));
            }
            Assert.True(page.Visible);
            Assert.Equal(2, harness.Saved.Shelves.Count);

            // The second text box takes the description. The tag text matches no preset, so it is
            // saved as CustomTag with TagIndex 0. Home size index 1 is saved as CompactOnHome.
            name.Text = "Atlases";
            Harness.All(page).OfType<TextBox>().ElementAt(1).Text = "Maps";
            Choice<ComboBox>(page, "Цвет").SelectedIndex = 3;
            Choice<ComboBox>(page, "Метка").Text = "Карты";
            Choice<ComboBox>(page, "Размер на главной").SelectedIndex = 1;
            Choice<CheckBox>(page, "Показывать на главной").Checked = true;
            Dialogs.Press(page, "Сохранить");
            Harness.Pump();
            Shelf saved = harness.Saved.Shelves.Last();
            Assert.Equal(new object[] { "Atlases", "Maps", 3, 0, "Карты", true, true },
                new object[] { saved.Name, saved.Description, saved.ColorIndex, saved.TagIndex, saved.CustomTag, saved.ShowOnHome, saved.CompactOnHome });
            Assert.False(page.Visible);
            Assert.Contains(harness.Get<FlowLayoutPanel>("homeShelves").Controls.OfType<HomeEntry>(), tile => tile.Shelf.Name == "Atlases");
            Assert.Contains(harness.Get<ShelfList>("list").Items.Cast<Shelf>(), shelf => shelf.Name == "Atlases");
        }
    }

    [Fact]
    public void ShelfSettingsOpenBesideThePointerAndStoreAnEnglishPresetAsItsIndex() {
        using (Harness harness = new Harness(TwoShelves())) {
            harness.Get<Button[]>("navigation")[2].PerformClick();
            harness.Get<ShelfList>("list").SelectedIndex = 0;
            Cursor.Position = new Point(40, 40);
            Rectangle bounds = Rectangle.Empty;
            using (new Dialogs(dialog => {
                bounds = dialog.Bounds;
                Choice<ComboBox>(dialog, "Метка").Text = "Exams";
                Dialogs.Press(dialog, "Сохранить");
            })) harness.Click("rename");
            Assert.Equal(new Point(52, 52), bounds.Location);
            Assert.True(Screen.FromPoint(bounds.Location).WorkingArea.Contains(bounds));
            Shelf saved = harness.Saved.Shelves[0];
            Assert.Equal("Reading", saved.Name);
            Assert.Equal(3, saved.TagIndex);
            Assert.Null(saved.CustomTag);
        }
    }

    [Fact]
    public void DeleteShelfAsksAndYesRemovesIt() {
        using (Harness harness = new Harness(TwoShelves())) {
            harness.Get<Button[]>("navigation")[2].PerformClick();
            harness.Get<ShelfList>("list").SelectedIndex = 1;
            // No keeps both shelves. Yes on the prompt naming Poems removes it from the file and
            // from the list.
            using (new Dialogs(Dialogs.No)) harness.Click("remove");
            Assert.Equal(2, harness.Saved.Shelves.Count);
            using (Dialogs dialogs = new Dialogs(Dialogs.Yes)) {
                harness.Click("remove");
                Assert.Equal("Удалить полку «Poems»? Книги останутся в библиотеке.", dialogs.Seen.Single());
            }
            Assert.Equal(new[] { "Reading" }, harness.Saved.Shelves.Select(shelf => shelf.Name));
            Assert.Equal(new[] { "Reading" }, harness.Get<ShelfList>("list").Items.Cast<Shelf>().Select(shelf => shelf.Name));
        }
    }

    [Fact]
    public void ShowOnHomeFromTheShelfMenuAndRemoveFromHomeAfterAsking() {
        using (Harness harness = new Harness(TwoShelves())) {
            harness.Get<Button[]>("navigation")[2].PerformClick();
            ShelfList list = harness.Get<ShelfList>("list");
            ContextMenuStrip menu = harness.Get<ContextMenuStrip>("shelfMenu");
            list.SelectedIndex = 0;
            menu.Show(list, Point.Empty);
            menu.Items[1].PerformClick();
            Assert.True(harness.Saved.Shelves[0].ShowOnHome);
            harness.Get<Button[]>("navigation")[0].PerformClick();
            Assert.Equal("Reading", harness.Get<FlowLayoutPanel>("homeShelves").Controls.OfType<HomeEntry>().Single().Shelf.Name);

            harness.Get<Button[]>("navigation")[2].PerformClick();
            list.SelectedIndex = 0;
            menu.Show(list, Point.Empty);
            Assert.Equal("Убрать с главной", menu.Items[1].Text);
            using (Dialogs dialogs = new Dialogs(Dialogs.Yes)) {
                menu.Items[1].PerformClick();
                Assert.Equal("Убрать полку «Reading» с главной?", dialogs.Seen.Single());
            }
            Assert.False(harness.Saved.Shelves[0].ShowOnHome);
        }
    }
}
