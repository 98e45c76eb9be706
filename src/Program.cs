/*
 * Stamps a caption, split into one, two or four lines, near the bottom of a PDF's last page and an
 * optional heading on its first or every page, and writes the result to a new file. Main parses
 * positional arguments and, when asked to or when page 1's text fits within 80 mm, calls
 * NewResizePDF to stack every page's text onto one 80 mm wide page with free space left at its
 * bottom. In that case Main stamps the stacked copy instead of the source. IsPDF80 supplies the 80
 * mm test by measuring the right edge of page 1's text. The copy, .\tmp80.pdf in the working
 * directory, is shared by these steps and deleted after stamping.
 */
using System;
using System.IO;
using iTextSharp.text.pdf.parser;
using iTextSharp.text.pdf;

using iTextSharp.text.pdf.fonts;
using iTextSharp.text;
using System.Drawing.Printing;
using System.Windows.Forms;


namespace WinStamp
{
    static class Program
    {
        /// <summary>
        /// Returns 1 when the right edge of page 1's text (its left margin plus its width) lies
        /// within fWidthInMM, else 0; other pages are not measured. For 80 mm the limit is 80 /
        /// 25.4 × 72 ≈ 226.77 points, so text from x = 10 to 220 (llx 10, width 210) gives 220 ≤
        /// 226.77 and returns 1.
        /// </summary>
        [STAThread]
        private static int IsPDF80 (string sourceFileName,float fWidthInMM)
        {
            using (Stream sourceStream = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
            {

                float llx=0;
                float w=0;

                PdfReader pdfReader = new PdfReader(sourceStream);
                PdfReaderContentParser parser = new PdfReaderContentParser(pdfReader);
                TextMarginFinder finder;
                // TextMarginFinder gathers the bounding box of all text drawn on the page; llx is
                // its left edge and the width its horizontal extent, both in points.
                finder=parser.ProcessContent<TextMarginFinder>(1, new TextMarginFinder());
                llx = finder.GetLlx();
                w = finder.GetWidth();

                pdfReader.Close();
                sourceStream.Close();
                float fWidthInPoints;

                fWidthInPoints = Utilities.MillimetersToPoints(fWidthInMM);
                float fWidthPrintInPoints;

                // Adding llx turns the width into the text's right edge measured from x = 0, which
                // is what has to fit inside the narrow page.
                fWidthPrintInPoints = w + llx;
               
                if (fWidthPrintInPoints <= fWidthInPoints) return 1;

                return 0;
            }

        }


        /// <summary>
        /// Builds one page 80 mm wide that holds every source page stacked top-down, each cut to
        /// its text, with fSpaceForSign points left empty at the bottom for the caption Main stamps
        /// later. The first pass sums heights to size the page, and the second imports each page as
        /// a template and places it.
        /// </summary>
        private static  void NewResizePDF(string sourceFileName, string newFileName, float fSpaceForSign)
        {
            using (Stream sourceStream = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
            {
                using (Stream targetStream = new FileStream(newFileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    float h = 0;
                    float newLly = 0;
                    float maxWidth=0;
                    float maxHeight=0;
                    int iPage = 0;

                    PdfReader pdfReader = new PdfReader(sourceStream);
                    PdfReaderContentParser parser = new PdfReaderContentParser(pdfReader);
                    TextMarginFinder finder;

                    Rectangle pageSize = new Rectangle(10, 10);
                    // The width is 80 mm (about 226.77 points) whatever the source width, so
                    // content further right than that after the left shift falls outside the page.
                    maxWidth= Utilities.MillimetersToPoints(80);
                    for (iPage = 1; iPage <= pdfReader.NumberOfPages; iPage++)
                    {
                        // This first pass only measures. Page 1 keeps everything from its page top
                        // down to its lowest text, and later pages contribute their text height and
                        // a 2-point gap. The second loop must place pages with the same rule, or the
                        // content overruns the computed height.
                        finder =parser.ProcessContent<TextMarginFinder>(iPage, new TextMarginFinder());
                        finder.GetLlx();
                        newLly = finder.GetLly();
                        finder.GetWidth();
                        h = finder.GetHeight();
                        pageSize = pdfReader.GetPageSize(iPage);
                        if (iPage == 1)
                            maxHeight += pageSize.Height - newLly;
                        else
                        maxHeight += h + 2;
                    }
                    // Example: page 1 of height 842 with its lowest text at 500 adds 342, a second
                    // page with 120 points of text adds 122, and a sign space of 24 brings
                    // maxHeight to 488.
                    maxHeight += fSpaceForSign;


                    PdfContentByte ctb1;
                    PdfImportedPage newPage;
                    Rectangle nsize = new Rectangle(maxWidth, maxHeight);
                    // Margins given to Document do not move content written through DirectContent,
                    // so the templates below are placed purely by the coordinates passed to
                    // AddTemplate.
                    Document doc1 = new Document(nsize, 2f, 0f, 2f, 0f);
                    PdfWriter pdfWriter = PdfWriter.GetInstance(doc1, targetStream);
                    // The document has to be open before DirectContent can be written to.
                    doc1.Open();
                    // Pages are placed top-down, so top falls by each page's measured height.
                    float top = maxHeight;
                    float y;
                    float x;
                    for (iPage = 1; iPage <= pdfReader.NumberOfPages; iPage++)
                    {
                        finder =parser.ProcessContent<TextMarginFinder>(iPage, new TextMarginFinder());
                        finder.GetLlx();
                        newLly = finder.GetLly();
                        finder.GetWidth();
                        // The 2 extra points add a gap between stacked pages, as the first loop
                        // counts them; page 1 is placed from its page top.
                        h = finder.GetHeight()+2;
                        if (iPage == 1)
                            h = pdfReader.GetPageSize(iPage).Height - newLly;

                        ctb1 = pdfWriter.DirectContent;

                        newPage = pdfWriter.GetImportedPage(pdfReader, iPage);
                        // Each page is shifted so that its measured part starts at the current
                        // top. The shift by -llx moves the text to the left edge of the 80 mm
                        // page.
                        y = top - (h + newLly);
                        x = finder.GetLlx() * -1;
                        // Example: page 1 with height 842 and lly 500 has h 342, so y = maxHeight
                        // − 842, which puts the page's top at the output's top and its lowest text
                        // at maxHeight − 342, where top moves next. A later page's text top then
                        // lands 2 points below that line.
                        ctb1.AddTemplate(newPage, x, y);
                        top -= h;
                    }
                    // Closing the document writes the single stacked page into targetStream before
                    // the using blocks dispose the streams.
                    doc1.Close();
                }//fstream
            }//sstream
        }




        /// <summary>
        /// Returns 999 when args[1] is not 1210 or args[7] is not 1945, 80 when the stamped file
        /// came from the 80 mm stacking and 0 otherwise. Arguments are positional: args[0] is the
        /// source PDF, args[8] the caption, args[10] the output path and args[11] the layout mode,
        /// so a run that passes the check reads at least 12 arguments by index.
        /// </summary>
        static int Main(string[] args)
        {

            int iCmd = 0;
            int i_left_right = 0;
            int message_flag = 0;

            int line_aligment = 2;
            int line_size = 10;
            int print_header = 2;
            int print_footer = 0;
            int i_only = 0;

            float fm = 10.0f;
            float sm = 10.0f;
            float ang = 0;
            float borderspace = 10.0f;
            float headerborderspace = 10.0f;
            float sizeofspace=0.0f;
 
            float px, py;

            int isPDF80 = 0, header_at_bottom = 0;
            int fits80 = 0;

            int header_size = 0;

            string sptext = "";
            string header_text = "";
            string destFileName = "";
            

             int ret;
            Form1 f = new Form1();


            Boolean iOK;

            iOK = int.TryParse(args[1], out iCmd);
            if (!iOK) iCmd = 0;

           
            iOK = int.TryParse(args[2], out i_only);
            if (!iOK) i_only = 0;

            // sm is the caption's horizontal inset from the left or right edge; fm is the height
            // of the caption's first line above the page bottom, where 0 means lines are stacked
            // up from the bottom instead.
            iOK = float.TryParse(args[3], out sm);
            if (!iOK) sm = 12;


            iOK = float.TryParse(args[4], out fm);
            if (!iOK) fm = 8;


            iOK = int.TryParse(args[5], out i_left_right);
            if (!iOK) i_left_right = 0;


            iOK = int.TryParse(args[6], out line_size);
            if (!iOK) line_size = 8;

            iOK = int.TryParse(args[7], out message_flag);
            if (!iOK) message_flag = 0;
            sptext = args[8];

            iOK = int.TryParse(args[9], out line_aligment);
            if (!iOK) line_aligment = 1;
            // Both codes must match before any file is opened or written, so a 999 result means no
            // output was produced.
            if ((iCmd != 1210)||(message_flag!=1945))
            {
              return 999;
            }
            
            destFileName = args[10];

            // The mode 80 always stacks the pages onto the narrow page, 88 does so only when
            // IsPDF80 finds page 1's text within 80 mm, and any other value stamps the source as
            // it is.
            iOK = int.TryParse(args[11], out isPDF80);
            if (!iOK) isPDF80 = 0;

            // The trailing arguments are read only as a block, so 13 to 19 extra arguments cause
            // an IndexOutOfRangeException. An empty header_text (args[19]) means no heading.
            if (args.Length > 12)
            {
                iOK = int.TryParse(args[12], out print_footer);
                if (!iOK) print_footer = 0;


                // borderspace is the heading's horizontal inset, headerborderspace its distance
                // from the top or bottom edge, and ang its rotation in degrees.
                iOK = float.TryParse(args[13], out borderspace);
                if (!iOK) borderspace = 20;

                iOK = float.TryParse(args[14], out headerborderspace);
                if (!iOK) headerborderspace = 20;


                iOK = int.TryParse(args[15], out print_header);
                if (!iOK) print_header = 3;

                iOK = float.TryParse(args[16], out ang);
                if (!iOK) ang = 0.0f;

                iOK = int.TryParse(args[17], out header_size);
                if (!iOK) header_size = 10;

                iOK = int.TryParse(args[18], out header_at_bottom);
                if( !iOK) header_at_bottom=0;

                header_text = args[19];



            }
         

            // Zero values, parsed or left by a failed parse, fall back to defaults here. When the
            // optional block is skipped, print_header stays 2 and both insets stay 10, and only
            // header_size changes, from 0 to 10.
            if (sm == 0)
               sm = 12.0f;
            if (header_size == 0)
                header_size = 10;
            
            if (borderspace == 0.0f)
                borderspace = 20;
            if (headerborderspace == 0.0f)
                headerborderspace = 20;
            if (print_header == 0)
                print_header = 3;

            i_only = 0;
            if (isPDF80 == 88)
            {
               fits80=IsPDF80(args[0], 80.0f);
            }
            string sptext2;
            iTextSharp.text.pdf.PdfReader reader;
            // The narrow layout overrides the caption settings: a 4-point inset, lines stacked
            // from the bottom (fm 0), a one-line layout raised to two, and 8-point text for two or
            // four lines.
            if ((isPDF80 == 80)||(fits80==1))
            {
                sm = 4.0f;
                fm = 0.0f;
                if (line_aligment == 1)
                    line_aligment = 2;
                if ((line_aligment == 2) || (line_aligment == 4))
                    line_size = 8;
                // The reserved space fits the caption lines with their spacing: two lines of
                // 8-point text give 2 × (8 + 2) + 4 = 24 points, and four lines give 44.
                sizeofspace = line_aligment * (line_size + 2)+4;

                // File.Delete does not throw for a missing file, so an earlier copy is cleared and
                // a first run still proceeds; the path is relative to the working directory.
                File.Delete(@".\tmp80.pdf");
                NewResizePDF(args[0], @".\tmp80.pdf", sizeofspace);
                reader
                   = new iTextSharp.text.pdf.PdfReader(@".\tmp80.pdf");

            }
            else
            {
                    reader
                   = new iTextSharp.text.pdf.PdfReader(args[0]);
            }
            

            // Objects that no page refers to are dropped from the reader before the stamper copies
            // it.
            reader.RemoveUnusedObjects();
            using (System.IO.FileStream fs = new System.IO.FileStream(destFileName,
                                        System.IO.FileMode.Create))
            {
                // The final false makes the stamper write a complete new file instead of appending
                // an incremental update to the source bytes.
                iTextSharp.text.pdf.PdfStamper stamper
                   = new iTextSharp.text.pdf.PdfStamper(reader, fs, reader.PdfVersion, false);
                int pages = reader.NumberOfPages;
                int i;
                int w;
                int j;
                int line1length;
                // Arial is loaded from the Windows font folder with Identity-H encoding, so the
                // text is written as glyph IDs of that font; false leaves the font unembedded.
                BaseFont font1 = BaseFont.CreateFont(@"C:\Windows\Fonts\arial.ttf", BaseFont.IDENTITY_H, false);

                // With a heading the loop visits every page; without one it starts at the last
                // page, where the caption is written.
                if ((header_text != "")||( i_only==1 ))
                    j = 1;
                else
                    j = pages;
                for (i = j; i <= pages; i++)
                {

                    iTextSharp.text.pdf.PdfContentByte over
                       = stamper.GetOverContent(i);
                    Rectangle size = reader.GetPageSizeWithRotation(i);


        
                    // The heading goes on page 1, or on every visited page when print_footer is
                    // nonzero.
                    if ((i == 1) || ((print_footer != 0)))
                    {
                       if (header_text != "")
                        {
                            over.BeginText();
                          over.SetFontAndSize(font1, header_size);
                           // For case 2 the text is centred on the page.
                           switch (print_header)
                           {
                               // Case 1 puts the heading's left end borderspace in from the left
                               // edge; 3 and any unlisted value put its right end borderspace in
                               // from the right edge.
                               case 1:w = PdfContentByte.ALIGN_LEFT;
                                   px = size.GetLeft(borderspace);
                                    break;
                               case 2:w = PdfContentByte.ALIGN_CENTER;
                                   px = (size.Left + size.Right) / 2;
                                    break;
                               case 3:w = PdfContentByte.ALIGN_RIGHT;
                                   px = size.GetRight(borderspace);
                                   break;
                               default:w=PdfContentByte.ALIGN_RIGHT;
                                   px = size.GetRight(borderspace);
                                   break;
                           }

                           // A nonzero header_at_bottom moves the heading to the bottom margin
                           // instead of the top.
                           if (header_at_bottom != 0)
                           {
                               py = size.GetBottom(headerborderspace);
                           }
                           else
                           {
                               py = size.GetTop(headerborderspace);
                           }

                          
                          // ShowTextAligned anchors the text at (px, py) by the chosen alignment
                          // and rotates it by ang degrees about that point.
                          over.ShowTextAligned(
                              w, header_text,
                              px, py, ang);
                          over.EndText();
                      }
                   

                    }

                    //Marka string at the end
                    if ((i == pages) || (i_only != 0))
                        {

                            // The caption is drawn at line_size points, and the lines below are
                            // spaced line_size + 2 points apart.
                            over.BeginText();
                            over.SetFontAndSize(font1, line_size);


                            // Value 1 centres the caption, 2 aligns its right end sm from the
                            // right edge, and 0 or any unlisted value aligns its left end sm from
                            // the left edge.
                            switch (i_left_right)
                            {
                                case 0:w = PdfContentByte.ALIGN_LEFT;
                                    px = size.GetLeft(sm);
                                    break;
                                case 1:w = PdfContentByte.ALIGN_CENTER;
                                    px = (size.Left + size.Right) / 2;
                                    break;
                                case 2:w = PdfContentByte.ALIGN_RIGHT;
                                    px = size.GetRight(sm);
                                    break;
                                default:w = PdfContentByte.ALIGN_LEFT;
                                    px = size.GetLeft(sm);
                                    break;
                            }
                            line1length = sptext.Length;
                            int sl1 = 0, el1 = 0;
                            int sl2 = 0, el2 = 0;
                            int sl3 = 0, el3 = 0;
                            int sl4 = 0;


                            if (line1length > 77)
                            {
                                switch (line_aligment)
                                {
                                    //if two lines 
                                    case 2: sl1 = 37;
                                            el1 = 38;
                                            sl2 = line1length - el1;
                                            break;
                                    //if four lines
                                    case 4: sl1 = 20;
                                            el1 = 21;

                                            sl2 = 16;
                                            el2 = 38;
                                            sl3 = 19;
                                            el3 = 58;
                                            sl4 = line1length - el3;
                                           
                                    
                                            break;

                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                // For texts of 77 characters or fewer the cuts are fixed, and a
                                // shorter text ends where it runs out. Index 40 is dropped in the
                                // two-line split.
                                switch (line_aligment)
                                {
                                    //if two lines 
                                    case 2:
                                        sl1 = Math.Min(40, line1length);
                                        el1 = Math.Min(41, line1length);
                                        sl2 = line1length - el1;
                                        break;
                                    //if four lines
                                    case 4: sl1 = Math.Min(20, line1length);
                                            el1 = sl1;

                                            sl2 = Math.Min(20, line1length - el1);
                                            el2 = Math.Min(41, line1length);
                                            sl3 = Math.Min(20, line1length - el2);
                                            el3 = Math.Min(61, line1length);
                                            sl4 = line1length - el3;
                                            break;
                                    default:
                                        break;

                                }
                            }

                            // Layouts 2 and 4 use the cut points computed above; 1 and every other
                            // value print the whole caption on a single line.
                            switch (line_aligment)
                                {
                                case 1:

                                    // With fm 0 the lowest line sits line_size + 2 above the
                                    // bottom edge and each line above it a further line_size + 2
                                    // higher; otherwise the first line sits at fm and each later
                                    // line line_size + 2 lower.
                                    if (fm == 0.0f)
                                    {
                                        py = size.GetBottom(line_size + 2);
                                    }
                                    else
                                    {
                                        py = size.GetBottom(fm);
                                    }
                                    over.ShowTextAligned(
                                        w, sptext,
                                        px, py, 0);
                                    break;
                                //2lines
                                case 2: 
                                    sptext2 = sptext.Substring(0, sl1);

                                    if (fm == 0.0f)
                                    {
                                        py = size.GetBottom(2*line_size + 4);
                                    }
                                    else
                                    {
                                        py = size.GetBottom(fm);
                                    }
                                   
                                    over.ShowTextAligned(
                                            w, sptext2,
                                            px, py, 0);
                                    sptext2 = sptext.Substring(el1, sl2);

                                    if (fm == 0.0f)
                                    {
                                        py = size.GetBottom(line_size + 2);
                                    }
                                    else
                                    {
                                        // An fm smaller than line_size + 2 puts this second line
                                        // below the page's bottom edge.
                                        py = size.GetBottom(fm - line_size - 2);
                                    }
                                    over.ShowTextAligned(
                                    w, sptext2,
                                        px, py, 0);
                                    break;
                                //4 lines
                                case 4:
                                    
                                        sptext2 = sptext.Substring(0, sl1);
                                       
                                        if (fm == 0.0f)
                                        {
                                            // Example with line_size 8 and fm 0: the four lines
                                            // sit 40, 30, 20 and 10 points above the bottom. With
                                            // fm 30 and line_size 10 they sit at 30, 18, 6 and −6,
                                            // the last one below the bottom edge.
                                            py = size.GetBottom(4 * line_size + 8);
                                        }
                                        else
                                        {
                                          
                                            py = size.GetBottom(fm);
                                        }
                                        over.ShowTextAligned(
                                            w, sptext2,
                                            px, py, 0);
                                      
                                        sptext2 = sptext.Substring(el1, sl2);

                                       
                                        if (fm == 0.0f)
                                        {
                                            py = size.GetBottom(3 * line_size + 6);
                                        }
                                        else
                                        {
                                          
                                            py = size.GetBottom(fm - line_size - 2);
                                        }
                                        over.ShowTextAligned(
                                            w, sptext2,
                                            px, py, 0);
                                        sptext2 = sptext.Substring(el2, sl3);

                                      
                                        if (fm == 0.0f)
                                        {
                                            py = size.GetBottom(2 * line_size + 4);
                                        }
                                        else
                                        {
                                           
                                            py = size.GetBottom(fm - 2 * line_size - 4);
                                        }
                                        over.ShowTextAligned(
                                            w, sptext2,
                                            px, py, 0);
                                        sptext2 = sptext.Substring(el3, sl4);

                                        if (fm == 0.0f)
                                        {
                                            py = size.GetBottom(line_size + 2);
                                        }
                                        else
                                        {
                                           
                                            py = size.GetBottom(fm - 3 * line_size - 6);
                                        }
                                        over.ShowTextAligned(
                                            w, sptext2,
                                            px, py, 0);
                                    
                                    break;

                                default:

                                    if (fm == 0.0f)
                                    {
                                        py = size.GetBottom(line_size + 2);
                                    }
                                    else
                                    {
                                        py = size.GetBottom(fm);
                                    }
                                    over.ShowTextAligned(
                                        w, sptext,
                                        px, py, 0);
                                    break;

                            }
                        // Each BeginText on this content layer is paired with an EndText.
                        over.EndText();
                    }
                   
                }
                // Flattening turns any form fields into plain page content, and closing the
                // stamper writes the finished file through fs.
                stamper.FormFlattening = true;
                stamper.Close();
                reader.Close();
                // The stacked copy is deleted after the stamper and reader have closed it, and the
                // result 80 tells the caller that the output uses the narrow stacked layout.
                if ((isPDF80 == 80) || (fits80==1))
                {
                    File.Delete(@".\tmp80.pdf");
                    ret = 80;
                }
                else
                    ret = 0;
            }
            return ret;
        }
    }
}
