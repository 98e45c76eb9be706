/*
 * Runs the program's entry point in-process with argument arrays laid out as the caller passes
 * them. It then reads each written PDF back with PdfPig and checks the return code, the pages
 * kept, and the position, size, angle and line breaks of the stamped text. A static constructor
 * sets the working directory, places the font and builds one shared two-page input before any test
 * runs. Each test writes to its own output name, so cases never read one another's results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using UglyToad.PdfPig.AcroForms;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using Xunit;

namespace WinStamp.Tests
{
    // Every test calls Main as the calling program does, in one folder that holds the start
    // script's stand-in for the Windows host's Arial, since Main reads and writes files there.
    public class ProgramTests
    {
        /// <summary>
        /// Relative path of the shared input, whose pages read "Page one text" and "Page two text";
        /// tests only read it.
        /// </summary>
        private static readonly string TwoPages;

        /// <summary>
        /// Runs once, before any test. The working directory must change first, because MakePdf and
        /// every output use relative paths.
        /// </summary>
        static ProgramTests()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(
                Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // On a Unix host a backslashed, drive-prefixed path is not rooted, so this creates a
            // file with that literal name in the fresh directory; because the directory is new,
            // File.Copy never meets an existing target.
            File.Copy("/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
                @"C:\Windows\Fonts\arial.ttf");
            TwoPages = MakePdf(new[] { "Page one text", "Page two text" });
        }

        /// <summary>
        /// iTextSharp's default Document size is A4, 595 by 842 points, which is where the tests'
        /// 297.5, 575 and 842 come from.
        /// </summary>
        private static string MakePdf(string[] pages, string fieldValue = null)
        {
            string path = Path.GetRandomFileName() + ".pdf";
            Document doc = new Document();
            FileStream stream = new FileStream(path, FileMode.Create);
            PdfWriter writer = PdfWriter.GetInstance(doc, stream);
            doc.Open();
            foreach (string text in pages)
            {
                // NewPage on a still-empty page does nothing in iTextSharp, so the first paragraph
                // lands on page 1 rather than after a blank page.
                doc.NewPage();
                doc.Add(new Paragraph(text));
            }
            if (fieldValue != null)
            {
                // A single text field named "name" with a preset value, used only by the
                // flattening test.
                TextField field = new TextField(writer, new Rectangle(100, 500, 300, 530), "name");
                field.Text = fieldValue;
                writer.AddAnnotation(field.GetTextField());
            }
            // The document is closed before the stream so the PDF is finished before the file
            // handle goes.
            doc.Close();
            stream.Close();
            return path;
        }

        // args[0] to args[11] as the calling program passes them.
        private static string[] Args(string input, string sm, string fm, string align, string size,
            string text, string lines, string output, string mode)
        {
            // Index 0 is the input, 3 the horizontal margin, 4 the baseline height, 5 alignment, 6
            // font size, 8 stamp text, 9 line count, 10 output and 11 mode. Indexes 1 and 7 carry
            // the fixed codes the first test alters.
            return new[] { input, "1210", "0", sm, fm, align, size, "1945", text, lines, output, mode };
        }

        private static int Run(params string[] args)
        {
            // Goes through reflection, so Main must take a string array and return an int; an
            // exception thrown inside it reaches the test wrapped in TargetInvocationException.
            return (int)typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private static List<Page> Pages(string path)
        {
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(path))
                return document.GetPages().ToList();
        }

        // The page's text lines from the top down, a line being the letters on one baseline.
        private static List<Letter[]> Lines(Page page)
        {
            // Baselines are rounded to whole points so letters on one line with tiny float
            // differences share a group. Groups are sorted by descending Y because PDF y grows
            // upward.
            return page.Letters.GroupBy(l => Math.Round(l.StartBaseLine.Y))
                .OrderByDescending(g => g.Key).Select(g => g.ToArray()).ToList();
        }

        private static string Text(IEnumerable<Letter> letters)
        {
            return string.Concat(letters.Select(l => l.Value));
        }

        // The letters of the first run of text on the page, or null.
        private static Letter[] Find(Page page, string text)
        {
            // Offsets in the joined text match letter positions only while each Letter holds one
            // character.
            int at = Text(page.Letters).IndexOf(text, StringComparison.Ordinal);
            return at < 0 ? null : page.Letters.Skip(at).Take(text.Length).ToArray();
        }

        // The point on the baseline where the text is anchored: its start for left alignment (0),
        // its middle for centred (1), its end for right (2).
        private static double[] Anchor(Letter[] text, int align)
        {
            // With a start x of 20, an end x of 80 and align 1, x is 20 + 60 * 1 / 2 = 50.
            PdfPoint start = text[0].StartBaseLine, end = text[text.Length - 1].EndBaseLine;
            return new[] { start.X + (end.X - start.X) * align / 2, start.Y + (end.Y - start.Y) * align / 2 };
        }

        private static string Record(int length)
        {
            // Repeats A to Z, so length 28 gives "ABCDEFGHIJKLMNOPQRSTUVWXYZAB" and a cut at any
            // index is visible in the output.
            return string.Concat(Enumerable.Range(0, length).Select(i => (char)('A' + i % 26)));
        }

        [Theory]
        [InlineData("1211", "1945")]
        [InlineData("1210", "1946")]
        public void WithoutTheCallersCodesNothingIsWritten(string cmd, string flag)
        {
            string[] args = Args(TwoPages, "20", "30", "0", "9", "Signed", "1", "refused.pdf", "0");
            args[1] = cmd;
            args[7] = flag;
            // Code 999 and no output file show that either wrong code stops the run before
            // anything is written.
            Assert.Equal(999, Run(args));
            Assert.False(File.Exists("refused.pdf"));
        }

        /// <summary>
        /// The expected anchors are arg 3 from the left (20), half of 595 (297.5) and 595 - 20,
        /// while the baseline sits at arg 4, 30 points up.
        /// </summary>
        [Theory]
        [InlineData(0, 20)]
        [InlineData(1, 297.5)]
        [InlineData(2, 595 - 20)]
        public void OneLineIsStampedOnTheLastPageOnly(int align, double anchor)
        {
            string output = "one" + align + ".pdf";
            Assert.Equal(0, Run(Args(TwoPages, "20", "30", align.ToString(), "9",
                "Signed by ACME", "1", output, "0")));
            List<Page> pages = Pages(output);
            Assert.Null(Find(pages[0], "Signed"));
            Assert.Equal("Page one text", Text(pages[0].Letters));
            Letter[] stamp = Find(pages[1], "Signed by ACME");
            Assert.Equal(anchor, Anchor(stamp, align)[0], 0);
            Assert.Equal(30, Anchor(stamp, align)[1], 0);
            Assert.Equal(9, stamp[0].PointSize, 0);
        }

        /// <summary>
        /// The cuts hold a start and end index for each line. With 77 characters and two lines, the
        /// lines are [0,40) and [41,77), so index 40 appears on neither line.
        /// </summary>
        [Theory]
        [InlineData(77, "2", new[] { 0, 40, 41, 77 })]
        [InlineData(70, "4", new[] { 0, 20, 20, 40, 41, 61, 61, 70 })]
        [InlineData(100, "2", new[] { 0, 37, 38, 100 })]
        [InlineData(100, "4", new[] { 0, 20, 21, 37, 38, 57, 58, 100 })]
        public void RecordsAreCutIntoLinesAtFixedPoints(int length, string lines, int[] cuts)
        {
            string text = Record(length), output = "split" + length + lines + ".pdf";
            Assert.Equal(0, Run(Args(TwoPages, "20", "100", "0", "9", text, lines, output, "0")));
            // Skip(1) drops "Page two text", the topmost line, since the stamp starts low at y
            // 100.
            List<Letter[]> stamp = Lines(Pages(output)[1]).Skip(1).ToList();
            Assert.Equal(cuts.Length / 2, stamp.Count);
            for (int n = 0; n < stamp.Count; n++)
            {
                Assert.Equal(text.Substring(cuts[2 * n], cuts[2 * n + 1] - cuts[2 * n]), Text(stamp[n]));
                Assert.Equal(100 - n * 11, stamp[n][0].StartBaseLine.Y, 0);
            }
        }

        /// <summary>
        /// Args 12 to 19 are every-page flag, x, y, alignment from 1 to 3, angle, size, from-bottom
        /// flag and text. Heading alignment counts from 1, hence align - 1 when computing the
        /// anchor.
        /// </summary>
        [Theory]
        [InlineData("Heading", "0", 1, "0", 0)]
        [InlineData("Heading", "1", 2, "1", 0)]
        [InlineData("Heading", "0", 3, "0", 30)]
        [InlineData("", "1", 1, "0", 0)]
        public void HeadingIsPlacedAsAsked(string heading, string everyPage, int align, string fromBottom, int angle)
        {
            string output = "head" + heading + everyPage + align + ".pdf";
            string[] args = Args(TwoPages, "20", "30", "0", "9", "Signed", "1", output, "0")
                .Concat(new[] { everyPage, "50", "40", align.ToString(), angle.ToString(), "11", fromBottom, heading })
                .ToArray();
            Assert.Equal(0, Run(args));
            List<Page> pages = Pages(output);
            Assert.NotNull(Find(pages[1], "Signed"));
            for (int p = 0; p < 2; p++)
            {
                Letter[] found = Find(pages[p], "Heading");
                // An empty heading adds nothing, and every-page "0" keeps it to the first page
                // only.
                if (heading == "" || (p == 1 && everyPage == "0"))
                {
                    Assert.Null(found);
                    continue;
                }
                Assert.Equal(new[] { 50, 297.5, 595 - 50 }[align - 1], Anchor(found, align - 1)[0], 0);
                // The from-bottom flag "1" measures y up from the bottom edge; otherwise y is
                // taken down from the top, giving 842 - 40.
                Assert.Equal(fromBottom == "1" ? 40 : 842 - 40, Anchor(found, align - 1)[1], 0);
                Assert.Equal(11, found[0].FontSize, 0);
                Letter last = found[found.Length - 1];
                // The baseline's direction from the first letter's start to the last letter's end,
                // in degrees, must equal the angle argument.
                Assert.Equal(angle, Math.Atan2(last.EndBaseLine.Y - found[0].StartBaseLine.Y,
                    last.EndBaseLine.X - found[0].StartBaseLine.X) * 180 / Math.PI, 0);
            }
        }

        /// <summary>
        /// Mode "80" returns 80 and joins every page plus the stamp onto one page 226.77 points
        /// wide, which is 80 / 25.4 * 72.
        /// </summary>
        [Theory]
        [InlineData("0", 4, 77)]
        [InlineData("2", 226.77 - 4, 50)]
        public void ReceiptHoldsAllPagesAndTheStampOnOnePage80mmWide(string align, double anchor, int length)
        {
            string text = Record(length), output = "receipt" + align + ".pdf";
            Assert.Equal(80, Run(Args(TwoPages, "20", "30", align, "9", text, "1", output, "80")));
            // The intermediate tmp80.pdf must be gone afterwards.
            Assert.False(File.Exists(@".\tmp80.pdf"));
            Page page = Pages(output).Single();
            Assert.Equal(226.77, page.Width, 1);
            List<Letter[]> lines = Lines(page);
            Assert.Equal(new[] { "Page one text", "Page two text", text.Substring(0, 40), text.Substring(41) },
                lines.Select(Text));
            // The two pages' text is stacked with a 2-point gap.
            Assert.Equal(2, lines[0].Min(l => l.BoundingBox.Bottom) - lines[1].Max(l => l.BoundingBox.Top), 0);
            // Page 1 keeps its top margin, and the pages end where the room for the two lines begins.
            Assert.Equal(842 - Pages(TwoPages)[0].Letters.Max(l => l.BoundingBox.Top),
                page.Height - lines[0].Max(l => l.BoundingBox.Top), 1);
            // Page-two text ends at 24 = 2 lines * (8 + 2) + 4, leaving room below for the stamp.
            Assert.Equal(2 * (8 + 2) + 4, lines[1].Min(l => l.BoundingBox.Bottom), 1);
            for (int n = 2; n < 4; n++)
            {
                // The receipt uses a 4-point margin whatever arg 3 says.
                Assert.Equal(anchor, Anchor(lines[n], int.Parse(align))[0], 0);
                // Stamp baselines fall at 20 and 10 with size 8, not the 9 passed.
                Assert.Equal(40 - 10 * n, lines[n][0].StartBaseLine.Y, 0);
                Assert.Equal(8, lines[n][0].PointSize, 0);
            }
        }

        /// <summary>
        /// Mode "88" returns 80 and a receipt width only when the first page's text fits that
        /// width; otherwise it returns 0 and the page stays 595 wide.
        /// </summary>
        [Theory]
        [InlineData("Page one text", 80, 226.77)]
        [InlineData("Page one text that runs on well past the width of an 80 mm receipt", 0, 595)]
        public void WidthTestConvertsOnlyWhatFits(string firstPage, int code, double width)
        {
            string output = "width" + code + ".pdf";
            string input = MakePdf(new[] { firstPage, "Page two text" });
            Assert.Equal(code, Run(Args(input, "20", "30", "0", "9", Record(77), "2", output, "88")));
            Assert.Equal(width, Pages(output)[0].Width, 1);
        }

        [Fact]
        public void FormFieldsAreFlattened()
        {
            string input = MakePdf(new[] { "Page one text" }, "Field value");
            Assert.Equal(0, Run(Args(input, "20", "30", "0", "9", "Signed", "1", "form.pdf", "0")));
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open("form.pdf"))
            {
                // Passes when the output has no AcroForm or an empty one, while the field's value
                // still shows as page text.
                Assert.True(!document.TryGetForm(out AcroForm form) || form.Fields.Count == 0);
                Assert.NotNull(Find(document.GetPage(1), "Field value"));
            }
        }

        /// <summary>
        /// Unparseable "x" and "0" give the same defaults: stamp at x 12, baseline 8, size 8, and
        /// the heading on page one only, right-aligned 20 from the edge, 20 down from the top, size
        /// 10.
        /// </summary>
        [Theory]
        [InlineData("x")]
        [InlineData("0")]
        public void UnparsedAndZeroArgumentsTakeTheDefaults(string unset)
        {
            string output = "defaults" + unset + ".pdf";
            string[] args = Args(TwoPages, unset, "x", "x", "x", "Signed", "x", output, "x")
                .Concat(new[] { "x", unset, unset, unset, "x", unset, "x", "Heading" }).ToArray();
            Assert.Equal(0, Run(args));
            List<Page> pages = Pages(output);
            Letter[] stamp = Find(pages[1], "Signed");
            Assert.Equal(12, Anchor(stamp, 0)[0], 0);
            Assert.Equal(8, stamp[0].StartBaseLine.Y, 0);
            Assert.Equal(8, stamp[0].PointSize, 0);
            Letter[] heading = Find(pages[0], "Heading");
            Assert.Null(Find(pages[1], "Heading"));
            Assert.Equal(595 - 20, Anchor(heading, 2)[0], 0);
            Assert.Equal(842 - 20, heading[0].StartBaseLine.Y, 0);
            Assert.Equal(10, heading[0].PointSize, 0);
        }
    }
}
