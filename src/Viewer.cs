/*
 * Renders a PDF's pages into bitmaps through PDFium and shows them one under another in a
 * scrolling column, below a bar with a Back button and the title. Viewer.Open asks Pdf.Render for
 * every page at a width taken from the panel's current size, and on failure shows one message
 * label instead. Each page bitmap is allocated by Render, owned by its PictureBox, and disposed by
 * Viewer.Dispose. Render takes a document and then its pages from PDFium and closes each one in a
 * finally block. RenderPage copies PDFium's native pixel buffer row by row into a GDI+ bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// The built-in reader: a bar with Back and the book's title, and the PDF's pages below it.
/// </summary>
internal sealed class Viewer : UserControl {
    /// <summary>
    /// Picks the language of every text built through T: English when true, Russian otherwise.
    /// </summary>
    private readonly bool english;
    private readonly Label title;
    private readonly FlowLayoutPanel pages;

    /// <summary>
    /// close is called only by the Back button; closing is left to the caller.
    /// </summary>
    public Viewer(bool english, AppPalette palette, Action close) {
        this.english = english;
        BackColor = palette.Background; ForeColor = palette.Ink;
        Panel bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = palette.Surface };
        ReferenceButton back = new ReferenceButton { Text = T("‹  Назад", "‹  Back"), BackColor = palette.Surface,
            ForeColor = palette.Ink, Left = 10, Top = 7, Width = 110, Height = 32, Cursor = Cursors.Hand, Palette = palette };
        back.Click += (sender, args) => close();
        // UseMnemonic is off so an ampersand in a title shows as itself. AutoEllipsis and the
        // right anchor shorten long titles as the bar is resized.
        title = new Label { Left = 134, Top = 0, Height = 46, Width = 900, TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true, UseMnemonic = false, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            Font = new Font(Font.FontFamily, Font.Size + 2f, FontStyle.Bold) };
        bar.Controls.AddRange(new Control[] { back, title });
        pages = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, BackColor = palette.Background, ForeColor = palette.Ink };
        // Pages is added before the bar because docking handles the last added control first. The
        // bar then takes the top 46 pixels and pages fills the rest; added in the other order, the
        // fill panel would lie under the bar.
        Controls.Add(pages);
        Controls.Add(bar);
    }

    private string T(string russian, string englishText) { return english ? englishText : russian; }

    public void Open(string file, string bookTitle) {
        title.Text = bookTitle;
        // The render width is the panel width less 40, kept within 320 to 900: a client width of
        // 1000 gives 900, 500 gives 460, and 200 gives 320.
        int width = Math.Max(320, Math.Min(900, pages.ClientSize.Width - 40));
        // int.MaxValue puts no limit on the page count, so every page is drawn.
        Bitmap[] rendered = Pdf.Render(file, width, int.MaxValue);
        // Null covers both a missing file and one PDFium can't load; both get the same message
        // with the bare file name.
        if (rendered == null) {
            pages.Controls.Add(new Label { AutoSize = true, Margin = new Padding(24), UseMnemonic = false,
                Text = T("Не удалось открыть PDF: ", "Could not open the PDF: ") + Path.GetFileName(file) });
            return;
        }
        // The left margin centres the column: a client width of 1000 with a width of 900 gives 50.
        // A negative result is raised to 12.
        int left = Math.Max(12, (pages.ClientSize.Width - width) / 2);
        foreach (Bitmap page in rendered)
            pages.Controls.Add(new PictureBox { Image = page, SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(left, 12, 12, 4) });
    }

    protected override void Dispose(bool disposing) {
        // PictureBox does not dispose its Image, so the page bitmaps are released here, before
        // base.Dispose disposes the controls.
        if (disposing) foreach (Control page in pages.Controls) { PictureBox picture = page as PictureBox; if (picture != null && picture.Image != null) picture.Image.Dispose(); }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Page rendering through the PDFium library of the bblanchon.PDFium package.
/// </summary>
internal static class Pdf {
    /// <summary>
    /// Set once FPDF_InitLibrary has run, so the library is initialised on the first Render call
    /// and not again.
    /// </summary>
    private static bool initialized;

    /// <summary>
    /// Renders up to maxPages pages at the given width in pixels; null when the file is not a
    /// readable PDF.
    /// </summary>
    public static Bitmap[] Render(string file, int width, int maxPages) {
        if (!File.Exists(file)) return null;
        if (!initialized) { FPDF_InitLibrary(); initialized = true; }
        // The path goes over as UTF-8 bytes with a terminating zero, since PDFium reads a C
        // string; the password is null.
        IntPtr document = FPDF_LoadDocument(Encoding.UTF8.GetBytes(file + "\0"), null);
        if (document == IntPtr.Zero) return null;
        try {
            List<Bitmap> result = new List<Bitmap>();
            int count = Math.Min(maxPages, FPDF_GetPageCount(document));
            for (int index = 0; index < count; index++) {
                IntPtr page = FPDF_LoadPage(document, index);
                // A page PDFium can't load is skipped, so the array may hold fewer bitmaps than
                // the page count.
                if (page == IntPtr.Zero) continue;
                try {
                    // The height keeps the page's aspect ratio. An A4 page of 595 by 842 points at
                    // width 900 gives 900 × 842 / 595 ≈ 1273.6, rounded to 1274. The Max calls
                    // keep a zero page width from dividing by zero and the height at least 1.
                    int height = Math.Max(1, (int)Math.Round(width * FPDF_GetPageHeight(page) / Math.Max(1, FPDF_GetPageWidth(page))));
                    result.Add(RenderPage(page, width, height));
                } finally { FPDF_ClosePage(page); }
            }
            return result.ToArray();
        } finally { FPDF_CloseDocument(document); }
    }

    private static Bitmap RenderPage(IntPtr page, int width, int height) {
        // Alpha 0 makes the bitmap opaque, with 4 bytes per pixel.
        IntPtr pixels = FPDFBitmap_Create(width, height, 0);
        try {
            // PDFium draws onto what the bitmap already holds, so the page gets a white background
            // first.
            FPDFBitmap_FillRect(pixels, 0, 0, width, height, 0xFFFFFFFF);
            // Flag 1 draws annotations too; PDFium's buffer is BGRx, the layout of Format32bppRgb.
            FPDF_RenderPageBitmap(pixels, page, 0, 0, width, height, 0, 1);
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            IntPtr buffer = FPDFBitmap_GetBuffer(pixels); int stride = FPDFBitmap_GetStride(pixels);
            // Strides may be wider than width × 4, so rows are copied one at a time through this
            // managed row. Only the pixel bytes are copied, and each buffer's padding is skipped.
            byte[] row = new byte[width * 4];
            for (int y = 0; y < height; y++) {
                Marshal.Copy(buffer + y * stride, row, 0, row.Length);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            // The GDI+ bitmap keeps its own copy of the pixels, so the PDFium bitmap can be
            // destroyed in the finally block after this.
            bitmap.UnlockBits(data);
            return bitmap;
        } finally { FPDFBitmap_Destroy(pixels); }
    }

    /// <summary>
    /// All entry points are cdecl functions of the native library pdfium, resolved when each is
    /// first called.
    /// </summary>
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_InitLibrary();
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDF_LoadDocument(byte[] path, string password);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_CloseDocument(IntPtr document);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern int FPDF_GetPageCount(IntPtr document);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_ClosePage(IntPtr page);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern double FPDF_GetPageWidth(IntPtr page);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern double FPDF_GetPageHeight(IntPtr page);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
}
