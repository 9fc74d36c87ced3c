/*
 * Checks BookCatalog and its saved file without opening the window. It covers a save-then-load
 * round trip of every kind of field, renaming and removing a path across all lists, and how
 * ShelfStyle turns tag text into a preset index or a custom tag. Everywhere puts one file path
 * into each per-book list and a shelf, so a single call can be seen reaching all of them.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The catalog's rules and the shelf tag rules.
/// </summary>
public class CatalogTests {
    private static BookCatalog Everywhere(string file) {
        // Every per-book list and the shelf hold the same file, and the settings take values other
        // than their defaults. A field dropped on save or load therefore shows up as a mismatch.
        BookCatalog catalog = new BookCatalog {
            LibraryBooks = { file, "/b/other.pdf" }, ManualBookOrder = { file }, HomeBooks = { new HomeBook { FilePath = file, Slot = 4 } },
            Titles = { new BookTitle { FilePath = file, Title = "Atlas" } }, Authors = { new BookAuthor { FilePath = file, Author = "Mercator" } },
            BookInformation = { new BookDetails { FilePath = file, Genre = "Maps" } }, StoredBooks = { new StoredPdf { FilePath = file, Original = "/o.pdf" } },
            CustomCovers = { new CustomCover { FilePath = file, Image = "/c.png" } }, English = true, ThemeIndex = 1, CardScale = 115, FavoritesViewAsList = true };
        catalog.Shelves.Add(new Shelf { Name = "Maps", CustomTag = "Old", ColorIndex = 5, HomeSlot = 2, CompactInShelves = true, Books = { file } });
        return catalog;
    }

    [Fact]
    public void CatalogRoundTripsThroughItsFileAndAMissingFileIsEmpty() {
        string path = Path.GetTempFileName();
        try {
            Catalog.Save(path, Everywhere("/b/a.pdf"));
            BookCatalog loaded = Catalog.Load(path);
            // The expected values are compared as one array in a fixed order, so an added field
            // needs an entry in both arrays at the same position.
            Assert.Equal(new object[] { true, 1, 115, true, "Old", 5, 2, true, "Atlas", "Mercator", "Maps", "/o.pdf", "/c.png", 4 },
                new object[] { loaded.English, loaded.ThemeIndex, loaded.CardScale, loaded.FavoritesViewAsList, loaded.Shelves[0].CustomTag,
                    loaded.Shelves[0].ColorIndex, loaded.Shelves[0].HomeSlot, loaded.Shelves[0].CompactInShelves, loaded.Titles[0].Title,
                    loaded.Authors[0].Author, loaded.BookInformation[0].Genre, loaded.StoredBooks[0].Original, loaded.CustomCovers[0].Image, loaded.HomeBooks[0].Slot });
            // Loading after the file is gone yields an empty catalog with the default CardScale of
            // 100 rather than an error.
            File.Delete(path);
            BookCatalog empty = Catalog.Load(path);
            Assert.Empty(empty.Shelves);
            Assert.Equal(100, empty.CardScale);
        } finally { File.Delete(path); }
    }

    [Fact]
    public void UpdatePathReachesEveryListAndTitleFallsBackToTheFileName() {
        BookCatalog catalog = Everywhere("/b/a.pdf");
        // The old path is given in different letter case and still matches every record.
        catalog.UpdatePath("/B/A.pdf", "/n/moved.pdf");
        BookRecord[] records = { catalog.HomeBooks[0], catalog.Titles[0], catalog.Authors[0], catalog.BookInformation[0], catalog.StoredBooks[0], catalog.CustomCovers[0] };
        Assert.All(records, record => Assert.Equal("/n/moved.pdf", record.FilePath));
        Assert.Equal(new[] { "/n/moved.pdf", "/b/other.pdf" }, catalog.LibraryBooks);
        Assert.Equal(new[] { "/n/moved.pdf" }, catalog.Shelves[0].Books.Concat(catalog.ManualBookOrder).Distinct());
        Assert.Equal("Atlas", catalog.TitleOf("/n/moved.pdf"));
        // Without a stored title, TitleOf gives the file name without its extension.
        Assert.Equal("other", catalog.TitleOf("/b/other.pdf"));

        // Renaming onto a path already in the library leaves one entry, not a duplicate.
        catalog.UpdatePath("/b/other.pdf", "/n/moved.pdf");
        Assert.Equal(new[] { "/n/moved.pdf" }, catalog.LibraryBooks);
        // Remove clears the path from the library, the shelf's books and the per-book records.
        catalog.Remove(new[] { "/n/moved.pdf" });
        Assert.Empty(catalog.LibraryBooks.Concat(catalog.Shelves[0].Books).Concat(catalog.Titles.Select(title => title.FilePath)));
    }

    [Fact]
    public void TagsAcceptPresetsInEitherLanguageAndOlderShelvesShowTheirMarker() {
        Shelf shelf = new Shelf();
        // Text is trimmed and compared without case against the presets, " exams " giving index 3
        // and a Russian label when English is false. A Russian preset is still accepted with
        // English true. Other text becomes CustomTag with index 0. An empty tag shows nothing
        // unless MarkerIndex is set.
        ShelfStyle.ApplyTag(shelf, " exams ", false);
        Assert.Equal(3, shelf.TagIndex); Assert.Null(shelf.CustomTag);
        Assert.Equal("Экзамены", ShelfStyle.TagFor(shelf, false));
        ShelfStyle.ApplyTag(shelf, "Избранное", true);
        Assert.Equal(9, shelf.TagIndex);
        ShelfStyle.ApplyTag(shelf, "Maps", true);
        Assert.Equal(new object[] { 0, "Maps", "Maps" }, new object[] { shelf.TagIndex, shelf.CustomTag, ShelfStyle.TagFor(shelf, false) });
        ShelfStyle.ApplyTag(shelf, "", true);
        Assert.Equal("", ShelfStyle.TagFor(shelf, true));
        shelf.MarkerIndex = 2;
        Assert.Equal("◆", ShelfStyle.TagFor(shelf, true));
    }
}
