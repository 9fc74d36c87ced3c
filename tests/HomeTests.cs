/*
 * Drives the Home and Shelves tile panels through the Harness. It covers adding books and shelves
 * to Home, swapping tiles, removing a selection, adding books to an open shelf and moving books to
 * another shelf. Tiles reads each tile as its shelf name or file name, so tests can compare the
 * on-screen order with the slots saved in the catalog. Slot numbers decide tile order, and a swap
 * rewrites them for the section it happens in.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Home tiles, adding books and moving them between shelves, and the slot rules.
/// </summary>
public class HomeTests {
    private static string[] Tiles(Harness harness) {
        return harness.Get<FlowLayoutPanel>("homeShelves").Controls.OfType<HomeEntry>()
            .Select(tile => tile.Shelf != null ? tile.Shelf.Name : System.IO.Path.GetFileName(tile.File)).ToArray();
    }

    [Fact]
    public void HomeTakesBooksAndAShelfSwapsTilesAndRemovesTheSelection() {
        using (Harness harness = new Harness(ShelfTests.TwoShelves())) {
            string first = harness.Pdf("one.pdf"), second = harness.Pdf("two.pdf");
            // The file dialog picks both new PDFs at once, and item 1 of the Home shelf menu puts
            // Poems on Home.
            using (new Dialogs(Dialogs.Pick(first, second))) harness.Click("homeAddBook");
            harness.Click("homeAddShelf");
            harness.Get<ContextMenuStrip>("homeShelfMenu").Items[1].PerformClick();
            Assert.Equal(new[] { "one.pdf", "two.pdf", "Poems" }, Tiles(harness));
            Assert.Equal(new[] { first, second }, harness.Saved.HomeBooks.Select(book => book.FilePath));
            Assert.True(harness.Saved.Shelves[1].ShowOnHome);

            HomeEntry[] tiles = harness.Get<FlowLayoutPanel>("homeShelves").Controls.OfType<HomeEntry>().ToArray();
            // Swapping the first and third tiles puts one.pdf in third place, saved as slot 2.
            harness.Call("SwapTiles", tiles[0], tiles[2]);
            Assert.Equal(new[] { "Poems", "two.pdf", "one.pdf" }, Tiles(harness));
            Assert.Equal(2, harness.Saved.HomeBooks[0].Slot);

            // Removing the whole selection empties Home but keeps the books in the library and
            // both shelves in the catalog.
            harness.Click("homeSelectAll");
            using (new Dialogs(Dialogs.Yes)) harness.Click("homeRemoveSelected");
            Assert.Empty(Tiles(harness));
            BookCatalog saved = harness.Saved;
            Assert.Empty(saved.HomeBooks);
            Assert.Equal(new[] { first, second }, saved.LibraryBooks);
            Assert.Equal(2, saved.Shelves.Count);
        }
    }

    [Fact]
    public void TilesFollowTheirSlotsAndASwapGivesSharedSlotsTheirOwn() {
        // Reading gets home slot 5 and shelves slot 1, while Poems keeps its unset slots and x.pdf
        // has slot 0. Home therefore shows Poems, x.pdf, Reading, and Shelves shows Poems,
        // Reading. A swap in Shelves saves shelves slots 0 and 1 and leaves Reading's home slot at
        // 5, so each section keeps its own slots.
        BookCatalog catalog = ShelfTests.TwoShelves(false);
        catalog.Shelves[0].ShowOnHome = catalog.Shelves[1].ShowOnHome = true;
        catalog.Shelves[0].HomeSlot = 5; catalog.Shelves[0].ShelvesSlot = 1;
        catalog.HomeBooks.Add(new HomeBook { FilePath = "/b/x.pdf", Slot = 0 });
        using (Harness harness = new Harness(catalog)) {
            Assert.Equal(new[] { "Poems", "x.pdf", "Reading" }, Tiles(harness));
            harness.Get<Button[]>("navigation")[2].PerformClick();
            Assert.Equal(new[] { "Poems", "Reading" }, Tiles(harness));
            HomeEntry[] tiles = harness.Get<FlowLayoutPanel>("homeShelves").Controls.OfType<HomeEntry>().ToArray();
            harness.Call("SwapTiles", tiles[0], tiles[1]);
            Assert.Equal(new[] { "Reading", "Poems" }, Tiles(harness));
            Assert.Equal(new[] { 0, 1 }, harness.Saved.Shelves.Select(shelf => shelf.ShelvesSlot));
            Assert.Equal(5, harness.Saved.Shelves[0].HomeSlot);
        }
    }

    [Fact]
    public void AddBooksToTheOpenShelfAndDropThemOnAnotherShelf() {
        BookCatalog catalog = ShelfTests.TwoShelves();
        catalog.LibraryBooks.AddRange(new[] { "/b/a.pdf", "/b/b.pdf" });
        using (Harness harness = new Harness(catalog)) {
            harness.Get<Button[]>("navigation")[2].PerformClick();
            harness.Get<ShelfList>("list").SelectedIndex = 0;
            // addToOpenShelf lists the library cards to choose from. Confirming with none chosen
            // leaves Reading empty.
            harness.Click("addToOpenShelf");
            harness.Click("confirmShelfBooks");
            Assert.Empty(harness.Saved.Shelves[0].Books);

            harness.Click("addToOpenShelf");
            BookCardPanel[] cards = harness.Get<FlowLayoutPanel>("books").Controls.OfType<BookCardPanel>().ToArray();
            Assert.Equal(2, cards.Length);
            // Pressing the second card chooses b.pdf alone. Confirming adds it to Reading and
            // hides the confirm button.
            Harness.Call(cards[1], "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            harness.Click("confirmShelfBooks");
            Assert.Equal(new[] { "/b/b.pdf" }, harness.Saved.Shelves[0].Books);
            Assert.False(harness.Get<Button>("confirmShelfBooks").Visible);

            // draggedBooks is set directly in place of a real drag. The drop list gets Poems at
            // index 0, so DropOnShelf(0) moves b.pdf from the open shelf Reading onto Poems.
            Harness.Set(harness.Form, "draggedBooks", new[] { "/b/b.pdf" });
            ShelfList drop = harness.Get<ShelfList>("dropShelfList");
            drop.Items.Add(harness.Live.Shelves[1]);
            harness.Call("DropOnShelf", 0);
            Assert.Empty(harness.Saved.Shelves[0].Books);
            Assert.Equal(new[] { "/b/b.pdf" }, harness.Saved.Shelves[1].Books);
        }
    }
}
