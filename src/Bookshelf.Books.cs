using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal partial class Bookshelf : Form, IMessageFilter {
    private void RenameBook(string file) {
        string currentTitle = catalog.TitleOf(file);
        using (Form dialog = new Form {
            Text = T("Изменить название", "Edit title"),
            Font = Font,
            ClientSize = new Size(490, 159),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false
        }) {
            TextBox input = new TextBox {
                Text = currentTitle,
                Left = 16,
                Top = 15,
                Width = 458,
                MaxLength = 250,
                AccessibleName = T("Новое название", "New title")
            };
            CheckBox shelf = new CheckBox { Text = T("На полке", "On shelf"), Left = 16, Top = 51, AutoSize = true, Checked = true };
            CheckBox disk = new CheckBox { Text = T("На диске", "On disk"), Left = 130, Top = 51, AutoSize = true };
            Button ok = new Button { Text = T("Сохранить", "Save"), Left = 251, Top = 112, Width = 105, Height = 30 };
            Button cancel = new Button { Text = T("Отмена", "Cancel"), Left = 369, Top = 112, Width = 105, Height = 30, DialogResult = DialogResult.Cancel };
            Label hint = new Label { Left = 16, Top = 80, Width = 458, Height = 24, Text = T("Имя PDF на диске сохранится.", "The PDF filename will stay the same.") };
            // Syncs the dialog with its check boxes. Once both boxes are checked, both are
            // disabled. The button text and hint switch to the on-disk wording whenever the disk
            // box is checked.
            Action update = () => {
                shelf.Enabled = !(disk.Checked && shelf.Checked);
                disk.Enabled = !(disk.Checked && shelf.Checked);
                ok.Text = disk.Checked ? T("Переименовать и сохранить", "Rename and save") : T("Сохранить", "Save");
                hint.Text = disk.Checked ? T("Новое имя файла получит расширение .pdf.", "New filenames will use the .pdf extension.") : T("Имя PDF на диске сохранится.", "The PDF filename will stay the same.");
            };
            shelf.CheckedChanged += (s, e) => update();
            disk.CheckedChanged += (s, e) => update();
            ok.Click += (s, e) => {
                // Focus is read before the rename runs, because the error path below decides where
                // focus returns based on whether the title box held it at click time.
                bool wasFocused = input.Focused;
                string renamed = null;
                // The work lambda is handed to RenameAndCommit together with the original path, a
                // getter that reads the new path only after the lambda has run, the selected list
                // index, an action array and a focus-restoring action.
                RenameAndCommit(() => {
                    if (!shelf.Checked && !disk.Checked) {
                        throw new InvalidOperationException(T("Выберите, где менять название.", "Choose title destinations."));
                    }
                    string title = input.Text.Trim();
                    if (title.Length == 0) {
                        throw new InvalidOperationException(T("Введите название.", "Enter a title."));
                    }
                    // A disk rename to the unchanged title would move nothing, so the boxes are
                    // reset to shelf only and an error is raised instead.
                    if (disk.Checked && title == currentTitle) {
                        shelf.Checked = true;
                        disk.Checked = false;
                        update();
                        throw new InvalidOperationException(T("Введите новое имя файла.", "Enter a new filename."));
                    }
                    if (disk.Checked) {
                        string directory = Path.GetDirectoryName(file);
                        // ChangeExtension replaces whatever follows the last dot. A title such as
                        // "Vol. 2" therefore becomes "Vol.pdf", not "Vol. 2.pdf".
                        string baseName = Path.ChangeExtension(title, ".pdf");
                        string newFile;
                        try {
                            // Where Path.Combine rejects characters with ArgumentException, the
                            // error is turned into a readable message.
                            newFile = Path.Combine(directory, baseName);
                        } catch (ArgumentException) {
                            throw new InvalidOperationException(T("Имя файла содержит недопустимые символы.", "The filename contains invalid characters."));
                        }
                        if (newFile != file) {
                            // When the names differ only in letter case, a direct move would
                            // target the same file on a case-insensitive file system. The file
                            // therefore passes through a fixed temporary name in the same folder.
                            if (string.Equals(newFile, file, StringComparison.OrdinalIgnoreCase)) {
                                string temporary = Path.Combine(directory, "0e950413d0f44b25.pdf");
                                int index = 0;
                                // Suffixes _1, _2 and so on are tried until the temporary name is
                                // free.
                                while (File.Exists(temporary)) { temporary = Path.Combine(directory, "0e950413d0f44b25_" + (++index).ToString(CultureInfo.InvariantCulture) + ".pdf"); }
                                File.Move(file, temporary);
                                try {
                                    // If the second move fails, the file goes back to its original
                                    // name before the error is rethrown, so the disk is left as it
                                    // was.
                                    File.Move(temporary, newFile);
                                } catch {
                                    File.Move(temporary, file);
                                    throw;
                                }
                                catalog.UpdatePath(file, newFile);
                            } else {
                                int index = 0;
                                // When the target already exists, "title 1.pdf" up to "title
                                // 99.pdf" are tried. After that, names stamped with the current
                                // time to the millisecond are used. Note that the suffix is added
                                // to the trimmed title, not to baseName.
                                while (File.Exists(newFile)) {
                                    newFile = Path.Combine(directory, index == 99 ? "0e950413d0f44b25-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".pdf" : title + " " + (++index).ToString(CultureInfo.InvariantCulture) + ".pdf");
                                    if (index == 100) {
                                        throw new InvalidOperationException(T("Не удалось выбрать свободное имя файла.", "Could not find a free filename."));
                                    }
                                }
                                File.Move(file, newFile);
                                try {
                                    // The file has already moved, so a failed catalog update moves
                                    // it back. This keeps the path on disk and the catalog entry
                                    // in agreement.
                                    catalog.UpdatePath(file, newFile);
                                } catch {
                                    File.Move(newFile, file);
                                    throw;
                                }
                            }
                            // Set only when the path actually changed. The getter passed below
                            // reads this captured variable.
                            renamed = newFile;
                        }
                    } else {
                        // With only the shelf box checked, the title changes and the file on disk
                        // is untouched.
                        catalog.SetTitle(file, title);
                    }
                }, file, () => renamed, list.SelectedIndex, new Action[] { null, () => {
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                } }, () => {
                    if (shelf.Checked && wasFocused) {
                        input.Focus();
                    } else {
                        // The deferred call runs after the current message is handled, so focus
                        // and the full-text selection land once the dialog has settled.
                        BeginInvoke(new Action(() => { if (input.CanFocus) { input.Focus(); input.SelectAll(); } }));
                    }
                });
            };
            dialog.Controls.AddRange(new Control[] { input, shelf, disk, hint, ok, cancel });
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            ApplyTheme(dialog);
            // The title is selected on open, so typing replaces it at once.
            dialog.Shown += (s, e) => { input.Focus(); input.SelectAll(); };
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Moves a file and records the new path and title. A snapshot is taken first so a failed
    /// update can put the previous catalog back.
    /// </summary>
    private void RenameFileAndSave(string file, string replacement, string displayTitle = null) {
        BookCatalog previous = Snapshot();
        File.Move(file, replacement);
        try {
            catalog.UpdatePath(file, replacement);
            // The display title defaults to the new file name without its extension, so
            // "C:\Books\Dune.pdf" gives "Dune".
            catalog.SetTitle(replacement, displayTitle ?? Path.GetFileNameWithoutExtension(replacement));
            Catalog.Save(path, catalog);
        } catch {
            try {
                // The file is moved back before the catalog is restored. If that move fails, the
                // IOException names the new path and carries the restore error as its inner
                // exception, and the catalog is not rolled back.
                File.Move(replacement, file);
            } catch (Exception restoreError) {
                throw new IOException(T("Файл сохранён под новым именем: ", "The file was saved under its new name: ") + replacement + T("\nОбновление каталога и возврат исходного имени не удались.", "\nCould not update the catalog or restore the original filename."), restoreError);
            }
            catalog = previous;
            RefreshShelves(list.SelectedIndex);
            throw;
        }
    }
    /// <summary>
    /// A missing file leads to an offer to locate it. The chosen path is written through Commit,
    /// and the viewer opens on the replacement path.
    /// </summary>
    private void OpenBook(Shelf shelf, string file) {
        if (!File.Exists(file)) {
            if (MessageBox.Show(this, T("Файл не найден. Указать его новое расположение?", "File not found. Choose its new location?"), Text, MessageBoxButtons.YesNo) != DialogResult.Yes) {
                return;
            }
            using (OpenFileDialog open = new OpenFileDialog {
                Filter = T("Книги PDF (*.pdf)|*.pdf", "PDF books (*.pdf)|*.pdf"),
                FileName = Path.GetFileName(file)
            }) {
                if (open.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                string replacement = open.FileName;
                Commit(() => {
                    catalog.UpdatePath(file, replacement);
                }, list.SelectedIndex, () => LaunchPdf(replacement));
                return;
            }
        }
        LaunchPdf(file);
    }
    private void LaunchPdf(string file) {
        // Any open viewer is closed first, so at most one viewer sits in libraryContent.
        ClosePdfViewer();
        focusBeforePdf = ActiveControl;
        ContainerControl focused = focusBeforePdf as ContainerControl;
        // Walks the chain of nested ActiveControl values down to the innermost focused control, so
        // closing the viewer can return focus exactly there.
        while (focused != null && focused.ActiveControl != null) {
            focusBeforePdf = focused.ActiveControl;
            focused = focusBeforePdf as ContainerControl;
        }
        // ClosePdfViewer is passed in as the viewer's close callback.
        pdfViewer = new Viewer(catalog.English, palette, ClosePdfViewer) { Dock = DockStyle.Fill };
        libraryContent.Controls.Add(pdfViewer);
        pdfViewer.BringToFront();
        libraryPage.Hide();
        pdfViewer.Open(file, catalog.TitleOf(file));
    }
    private void ClosePdfViewer() {
        if (pdfViewer == null) {
            return;
        }
        Viewer closing = pdfViewer;
        // The field is cleared before Dispose, so a close call made during disposal returns at the
        // null check.
        pdfViewer = null;
        libraryContent.Controls.Remove(closing);
        closing.Dispose();
        libraryPage.Show();
        // Focus goes back only if the remembered control can still take it.
        if (focusBeforePdf != null && focusBeforePdf.CanFocus) {
            focusBeforePdf.Focus();
        }
        focusBeforePdf = null;
    }
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static int Main() {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) { SetProcessDPIAware(); }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool first;
        ProcessStartInfo update = null;
        // The shared mutex allows one running instance. A second start shows a message and exits
        // with code 0.
        using (Mutex mutex = LibraryLocations.OpenSharedMutex(out first)) {
            if (!first) {
                MessageBox.Show("Библиотека уже открыта.", "Библиотека");
                return 0;
            }
            try {
                string file = Path.Combine(LibraryLocations.DataDirectory, "shelves.xml");
                using (Bookshelf form = new Bookshelf(file)) {
                    Application.Run(form);
                    // A pending update is read while the form still exists. It is started only
                    // after the form is disposed and the mutex is released.
                    update = form.pendingUpdate;
                }
            } catch (Exception ex) {
                MessageBox.Show("Не удалось запустить «Библиотеку».\n" + ex.Message, "Библиотека");
                return 1;
            } finally {
                // Released in finally, so a failed start also frees the mutex before returning 1.
                mutex.ReleaseMutex();
            }
        }
        if (update != null) {
            try {
                // A failure to start the update is reported and yields exit code 1.
                Process.Start(update);
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Библиотека");
                return 1;
            }
        }
        return 0;
    }
    private Color SidebarColor { get { return palette.Sidebar; } }
    /// <summary>
    /// Converts points to pixels at 96 per inch, so 9 points gives a 12 pixel font.
    /// </summary>
    private static Font UiFont(float points, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", points * 96f / 72f, style, GraphicsUnit.Pixel); }
    /// <summary>
    /// Scales a 192-pixel row by cardScale with a floor of 148. A scale of 0.5 gives 96, raised to
    /// 148, and 1.25 gives 240.
    /// </summary>
    private int GridRowHeight { get { return Math.Max(148, (int)Math.Round(192 * cardScale)); } }
    /// <summary>
    /// Returns null when the resource is absent. The image is copied into a new Bitmap because an
    /// Image loaded by FromStream needs its stream kept open, and the copy lets the stream be
    /// disposed here.
    /// </summary>
    private static Image ResourceImage(string name) {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            if (s == null) {
                return null;
            }
            using (Image source = Image.FromStream(s)) {
                return new Bitmap(source);
            }
        }
    }
}
