using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A flat button whose border and hover colours follow the palette.
/// </summary>
internal class ReferenceButton : Button {
    private AppPalette palette;
    public AppPalette Palette {
        get { return palette; }
        set {
            palette = value;
            FlatStyle = FlatStyle.Flat; UseVisualStyleBackColor = false;
            bool accent = BackColor == value.Accent;
            FlatAppearance.BorderColor = accent ? value.Accent : value.Border;
            FlatAppearance.MouseOverBackColor = accent ? ShelfStyle.Mix(value.Accent, Color.White, .15) : value.Badge;
            FlatAppearance.MouseDownBackColor = ShelfStyle.Mix(value.Badge, value.Accent, .25);
        }
    }
}

/// <summary>
/// A flat check box whose box colours follow the palette.
/// </summary>
internal class LibraryCheckBox : CheckBox {
    private AppPalette palette;
    public AppPalette Palette {
        get { return palette; }
        set {
            palette = value;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = value.Border;
            FlatAppearance.CheckedBackColor = value.Input;
            FlatAppearance.MouseOverBackColor = value.Badge;
        }
    }
}

/// <summary>
/// One book of a books view; Tag holds the book's file path.
/// </summary>
internal class BookCardPanel : Panel {
    private bool selected;
    public Color SelectionColor;
    public BookCardPanel() { DoubleBuffered = true; }
    public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (selected) using (Pen pen = new Pen(SelectionColor, 3)) e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
    }
}

/// <summary>
/// A tile of Home or of the Shelves section: a shelf, or a book placed on Home (File).
/// </summary>
internal class HomeEntry : Control {
    public Shelf Shelf;
    public string File;
    public bool Wide;
    public HomeEntry() { DoubleBuffered = true; Cursor = Cursors.Hand; }
}
