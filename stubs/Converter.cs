// Stand-in for the platform's converter module (Briraria.Platform.Converter.*), its licence helper
// (Briraria.Platform.ThirdParty) and Aspose.Words, a paid library: a renderer that writes a small
// valid PDF of the printable text of its input. The licence call sets no licence.
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Words.Saving;
using Briraria.Platform.Converter.Converters.FileToPdf;

namespace Briraria.Platform.Converter.Module
{
    /// <summary>
    /// The converter module's settings: which extensions each converter takes, and the PDF output.
    /// </summary>
    public class Settings
    {
        public static Settings Current { get; } = new();

        public string[] HtmlExt { get; } = [".html", ".htm"];
        public string[] WordExt { get; } = [".doc", ".docx", ".rtf", ".odt", ".txt"];
        public string[] ExcelExt { get; } = [".xls", ".xlsx", ".ods"];
        public string[] PowerPointExt { get; } = [".ppt", ".pptx", ".odp"];
        public string[] ImageExt { get; } = [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"];
        public string PdfFormat { get; } = "Pdf";
        public string PdfVersion { get; } = "1.4";
        public int PdfExportOptimize { get; } = 0;
    }
}

namespace Briraria.Platform.Converter.Converters.FileToPdf
{
    public static class PdfStandIn
    {
        /// <summary>
        /// One page with the first printable characters of the text, as PDF of the given version.
        /// </summary>
        public static void Write(Stream output, string text, string pdfVersion)
        {
            var line = Regex.Replace(text, @"[^\x20-\x7E]+", " ").Trim();
            line = line[..Math.Min(line.Length, 80)].Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)");
            var content = $"BT /F1 12 Tf 72 720 Td ({line}) Tj ET";
            string[] objects =
            [
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
            ];
            var pdf = new StringBuilder($"%PDF-{pdfVersion}\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }

            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            output.Write(Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        public static void Convert(Stream input, Stream output, string pdfVersion)
        {
            using var buffer = new MemoryStream();
            input.CopyTo(buffer);
            Write(output, Encoding.Latin1.GetString(buffer.ToArray()), pdfVersion);
        }
    }

    public static class AsposeWordConverter
    {
        public static void Convert(Stream input, Stream output, string pdfFormat, string pdfVersion, int pdfExportOptimize) =>
            PdfStandIn.Convert(input, output, pdfVersion);
    }

    public static class AsposeExcelConverter
    {
        public static void Convert(Stream input, Stream output, string pdfFormat, string pdfVersion, int pdfExportOptimize) =>
            PdfStandIn.Convert(input, output, pdfVersion);
    }

    public static class AsposePowerPointConverter
    {
        public static void Convert(Stream input, Stream output, string pdfFormat, string pdfVersion, int pdfExportOptimize) =>
            PdfStandIn.Convert(input, output, pdfVersion);
    }

    public static class AsposeImageConverter
    {
        public static void Convert(Stream input, Stream output, string pdfFormat, string pdfVersion, int pdfExportOptimize) =>
            PdfStandIn.Convert(input, output, pdfVersion);
    }
}

namespace Briraria.Platform.ThirdParty
{
    public class AsposeLicense
    {
        public static class SetAsposeLicense
        {
            /// <summary>
            /// Sets no licence: the stand-in needs none.
            /// </summary>
            public static void WordsLicense()
            {
            }
        }
    }
}

namespace Aspose.Words
{
    /// <summary>
    /// A document as the text inserted into it.
    /// </summary>
    public class Document
    {
        internal StringBuilder Text { get; } = new();

        public void RemoveAllChildren() => Text.Clear();

        public void Save(Stream stream, PdfSaveOptions options) => PdfStandIn.Write(stream, Text.ToString(), "1.4");
    }

    public class DocumentBuilder(Document document)
    {
        /// <summary>
        /// Inserts the text of the HTML, without its tags.
        /// </summary>
        public void InsertHtml(string html) => document.Text.Append(Regex.Replace(html, "<[^>]*>", " "));
    }
}

namespace Aspose.Words.Saving
{
    public class PdfSaveOptions
    {
        public int JpegQuality { get; set; }
    }
}
