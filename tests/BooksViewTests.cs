/*
 * Drives the real window through the Harness to check how the Books section shows a shared
 * four-book catalog. It covers card and row views, drag selection, search, card scaling, the
 * shelf-based filter, the seven sort options and the Delete key. Each test builds its catalog with
 * FourBooks, opens it in a fresh Harness and clicks navigation buttons by index. It then reads the
 * cards on screen through Shown, or the file the window wrote through Harness.Saved. Delete hands
 * a key-down message to the form's message filter, so its result tells whether the form consumed
 * the key.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Books views, the Delete key, and the sort and search rules.
/// </summary>
public class BooksViewTests {
    /// <summary>
    /// Only the first three books get an author and a genre, so a search on author or genre can
    /// never match Atlas. ManualBookOrder lists chess before war, and the default expected order
    /// puts those two first, then odes and atlas in library order.
    /// </summary>
    private static BookCatalog FourBooks() {
        BookCatalog catalog = new BookCatalog { LibraryBooks = { "/b/war.pdf", "/b/odes.pdf", "/b/chess.pdf", "/b/atlas.pdf" },
            ManualBookOrder = { "/b/chess.pdf", "/b/war.pdf" } };
        string[] titles = { "War and Peace", "Odes", "Chess Openings", "Atlas" }, authors = { "Tolstoy", "Keats", "Euwe", "" };
        string[] genres = { "Novel", "Poetry", "Games", "" };
        for (int index = 0; index < 4; index++) {
            catalog.Titles.Add(new BookTitle { FilePath = catalog.LibraryBooks[index], Title = titles[index] });
            if (authors[index].Length > 0) catalog.Authors.Add(new BookAuthor { FilePath = catalog.LibraryBooks[index], Author = authors[index] });
            if (genres[index].Length > 0) catalog.BookInformation.Add(new BookDetails { FilePath = catalog.LibraryBooks[index], Genre = genres[index] });
        }
        // Classics holds three books and is shelf 0, which the Delete test relies on. Best has
        // TagIndex 9 and holds Odes and Atlas, the two books the Favorites section is expected to
        // show.
        catalog.Shelves.Add(new Shelf { Name = "Classics", Books = { "/b/war.pdf", "/b/odes.pdf", "/b/chess.pdf" } });
        catalog.Shelves.Add(new Shelf { Name = "Best", TagIndex = 9, Books = { "/b/odes.pdf", "/b/atlas.pdf" } });
        return catalog;
    }

    /// <summary>
    /// Reads the titles of the cards now in the books panel, in on-screen order. Each card's Tag
    /// holds its file path, and the title is looked up in the live catalog.
    /// </summary>
    private static string[] Shown(Harness harness) {
        return harness.Get<FlowLayoutPanel>("books").Controls.OfType<BookCardPanel>().Select(card => harness.Live.TitleOf((string)card.Tag)).ToArray();
    }

    private static void Mouse(Control control, string name, Point location) {
        Harness.Call(control, name, new MouseEventArgs(MouseButtons.Left, 1, location.X, location.Y, 0));
    }

    /// <summary>
    /// Builds a Windows key-down message (0x100) for the Delete key aimed at the target's handle.
    /// It passes the message straight to the form's PreFilterMessage and returns whether the form
    /// handled it. Reading target.Handle creates the handle if the control has none yet.
    /// </summary>
    private static bool Delete(Harness harness, Control target) {
        Message key = Message.Create(target.Handle, 0x100, (IntPtr)Keys.Delete, IntPtr.Zero);
        return harness.Form.PreFilterMessage(ref key);
    }

    [Fact]
    public void BooksShowAsCardsOrRowsFilterScaleAndSelectByDragging() {
        using (Harness harness = new Harness(FourBooks())) {
            // Navigation button 1 opens the Books section.
            harness.Get<Button[]>("navigation")[1].PerformClick();
            FlowLayoutPanel books = harness.Get<FlowLayoutPanel>("books");
            Assert.Equal(new[] { "Chess Openings", "War and Peace", "Odes", "Atlas" }, Shown(harness));
            // The first card's size is kept here to check the card-size setting further down.
            Size card = books.Controls[0].Size;

            // A drag from near the panel's top-left corner to a point just inside the second
            // card's left edge must select the first two cards only.
            Mouse(books, "OnMouseDown", new Point(2, 2));
            Mouse(books, "OnMouseMove", new Point(books.Controls[1].Left + 5, 40));
            Mouse(books, "OnMouseUp", new Point(books.Controls[1].Left + 5, 40));
            Assert.Equal(new[] { true, true, false, false }, books.Controls.OfType<BookCardPanel>().Select(item => item.Selected));

            // View button 1 switches to rows. The choice is saved to the file at once and the row
            // header appears, and each row's labels read title, author, genre in that order.
            harness.Get<Button[]>("viewButtons")[1].PerformClick();
            Assert.True(harness.Saved.BooksViewAsList);
            Assert.True(harness.Get<Panel>("rowHeader").Visible);
            Assert.Equal(new[] { "War and Peace", "Tolstoy", "Novel" }, books.Controls.OfType<BookCardPanel>().Single(row => row.Controls[0].Text.StartsWith("War"))
                .Controls.Cast<Control>().Select(label => label.Text));

            // "poe" matches only the genre Poetry, so search covers genres and ignores case. The
            // cue label hides while the box has text.
            harness.Get<TextBox>("search").Text = "poe";
            Assert.Equal(new[] { "Odes" }, Shown(harness));
            Assert.False(harness.Get<Label>("searchCue").Visible);
            harness.Get<TextBox>("search").Text = "";

            // Back in cards, settings size index 3 scales each card by 1.3 with rounding. For
            // example, a width of 150 becomes 195 and a height of 211 becomes 274.
            harness.Get<Button[]>("viewButtons")[0].PerformClick();
            WindowTests.SaveSettings(harness, 0, 3, 0);
            Assert.Equal(new Size((int)Math.Round(card.Width * 1.3), (int)Math.Round(card.Height * 1.3)), books.Controls[0].Size);

            // Navigation button 3 lists only books on shelves with TagIndex 9, here Best's Odes
            // and Atlas, in the default order.
            harness.Get<Button[]>("navigation")[3].PerformClick();
            Assert.Equal(new[] { "Odes", "Atlas" }, Shown(harness));
        }
    }

    [Fact]
    public void SortOrdersAndSearchFields() {
        using (Harness harness = new Harness(FourBooks())) {
            harness.Get<Button[]>("navigation")[1].PerformClick();
            // Row 2 puts the authors Euwe, Keats and Tolstoy in order with the authorless Atlas
            // last. Rows 1 and 3 are identical, as are rows 4 and 5, so those options cannot be
            // told apart with this data.
            string[][] orders = {
                new[] { "Chess Openings", "War and Peace", "Odes", "Atlas" },
                new[] { "Atlas", "Chess Openings", "Odes", "War and Peace" },
                new[] { "Chess Openings", "Odes", "War and Peace", "Atlas" },
                new[] { "Atlas", "Chess Openings", "Odes", "War and Peace" },
                new[] { "War and Peace", "Odes", "Chess Openings", "Atlas" },
                new[] { "War and Peace", "Odes", "Chess Openings", "Atlas" },
                new[] { "Chess Openings", "War and Peace", "Odes", "Atlas" } };
            ContextMenuStrip menu = harness.Get<ContextMenuStrip>("sortMenu");
            for (int option = 0; option < orders.Length; option++) {
                // The filter button opens the sort menu before each choice. Pump lets the
                // reordering finish before the cards are read.
                harness.Click("filterButton");
                menu.Items[option].PerformClick();
                Harness.Pump();
                Assert.Equal(orders[option], Shown(harness));
                // The chosen item's text must end the filter button's caption.
                Assert.EndsWith(menu.Items[option].Text, harness.Get<Button>("filterButton").Text);
            }
            // Each query must match exactly one book: "keats" by author, "GAMES" by genre
            // regardless of case, and "war a" only within War and Peace.
            foreach (string query in new[] { "keats", "GAMES", "war a" }) {
                harness.Get<TextBox>("search").Text = query;
                Assert.Single(Shown(harness));
            }
        }
    }

    /// <summary>
    /// With a shelf open, Delete removes the selected books from that shelf only. In Books it
    /// removes them from the library and from every shelf. On a shelf tile it asks to delete the
    /// whole shelf.
    /// </summary>
    [Fact]
    public void DeleteKeyRemovesTheSelectionFromTheOpenShelfOrTheLibrary() {
        BookCatalog catalog = FourBooks();
        catalog.ShelvesViewAsList = true;
        using (Harness harness = new Harness(catalog)) {
            FlowLayoutPanel books = harness.Get<FlowLayoutPanel>("books");
            harness.Get<Button[]>("navigation")[2].PerformClick();
            harness.Get<ShelfList>("list").SelectedIndex = 0;
            // Nothing is selected yet, so the key is not consumed.
            Assert.False(Delete(harness, books));
            harness.Click("selectAll");
            // With every card selected, a Delete aimed at the search box is left to the box, so it
            // still works for text editing.
            Assert.False(Delete(harness, harness.Get<TextBox>("search")));
            // The first card in Classics is chess, first in the manual order. Deselecting it
            // leaves war and odes selected, hence the count 2 in the prompt. After Yes, only chess
            // stays on the shelf, while the library keeps all four books.
            books.Controls.OfType<BookCardPanel>().First().Selected = false;
            using (Dialogs dialogs = new Dialogs(Dialogs.Yes)) {
                Assert.True(Delete(harness, books));
                Assert.Equal("Убрать выбранные книги (2) с полки?", dialogs.Seen.Single());
            }
            Assert.Equal(new[] { "/b/chess.pdf" }, harness.Saved.Shelves[0].Books);
            Assert.Equal(4, harness.Saved.LibraryBooks.Count);

            harness.Get<Button[]>("navigation")[1].PerformClick();
            // In Books the first card is again chess. Deleting it here removes it from the library
            // and also empties Classics.
            books.Controls.OfType<BookCardPanel>().First().Selected = true;
            using (new Dialogs(Dialogs.Yes)) Assert.True(Delete(harness, books));
            Assert.DoesNotContain("/b/chess.pdf", harness.Saved.LibraryBooks);
            Assert.Empty(harness.Saved.Shelves[0].Books);

            harness.Get<Button[]>("navigation")[2].PerformClick();
            // View button 0 shows the Shelves section as tiles in the homeShelves panel. Pressing
            // the first tile selects Classics, and answering No keeps it, so only the prompt text
            // is checked.
            harness.Get<Button[]>("viewButtons")[0].PerformClick();
            HomeEntry tile = harness.Get<FlowLayoutPanel>("homeShelves").Controls.OfType<HomeEntry>().First();
            Mouse(tile, "OnMouseDown", Point.Empty);
            using (Dialogs dialogs = new Dialogs(Dialogs.No)) {
                Assert.True(Delete(harness, tile));
                Assert.Equal("Удалить полку «Classics»? Книги останутся в библиотеке.", dialogs.Seen.Single());
            }
        }
    }
}
