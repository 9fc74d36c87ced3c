/*
 * Builds and runs the main library window: a left sidebar with five navigation buttons, a toolbar
 * for the current section, a search and sort bar, and a content area. The content area shows
 * either shelf and book tiles or book cards and rows. The fields viewSection, shelfOpen and
 * addingBooks decide which of these RenderBooks shows, and most handlers change one of them and
 * then call it. Changes to the catalog go through Commit, together with the selected index of the
 * shelf list. Book and tile selections are kept by file path or shelf, so they survive each
 * rebuild of the controls. Dragging a tile onto another swaps their slots, and dragging book cards
 * onto the side drop list moves them to a shelf.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class Bookshelf : Form, IMessageFilter {
    /// <summary>
    /// Percent sizes for cards. Scale looks up catalog.CardScale here, and a value missing from the
    /// table gives index -1, which means 100%. For example, 115 gives index 2 and a cardScale of
    /// 1.15.
    /// </summary>
    private static readonly int[] CardScales = { 85, 100, 115, 130 };
    /// <summary>
    /// Shelves whose TagIndex is 9 together make up section 3. A wide tile is 2 × 260 + 12 = 532
    /// px, so it spans exactly two narrow tiles and the gap between them.
    /// </summary>
    private const int FavoritesTag = 9, TileWidth = 260, TileHeight = 160, TileGap = 12;
    private readonly string path;
    private BookCatalog catalog;
    private AppPalette palette;
    /// <summary>
    /// viewSection indexes the navigation buttons. Section 0 shows Home tiles, 1 the library's book
    /// list, 2 the shelves, and 3 the books of the tagged shelves; button 4 opens settings and
    /// never becomes viewSection. sortIndex picks a case in ShownBooks.
    /// </summary>
    private int viewSection, sortIndex;
    /// <summary>
    /// shelfOpen shows a shelf's books in tile mode. addingBooks lists library books that are not
    /// yet on the current shelf so they can be picked. refreshingShelves mutes the search and list
    /// handlers while the code changes those controls itself. storingBooks blocks a second
    /// StoreShelfBooks run, and deleteDialogOpen is true while Ask's message box is up.
    /// </summary>
    private bool shelfOpen, addingBooks, creatingShelf, refreshingShelves, storingBooks, deleteDialogOpen;
    private string[] sortOptions;
    private float cardScale = 1f;
    private Font bookCardFont;
    private readonly Font tileFont = UiFont(10, FontStyle.Bold);
    /// <summary>
    /// Holds one band of the wooden shelf background. It is rebuilt when the books panel width
    /// changes, and Scale drops it because the plank height depends on cardScale.
    /// </summary>
    private Bitmap shelfRowBitmap;
    /// <summary>
    /// Selected books are kept by path, ignoring case, rather than as controls. RenderCards can
    /// then mark the new cards after every rebuild.
    /// </summary>
    private readonly HashSet<string> selectedBooks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds tile controls. RenderTiles maps this list onto the freshly built tiles by their shelf
    /// or file.
    /// </summary>
    private readonly List<HomeEntry> selectedHomeEntries = new List<HomeEntry>();
    /// <summary>
    /// Cover per book path, ignoring case. A null value records a file with no cover, so a failed
    /// load is not tried again.
    /// </summary>
    private readonly Dictionary<string, Image> covers = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only while a book drag is running. The drop list accepts a drag only when this is set.
    /// </summary>
    private BookCardPanel dragPreview;
    /// <summary>
    /// movingTile is the tile being dragged. dropTile is the tile under the cursor, which PaintTile
    /// draws highlighted.
    /// </summary>
    private HomeEntry movingTile, dropTile;
    private string[] draggedBooks = new string[0];
    /// <summary>
    /// The card last pressed, so the card menu's Edit title acts on the card that was clicked.
    /// </summary>
    private string menuBook;
    /// <summary>
    /// pressed is in the client coordinates of the pressed tile or card and is used by Moved.
    /// frameStart is in screen coordinates and is used for the selection frame.
    /// </summary>
    private Point pressed, frameStart;
    private BookSelectionFrame selectionFrame;
    private Viewer pdfViewer;
    private Control focusBeforePdf;
    /// <summary>
    /// Filled with the installer that was picked under settings, just before the window closes.
    /// </summary>
    private ProcessStartInfo pendingUpdate;

    private readonly Panel titleBar, libraryContent, libraryPage, mainLayout, settingsPage, rowHeader, dropPanel, searchBox;
    private readonly FlowLayoutPanel homeShelves, books, sectionBar, booksBar;
    private readonly ShelfList list, dropShelfList;
    /// <summary>
    /// Buttons 0 to 3 switch sections and button 4 opens settings.
    /// </summary>
    private readonly Button[] navigation = new Button[5], viewButtons = new Button[2];
    private readonly Button homeAddBook, homeAddShelf, homeSelectAll, homeRemoveSelected, createShelf, storeShelfBooks,
        backToShelfTiles, rename, remove, addToOpenShelf, confirmShelfBooks, filterButton, selectAll;
    private readonly TextBox search;
    private readonly Label searchCue, dropShelfCaption;
    private readonly ContextMenuStrip shelfMenu = new ContextMenuStrip(), cardMenu = new ContextMenuStrip(),
        homeShelfMenu = new ContextMenuStrip(), sortMenu = new ContextMenuStrip();

    public Bookshelf(string path) {
        this.path = path;
        // Everything below reads the loaded catalog, so it must be loaded first: theme, card
        // scale, language and shelves.
        catalog = Catalog.Load(path);
        // The stored theme index goes through AppPalette.Resolve before it indexes Options.
        palette = AppPalette.Options[AppPalette.Resolve(catalog.ThemeIndex)];
        // Runs before any card is built, because bookCardFont and cardScale come from it.
        Scale(Array.IndexOf(CardScales, catalog.CardScale));
        // With auto-scaling off, the pixel sizes set in this constructor are used exactly as
        // written.
        AutoScaleMode = AutoScaleMode.None; Font = UiFont(9); BackColor = Paper; ForeColor = Ink;
        ClientSize = new Size(1200, 760); MinimumSize = new Size(900, 560); StartPosition = FormStartPosition.CenterScreen;

        titleBar = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = palette.TitleBar };
        Label caption = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0),
            Font = UiFont(10.5f, FontStyle.Bold), ForeColor = palette.Classic ? Color.White : palette.TitleInk };
        titleBar.Controls.Add(caption);
        // The title bar caption follows the form's Text.
        TextChanged += (sender, args) => caption.Text = Text;
        Panel sidebar = new Panel { Dock = DockStyle.Left, Width = 200, BackColor = SidebarColor };
        for (int index = 0; index < navigation.Length; index++) {
            // The loop variable is copied into a local so that each button's lambda captures its
            // own section number.
            int section = index;
            navigation[index] = ToolButton("", () => Navigate(section));
            navigation[index].AutoSize = false;
            // Buttons are 48 px apart, and the settings button gets 24 px more. Index 3 sits at y
            // = 162 and index 4 at y = 234.
            navigation[index].SetBounds(12, 18 + index * 48 + (index == 4 ? 24 : 0), 176, 40);
            navigation[index].TextAlign = ContentAlignment.MiddleLeft;
            navigation[index].FlatAppearance.BorderSize = 0;
            navigation[index].BackColor = SidebarColor;
        }
        sidebar.Controls.AddRange(navigation);

        homeAddBook = ToolButton("", AddBookToHome);
        homeAddShelf = ToolButton("", ShowHomeShelfMenu);
        homeSelectAll = ToolButton("", () => { selectedHomeEntries.Clear(); selectedHomeEntries.AddRange(homeShelves.Controls.OfType<HomeEntry>()); homeShelves.Invalidate(true); });
        homeRemoveSelected = ToolButton("", RemoveSelectedFromHome);
        createShelf = ToolButton("", CreateShelf);
        // Back first leaves adding mode and only otherwise closes the open shelf. From adding mode
        // inside an open shelf, it returns to that shelf.
        backToShelfTiles = ToolButton("", () => { if (addingBooks) addingBooks = false; else shelfOpen = false; selectedBooks.Clear(); RenderBooks(); });
        rename = ToolButton("", RenameShelf);
        remove = ToolButton("", DeleteShelf);
        addToOpenShelf = ToolButton("", () => { addingBooks = true; selectedBooks.Clear(); RenderBooks(); });
        storeShelfBooks = ToolButton("", StoreShelfBooks);
        confirmShelfBooks = ToolButton("", AddSelectedToShelf);
        confirmShelfBooks.BackColor = Accent; confirmShelfBooks.ForeColor = Color.White; ((ReferenceButton)confirmShelfBooks).Palette = palette;
        for (int index = 0; index < viewButtons.Length; index++) {
            bool asList = index == 1;
            viewButtons[index] = ToolButton(asList ? "☰" : "▦", () => SetViewAsList(asList));
            viewButtons[index].AutoSize = false; viewButtons[index].Size = new Size(40, 32);
        }
        sectionBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(14, 10, 14, 0), WrapContents = false };
        // Every toolbar button lives in one flow panel. RenderBooks hides the ones that do not
        // belong to the current view.
        sectionBar.Controls.AddRange(new Control[] { backToShelfTiles, homeAddBook, homeAddShelf, homeSelectAll, homeRemoveSelected,
            createShelf, rename, remove, addToOpenShelf, storeShelfBooks, confirmShelfBooks, viewButtons[0], viewButtons[1] });

        search = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = palette.Input, ForeColor = Ink };
        // A label laid over the text box serves as its placeholder. It hides once the box has
        // text, and clicking it focuses the box.
        searchCue = new Label { Left = 4, Top = 4, Width = 270, Height = 20, ForeColor = palette.Muted, BackColor = palette.Input, Cursor = Cursors.IBeam };
        searchCue.Click += (sender, args) => search.Focus();
        // When SwitchSection clears the search, refreshingShelves is set, so no render happens
        // here; SwitchSection renders once itself.
        search.TextChanged += (sender, args) => { searchCue.Visible = search.TextLength == 0; if (!refreshingShelves) RenderBooks(); };
        searchBox = new Panel { Width = 300, Height = 28, Margin = new Padding(0, 2, 10, 0) };
        searchBox.Controls.Add(searchCue); searchBox.Controls.Add(search); searchCue.BringToFront();
        filterButton = ToolButton("", () => sortMenu.Show(filterButton, new Point(0, filterButton.Height)));
        // The sort menu is rebuilt on each opening, so its texts follow sortOptions and the check
        // mark follows sortIndex.
        sortMenu.Opening += (sender, args) => {
            sortMenu.Items.Clear();
            for (int index = 0; index < sortOptions.Length; index++) {
                int option = index;
                ToolStripMenuItem item = new ToolStripMenuItem(sortOptions[index], null, (s, e) => { sortIndex = option; UpdateSortText(); RenderBooks(); });
                item.Checked = index == sortIndex;
                sortMenu.Items.Add(item);
            }
            palette.StyleMenu(sortMenu);
        };
        // Adds every shown card to the selection and keeps any earlier selected paths.
        selectAll = ToolButton("☑", () => { foreach (BookCardPanel card in Cards()) selectedBooks.Add((string)card.Tag); ShowSelection(); });
        selectAll.AutoSize = false; selectAll.Size = new Size(40, 32);
        booksBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(14, 4, 14, 0), WrapContents = false };
        booksBar.Controls.AddRange(new Control[] { searchBox, filterButton, selectAll });

        homeShelves = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16, 8, 8, 8) };
        // A press on the empty Home area clears the tile selection. Tiles handle their own presses
        // in PressTile.
        homeShelves.MouseDown += (sender, args) => { selectedHomeEntries.Clear(); homeShelves.Invalidate(true); };
        books = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18, 0, 8, 0) };
        // The shelf background depends on the scroll offset and the width, so the panel repaints
        // on scroll, wheel and resize.
        books.Paint += PaintShelfRows;
        books.Scroll += (sender, args) => books.Invalidate();
        books.MouseWheel += (sender, args) => books.Invalidate();
        books.Resize += (sender, args) => books.Invalidate();
        // A press on the empty area starts frame selection. MoveFrame extends it while the left
        // button is held.
        books.MouseDown += (sender, args) => StartFrame(books.PointToScreen(args.Location));
        books.MouseMove += (sender, args) => { if (args.Button == MouseButtons.Left) MoveFrame(books.PointToScreen(args.Location)); };
        // Releasing the button hides the frame, and the selected books stay selected.
        books.MouseUp += (sender, args) => { if (selectionFrame != null) selectionFrame.Hide(); };
        rowHeader = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = palette.Footer };
        rowHeader.Paint += PaintRowHeader;
        list = new ShelfList { Dock = DockStyle.Left, Width = 320, BorderStyle = BorderStyle.None, BackColor = Paper, ContextMenuStrip = shelfMenu };
        list.SelectedIndexChanged += (sender, args) => {
            // Rerenders only in the Shelves section's list mode. Elsewhere, PressTile and OpenTile
            // set the selection from code, and a render here would rebuild the tiles while they
            // are being pressed.
            if (refreshingShelves || viewSection != 2 || !catalog.ShelvesViewAsList) return;
            addingBooks = false; selectedBooks.Clear(); RenderBooks();
        };
        // A right-click also selects the row under the cursor, so the shelf menu acts on that
        // shelf.
        list.MouseDown += (sender, args) => { int index = list.IndexFromPoint(args.Location); if (index >= 0) list.SelectedIndex = index; };
        shelfMenu.Opening += (sender, args) => {
            shelfMenu.Items.Clear();
            // With no shelf selected, the menu does not open at all.
            if (Current == null) { args.Cancel = true; return; }
            shelfMenu.Items.Add(T("Настройки полки", "Shelf settings"), null, (s, e) => RenameShelf());
            shelfMenu.Items.Add(Current.ShowOnHome ? T("Убрать с главной", "Remove from Home") : T("Показывать на главной", "Show on Home"),
                null, (s, e) => ToggleShelfOnHome());
            shelfMenu.Items.Add(T("Удалить полку", "Delete shelf"), null, (s, e) => DeleteShelf());
            palette.StyleMenu(shelfMenu);
        };
        cardMenu.Opening += (sender, args) => {
            cardMenu.Items.Clear();
            // The file is captured when the menu opens, so a later press on another card does not
            // change what Edit title renames.
            string file = menuBook;
            cardMenu.Items.Add(T("Изменить название", "Edit title"), null, (s, e) => RenameBook(file));
            // Remove works on the whole selection, not only on the card that was right-clicked.
            cardMenu.Items.Add(T("Убрать", "Remove"), null, (s, e) => DeleteSelection());
            palette.StyleMenu(cardMenu);
        };
        dropShelfCaption = new Label { Dock = DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0), Font = UiFont(10, FontStyle.Bold), ForeColor = Ink };
        dropShelfList = new ShelfList { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = palette.Sidebar, AllowDrop = true };
        dropShelfList.DragOver += (sender, args) => {
            // Only book drags set dragPreview, so tile drags are refused here. The row under the
            // cursor is highlighted.
            args.Effect = dragPreview != null ? DragDropEffects.Move : DragDropEffects.None;
            dropShelfList.HighlightDrop(dropShelfList.IndexFromPoint(dropShelfList.PointToClient(new Point(args.X, args.Y))));
        };
        // Leaving the list removes the drop highlight.
        dropShelfList.DragLeave += (sender, args) => dropShelfList.HighlightDrop(-1);
        dropShelfList.DragDrop += (sender, args) =>
            DropOnShelf(dropShelfList.IndexFromPoint(dropShelfList.PointToClient(new Point(args.X, args.Y))));
        // Hidden until DragBooks shows it for the length of one drag.
        dropPanel = new Panel { Dock = DockStyle.Right, Width = 320, BackColor = palette.Sidebar, Visible = false };
        dropPanel.Controls.Add(dropShelfList); dropPanel.Controls.Add(dropShelfCaption);
        list.Palette = dropShelfList.Palette = palette;
        list.Dark = dropShelfList.Dark = palette.Dark;

        mainLayout = new Panel { Dock = DockStyle.Fill };
        // Docking takes controls from the end of the collection first. So sectionBar docks
        // topmost, booksBar sits below it, dropPanel and list go to the sides, and books and
        // homeShelves fill what remains. Reordering this array changes the layout.
        mainLayout.Controls.AddRange(new Control[] { books, homeShelves, rowHeader, list, dropPanel, booksBar, sectionBar });
        settingsPage = new Panel { Dock = DockStyle.Fill, Visible = false };
        libraryPage = new Panel { Dock = DockStyle.Fill };
        libraryPage.Controls.AddRange(new Control[] { mainLayout, settingsPage });
        libraryContent = new Panel { Dock = DockStyle.Fill };
        libraryContent.Controls.Add(libraryPage);
        // The same docking order puts titleBar at the top and the sidebar at the left, with
        // libraryContent filling the rest.
        Controls.AddRange(new Control[] { libraryContent, sidebar, titleBar });

        ApplyLanguage();
        list.Items.AddRange(shelves.ToArray());
        SwitchSection(0);
        // The message filter lets PreFilterMessage see Delete presses before the focused control
        // does. Dispose removes it again.
        Application.AddMessageFilter(this);
    }

    protected override void Dispose(bool disposing) {
        // The filter is removed on both dispose paths, so the application does not keep a
        // reference to a closed form.
        Application.RemoveMessageFilter(this);
        // Covers are owned by this cache, so they are disposed here. Entries that failed to load
        // are null and are skipped.
        if (disposing) { foreach (Image cover in covers.Values) if (cover != null) cover.Dispose(); covers.Clear(); }
        base.Dispose(disposing);
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Picks the English text when the catalog is set to English, and the Russian text otherwise.
    /// </summary>
    private string T(string russian, string english) { return catalog.English ? english : russian; }
    private Color Paper { get { return palette.Background; } }
    private Color CardPaper { get { return palette.Surface; } }
    private Color Ink { get { return palette.Ink; } }
    private Color Accent { get { return palette.Accent; } }
    private List<Shelf> shelves { get { return catalog.Shelves; } }
    /// <summary>
    /// The shelf selected in the shelf list. The list also works as the selection when it is
    /// hidden, which is how tiles and the drop logic find the current shelf.
    /// </summary>
    private Shelf Current { get { return list.SelectedItem as Shelf; } }
    /// <summary>
    /// Home always shows tiles. The Shelves section shows tiles only in tile mode and while no
    /// shelf is open.
    /// </summary>
    private bool ShowingShelfTiles { get { return viewSection == 0 || viewSection == 2 && !catalog.ShelvesViewAsList && !shelfOpen; } }
    private bool ViewAsList {
        // Each section keeps its own layout flag. Home and the Shelves section both read the
        // shelves flag.
        get { return viewSection == 1 ? catalog.BooksViewAsList : viewSection == 3 ? catalog.FavoritesViewAsList : catalog.ShelvesViewAsList; }
    }

    private Button ToolButton(string text, Action run) {
        Button button = ActionButton(text, false, run);
        button.AutoSize = true; button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button.MinimumSize = new Size(0, 32); button.Padding = new Padding(6, 0, 6, 0); button.Margin = new Padding(0, 0, 8, 0);
        button.FlatAppearance.BorderColor = palette.Border;
        return button;
    }

    /// <summary>
    /// An index of -1 means 100%. The row bitmap is dropped because its plank height is scaled from
    /// cardScale.
    /// </summary>
    private void Scale(int index) {
        cardScale = index < 0 ? 1f : CardScales[index] / 100f;
        bookCardFont = UiFont(8.5f * cardScale);
        if (shelfRowBitmap != null) { shelfRowBitmap.Dispose(); shelfRowBitmap = null; }
    }

    private void Navigate(int section) {
        // Settings opens over the current section without changing viewSection.
        if (section == 4) { OpenSettings(); return; }
        ClosePdfViewer();
        CloseSettingsPage();
        SwitchSection(section);
    }

    private void SwitchSection(int section) {
        // Only a real change of section resets the open shelf, adding mode, both selections and
        // the search. Calling this again for the same section just recolours the buttons and
        // rerenders.
        if (section != viewSection) {
            shelfOpen = addingBooks = false;
            selectedBooks.Clear(); selectedHomeEntries.Clear();
            // refreshingShelves keeps the search handler from rendering in the middle of the
            // switch.
            refreshingShelves = true; search.Clear(); refreshingShelves = false;
        }
        viewSection = section;
        for (int index = 0; index < navigation.Length; index++) {
            navigation[index].BackColor = index == section ? Accent : SidebarColor;
            navigation[index].ForeColor = index == section ? Color.White : Ink;
        }
        RenderBooks();
    }

    private void SetViewAsList(bool asList) {
        Commit(() => {
            // Sections 0 and 2 both write ShelvesViewAsList. The view buttons are hidden on Home,
            // though.
            if (viewSection == 1) catalog.BooksViewAsList = asList;
            else if (viewSection == 3) catalog.FavoritesViewAsList = asList;
            else catalog.ShelvesViewAsList = asList;
        }, list.SelectedIndex);
    }

    private Panel OpenSettingsPage(string title, bool creating) {
        // The title kept in the container's Text tells whether the page is already open. In that
        // case the method returns null, and callers must handle null. A different page is closed
        // first.
        if (settingsPage.Controls.Count > 0) {
            if (settingsPage.Controls[0].Text == title) return null;
            CloseSettingsPage();
        }
        ClosePdfViewer();
        creatingShelf = creating;
        Panel container = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Text = title, BackColor = Paper };
        Panel content = new Panel { Left = 32, Top = 78, Width = 620, Height = 480 };
        container.Controls.Add(new Label { Text = title, Left = 32, Top = 24, AutoSize = true, Font = UiFont(16, FontStyle.Bold), ForeColor = Ink });
        container.Controls.Add(content);
        settingsPage.Controls.Add(container);
        // Creating a shelf leaves the section's button highlighted. Other pages move the highlight
        // to the settings button.
        if (!creating) {
            navigation[viewSection].BackColor = SidebarColor; navigation[viewSection].ForeColor = Ink;
            navigation[4].BackColor = Accent; navigation[4].ForeColor = Color.White;
        }
        mainLayout.Hide();
        settingsPage.Show();
        return content;
    }

    private void AddUpdateButton(Panel panel) {
        Button update = ActionButton(T("Установить обновление…", "Install update…"), false, () => {
            using (OpenFileDialog open = new OpenFileDialog { Title = T("Установщик новой версии", "New version's installer"),
                Filter = T("Все файлы (*.*)|*.*|Программы (*.exe;*.msi)|*.exe;*.msi", "All files (*.*)|*.*|Programs (*.exe;*.msi)|*.exe;*.msi") }) {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                // The chosen installer is kept with its own folder as the working directory, and
                // then the window closes.
                pendingUpdate = new ProcessStartInfo(open.FileName) { WorkingDirectory = Path.GetDirectoryName(open.FileName) };
                Close();
            }
        });
        update.SetBounds(157, 214, 224, 32);
        panel.Controls.Add(update);
    }

    /// <summary>
    /// Shows the current view: tiles of Home or of the Shelves section, or a books view.
    /// </summary>
    private void RenderBooks() {
        // shelfView means one shelf's books are shown in the Shelves section, in list mode or
        // after opening a tile.
        bool tiles = ShowingShelfTiles, shelfView = viewSection == 2 && !tiles && Current != null;
        homeAddBook.Visible = homeAddShelf.Visible = homeSelectAll.Visible = homeRemoveSelected.Visible = viewSection == 0;
        // For example, in the Shelves section in list mode, create is shown unless books are being
        // added. In tile mode it is shown only while the tiles themselves are visible.
        createShelf.Visible = viewSection == 2 && !addingBooks && (tiles || catalog.ShelvesViewAsList);
        backToShelfTiles.Visible = viewSection == 2 && (addingBooks || shelfOpen && !catalog.ShelvesViewAsList);
        rename.Visible = remove.Visible = addToOpenShelf.Visible = storeShelfBooks.Visible = shelfView && !addingBooks;
        confirmShelfBooks.Visible = addingBooks;
        viewButtons[0].Visible = viewButtons[1].Visible = viewSection != 0 && !addingBooks;
        booksBar.Visible = !tiles;
        list.Visible = viewSection == 2 && catalog.ShelvesViewAsList;
        // The column header appears only above books shown as rows.
        rowHeader.Visible = !tiles && ViewAsList;
        homeShelves.Visible = tiles;
        books.Visible = !tiles;
        if (tiles) RenderTiles(); else RenderCards();
    }

    private void RenderTiles() {
        // Remembers the selection by shelf or by file. The cast to object lets ?? combine the two
        // types.
        HashSet<object> chosen = new HashSet<object>(selectedHomeEntries.Select(entry => (object)entry.Shelf ?? entry.File));
        selectedHomeEntries.Clear();
        homeShelves.SuspendLayout();
        while (homeShelves.Controls.Count > 0) homeShelves.Controls[0].Dispose();
        foreach (HomeEntry tile in TileOrder()) {
            // Wide tiles span two normal tiles and the gap between them.
            tile.Size = new Size(tile.Wide ? TileWidth * 2 + TileGap : TileWidth, TileHeight);
            tile.Margin = new Padding(0, 0, TileGap, TileGap);
            tile.AllowDrop = true;
            // Tiles that were selected before the rebuild are selected again.
            if (chosen.Contains((object)tile.Shelf ?? tile.File)) selectedHomeEntries.Add(tile);
            if (tile.Shelf != null) tile.ContextMenuStrip = shelfMenu;
            tile.Paint += (sender, args) => PaintTile(tile, args.Graphics);
            tile.MouseDown += (sender, args) => PressTile(tile, args);
            tile.MouseMove += (sender, args) => DragTile(tile, args);
            tile.DoubleClick += (sender, args) => OpenTile(tile);
            tile.DragOver += (sender, args) => {
                // A drop is allowed only while another tile is being dragged. Book drags and a
                // drop onto the tile itself are refused.
                args.Effect = movingTile != null && movingTile != tile ? DragDropEffects.Move : DragDropEffects.None;
                // Both the old and the new hover tile repaint, so only one tile shows the drop
                // highlight.
                if (dropTile != tile) { HomeEntry old = dropTile; dropTile = tile; if (old != null) old.Invalidate(); tile.Invalidate(); }
            };
            tile.DragLeave += (sender, args) => { dropTile = null; tile.Invalidate(); };
            tile.DragDrop += (sender, args) => { if (movingTile != null && movingTile != tile) SwapTiles(movingTile, tile); };
            homeShelves.Controls.Add(tile);
        }
        homeShelves.ResumeLayout();
    }

    /// <summary>
    /// Home holds the shelves shown on Home and the books placed there, by HomeSlot and Slot; the
    /// Shelves section holds every shelf by ShelvesSlot. Equal slots keep the catalog's order.
    /// </summary>
    private IEnumerable<HomeEntry> TileOrder() {
        if (viewSection != 0)
            return shelves.OrderBy(shelf => shelf.ShelvesSlot).Select(shelf => new HomeEntry { Shelf = shelf, Wide = !shelf.CompactInShelves });
        // A stable OrderBy merges shelves and books by slot. For example, a shelf with slot 0, a
        // book with slot 0 and a shelf with slot 1 give shelf, book, shelf.
        return shelves.Where(shelf => shelf.ShowOnHome).Select(shelf => new { Slot = shelf.HomeSlot, Entry = new HomeEntry { Shelf = shelf, Wide = !shelf.CompactOnHome } })
            .Concat(catalog.HomeBooks.Select(book => new { Slot = book.Slot, Entry = new HomeEntry { File = book.FilePath } }))
            .OrderBy(item => item.Slot).Select(item => item.Entry);
    }

    private void PressTile(HomeEntry tile, MouseEventArgs args) {
        pressed = args.Location;
        // Ctrl toggles a tile only on Home. In the Shelves section, a press always selects just
        // that tile.
        bool add = viewSection == 0 && (ModifierKeys & Keys.Control) != 0;
        if (add && selectedHomeEntries.Contains(tile)) selectedHomeEntries.Remove(tile);
        else {
            if (!add) selectedHomeEntries.Clear();
            selectedHomeEntries.Add(tile);
        }
        homeShelves.Invalidate(true);
        // Selecting the shelf in the list makes it Current, so the shelf menu and the toolbar act
        // on the pressed tile.
        if (tile.Shelf != null) list.SelectedIndex = shelves.IndexOf(tile.Shelf);
    }

    private void DragTile(HomeEntry tile, MouseEventArgs args) {
        // A drag starts only with the left button, when no tile drag is already running, and once
        // the pointer has moved past the system drag size.
        if (args.Button != MouseButtons.Left || movingTile != null || !Moved(args.Location)) return;
        movingTile = tile;
        // DoDragDrop blocks until the drop ends. The finally block then clears the drag state and
        // the highlight, even if the drop throws.
        try { tile.DoDragDrop("tile", DragDropEffects.Move); }
        finally { movingTile = null; dropTile = null; homeShelves.Invalidate(true); }
    }

    private bool Moved(Point location) {
        Size drag = SystemInformation.DragSize;
        // The pointer counts as moved when it leaves the system drag rectangle on either axis.
        // With a 4 × 4 drag size, a 5 px move in X is enough.
        return Math.Abs(location.X - pressed.X) > drag.Width || Math.Abs(location.Y - pressed.Y) > drag.Height;
    }

    private void OpenTile(HomeEntry tile) {
        // A book tile opens its book without a shelf.
        if (tile.Shelf == null) { OpenBook(null, tile.File); return; }
        Shelf shelf = tile.Shelf;
        // SwitchSection resets shelfOpen, so the shelf is selected and opened only after it.
        SwitchSection(2);
        list.SelectedIndex = shelves.IndexOf(shelf);
        shelfOpen = true;
        RenderBooks();
    }

    /// <summary>
    /// The slots are first numbered in the order on screen, so tiles that shared a slot get their
    /// own, and then the two tiles exchange theirs.
    /// </summary>
    private void SwapTiles(HomeEntry moving, HomeEntry target) {
        // The order of controls is the order on screen, as laid out by TileOrder.
        List<HomeEntry> order = homeShelves.Controls.OfType<HomeEntry>().ToList();
        Commit(() => {
            // For example, tiles A, B, C with slots 0, 0, 1 are renumbered to 0, 1, 2. Dropping A
            // onto C then gives A the slot 2 and C the slot 0.
            for (int index = 0; index < order.Count; index++) SetSlot(order[index], index);
            SetSlot(moving, order.IndexOf(target));
            SetSlot(target, order.IndexOf(moving));
        }, list.SelectedIndex);
    }

    private void SetSlot(HomeEntry entry, int slot) {
        // A book entry must be in HomeBooks, because First throws when nothing matches. Shelves
        // get a Home slot or a Shelves slot depending on the section.
        if (entry.Shelf == null) catalog.HomeBooks.First(book => BookCatalog.Same(book.FilePath, entry.File)).Slot = slot;
        else if (viewSection == 0) entry.Shelf.HomeSlot = slot;
        else entry.Shelf.ShelvesSlot = slot;
    }

    private int NextHomeSlot() {
        // Returns one past the highest Home slot, or 0 when Home is empty. For example, slots 0
        // and 3 give 4.
        return shelves.Where(shelf => shelf.ShowOnHome).Select(shelf => shelf.HomeSlot)
            .Concat(catalog.HomeBooks.Select(book => book.Slot)).DefaultIfEmpty(-1).Max() + 1;
    }

    private void PaintTile(HomeEntry tile, Graphics graphics) {
        bool selected = selectedHomeEntries.Contains(tile);
        // Shelf tiles are drawn by the shelf list's own widget painter.
        if (tile.Shelf != null) {
            list.PaintShelfWidget(graphics, tile.ClientRectangle, tile.Shelf, homeShelves.BackColor, tile == dropTile, selected, 1, tile.Wide);
            return;
        }
        graphics.Clear(homeShelves.BackColor);
        Rectangle card = new Rectangle(4, 5, tile.Width - 9, tile.Height - 11);
        using (GraphicsPath body = ShelfStyle.Rounded(card, 11))
        using (SolidBrush fill = new SolidBrush(ShelfStyle.Mix(CardPaper, Accent, tile == dropTile ? .32 : selected ? .18 : .06)))
        using (Pen border = new Pen(selected || tile == dropTile ? Accent : palette.Border, selected ? 2 : 1)) {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.FillPath(fill, body); graphics.DrawPath(border, body);
        }
        Image cover = CoverOf(tile.File);
        int left = 16;
        if (cover != null) {
            // The cover fills the card's height minus 18 and keeps its aspect ratio. A card 149 px
            // high and a 200 × 300 cover give a 131 px high place that is round(131 × 200 / 300) =
            // 87 px wide.
            Rectangle place = new Rectangle(14, 14, (int)Math.Round((card.Height - 18) * cover.Width / (double)cover.Height), card.Height - 18);
            graphics.DrawImage(cover, place);
            // The title starts 12 px right of the cover, or at x = 16 when there is none.
            left = place.Right + 12;
        }
        TextRenderer.DrawText(graphics, catalog.TitleOf(tile.File), tileFont, new Rectangle(left, 14, tile.Width - left - 12, card.Height - 18),
            Ink, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    private void ShowHomeShelfMenu() {
        homeShelfMenu.Items.Clear();
        // Only shelves not yet on Home are offered. Choosing one places it after every current
        // Home entry.
        foreach (Shelf shelf in shelves.Where(item => !item.ShowOnHome)) {
            Shelf chosen = shelf;
            homeShelfMenu.Items.Add(shelf.Name, null, (sender, args) =>
                Commit(() => { chosen.HomeSlot = NextHomeSlot(); chosen.ShowOnHome = true; }, list.SelectedIndex));
        }
        // A disabled item says that nothing is left to add.
        if (homeShelfMenu.Items.Count == 0) homeShelfMenu.Items.Add(T("Все полки уже на главной", "Every shelf is on Home")).Enabled = false;
        palette.StyleMenu(homeShelfMenu);
        homeShelfMenu.Show(homeAddShelf, new Point(0, homeAddShelf.Height));
    }

    private void AddBookToHome() {
        using (OpenFileDialog open = new OpenFileDialog { Multiselect = true, Filter = T("Книги PDF (*.pdf)|*.pdf", "PDF books (*.pdf)|*.pdf") }) {
            if (open.ShowDialog(this) != DialogResult.OK) return;
            string[] files = open.FileNames;
            Commit(() => {
                foreach (string file in files) {
                    // New files also join the library. Files already on Home are not added a
                    // second time.
                    if (!catalog.LibraryBooks.Contains(file, StringComparer.OrdinalIgnoreCase)) catalog.LibraryBooks.Add(file);
                    if (!catalog.HomeBooks.Any(book => BookCatalog.Same(book.FilePath, file)))
                        catalog.HomeBooks.Add(new HomeBook { FilePath = file, Slot = NextHomeSlot() });
                }
            }, list.SelectedIndex);
        }
    }

    private void RemoveSelectedFromHome() {
        // The selection is copied before the dialog, and the count shown in the question comes
        // from this copy.
        HomeEntry[] chosen = selectedHomeEntries.ToArray();
        if (chosen.Length == 0 || !Ask(string.Format(T("Убрать с главной выбранное ({0})? Книги и полки останутся в библиотеке.",
            "Remove the selected items ({0}) from Home? Books and shelves stay in the library."), chosen.Length))) return;
        Commit(() => {
            foreach (HomeEntry entry in chosen) {
                if (entry.Shelf != null) entry.Shelf.ShowOnHome = false;
                else catalog.HomeBooks.RemoveAll(book => BookCatalog.Same(book.FilePath, entry.File));
            }
        }, list.SelectedIndex);
    }

    private void ConfirmRemoval(Shelf shelf, string[] paths, bool fromHome) {
        // The open shelf is read before the dialog, so the removal uses the shelf that was current
        // when it was asked for.
        Shelf open = Current;
        string question = fromHome ? string.Format(T("Убрать полку «{0}» с главной?", "Remove the shelf “{0}” from Home?"), shelf.Name)
            : shelf != null ? string.Format(T("Удалить полку «{0}»? Книги останутся в библиотеке.", "Delete the shelf “{0}”? Its books stay in the library."), shelf.Name)
            : viewSection == 1 ? string.Format(T("Убрать выбранные книги ({0}) из библиотеки? Файлы останутся на диске.",
                "Remove the selected books ({0}) from the library? The files stay on disk."), paths.Length)
            : string.Format(T("Убрать выбранные книги ({0}) с полки?", "Remove the selected books ({0}) from the shelf?"), paths.Length);
        if (!Ask(question)) return;
        Commit(() => {
            // From Home, only the Home flag is cleared. A given shelf is deleted and closed. In
            // section 1, books leave the library. In section 3, the books leave every tagged
            // shelf, and otherwise they leave only the open shelf.
            if (fromHome) shelf.ShowOnHome = false;
            else if (shelf != null) { shelves.Remove(shelf); shelfOpen = false; }
            else if (viewSection == 1) catalog.Remove(paths);
            else foreach (Shelf holder in viewSection == 3 ? shelves.Where(item => item.TagIndex == FavoritesTag) : new[] { open }.Where(item => item != null))
                holder.Books.RemoveAll(file => paths.Contains(file, StringComparer.OrdinalIgnoreCase));
        }, shelf != null && !fromHome ? -1 : list.SelectedIndex);
    }

    private bool Ask(string question) {
        deleteDialogOpen = true;
        // deleteDialogOpen is set only while the box is up. The finally block clears it even if
        // showing the box throws.
        try { return MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
        finally { deleteDialogOpen = false; }
    }

    private void RenameAndCommit(Action change, string file, Func<string> renamedFile, int selected, Action[] after, Action failed) {
        try {
            // A failed save puts the catalog back, so a file already renamed on disk goes back too.
            if (!Commit(change, selected, () => { foreach (Action action in after) if (action != null) action(); }) && renamedFile() != null) File.Move(renamedFile(), file);
        } catch (Exception error) when (error is InvalidOperationException || error is IOException || error is UnauthorizedAccessException) {
            MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (failed != null) failed();
        }
    }

    public bool PreFilterMessage(ref Message message) {
        const int KeyDown = 0x100;
        // 0x100 is WM_KEYDOWN. Only the Delete key is handled here.
        if (message.Msg != KeyDown || (Keys)(int)message.WParam != Keys.Delete) return false;
        Control target = Control.FromHandle(message.HWnd);
        // Delete is ignored in text boxes, in other forms, while a PDF is open and on the settings
        // page.
        if (target == null || target.FindForm() != this || target is TextBoxBase || pdfViewer != null || settingsPage.Visible) return false;
        // Returning true swallows the key press, so it is consumed only when DeleteSelection
        // reports that it handled it.
        return DeleteSelection();
    }

    private void UpdateSortText() { filterButton.Text = "⇅  " + sortOptions[sortIndex]; }

    private List<string> SectionBooks() {
        // Adding mode lists library books that the current shelf does not already hold.
        if (addingBooks) return catalog.LibraryBooks.Where(file => Current != null && !Current.Books.Contains(file, StringComparer.OrdinalIgnoreCase)).ToList();
        // Returns the catalog's own list, not a copy.
        if (viewSection == 1) return catalog.LibraryBooks;
        // The books of all tagged shelves, with each path listed once.
        if (viewSection == 3) return shelves.Where(shelf => shelf.TagIndex == FavoritesTag).SelectMany(shelf => shelf.Books).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Without a selected shelf, the view is empty.
        return Current == null ? new List<string>() : Current.Books;
    }

    private string AuthorOf(string file) {
        BookAuthor author = catalog.Authors.FirstOrDefault(item => BookCatalog.Same(item.FilePath, file));
        return author == null ? "" : author.Author ?? "";
    }

    private string GenreOf(string file) {
        BookDetails details = catalog.BookInformation.FirstOrDefault(item => BookCatalog.Same(item.FilePath, file));
        return details == null ? "" : details.Genre ?? "";
    }

    /// <summary>
    /// The books of the view that match the search in title, author or genre, in the chosen order.
    /// Books without an author or genre come last in those orders.
    /// </summary>
    private List<string> ShownBooks() {
        // An empty query after trimming matches every book.
        string query = search.Text.Trim();
        IEnumerable<string> shown = SectionBooks().Where(file => query.Length == 0 || new[] { catalog.TitleOf(file), AuthorOf(file), GenreOf(file) }
            .Any(value => value.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0));
        StringComparer text = StringComparer.CurrentCultureIgnoreCase;
        // Position of a book in a list, where a book that is missing sorts last.
        Func<List<string>, string, int> place = (files, file) => { int index = files.FindIndex(item => BookCatalog.Same(item, file)); return index < 0 ? int.MaxValue : index; };
        switch (sortIndex) {
            case 1: shown = shown.OrderBy(catalog.TitleOf, text); break;
            // The first key puts books without an author after those with one. Title then breaks
            // ties between equal authors.
            case 2: shown = shown.OrderBy(file => AuthorOf(file).Length == 0).ThenBy(AuthorOf, text).ThenBy(catalog.TitleOf, text); break;
            // Books later in LibraryBooks come first. A book not in it gets -1 and lands last.
            case 3: shown = shown.OrderByDescending(file => catalog.LibraryBooks.FindIndex(item => BookCatalog.Same(item, file))); break;
            case 4: shown = shown.OrderByDescending(catalog.TitleOf, text); break;
            case 5: shown = shown.OrderBy(file => place(catalog.LibraryBooks, file)); break;
            case 6: shown = shown.OrderBy(file => GenreOf(file).Length == 0).ThenBy(GenreOf, text).ThenBy(catalog.TitleOf, text); break;
            // Any other sortIndex, including 0, follows ManualBookOrder.
            default: shown = shown.OrderBy(file => place(catalog.ManualBookOrder, file)); break;
        }
        return shown.ToList();
    }

    private IEnumerable<BookCardPanel> Cards() { return books.Controls.OfType<BookCardPanel>(); }

    private void RenderCards() {
        bool rows = ViewAsList;
        books.SuspendLayout();
        while (books.Controls.Count > 0) books.Controls[0].Dispose();
        books.BackColor = Paper;
        foreach (string file in ShownBooks()) {
            BookCardPanel card = rows ? BookRow(file) : BookCard(file);
            // The new card is marked from the selection kept by path.
            card.SelectionColor = Accent; card.Selected = selectedBooks.Contains(file); card.ContextMenuStrip = cardMenu;
            // The card and each of its labels and pictures get the same handlers, so a click on a
            // child acts like a click on the card.
            foreach (Control part in new Control[] { card }.Concat(card.Controls.Cast<Control>())) {
                part.MouseDown += (sender, args) => PressCard(card, args);
                // Moved measures from the card, because a child's own coordinates would be offset.
                // The drag starts only once and only with the left button held.
                part.MouseMove += (sender, args) => { if (args.Button == MouseButtons.Left && dragPreview == null && Moved(card.PointToClient(Cursor.Position))) DragBooks(card); };
                part.MouseUp += (sender, args) => {
                    // Releasing without Ctrl narrows the selection to this card. A press on an
                    // already selected card keeps the group, so it can still be dragged.
                    if (args.Button == MouseButtons.Left && (ModifierKeys & Keys.Control) == 0) { selectedBooks.Clear(); selectedBooks.Add(file); ShowSelection(); }
                };
                // Only the Shelves section opens the book together with its shelf.
                part.DoubleClick += (sender, args) => OpenBook(viewSection == 2 ? Current : null, file);
            }
            books.Controls.Add(card);
        }
        books.ResumeLayout();
        books.Invalidate();
        rowHeader.Invalidate();
    }

    private BookCardPanel BookCard(string file) {
        BookCardPanel card = new BookCardPanel { Tag = file, Size = new Size(132, 179), Margin = new Padding(0, 0, 12, 13), BackColor = CardPaper, Cursor = Cursors.Hand };
        Image cover = CoverOf(file);
        Label title = new Label { Text = catalog.TitleOf(file), ForeColor = Ink, Font = bookCardFont, AutoEllipsis = true, UseMnemonic = false };
        // Without a cover, the title fills the whole card and is centred.
        if (cover == null) { title.SetBounds(8, 8, 116, 163); title.TextAlign = ContentAlignment.MiddleCenter; }
        else {
            title.SetBounds(6, 148, 120, 28); title.TextAlign = ContentAlignment.TopCenter;
            card.Controls.Add(new PictureBox { Image = cover, SizeMode = PictureBoxSizeMode.Zoom, Left = 8, Top = 8, Width = 116, Height = 136 });
        }
        card.Controls.Add(title);
        ScaleBookCard(card);
        return card;
    }

    /// <summary>
    /// Column starts for a row. For a width of 800 they are 12, 360 and 576.
    /// </summary>
    private static int[] Columns(int width) { return new[] { 12, width * 45 / 100, width * 72 / 100 }; }

    private BookCardPanel BookRow(string file) {
        // Rows span the panel's inner width, and never less than 360 px.
        BookCardPanel row = new BookCardPanel { Tag = file, Height = 34, Width = Math.Max(360, books.ClientSize.Width - books.Padding.Horizontal - 24),
            Margin = new Padding(0, 0, 0, 2), BackColor = CardPaper };
        int[] x = Columns(row.Width);
        string[] texts = { catalog.TitleOf(file), AuthorOf(file), GenreOf(file) };
        for (int index = 0; index < texts.Length; index++)
            row.Controls.Add(new Label { Text = texts[index], Left = x[index], Top = 0, Height = 34, Width = (index < 2 ? x[index + 1] : row.Width) - x[index] - 8,
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false, ForeColor = index == 0 ? Ink : palette.Muted });
        return row;
    }

    private void PaintRowHeader(object sender, PaintEventArgs args) {
        // The header uses the same width formula as BookRow, so its titles line up with the row
        // labels.
        int[] x = Columns(Math.Max(360, books.ClientSize.Width - books.Padding.Horizontal - 24));
        string[] names = { T("Название", "Title"), T("Автор", "Author"), T("Жанр", "Genre") };
        for (int index = 0; index < names.Length; index++)
            TextRenderer.DrawText(args.Graphics, names[index], Font, new Point(books.Padding.Left + x[index], 6), palette.Muted);
    }

    /// <summary>
    /// Draws the wooden shelf rows behind the cover cards, one row each GridRowHeight.
    /// </summary>
    private void PaintShelfRows(object sender, PaintEventArgs args) {
        // The wooden rows are drawn only behind cover cards, never behind list rows.
        if (ViewAsList || books.ClientSize.Width <= 0) return;
        if (shelfRowBitmap == null || shelfRowBitmap.Width != books.ClientSize.Width) {
            if (shelfRowBitmap != null) shelfRowBitmap.Dispose();
            shelfRowBitmap = new Bitmap(books.ClientSize.Width, GridRowHeight);
            // The plank is 13 px at 100% and scales with the cards. At 130% it is round(16.9) = 17
            // px.
            int board = (int)Math.Round(13 * cardScale);
            using (Graphics graphics = Graphics.FromImage(shelfRowBitmap))
            using (SolidBrush back = new SolidBrush(palette.ShelfBack))
            using (SolidBrush plank = new SolidBrush(ShelfStyle.Mix(palette.ShelfBack, Color.FromArgb(176, 124, 84), palette.Classic ? .55 : .35)))
            using (SolidBrush lip = new SolidBrush(ShelfStyle.Mix(palette.ShelfBack, Color.White, .35))) {
                graphics.FillRectangle(back, 0, 0, shelfRowBitmap.Width, shelfRowBitmap.Height);
                // A plank fills the bottom of the band, and a 2 px lighter lip is drawn on its top
                // edge.
                graphics.FillRectangle(plank, 0, shelfRowBitmap.Height - board, shelfRowBitmap.Width, board);
                graphics.FillRectangle(lip, 0, shelfRowBitmap.Height - board, shelfRowBitmap.Width, 2);
            }
        }
        // AutoScrollPosition.Y is zero or negative, so the modulo gives the first band's offset.
        // If rows were 200 px high and the panel was scrolled by 450, the bands would start at
        // -50, 150, 350, and so on.
        for (int top = books.AutoScrollPosition.Y % GridRowHeight; top < books.ClientSize.Height; top += GridRowHeight)
            args.Graphics.DrawImageUnscaled(shelfRowBitmap, 0, top);
    }

    private Image CoverOf(string file) {
        Image cover;
        // A cached null also returns here, so a book with no cover is not rendered again.
        if (covers.TryGetValue(file, out cover)) return cover;
        CustomCover custom = catalog.CustomCovers.FirstOrDefault(item => BookCatalog.Same(item.FilePath, file));
        try {
            // The custom image is read into memory first, so the bitmap does not keep the image
            // file open.
            if (custom != null && File.Exists(custom.Image)) cover = new Bitmap(new MemoryStream(File.ReadAllBytes(custom.Image)));
            else { Bitmap[] pages = Pdf.Render(file, 232, 1); cover = pages == null || pages.Length == 0 ? null : pages[0]; }
        } catch (ArgumentException) { cover = null; } catch (IOException) { cover = null; }
        covers[file] = cover;
        return cover;
    }

    private void PressCard(BookCardPanel card, MouseEventArgs args) {
        string file = (string)card.Tag;
        pressed = card.PointToClient(Cursor.Position);
        menuBook = file;
        // Ctrl with the left button toggles the card. A plain press on an unselected card makes it
        // the only selected one, and a press on a selected card keeps the group.
        if ((ModifierKeys & Keys.Control) != 0 && args.Button == MouseButtons.Left) {
            if (!selectedBooks.Remove(file)) selectedBooks.Add(file);
        } else if (!selectedBooks.Contains(file)) { selectedBooks.Clear(); selectedBooks.Add(file); }
        ShowSelection();
    }

    private void ShowSelection() { foreach (BookCardPanel card in Cards()) card.Selected = selectedBooks.Contains((string)card.Tag); }

    private void StartFrame(Point screen) {
        frameStart = screen;
        // Without Ctrl, a new frame starts from an empty selection. With Ctrl, it adds to the
        // current one.
        if ((ModifierKeys & Keys.Control) == 0) { selectedBooks.Clear(); ShowSelection(); }
    }

    /// <summary>
    /// A drag on the empty space of a books view shows the frame and selects the cards it covers.
    /// </summary>
    private void MoveFrame(Point screen) {
        // The rectangle is normalised, so the frame can be dragged in any direction.
        Rectangle frame = Rectangle.FromLTRB(Math.Min(frameStart.X, screen.X), Math.Min(frameStart.Y, screen.Y),
            Math.Max(frameStart.X, screen.X), Math.Max(frameStart.Y, screen.Y));
        if (selectionFrame == null) selectionFrame = new BookSelectionFrame();
        selectionFrame.Bounds = frame;
        if (!selectionFrame.Visible) selectionFrame.Show(this);
        foreach (BookCardPanel card in Cards())
            if (books.RectangleToScreen(card.Bounds).IntersectsWith(frame)) selectedBooks.Add((string)card.Tag);
        ShowSelection();
    }

    private void DragBooks(BookCardPanel card) {
        dragPreview = card;
        // The drag carries every selected card that is shown, not only the card under the pointer.
        draggedBooks = Cards().Where(item => item.Selected).Select(item => (string)item.Tag).ToArray();
        // The open shelf is the source and is left out of the drop targets. Library, Favorites and
        // adding views have no source.
        Shelf source = viewSection == 2 && !addingBooks ? Current : null;
        dropShelfList.Items.Clear();
        dropShelfList.Items.AddRange(shelves.Where(shelf => shelf != source).ToArray());
        dropPanel.Show();
        // The call blocks for the whole drag. The finally block hides the drop panel however the
        // drag ends.
        try { card.DoDragDrop("books", DragDropEffects.Move); }
        finally { dragPreview = null; dropShelfList.HighlightDrop(-1); dropPanel.Hide(); }
    }

    /// <summary>
    /// The dragged books go onto the shelf at that row of the drop list and, from an open shelf,
    /// leave it.
    /// </summary>
    private void DropOnShelf(int index) {
        // A drop away from any row gives -1 and is ignored.
        if (index < 0 || index >= dropShelfList.Items.Count) return;
        Shelf target = (Shelf)dropShelfList.Items[index], source = viewSection == 2 && !addingBooks ? Current : null;
        string[] files = draggedBooks;
        Commit(() => {
            // Books already on the target are skipped. Removing them from the source makes the
            // drop a move rather than a copy.
            foreach (string file in files) if (!target.Books.Contains(file, StringComparer.OrdinalIgnoreCase)) target.Books.Add(file);
            if (source != null) source.Books.RemoveAll(file => files.Contains(file, StringComparer.OrdinalIgnoreCase));
        }, list.SelectedIndex);
    }

    private void AddSelectedToShelf() {
        Shelf shelf = Current;
        // The books come from the selected cards that are shown. Adding mode lists only books not
        // already on the shelf.
        string[] files = Cards().Where(card => card.Selected).Select(card => (string)card.Tag).ToArray();
        // With nothing to add, the method just leaves adding mode.
        if (shelf == null || files.Length == 0) { addingBooks = false; RenderBooks(); return; }
        Commit(() => { shelf.Books.AddRange(files); addingBooks = false; }, list.SelectedIndex);
    }

    /// <summary>
    /// Copies the open shelf's PDFs that lie outside the library's Books folder into it and points
    /// the catalog at the copies; missing files are left as they are.
    /// </summary>
    private async void StoreShelfBooks() {
        Shelf shelf = Current;
        // storingBooks stops a second press from starting another copy while one is running.
        if (shelf == null || storingBooks) return;
        string folder = Path.Combine(LibraryLocations.DataDirectory, "Books");
        string[] files = shelf.Books.Where(file => File.Exists(file) &&
            !Path.GetFullPath(file).StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToArray();
        storingBooks = true;
        try {
            // Copying runs on the thread pool, and the await returns to the window's thread before
            // Commit.
            string[] copies = await Task.Run(() => files.Select(file => CopyInto(folder, file)).ToArray());
            Commit(() => {
                for (int index = 0; index < files.Length; index++) {
                    // copies[i] belongs to files[i]. Each path is moved to its copy and the
                    // original is recorded.
                    catalog.UpdatePath(files[index], copies[index]);
                    catalog.StoredBooks.Add(new StoredPdf { FilePath = copies[index], Original = files[index] });
                }
            }, list.SelectedIndex);
        } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
            MessageBox.Show(this, T("Не удалось сохранить PDF.\n", "Could not store the PDFs.\n") + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        } finally { storingBooks = false; }
    }

    private static string CopyInto(string folder, string file) {
        Directory.CreateDirectory(folder);
        string name = Path.GetFileNameWithoutExtension(file), target = Path.Combine(folder, Path.GetFileName(file));
        // An existing name gets a number: Book.pdf becomes Book 1.pdf, then Book 2.pdf, until a
        // free name is found.
        for (int index = 1; File.Exists(target); index++) target = Path.Combine(folder, name + " " + index + Path.GetExtension(file));
        File.Copy(file, target);
        return target;
    }
}
