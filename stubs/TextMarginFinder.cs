// Stand-in for iTextSharp 5's text parser (namespace iTextSharp.text.pdf.parser), which the
// served iTextSharp.LGPLv2.Core does not have: PdfReaderContentParser and TextMarginFinder,
// with only the members that Program.cs calls. The rectangle around a page's text is measured
// with PdfPig, from the glyph rectangles of that page's letters, in PDF points.
namespace iTextSharp.text.pdf.fonts
{
}

namespace iTextSharp.text.pdf.parser
{
    public class PdfReaderContentParser
    {
        private readonly PdfReader reader;

        public PdfReaderContentParser(PdfReader reader)
        {
            this.reader = reader;
        }

        public E ProcessContent<E>(int pageNumber, E listener) where E : TextMarginFinder
        {
            RandomAccessFileOrArray file = reader.SafeFile;
            file.Seek(0);
            byte[] bytes = new byte[file.Length];
            file.ReadFully(bytes);
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(bytes))
            {
                foreach (UglyToad.PdfPig.Content.Letter letter in document.GetPage(pageNumber).Letters)
                    listener.Add(letter.BoundingBox);
            }
            return listener;
        }
    }

    public class TextMarginFinder
    {
        private bool found;
        private double llx, lly, urx, ury;

        internal void Add(UglyToad.PdfPig.Core.PdfRectangle glyph)
        {
            if (!found || glyph.Left < llx) llx = glyph.Left;
            if (!found || glyph.Bottom < lly) lly = glyph.Bottom;
            if (!found || glyph.Right > urx) urx = glyph.Right;
            if (!found || glyph.Top > ury) ury = glyph.Top;
            found = true;
        }

        public float GetLlx() { return (float)llx; }

        public float GetLly() { return (float)lly; }

        public float GetWidth() { return (float)(urx - llx); }

        public float GetHeight() { return (float)(ury - lly); }
    }
}
