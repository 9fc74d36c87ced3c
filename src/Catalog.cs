using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

/// <summary>
/// The whole catalog as it is stored in shelves.xml.
/// </summary>
public class BookCatalog {
    public List<Shelf> Shelves = new List<Shelf>();
    public List<string> ManualBookOrder = new List<string>();
    public List<string> LibraryBooks = new List<string>();
    public List<HomeBook> HomeBooks = new List<HomeBook>();
    public List<BookDetails> BookInformation = new List<BookDetails>();
    public bool English, Dark;
    public int ThemeIndex;
    public int CardScale = 100;
    public bool BooksViewAsList, ShelvesViewAsList, FavoritesViewAsList;
    public List<StoredPdf> StoredBooks = new List<StoredPdf>();
    public List<BookAuthor> Authors = new List<BookAuthor>();
    public List<BookTitle> Titles = new List<BookTitle>();
    public List<CustomCover> CustomCovers = new List<CustomCover>();

    public string TitleOf(string file) {
        BookTitle stored = Titles.FirstOrDefault(title => Same(title.FilePath, file));
        return stored != null && !string.IsNullOrWhiteSpace(stored.Title) ? stored.Title : Path.GetFileNameWithoutExtension(file);
    }
    public void SetTitle(string file, string title) {
        // The record is replaced, not edited, because a snapshot for rollback may share it.
        Titles.RemoveAll(item => Same(item.FilePath, file));
        Titles.Add(new BookTitle { FilePath = file, Title = title });
    }
    /// <summary>
    /// Points every list that holds the old path at the new one; a path already listed is not
    /// listed twice.
    /// </summary>
    public void UpdatePath(string oldPath, string newPath) { Rewrite(file => Same(file, oldPath) ? newPath : file); }
    /// <summary>
    /// Takes the files out of every list of the catalog; the files themselves stay on disk.
    /// </summary>
    public void Remove(ICollection<string> files) { Rewrite(file => files.Contains(file, StringComparer.OrdinalIgnoreCase) ? null : file); }

    private void Rewrite(Func<string, string> map) {
        foreach (Shelf shelf in Shelves) shelf.Books = Map(shelf.Books, map);
        LibraryBooks = Map(LibraryBooks, map);
        ManualBookOrder = Map(ManualBookOrder, map);
        HomeBooks = Map(HomeBooks, map); BookInformation = Map(BookInformation, map);
        StoredBooks = Map(StoredBooks, map); Authors = Map(Authors, map);
        Titles = Map(Titles, map); CustomCovers = Map(CustomCovers, map);
    }
    private static List<string> Map(List<string> files, Func<string, string> map) {
        return files.Select(map).Where(file => file != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
    private static List<T> Map<T>(List<T> records, Func<string, string> map) where T : BookRecord {
        return records.Select(record => (T)record.With(map(record.FilePath))).Where(record => record.FilePath != null).GroupBy(record => record.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()).ToList();
    }
    internal static bool Same(string first, string second) { return string.Equals(first, second, StringComparison.OrdinalIgnoreCase); }
}

public class Shelf {
    public string Name = "", Description = "", CustomTag;
    public int ColorIndex, MarkerIndex, TagIndex, HomeSlot, ShelvesSlot;
    public bool ShowOnHome, CompactOnHome, CompactInShelves;
    public List<string> Books = new List<string>();
}

/// <summary>
/// A record that belongs to one book file.
/// </summary>
public abstract class BookRecord {
    public string FilePath;
    /// <summary>
    /// A copy under another path, so a snapshot that shares this record keeps the old one.
    /// </summary>
    internal BookRecord With(string file) {
        if (file == FilePath) return this;
        BookRecord copy = (BookRecord)MemberwiseClone(); copy.FilePath = file; return copy;
    }
}
public class HomeBook : BookRecord { public int Slot; }
public class BookTitle : BookRecord { public string Title; }
public class BookAuthor : BookRecord { public string Author; }
public class BookDetails : BookRecord { public string Genre; }
public class StoredPdf : BookRecord { public string Original; }
public class CustomCover : BookRecord { public string Image; }

internal static class Catalog {
    private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(BookCatalog));

    /// <summary>
    /// A missing file gives a new empty catalog; a file that can't be read throws.
    /// </summary>
    public static BookCatalog Load(string path) {
        if (!File.Exists(path)) return new BookCatalog();
        using (FileStream stream = File.OpenRead(path)) return (BookCatalog)Serializer.Deserialize(stream);
    }
    /// <summary>
    /// The catalog is serialised in memory first, so a failed serialisation leaves the file as it was.
    /// </summary>
    public static void Save(string path, BookCatalog catalog) {
        using (MemoryStream buffer = new MemoryStream()) {
            Serializer.Serialize(buffer, catalog);
            File.WriteAllBytes(path, buffer.ToArray());
        }
    }
}

internal static class LibraryLocations {
    public static string DataDirectory {
        get {
            return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "Bookshelf")).FullName;
        }
    }
    public static Mutex OpenSharedMutex(out bool first) { return new Mutex(true, "Bookshelf.Library", out first); }
}
