/*
 * Supplies the look of shelves and their books in a Windows Forms UI. ShelfStyle turns a shelf's
 * stored colour, tag and marker values into colours and labels, and provides colour blending and
 * rounded-rectangle paths. AppPalette holds one of three colour schemes and recursively restyles
 * dialogs and context menus to match. ShelfList is an owner-drawn list box that paints each shelf
 * as a card with a row of book spines sized from file lengths; it briefly lifts the spines of the
 * newly selected or drop-target row, and its Palette must be set before any row is painted.
 * BookSelectionFrame is a translucent borderless overlay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal static class ShelfStyle {
  /// <summary>
  /// Shelf accent colours, chosen by Shelf.ColorIndex; ColorFor falls back to the first entry for
  /// any index outside these seven.
  /// </summary>
  private static readonly Color[] Colors = new Color[] {
    Color.FromArgb(115, 91, 77), Color.FromArgb(98, 111, 83), Color.FromArgb(139, 81, 66),
    Color.FromArgb(112, 91, 119), Color.FromArgb(146, 111, 59), Color.FromArgb(83, 105, 123),
    Color.FromArgb(101, 96, 90) };
  /// <summary>
  /// Symbols for the older marker index; entry 0 is empty so that marker 0 shows nothing.
  /// </summary>
  private static readonly string[] LegacyMarkers = new string[] { "", "★", "◆", "●", "■", "▲", "♥", "⚑" };
  /// <summary>
  /// The two tag arrays are parallel: the same index is the same preset in either language, and
  /// index 0 is the no-tag entry.
  /// </summary>
  private static readonly string[] RussianTags = new string[] { "Без метки", "Учебники", "Практика", "Экзамены", "Справочники", "Художественная", "Научпоп", "Методика", "К прочтению", "Избранное" };
  private static readonly string[] EnglishTags = new string[] { "No tag", "Textbooks", "Practice", "Exams", "Reference", "Fiction", "Popular science", "Teaching", "To read", "Favorites" };

  public static Color ColorFor(Shelf shelf) {
    // The index is clamped rather than trusted: a stored ColorIndex of 9 or -1 draws with
    // Colors[0].
    return Colors[shelf.ColorIndex >= 0 && shelf.ColorIndex < Colors.Length ? shelf.ColorIndex : 0];
  }
  public static string[] Tags(bool english) { return english ? EnglishTags : RussianTags; }
  /// <summary>
  /// The colour that a shelf with this colour index is drawn in, shown as the editor's swatch.
  /// </summary>
  public static Color Backing(bool english, int colorIndex) { return ColorFor(new Shelf { ColorIndex = colorIndex }); }
  /// <summary>
  /// A preset name in either language becomes its index, empty text means no tag, and any other
  /// text is kept as the shelf's own tag.
  /// </summary>
  public static void ApplyTag(Shelf shelf, string text, bool english) {
    // Null becomes empty and surrounding spaces are dropped, so " Practice " still matches a
    // preset.
    string tag = (text ?? "").Trim();
    // The current language is searched first, then the other one, so a name typed in either
    // language maps to the same index.
    int preset = Array.FindIndex(Tags(english), name => string.Equals(name, tag, StringComparison.CurrentCultureIgnoreCase));
    if (preset < 0) preset = Array.FindIndex(Tags(!english), name => string.Equals(name, tag, StringComparison.CurrentCultureIgnoreCase));
    // No match leaves preset at -1, which is stored as index 0. "Poetry" gives TagIndex 0 and
    // CustomTag "Poetry"; "practice" gives TagIndex 2 and no custom tag; empty text matches no
    // preset and gives 0 and null.
    shelf.TagIndex = Math.Max(0, preset);
    shelf.CustomTag = preset < 0 && tag.Length > 0 ? tag : null;
  }
  public static string TagFor(Shelf shelf, bool english) {
    // Lookup order: a custom tag wins, then a preset above 0 in the requested language, then a
    // legacy marker from 1 to 7, otherwise the empty string.
    if (!string.IsNullOrWhiteSpace(shelf.CustomTag)) return shelf.CustomTag;
    string[] tags = Tags(english);
    if (shelf.TagIndex > 0 && shelf.TagIndex < tags.Length) return tags[shelf.TagIndex];
    return shelf.MarkerIndex > 0 && shelf.MarkerIndex < LegacyMarkers.Length ? LegacyMarkers[shelf.MarkerIndex] : "";
  }
  public static Color Mix(Color background, Color accent, double ratio) {
    // Linear blend per channel, truncated to int; ratio 0 gives the background and 1 the accent.
    // Mixing (100,100,100) toward (200,0,50) at 0.25 gives (125,75,87). Alpha is not blended, so
    // the result is opaque.
    return Color.FromArgb((int)(background.R + (accent.R - background.R) * ratio),
      (int)(background.G + (accent.G - background.G) * ratio), (int)(background.B + (accent.B - background.B) * ratio));
  }
  public static GraphicsPath Rounded(Rectangle rectangle, int radius) {
    // Four quarter arcs in clockwise order (top-left, top-right, bottom-right, bottom-left) joined
    // by CloseFigure. The corners only stay separate while radius*2 fits within the rectangle's
    // width and height. The caller disposes the path.
    GraphicsPath path = new GraphicsPath();
    int size = radius * 2;
    path.AddArc(rectangle.Left, rectangle.Top, size, size, 180f, 90f);
    path.AddArc(rectangle.Right - size, rectangle.Top, size, size, 270f, 90f);
    path.AddArc(rectangle.Right - size, rectangle.Bottom - size, size, size, 0f, 90f);
    path.AddArc(rectangle.Left, rectangle.Bottom - size, size, size, 90f, 90f);
    path.CloseFigure();
    return path;
  }
}

internal sealed class AppPalette {
  /// <summary>
  /// Three schemes selected by position: Index 0 is Classic, Index 2 is Dark and Index 1 is the
  /// light one. Pick relies on the same order.
  /// </summary>
  public static readonly AppPalette[] Options = new AppPalette[] {
    new AppPalette(0, 0xFAF3ED, 0xFCF6F0, 0xFCF8F4, 0x29221E, 0x995E3D),
    new AppPalette(1, 0xF7F9FC, 0xFFFFFF, 0xFBFDFF, 0x1C293A, 0x305E91),
    new AppPalette(2, 0x191D25, 0x252B36, 0x202632, 0xEAF0F8, 0x3B6294)
  };
  public readonly Color Background, Surface, Input, Text, Accent;
  public readonly int Index;
  public bool Dark { get { return Index == 2; } }
  public bool Classic { get { return Index == 0; } }
  private AppPalette(int index, int background, int surface, int input, int text, int accent) {
    Index = index; Background = Rgb(background); Surface = Rgb(surface); Input = Rgb(input);
    Text = Rgb(text); Accent = Rgb(accent);
  }
  /// <summary>
  /// Maps any stored index outside 0..2 to the classic scheme.
  /// </summary>
  internal static int Resolve(int index) { return index < 0 || index >= Options.Length ? 0 : index; }
  /// <summary>
  /// The values are plain 24-bit RGB; ORing in a full alpha byte makes every palette colour opaque.
  /// </summary>
  private static Color Rgb(int color) { return Color.FromArgb(color | unchecked((int)0xff000000)); }
  /// <summary>
  /// Returns the first argument for the classic scheme, the third for dark and the second for
  /// light.
  /// </summary>
  internal Color Pick(int classic, int light, int dark) { return Rgb(Classic ? classic : Dark ? dark : light); }
  /// <summary>
  /// Ink differs from Text only under the classic scheme.
  /// </summary>
  internal Color Ink { get { return Classic ? Rgb(0x2a2521) : Text; } }
  internal Color Sidebar { get { return Pick(0xf4e8de, 0xeaf0f7, 0x202531); } }
  internal Color Footer { get { return Pick(0xf6ebe2, 0xeff3f8, 0x222834); } }
  internal Color Badge { get { return Pick(0xede0d5, 0xe6eef8, 0x343e50); } }
  internal Color Border { get { return Pick(0xdaccc2, 0xc6d3e3, 0x495466); } }
  internal Color Muted { get { return Pick(0x766f68, 0x53667d, 0xb8c4d6); } }
  internal Color TitleBar { get { return Pick(0x402b21, 0xe2ebf6, 0x171c26); } }
  internal Color TitleStart { get { return Pick(0x483024, 0xf0f5fb, 0x232c3a); } }
  internal Color TitleEnd { get { return Pick(0x31221c, 0xdce7f4, 0x171e29); } }
  internal Color TitleInk { get { return Pick(0xfaf4e9, 0x1c293a, 0xeaf0f8); } }
  internal Color ShelfBack { get { return Pick(0x56301b, 0xe9eef5, 0x222935); } }

  internal void StyleDialog(Control control) {
    // The classic scheme leaves dialogs with their default system colours.
    if (Classic) return;
    Button button = control as Button; ComboBox combo = control as ComboBox;
    // A button whose BackColor already equals Accent is the highlighted button. It keeps the
    // accent fill and gets white text.
    bool accentButton = button != null && button.BackColor == Accent;
    bool input = control is TextBoxBase || combo != null || control is NumericUpDown;
    // Text boxes, combo boxes and numeric inputs get Input; buttons and list boxes get Surface;
    // every other control gets Background.
    control.BackColor = accentButton ? Accent : input ? Input : button != null || control is ListBox ? Surface : Background;
    control.ForeColor = accentButton ? Color.White : Text;
    if (combo != null) { combo.FlatStyle = FlatStyle.Flat; }
    ReferenceButton reference = button as ReferenceButton;
    // A ReferenceButton takes the palette itself, while other buttons are made flat with a
    // Border-coloured outline.
    if (reference != null) {
      reference.Palette = this;
    } else if (button != null) { button.FlatStyle = FlatStyle.Flat; button.UseVisualStyleBackColor = false;
      button.FlatAppearance.BorderColor = Border; }
    // Recurses through all descendants, so calling it once on the form styles the whole dialog.
    foreach (Control child in control.Controls) StyleDialog(child);
  }
  internal void StyleMenu(ContextMenuStrip menu) {
    // Under the classic scheme Color.Empty clears any colours set earlier, and the menu returns to
    // the default manager renderer. This lets a menu switch back after a darker scheme.
    menu.BackColor = Classic ? Color.Empty : Surface; menu.ForeColor = Classic ? Color.Empty : Text;
    if (Classic) menu.RenderMode = ToolStripRenderMode.ManagerRenderMode;
    else menu.Renderer = new ToolStripProfessionalRenderer(new MenuColors(this)) { RoundedEdges = false };
    foreach (ToolStripItem item in menu.Items) item.ForeColor = Classic ? Color.Empty : Text;
  }

  /// <summary>
  /// Colour table for the professional renderer. Drop-down and image margin use Surface, borders
  /// and separators use Border, and hover and check backgrounds use Badge.
  /// </summary>
  private sealed class MenuColors : ProfessionalColorTable {
    private readonly AppPalette palette;
    internal MenuColors(AppPalette palette) { this.palette = palette; }
    public override Color ToolStripDropDownBackground { get { return palette.Surface; } }
    public override Color ImageMarginGradientBegin { get { return palette.Surface; } }
    public override Color ImageMarginGradientMiddle { get { return palette.Surface; } }
    public override Color ImageMarginGradientEnd { get { return palette.Surface; } }
    public override Color MenuBorder { get { return palette.Border; } }
    public override Color SeparatorDark { get { return palette.Border; } }
    public override Color SeparatorLight { get { return palette.Surface; } }
    public override Color MenuItemSelected { get { return palette.Badge; } }
    public override Color MenuItemBorder { get { return palette.Border; } }
    public override Color CheckBackground { get { return palette.Badge; } }
  }
}

internal sealed class ShelfList : ListBox {
  public bool Dark { get; set; }
  public AppPalette Palette { get; set; }
  public bool English { get; set; }
  /// <summary>
  /// Upper limit of spines drawn on one shelf; SpineCount and usageScale both scale against it.
  /// </summary>
  private const int Capacity = 16;
  private static readonly Color[] Spines = new Color[] { Color.FromArgb(155, 32, 50),
    Color.FromArgb(186, 110, 89), Color.FromArgb(78, 67, 70),
    Color.FromArgb(186, 59, 73), Color.FromArgb(121, 93, 99),
    Color.FromArgb(168, 129, 111) };
  /// <summary>
  /// Ticks about every 16 ms while a row's lift animation runs.
  /// </summary>
  private readonly Timer animation = new Timer { Interval = 16 };
  /// <summary>
  /// Cache of book sizes keyed by file path, ignoring case. Each file's length is read at most once
  /// per list.
  /// </summary>
  private readonly Dictionary<string, double> bookSizes = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
  private readonly Stopwatch elapsed = new Stopwatch();
  /// <summary>
  /// Row currently animating and row highlighted as a drop target; -1 means none.
  /// </summary>
  private int animatedIndex = -1, dropIndex = -1;

  public ShelfList() {
    DrawMode = DrawMode.OwnerDrawFixed; ItemHeight = 122;
    AccessibleName = "Полки";
    Cursor = Cursors.Hand;
    animation.Tick += delegate {
      InvalidateRow(animatedIndex);
      // The tick that passes 260 ms still invalidates the row, so the last paint shows phase 1 and
      // the books at rest.
      if (elapsed.ElapsedMilliseconds >= 260) animation.Stop();
    };
  }
  internal static int SpineCount(int count) {
    // Caps the number of spines drawn: up to 5 books all show, 9 shows 8, 15 shows 11, and 25
    // shows 16.
    return count <= 5 ? count : count <= 10 ? Math.Min(count, 8) : count <= 20 ? 11 : Capacity;
  }
  /// <summary>
  /// Setting the same index again does nothing. -1 clears the highlight, repaints the old row and
  /// starts no animation.
  /// </summary>
  internal void HighlightDrop(int index) { if (index == dropIndex) return;
    int old = dropIndex; dropIndex = index; InvalidateRow(old); if (index >= 0) AnimateRow(index); }
  // Keyboard and programmatic restores change this too; the row animation must live on the list.
  protected override void OnSelectedIndexChanged(EventArgs e) { base.OnSelectedIndexChanged(e); AnimateRow(SelectedIndex); }
  private void AnimateRow(int index) {
    // The old row is repainted after animatedIndex has moved on, so it is drawn at phase 1 with
    // its books settled.
    int old = animatedIndex; animatedIndex = index; InvalidateRow(old);
    if (index < 0) { animation.Stop(); return; }
    elapsed.Restart(); InvalidateRow(index); animation.Start();
  }
  /// <summary>
  /// Indexes that are -1 or past the end are ignored, so callers can pass a stale or empty index.
  /// </summary>
  private void InvalidateRow(int index) { if (index >= 0 && index < Items.Count) Invalidate(GetItemRectangle(index)); }
  protected override void OnDrawItem(DrawItemEventArgs e) {
    if (e.Index < 0 || e.Index >= Items.Count) return;
    Shelf shelf = (Shelf)Items[e.Index]; bool drop = e.Index == dropIndex;
    bool selected = (e.State & DrawItemState.Selected) != 0;
    // Phase runs from 0 to 1 over 260 ms for the animated row; every other row draws at 1, at
    // rest.
    double phase = e.Index == animatedIndex ? Math.Min(1, elapsed.ElapsedMilliseconds / 260d) : 1;
    PaintShelfWidget(e.Graphics, e.Bounds, shelf, BackColor, drop, selected, phase);
    if ((e.State & DrawItemState.Focus) != 0)
      ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(e.Bounds, -7, -8));
  }
  /// <summary>
  /// Draws a whole shelf card. It is also callable with a foreign background colour and large=true,
  /// which doubles spine heights and enlarges the title. It reads Palette, so that must be set
  /// first.
  /// </summary>
  internal void PaintShelfWidget(Graphics graphics, Rectangle bounds, Shelf shelf, Color backgroundColor,
      bool target = false, bool selected = false, double phase = 1, bool large = false) {
    Rectangle widget = Rectangle.Inflate(bounds, -4, -5);
    Color accent = ShelfStyle.ColorFor(shelf), raised = Palette.Surface;
    // Fill strength shows state: a drop target tints 32% toward the accent, a selected row 18%,
    // and others 6%.
    Color fill = ShelfStyle.Mix(raised, accent, target ? .32 : selected ? .18 : .06);
    Color text = Palette.Text;
    // On a dark list the accent is lightened 48% toward white, so borders and pills stay visible.
    Color label = Dark ? ShelfStyle.Mix(accent, Color.White, .48) : accent;

    using (SolidBrush parent = new SolidBrush(backgroundColor)) {
      using (SolidBrush brush = new SolidBrush(fill))
      using (Pen border = new Pen(target ? label : ShelfStyle.Mix(fill, label, selected ? .8 : .32),
        target ? 2 : 1))
      using (GraphicsPath body = ShelfStyle.Rounded(new Rectangle(widget.X, widget.Y,
          widget.Width - 1, widget.Height - 1), 11)) {
        graphics.FillRectangle(parent, bounds);
        SmoothingMode old = graphics.SmoothingMode; graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.FillPath(brush, body); graphics.DrawPath(border, body); graphics.SmoothingMode = old;

        string countText = shelf.Books.Count.ToString(); int counterWidth = Math.Max(27,
          TextRenderer.MeasureText(countText, Font).Width + 7);
        string tag = ShelfStyle.TagFor(shelf, English);
        int left = widget.Left + 13, titleTop = widget.Top + 8;
        Rectangle title = new Rectangle(left, titleTop, widget.Right - left - counterWidth - 22, 24);
        Rectangle counter = new Rectangle(widget.Right - counterWidth - 12, widget.Top + 9, counterWidth, 22);
        using (SolidBrush pill = new SolidBrush(ShelfStyle.Mix(fill, label, .16)))
        using (GraphicsPath counterPath = ShelfStyle.Rounded(counter, 10)) {
          graphics.FillPath(pill, counterPath);
          // Only the large variant creates a bold font three points larger. The using statement
          // accepts null, so the normal case disposes nothing.
          using (Font bigFont = large ? new Font(Font.FontFamily, Font.Size + 3f, FontStyle.Bold, Font.Unit) : null)
            TextRenderer.DrawText(graphics, shelf.ShowOnHome ? "★ " + shelf.Name : shelf.Name,
              bigFont ?? Font, title, text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
              TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
          TextRenderer.DrawText(graphics, countText, Font, counter, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

          int y = widget.Top + 34;
          if (tag.Length > 0) {
            // The tag chip fits its text plus 14 px, and is clamped between 26 px and the widget
            // width minus 26.
            int chipWidth = Math.Min(widget.Width - 26,
              Math.Max(26, TextRenderer.MeasureText(tag, Font).Width + 14));
            Rectangle chip = new Rectangle(title.X, y, chipWidth, 22);
            using (SolidBrush tagFill = new SolidBrush(ShelfStyle.Mix(fill, label, .19)))
            using (GraphicsPath tagPath = ShelfStyle.Rounded(chip, 10)) graphics.FillPath(tagFill, tagPath);
            chip = Rectangle.Inflate(chip, -6, 0);
            TextRenderer.DrawText(graphics, tag, Font, chip, text,
              TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
              TextFormatFlags.VerticalCenter);
            // The description row moves down 24 px when a tag chip takes the line under the title.
            y += 24;
          }
          if (!string.IsNullOrWhiteSpace(shelf.Description)) {
            Rectangle description = new Rectangle(title.X, y, widget.Width - 26, 20);
            // Line breaks become spaces so a multi-line description fits the single ellipsized
            // line.
            TextRenderer.DrawText(graphics, shelf.Description.Replace('\n', ' ').Replace('\r', ' '), Font,
              description, ShelfStyle.Mix(text, fill, .28),
              TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
          }
          // The board is a 5 px bar 15 px above the widget bottom with a 1 px lighter lip on top;
          // spines stand on its baseline.
          int boardLeft = widget.Left + 12, width = widget.Width - 24, baseline = widget.Bottom - 15;
          using (SolidBrush board = new SolidBrush(Color.FromArgb(132, 90, 76)))
          using (SolidBrush lip = new SolidBrush(Color.FromArgb(188, 141, 121))) {
            graphics.FillRectangle(board, boardLeft, baseline, width, 5);
            graphics.FillRectangle(lip, boardLeft, baseline, width, 1);
            if (shelf.Books.Count == 0) DrawEmptyShelf(graphics, boardLeft, baseline, width);
            else {
              int displayed = SpineCount(shelf.Books.Count);
              double[] weights = shelf.Books.Take(displayed).Select(BookSize).ToArray();
              // Each weight from 0 to 1 becomes a relative width factor from 0.75 to 1.30.
              double[] scales = weights.Select(size => 0.75 + 0.55 * size).ToArray();
              // Fraction of the board the spines may fill: 3 books use 3/16, 6 to 10 use half, 11
              // to 20 two thirds, and more than 20 the whole board.
              double usageScale = shelf.Books.Count <= 5 ? displayed / (double)Capacity :
                shelf.Books.Count <= 10 ? .5 : shelf.Books.Count <= 20 ? 2 / 3.0 : 1;
              // shareScale turns width factors into pixels, so all displayed spines together span
              // width * usageScale.
              double shareScale = width * usageScale / scales.Sum(); double used = 0;
              for (int i = 0; i < displayed; i++) {
                string file = shelf.Books[i];
                uint hash = 2166136261;
                // Hashes shelf name and path by xor then multiply per character, with uint
                // wraparound; it sets the height jitter and the spine colour.
                foreach (char c in shelf.Name + "|" + file) hash = (hash ^ c) * 16777619;
                // Variation is deterministic per (shelf, file), so it stays
                // stable across repaints and restarts.
                int height = 12 + (int)Math.Round(weights[i] * 12) + (int)(hash % 5);
                if (large) height *= 2;
                // Width is the rounded end position minus the rounded start. This keeps spines
                // adjacent without rounding drift; spine - 2 leaves the gap, and 4 is the minimum.
                int spine = Math.Max(4, (int)Math.Round(used + scales[i] * shareScale) - (int)Math.Round(used));
                // The lift follows sin(phase·π): zero at phase 0 and 1, and a peak of 4 to 6 px
                // halfway, varying by position.
                int offset = (int)Math.Round(Math.Sin(phase * Math.PI) * (4 + i % 3));
                int top = baseline - height - offset, x = boardLeft + (int)Math.Round(used);
                used += scales[i] * shareScale;
                using (SolidBrush book = new SolidBrush(Spines[hash % (uint)Spines.Length])) {
                  graphics.FillRectangle(book, x, top, spine - 2, height);
                }
                using (SolidBrush detail = new SolidBrush(Color.FromArgb(105, Color.White))) {
                  graphics.FillRectangle(detail, x + 1, top + 5, Math.Max(1, spine - 4), 2);
                  graphics.FillRectangle(detail, x + 1, top + height - 6, Math.Max(1, spine - 4), 1);
                }
              }
            }
          }
        }
      }
    }
  }
  /// <summary>
  /// Maps file length onto 0 to 1 on a log scale: log(1 + length/256 KiB) / log 401. A 1 MiB file
  /// gives about 0.27, and 100 MiB or more gives 1.
  /// </summary>
  private double BookSize(string file) {
    double size;
    if (bookSizes.TryGetValue(file, out size)) return size;
    // I/O and permission errors keep this default, and it is cached as well, so a failing file is
    // not retried on every paint.
    size = 0.35; // unavailable files still remain visible
    try { long length = new FileInfo(file).Length;
      size = Math.Min(1.0, Math.Log(1 + length / (256.0 * 1024)) / Math.Log(401)); }
    catch (IOException) {} catch (UnauthorizedAccessException) {}
    bookSizes[file] = size; return size;
  }
  // Empty shelves read as part of the architecture: thin rays behind the board
  // and dust on it, avoiding a literal metaphor of an empty container.
  private static void DrawEmptyShelf(Graphics graphics, int left, int baseline, int width) {
    // The fan's shared point sits 4 px in from the board's right end and 39 px above the baseline.
    Point origin = new Point(left + width - 4, baseline - 39);
    Color haze = Color.FromArgb(163, 151, 150);
    using (Pen ray = new Pen(haze)) {
      // Straight grazing rays held by a common merging point at the shelf end,
      // reading as an emblem of an empty shelf.
      Point[] directions = new Point[] { new Point(-38, 0), new Point(-33, 14),
        new Point(-22, 27), new Point(-10, 34), new Point(0, 38) };
      foreach (Point end in directions)
        graphics.DrawLine(ray, origin, new Point(origin.X + end.X, origin.Y + end.Y));
      // Level lines crossing all five rays closes the fan into one emblem
      // instead of five unrelated lines.
      for (int radius = 1; radius <= 3; radius++) {
        // The level lines cross every ray at 1/4, 2/4 and 3/4 of its length.
        graphics.DrawLines(ray, directions.Select(direction => new Point(
          origin.X + direction.X * radius / 4, origin.Y + direction.Y * radius / 4)).ToArray());
      }
    }
    // Eight dust specks with positions derived from i, so every repaint places them identically. x
    // steps by 31 px, wrapping within width - 8, and y rises 0, 2 or 4 px above the lip.
    using (SolidBrush dust = new SolidBrush(Color.FromArgb(166, 146, 137)))
      for (int i = 0; i < 8; i++)
        graphics.FillEllipse(dust, left + 5 + i * 31 % (width - 8), baseline - 3 - i % 3 * 2, i % 2 + 1, 2);
  }
  /// <summary>
  /// The timer is disposed with the list, so no tick arrives after disposal.
  /// </summary>
  protected override void Dispose(bool disposing) { if (disposing) animation.Dispose(); base.Dispose(disposing); }
}

internal sealed class BookSelectionFrame : Form {
  public BookSelectionFrame() {
    // Borderless, manually placed, topmost and kept off the taskbar. At 25% opacity it reads as a
    // blue tint over whatever lies beneath.
    AutoScaleMode = AutoScaleMode.None; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
    ShowInTaskbar = false; TopMost = true; BackColor = Color.FromArgb(24, 110, 206); Opacity = .25;
  }
  /// <summary>
  /// Showing the frame does not take focus from the window that is active.
  /// </summary>
  protected override bool ShowWithoutActivation { get { return true; } }
  protected override CreateParams CreateParams { get { CreateParams value = base.CreateParams; value.ExStyle |= 0x80800A0; return value; } }
  protected override void OnPaint(PaintEventArgs e) {
    // Draws a 2 px outline at the frame's edge. Math.Max keeps the rectangle size from going
    // negative at zero size.
    using (Pen pen = new Pen(Color.FromArgb(16, 53, 110), 2)) e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
  }
}
