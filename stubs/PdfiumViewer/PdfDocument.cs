// Stand-in for the PdfiumViewer package, which the registry does not serve: only the members
// that PrintServer calls, handing the work to the native pdfium of bblanchon.PDFium.Linux.
namespace PdfiumViewer
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;

    public enum PdfRenderFlags
    {
        Annotations = 1,
    }

    public sealed class PdfDocument : IDisposable
    {
        private const int FPDF_ANNOT = 0x01;
        private const int FPDFBitmap_BGRA = 4;

        [DllImport("pdfium")]
        private static extern void FPDF_InitLibrary();

        [DllImport("pdfium")]
        private static extern IntPtr FPDF_LoadDocument(string file_path, string password);

        [DllImport("pdfium")]
        private static extern void FPDF_CloseDocument(IntPtr document);

        [DllImport("pdfium")]
        private static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport("pdfium")]
        private static extern int FPDF_GetPageSizeByIndex(IntPtr document, int page_index, out double width, out double height);

        [DllImport("pdfium")]
        private static extern IntPtr FPDF_LoadPage(IntPtr document, int page_index);

        [DllImport("pdfium")]
        private static extern void FPDF_ClosePage(IntPtr page);

        [DllImport("pdfium")]
        private static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr first_scan, int stride);

        [DllImport("pdfium")]
        private static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        [DllImport("pdfium")]
        private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

        static PdfDocument()
        {
            FPDF_InitLibrary();
        }

        private IntPtr document;

        private PdfDocument(IntPtr document)
        {
            this.document = document;
            var sizes = new List<SizeF>();
            int pageCount = FPDF_GetPageCount(document);
            for (int i = 0; i < pageCount; i++)
            {
                FPDF_GetPageSizeByIndex(document, i, out double width, out double height);
                sizes.Add(new SizeF((float)width, (float)height));
            }
            PageSizes = sizes;
        }

        /// <summary>
        /// Throws when pdfium cannot open the file.
        /// </summary>
        public static PdfDocument Load(string path)
        {
            IntPtr document = FPDF_LoadDocument(path, null);
            if (document == IntPtr.Zero)
            {
                // PdfiumViewer throws its own PdfException when a document cannot be opened; this
                // stub throws InvalidOperationException instead.
                throw new InvalidOperationException("pdfium could not open " + path);
            }
            return new PdfDocument(document);
        }

        public int PageCount => PageSizes.Count;

        /// <summary>
        /// Page sizes in points.
        /// </summary>
        public IList<SizeF> PageSizes { get; }

        /// <summary>
        /// Renders one page onto a white 32bpp ARGB bitmap of width x height pixels.
        /// </summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            // dpiX and dpiY are ignored here, so the bitmap keeps its default resolution;
            // PdfiumViewer sets the bitmap's resolution from them.
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
            }
            IntPtr pdfPage = FPDF_LoadPage(document, page);
            if (pdfPage == IntPtr.Zero)
            {
                bitmap.Dispose();
                throw new InvalidOperationException("pdfium could not load page " + page);
            }
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                IntPtr pdfBitmap = FPDFBitmap_CreateEx(width, height, FPDFBitmap_BGRA, data.Scan0, data.Stride);
                try
                {
                    FPDF_RenderPageBitmap(pdfBitmap, pdfPage, 0, 0, width, height, 0, (flags & PdfRenderFlags.Annotations) != 0 ? FPDF_ANNOT : 0);
                }
                finally
                {
                    FPDFBitmap_Destroy(pdfBitmap);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
                FPDF_ClosePage(pdfPage);
            }
            return bitmap;
        }

        public void Dispose()
        {
            if (document != IntPtr.Zero)
            {
                FPDF_CloseDocument(document);
                document = IntPtr.Zero;
            }
        }
    }
}
