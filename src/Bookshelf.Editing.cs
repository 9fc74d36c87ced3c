/*
 * Settings page, theme and language switching, and shelf editing for the main library form. Every
 * change to the catalog goes through Commit. It takes a Snapshot, runs the change, saves the whole
 * catalog to path, rebuilds the shelf list, and on a failed save puts the snapshot back. The
 * settings page saves its own copy first and swaps it in only on success. New shelves are edited
 * inline on the settings page, existing ones in a modal popup near the pointer. Both use the same
 * PopulateShelfEditor, and a closeEditor callback tells it how to close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal partial class Bookshelf : Form, IMessageFilter
{
    private void CloseSettingsPage()
    {
        // The page holds at most the one panel OpenSettingsPage built, so an empty page means
        // nothing is open and there is nothing to tear down.
        if (settingsPage.Controls.Count == 0) return;
        settingsPage.Hide();
        settingsPage.Controls[0].Dispose();
        creatingShelf = false;
        // Navigation item 4 is Settings, matching the section order in ApplyLanguage. Its
        // highlight goes back to the sidebar colours and the current section's item is
        // re-highlighted.
        navigation[4].BackColor = SidebarColor;
        navigation[4].ForeColor = Ink;
        navigation[viewSection].BackColor = Accent;
        navigation[viewSection].ForeColor = Color.White;
        mainLayout.Show();
        // Focus goes to the Back button when it shows, then to the shelf tiles, and otherwise to
        // the books area.
        if (backToShelfTiles.Visible) backToShelfTiles.Focus();
        else if (ShowingShelfTiles) homeShelves.Focus(); else books.Focus();
    }

    private void OpenSettings()
    {
        Panel panel = OpenSettingsPage(T("Настройки", "Settings"), false);
        // OpenSettingsPage returning null means no page could be opened, so nothing is built.
        if (panel == null) return;
        panel.Height = 277;
        // The rows sit 45 pixels apart (tops 18, 63, 108). An unknown CardScale gives IndexOf -1,
        // and SettingsChoice turns that into the first option.
        ComboBox language = SettingsChoice(panel, T("Язык", "Language"), 18, new[] { "Русский", "English" }, catalog.English ? 1 : 0);
        ComboBox size = SettingsChoice(panel, T("Масштаб книг", "Book size"), 63, CardScales.Select(value => value + "%").ToArray(), Array.IndexOf(CardScales, catalog.CardScale));
        ComboBox theme = SettingsChoice(panel, T("Тема оформления", "Appearance"), 108, catalog.English
            ? new[] { "Classic", "Light", "Dark" }
            : new[] { "Классическая", "Светлая", "Тёмная" }, palette.Index);
        Button save = ActionButton(T("Сохранить", "Save"), true, () =>
        {
            BookCatalog previous = Snapshot();
            BookCatalog next = Snapshot();
            next.English = language.SelectedIndex == 1;
            // Only the third theme, index 2, counts as dark. ThemeIndex keeps the exact choice.
            next.Dark = theme.SelectedIndex == 2;
            next.ThemeIndex = theme.SelectedIndex;
            next.CardScale = CardScales[size.SelectedIndex];
            next.BooksViewAsList = catalog.BooksViewAsList;
            next.ShelvesViewAsList = catalog.ShelvesViewAsList;
            next.FavoritesViewAsList = catalog.FavoritesViewAsList;
            try { Catalog.Save(path, next); }
            catch (Exception error)
            {
                MessageBox.Show(this, T("Не удалось сохранить изменения.\n", "Could not save changes.\n") + error.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catalog = next;
            Scale(Array.IndexOf(CardScales, catalog.CardScale));
            // Theme and language are reapplied only when they actually changed, since both walk or
            // relabel the whole form. Scaling and the section redraw always run.
            if (catalog.ThemeIndex != previous.ThemeIndex) ApplyCatalogTheme(AppPalette.Options[catalog.ThemeIndex]);
            if (catalog.English != previous.English) ApplyLanguage();
            SwitchSection(viewSection);
            CloseSettingsPage();
        });
        Button cancel = ActionButton(T("Отмена", "Cancel"), false, CloseSettingsPage);
        // The buttons line up with the choice boxes: those span 157 to 381, and Cancel ends at 275
        // + 106 = 381.
        save.SetBounds(157, 162, 106, 32);
        cancel.SetBounds(275, 162, 106, 32);
        panel.Controls.AddRange(new Control[] { save, cancel });
        AddUpdateButton(panel);
    }

    private void ApplyLanguage()
    {
        // Both shelf lists get the language flag, likely for text they draw themselves. Every
        // visible caption below is then reset through T.
        list.English = dropShelfList.English = catalog.English;
        Text = T("Библиотека", "Library");
        string[] sections = { T("Главная", "Home"), T("Книги", "Books"), T("Полки", "Shelves"),
            T("Избранное", "Favorites"), T("Настройки", "Settings") };
        for (int index = 0; index < sections.Length; index++) navigation[index].Text = sections[index];
        homeAddBook.Text = T("+ Добавить книгу на главную", "+ Add book to Home");
        homeAddShelf.Text = T("+ Добавить полку на главную", "+ Add shelf to Home");
        homeSelectAll.Text = T("Выделить всё", "Select all");
        homeRemoveSelected.Text = T("Убрать с главной…", "Remove from Home…");
        createShelf.Text = T("+ Создать полку", "+ New shelf");
        storeShelfBooks.Text = T("Сохранить все PDF внутри", "Store PDFs locally");
        backToShelfTiles.Text = T("‹  Назад", "‹  Back");
        rename.Text = T("Настройки полки", "Shelf settings");
        remove.Text = T("Удалить полку", "Delete shelf");
        addToOpenShelf.Text = T("+ Добавить книги на полку", "+ Add books to shelf");
        confirmShelfBooks.Text = T("Добавить книги на полку", "Add books to shelf");
        searchCue.Text = T("Поиск книг, авторов, жанров…", "Search books, authors, genres…");
        dropShelfCaption.Text = T("Перенести на полку", "Move to shelf");
        filterButton.AccessibleName = T("Сортировка и фильтры", "Sort and filters");
        search.AccessibleName = T("Поиск книг, авторов, жанров", "Search books, authors, genres");
        selectAll.AccessibleName = T("Выбрать все книги", "Select all books");
        viewButtons[0].AccessibleName = T("Полки с обложками", "Cover shelves");
        viewButtons[1].AccessibleName = T("Список", "List");
        // The sort labels are rebuilt in the new language before UpdateSortText shows the current
        // one.
        sortOptions = SortLabels();
        UpdateSortText();
        rowHeader.Invalidate();
    }

    /// <summary>
    /// Callers take these labels by position, so reordering the array changes which label each sort
    /// index shows.
    /// </summary>
    private string[] SortLabels()
    {
        return new[] { T("Свой порядок", "Custom order"), T("Название А–Я", "Title A–Z"), T("По автору", "By author"),
            T("Сначала новые", "Newest first"), T("Название Я–А", "Title Z–A"), T("Сначала старые", "Oldest first"), T("По жанру", "By genre") };
    }

    private ComboBox SettingsChoice(Control dialog, string label, int top, string[] options, int selected)
    {
        // The label sits 4 pixels below the box top so its text lines up with the box's text.
        Label title = new Label { Text = label, Left = 20, Top = top + 4, Width = 134, Height = 26, ForeColor = Ink };
        // DropDownList limits the choice to the listed options, so callers can rely on
        // SelectedIndex alone.
        ComboBox box = new ComboBox { Left = 157, Top = top, Width = 224, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = label };
        if (!palette.Classic) palette.StyleDialog(box);
        box.Items.AddRange(options);
        // A selected index of -1, for example from a failed IndexOf, falls back to the first
        // option.
        box.SelectedIndex = Math.Max(0, selected);
        dialog.Controls.AddRange(new Control[] { title, box });
        return box;
    }

    private void ApplyTheme(Control control)
    {
        palette.StyleDialog(control);
    }

    /// <summary>
    /// Recolours the open form in place rather than rebuilding it. Every background that exactly
    /// matched a colour of the old palette is mapped to the new one.
    /// </summary>
    private void ApplyCatalogTheme(AppPalette next)
    {
        AppPalette previous = palette;
        // palette is swapped first, so the palette.* values in the map below come from the new
        // palette.
        palette = next;
        // The collection initializer adds each old colour as a key, so the old palette's nine
        // background colours must all differ or Add throws.
        Dictionary<Color, Color> backgrounds = new Dictionary<Color, Color>
        {
            { previous.Background, Paper }, { previous.Surface, CardPaper }, { previous.Input, palette.Input },
            { previous.Sidebar, SidebarColor }, { previous.Footer, palette.Footer },
            { previous.TitleBar, palette.TitleBar }, { previous.Badge, palette.Badge },
            { previous.Accent, Accent }, { previous.ShelfBack, palette.ShelfBack }
        };
        RecolorChrome(this, previous, backgrounds);
        foreach (Control child in titleBar.Controls) child.ForeColor = palette.Classic ? Color.White : palette.TitleInk;
        list.Palette = dropShelfList.Palette = palette;
        list.Dark = dropShelfList.Dark = palette.Dark;
        // The cached shelf-row bitmap was drawn in the old colours, so it is dropped before the
        // full repaint.
        if (shelfRowBitmap != null) { shelfRowBitmap.Dispose(); shelfRowBitmap = null; }
        Invalidate(true);
    }

    /// <summary>
    /// Walks the control tree depth-first and changes only colours that exactly equal an old
    /// palette value. Controls given other colours keep them.
    /// </summary>
    private void RecolorChrome(Control control, AppPalette previous, Dictionary<Color, Color> backgrounds)
    {
        Color exactBackground;
        if (backgrounds.TryGetValue(control.BackColor, out exactBackground)) control.BackColor = exactBackground;
        // Old Ink and old Text both map to the new Ink. Old Muted maps to the new Muted, and any
        // other text colour is left alone.
        if (control.ForeColor == previous.Ink || control.ForeColor == previous.Text) control.ForeColor = Ink;
        else if (control.ForeColor == previous.Muted) control.ForeColor = palette.Muted;
        // These custom controls paint with their own palette reference, so they are handed the new
        // one directly.
        ReferenceButton reference = control as ReferenceButton;
        if (reference != null) reference.Palette = palette;
        LibraryCheckBox check = control as LibraryCheckBox;
        if (check != null) check.Palette = palette;
        foreach (Control child in control.Controls) RecolorChrome(child, previous, backgrounds);
    }

    /// <summary>
    /// At scale 1 the card keeps its designed layout. Otherwise the card, its margins and each
    /// child's position and size are multiplied from their current values. Because of that, a card
    /// must be scaled only once, or the factor compounds.
    /// </summary>
    private void ScaleBookCard(Panel card)
    {
        if (cardScale == 1f) return;
        card.Size = ScaleCardSize(card.Size);
        // The base margins of 12 and 13 pixels scale too. At 1.25 they become 15 and 16 (16.25
        // rounded).
        card.Margin = new Padding(0, 0, (int)Math.Round(12f * cardScale), (int)Math.Round(13f * cardScale));
        foreach (Control child in card.Controls)
        {
            child.Location = new Point((int)Math.Round(child.Left * cardScale), (int)Math.Round(child.Top * cardScale));
            child.Size = ScaleCardSize(child.Size);
            // Every child gets the shared card font, presumably sized for the current scale.
            child.Font = bookCardFont;
        }
    }

    /// <summary>
    /// Each side is rounded on its own. At scale 0.9, 150×220 becomes 135×198.
    /// </summary>
    private Size ScaleCardSize(Size size)
    {
        return new Size((int)Math.Round(size.Width * cardScale), (int)Math.Round(size.Height * cardScale));
    }

    /// <summary>
    /// Primary buttons use the accent fill with white text. Others use the card colour with a light
    /// grey border. Callers resize them with SetBounds.
    /// </summary>
    private Button ActionButton(string text, bool primary, Action run)
    {
        ReferenceButton button = new ReferenceButton
        {
            Text = text, FlatStyle = FlatStyle.Flat, Width = 200, Height = 35, BackColor = primary ? Accent : CardPaper,
            ForeColor = primary ? Color.White : Ink, Cursor = Cursors.Hand, Palette = palette
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(222, 217, 215);
        button.Click += (sender, args) => run();
        return button;
    }

    /// <summary>
    /// Rebuilds the shelf list from shelves and selects the given index, where -1 leaves nothing
    /// selected. It also clears the book selection and the search text, then re-renders the books.
    /// </summary>
    private void RefreshShelves(int selected)
    {
        // refreshingShelves is true only while the list is repopulated. The finally block clears
        // it and ends the update batch even if setting the selection throws.
        refreshingShelves = true;
        list.BeginUpdate();
        try
        {
            list.Items.Clear();
            list.Items.AddRange(shelves.ToArray());
            list.SelectedIndex = selected;
            selectedBooks.Clear();
            search.Clear();
        }
        finally
        {
            list.EndUpdate();
            refreshingShelves = false;
        }
        // Books are rendered after the flag is cleared and the list is redrawn, so rendering sees
        // the final selection.
        RenderBooks();
    }

    /// <summary>
    /// Applies a change in memory, then saves the entire catalog. On failure the catalog and the
    /// old selection are restored, an error is shown, and false is returned so callers can undo
    /// edits they made outside change. On success, after runs last, once the list has been rebuilt.
    /// </summary>
    private bool Commit(Action change, int selected, Action after = null)
    {
        int oldSelection = list.SelectedIndex;
        // The snapshot must be taken before change runs, because it is the only copy that can be
        // restored.
        BookCatalog previous = Snapshot();
        change();
        try { Catalog.Save(path, catalog); }
        catch (Exception error)
        {
            catalog = previous;
            RefreshShelves(oldSelection);
            MessageBox.Show(this, T("Не удалось сохранить изменения.\n", "Could not save changes.\n") + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        RefreshShelves(selected);
        if (after != null) after();
        return true;
    }

    /// <summary>
    /// Builds a copy of the catalog for rollback and comparison. Each shelf becomes a new Shelf
    /// with its own Books list, so editing a live shelf in place does not alter the copy. The other
    /// collections are new lists holding the same items, and HomeBooks entries are copied field by
    /// field.
    /// </summary>
    private BookCatalog Snapshot()
    {
        return new BookCatalog
        {
            Shelves = shelves.Select(shelf => new Shelf
            {
                Name = shelf.Name,
                Description = shelf.Description,
                ColorIndex = shelf.ColorIndex,
                MarkerIndex = shelf.MarkerIndex,
                TagIndex = shelf.TagIndex,
                CustomTag = shelf.CustomTag,
                ShowOnHome = shelf.ShowOnHome,
                HomeSlot = shelf.HomeSlot,
                ShelvesSlot = shelf.ShelvesSlot,
                CompactOnHome = shelf.CompactOnHome,
                CompactInShelves = shelf.CompactInShelves,
                Books = new List<string>(shelf.Books)
            }).ToList(),
            ManualBookOrder = new List<string>(catalog.ManualBookOrder),
            LibraryBooks = new List<string>(catalog.LibraryBooks),
            HomeBooks = catalog.HomeBooks.Select(book => new HomeBook
            {
                FilePath = book.FilePath,
                Slot = book.Slot
            }).ToList(),
            BookInformation = new List<BookDetails>(catalog.BookInformation),
            English = catalog.English,
            Dark = catalog.Dark,
            ThemeIndex = catalog.ThemeIndex,
            CardScale = catalog.CardScale,
            BooksViewAsList = catalog.BooksViewAsList,
            ShelvesViewAsList = catalog.ShelvesViewAsList,
            FavoritesViewAsList = catalog.FavoritesViewAsList,
            StoredBooks = new List<StoredPdf>(catalog.StoredBooks),
            Authors = new List<BookAuthor>(catalog.Authors),
            Titles = new List<BookTitle>(catalog.Titles),
            CustomCovers = new List<CustomCover>(catalog.CustomCovers)
        };
    }

    /// <summary>
    /// Shows a modal one-line name prompt. It returns the trimmed text once it passes validation,
    /// or null when the dialog is cancelled or closed.
    /// </summary>
    private string AskName(string title, string value, Func<string, bool> valid = null,
        string validationMessage = null, AutoCompleteStringCollection suggestions = null, string instruction = null)
    {
        using (Form dialog = new Form
        {
            Text = title, Font = Font, ClientSize = new Size(480, 126), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
        })
        {
            // An instruction label takes the top of the dialog, which pushes the box down from 15
            // to 44. Input is capped at 250 characters.
            TextBox input = new TextBox { Text = value, Left = 15, Top = instruction == null ? 15 : 44, Width = 450, MaxLength = 250 };
            if (instruction != null) dialog.Controls.Add(new Label { Text = instruction, Left = 15, Top = 13, Width = 450, Height = 25 });
            // Suggestions are attached only when there is at least one, so an empty collection
            // leaves plain typing.
            if (suggestions != null && suggestions.Count > 0)
            {
                input.AutoCompleteCustomSource = suggestions;
                input.AutoCompleteSource = AutoCompleteSource.CustomSource;
                input.AutoCompleteMode = AutoCompleteMode.Suggest;
            }
            Button save = new Button { Text = T("Сохранить", "Save"), DialogResult = DialogResult.OK, Left = 255, Top = 83, Width = 100, Height = 30 };
            Button cancel = new Button { Text = T("Отмена", "Cancel"), DialogResult = DialogResult.Cancel, Left = 365, Top = 83, Width = 100, Height = 30 };
            dialog.Controls.AddRange(new Control[] { input, save, cancel });
            dialog.AcceptButton = save;
            dialog.CancelButton = cancel;
            // All text is selected once the dialog shows, so typing replaces the current value.
            dialog.Shown += (sender, args) => input.SelectAll();
            ApplyTheme(dialog);

            // Invalid input shows a message and reopens the dialog with the typed text still
            // there, rather than closing it.
            while (dialog.ShowDialog(this) == DialogResult.OK)
            {
                string name = input.Text.Trim();
                // The default check needs a non-empty name not used by another shelf, ignoring
                // case in the current culture. When value is non-empty it is a rename: Current is
                // excluded, so renaming "Poetry" to "poetry" passes. With an empty value every
                // shelf counts.
                if (valid != null ? valid(name) : name.Length > 0 && !shelves.Any(shelf => (value.Length == 0 || !ReferenceEquals(shelf, Current))
                        && string.Equals(shelf.Name, name, StringComparison.CurrentCultureIgnoreCase))) return name;
                MessageBox.Show(dialog, validationMessage ?? T("Введите непустое название, которого ещё нет в списке полок.",
                    "Enter a shelf name that is not already in use."), Text);
            }
            return null;
        }
    }

    private void CreateShelf()
    {
        EditShelf(null);
    }

    private void ToggleShelfOnHome()
    {
        Shelf shelf = Current;
        if (shelf == null) return;
        // A shelf already on Home goes through the removal confirmation with the Home-only flag
        // and no book paths. Adding it to Home needs no confirmation.
        if (shelf.ShowOnHome)
        {
            ConfirmRemoval(shelf, new string[0], true);
            return;
        }
        Commit(() => shelf.ShowOnHome = true, list.SelectedIndex);
    }

    private void RenameShelf()
    {
        if (Current != null) EditShelf(Current);
    }

    private void EditShelf(Shelf shelf)
    {
        // No shelf editing starts while books are being stored.
        if (storingBooks) return;
        if (shelf == null)
        {
            // A new shelf is edited inline on the settings page, and its editor closes that page
            // when done.
            Panel page = OpenSettingsPage(T("Новая полка", "New shelf"), true);
            if (page != null) PopulateShelfEditor(page, null, () => CloseSettingsPage());
            return;
        }
        // The pointer is captured before the dialog exists so the popup opens next to where the
        // user clicked.
        Point pointer = Cursor.Position;
        using (Form dialog = new Form
        {
            Text = T("Настройки полки", "Shelf settings"), Font = Font, BackColor = Paper, ForeColor = Ink,
            ClientSize = new Size(500, 438), AutoScaleMode = AutoScaleMode.None,
            StartPosition = FormStartPosition.Manual, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
        })
        {
            // closeEditor sets DialogResult, which ends the modal ShowDialog below once a save
            // commits.
            PopulateShelfEditor(dialog, shelf, () => dialog.DialogResult = DialogResult.OK);
            Rectangle workArea = Screen.FromPoint(pointer).WorkingArea;
            dialog.Location = ShelfDialogLocation(pointer, dialog.Size, workArea);
            // The position is computed again on Load, using the size the form has by then.
            dialog.Load += (sender, args) => dialog.Location = ShelfDialogLocation(pointer, dialog.Size, workArea);
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Places a box 12 pixels below and right of the pointer. It flips to the left or above when
    /// that overflows, then clamps into the work area. For example, a pointer at x 1800 with width
    /// 516 and right edge 1920 gives x 1812; 1812 + 516 &gt; 1920, so x becomes 1800 - 516 - 12 =
    /// 1272, which already fits under 1404.
    /// </summary>
    private static Point ShelfDialogLocation(Point pointer, Size size, Rectangle workArea)
    {
        int x = pointer.X + 12, y = pointer.Y + 12;
        if (x + size.Width > workArea.Right) x = pointer.X - size.Width - 12;
        if (y + size.Height > workArea.Bottom) y = pointer.Y - size.Height - 12;
        return new Point(Math.Max(workArea.Left, Math.Min(x, workArea.Right - size.Width)),
            Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - size.Height)));
    }

    /// <summary>
    /// Builds the shelf editor into either a Form or a plain panel. shelf is null for a new shelf.
    /// closeEditor runs after a successful commit and, for a panel, on Cancel.
    /// </summary>
    private void PopulateShelfEditor(Control dialog, Shelf shelf, Action closeEditor)
    {
        // The index is fixed up front. For a new shelf it stays -1 until Save appends one.
        int shelfIndex = shelf == null ? -1 : shelves.IndexOf(shelf);
        TextBox name = new TextBox { Left = 153, Top = 17, Width = 326, Text = shelf == null ? "" : shelf.Name, MaxLength = 80 };
        TextBox description = new TextBox { Left = 153, Top = 60, Width = 326, Height = 79, Multiline = true,
            ScrollBars = ScrollBars.Vertical, MaxLength = 600, Text = shelf == null ? "" : shelf.Description };
        dialog.Controls.AddRange(new Control[] { new Label { Text = T("Название", "Name"), Left = 20, Top = 21, Width = 126 },
            new Label { Text = T("Описание", "Description"), Left = 20, Top = 64, Width = 126 }, name, description });
        ComboBox colors = SettingsChoice(dialog, T("Цвет", "Color"), 154, new[] { T("Ореховый", "Walnut"), T("Шалфейный", "Sage"),
            T("Терракотовый", "Terracotta"), T("Сливовый", "Plum"), T("Охристый", "Ochre"), T("Дымчато-синий", "Smoky blue"), T("Каменно-серый", "Stone gray") },
            shelf == null || shelf.ColorIndex < 0 || shelf.ColorIndex > 6 ? 0 : shelf.ColorIndex);
        string[] tagOptions = ShelfStyle.Tags(catalog.English);
        ComboBox tags = SettingsChoice(dialog, T("Метка", "Tag"), 199, tagOptions,
            shelf == null || shelf.TagIndex < 0 || shelf.TagIndex >= tagOptions.Length ? 0 : shelf.TagIndex);
        tags.Width = 326;
        // The tag box is editable and allows up to 36 characters, so a custom tag can be typed
        // instead of picked.
        tags.DropDownStyle = ComboBoxStyle.DropDown;
        tags.MaxLength = 36;
        if (shelf != null)
        {
            string tag = ShelfStyle.TagFor(shelf, catalog.English);
            // The shelf's resolved tag text, if any, overrides the index selection, which also
            // covers custom tags not in the list.
            if (tag.Length > 0) tags.Text = tag;
        }
        Label tagHint = new Label { Text = T("Выберите готовую метку или напишите свою.", "Choose a tag or type your own."),
            Left = 153, Top = 233, Width = 326, Height = 24 };
        Panel swatch = new Panel { Left = 400, Top = 154, Width = 79, Height = 25 };
        // The swatch shows the backing colour for the current choice and follows every colour
        // change.
        Action preview = () => { swatch.BackColor = ShelfStyle.Backing(catalog.English, colors.SelectedIndex); };
        colors.SelectedIndexChanged += (sender, args) => preview();
        string[] homeSizes = { T("1 × 2 — широкая", "1 × 2 — wide"), T("1 × 1 — компактная", "1 × 1 — compact") };
        ComboBox homeSize = SettingsChoice(dialog, T("На главной", "On Home"), 260, homeSizes, shelf != null && shelf.CompactOnHome ? 1 : 0);
        ComboBox shelvesSize = SettingsChoice(dialog, T("В разделе «Полки»", "In Shelves"), 300, homeSizes, shelf != null && shelf.CompactInShelves ? 1 : 0);
        homeSize.AccessibleName = T("Размер на главной", "Size on Home");
        shelvesSize.AccessibleName = T("Размер в разделе «Полки»", "Size in Shelves");
        CheckBox showOnHome = new CheckBox { Text = T("Показывать на главной", "Show on Home"), Checked = shelf != null && shelf.ShowOnHome, Left = 153, Top = 337, Width = 326, Height = 26 };
        Button save = new Button { Text = T("Сохранить", "Save"), Left = 249, Top = 386, Width = 110, Height = 32 };
        Button cancel = new Button { Text = T("Отмена", "Cancel"), Left = 369, Top = 386, Width = 110, Height = 32 };
        save.Click += (sender, args) =>
        {
            string cleanName = name.Text.Trim();
            // A shelf may keep its own name. For a new shelf, shelf is null, so every existing
            // shelf is compared.
            if (cleanName.Length == 0 || shelves.Any(item => !ReferenceEquals(item, shelf) && string.Equals(item.Name, cleanName, StringComparison.CurrentCultureIgnoreCase)))
            {
                MessageBox.Show(dialog, T("Введите непустое и уникальное название.", "Enter a valid unique shelf name."), Text);
                return;
            }
            int selected = list.SelectedIndex;
            // A detached copy of the shelf is taken before it is edited, so it can be put back if
            // saving fails.
            Shelf previous = shelf == null ? null : Snapshot().Shelves[shelfIndex];
            if (shelf == null)
            {
                shelves.Add(new Shelf { ColorIndex = colors.SelectedIndex, MarkerIndex = -1 });
                shelfIndex = shelves.Count - 1;
            }
            Shelf saved = shelves[shelfIndex];
            saved.Name = cleanName;
            saved.Description = description.Text.Trim();
            saved.ColorIndex = colors.SelectedIndex;
            // The marker is always reset to -1 when a shelf is saved here.
            saved.MarkerIndex = -1;
            ShelfStyle.ApplyTag(saved, tags.Text, catalog.English);
            saved.ShowOnHome = showOnHome.Checked;
            saved.CompactOnHome = homeSize.SelectedIndex == 1;
            saved.CompactInShelves = shelvesSize.SelectedIndex == 1;
            // The edits are already applied to shelves, so Commit gets an empty change and only
            // saves and refreshes.
            if (!Commit(() => { }, selected, closeEditor))
            {
                // On failure an appended shelf is removed, or the saved copy replaces the edited
                // one. shelf then points to the copy so a retry edits the restored shelf.
                if (previous == null) shelves.RemoveAt(shelfIndex);
                else shelves[shelfIndex] = shelf = previous;
            }
        };
        dialog.Controls.AddRange(new Control[] { swatch, tagHint, showOnHome, save, cancel });
        // The inline page is larger than the popup, so every control is stretched by 6/5 across
        // and 11/10 down. The name box, for example, moves from left 153, width 326 to 183, 391.
        if (shelf == null)
        {
            foreach (Control control in dialog.Controls)
            {
                Rectangle rect = control.Bounds;
                // Single-line text boxes keep their height, which follows their font. Other
                // controls grow with the layout.
                int height = control is TextBoxBase box && !box.Multiline ? rect.Height : rect.Height * 11 / 10;
                control.SetBounds(rect.X * 6 / 5, rect.Y * 11 / 10, rect.Width * 6 / 5, height);
            }
        }
        // In a popup, Enter and Escape act as Save and Cancel, and Cancel closes the dialog
        // through its DialogResult. A panel has no such keys, so Cancel calls closeEditor itself.
        if (dialog is Form popup)
        {
            popup.AcceptButton = save;
            popup.CancelButton = cancel;
            cancel.DialogResult = DialogResult.Cancel;
        }
        else cancel.Click += (sender, args) => closeEditor();
        ApplyTheme(dialog);
        // The swatch is painted once up front, since the colour handler fires only on later
        // changes.
        preview();
    }

    private void DeleteShelf()
    {
        Shelf shelf = Current;
        if (shelf != null) ConfirmRemoval(shelf, new string[0], false);
    }

    /// <summary>
    /// Handles the Delete command. It returns false when nothing was done: busy storing books, a
    /// drag preview or tile move in progress, a delete dialog open, or nothing selected.
    /// </summary>
    private bool DeleteSelection()
    {
        if (storingBooks || dragPreview != null || movingTile != null || deleteDialogOpen) return false;
        if (ShowingShelfTiles)
        {
            if (selectedHomeEntries.Count == 0) return false;
            // On Home (section 0) the selected tiles are only taken off Home. Elsewhere the tile's
            // shelf is removed after confirmation.
            if (viewSection == 0) RemoveSelectedFromHome();
            else
            {
                // Single requires exactly one selected entry here.
                HomeEntry entry = selectedHomeEntries.Single();
                ConfirmRemoval(entry.Shelf, new string[0], false);
            }
        }
        else
        {
            // Each selected book card carries its PDF path in Tag. Those paths go to the removal
            // confirmation with no shelf.
            string[] pdfPaths = books.Controls.OfType<BookCardPanel>().Where(card => card.Selected).Select(card => (string)card.Tag).ToArray();
            if (pdfPaths.Length == 0) return false;
            ConfirmRemoval(null, pdfPaths, false);
        }
        return true;
    }
}
