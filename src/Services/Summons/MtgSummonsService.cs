/*
 * Builds a downloadable zip of a meeting's agenda materials. GetZipAsync names the archive from
 * the meeting's session values, loads the meeting's issues and their links into a tree of folder
 * paths, then walks each root depth-first and writes every file that has contents into its issue's
 * folder. Files of type 2 are stored as they are. Other files are converted to PDF through the
 * converter chosen by their extension, or kept unchanged when no converter matches. Both data
 * contexts are read without change tracking, and file contents are opened through the stream
 * accessor under a load query context.
 */
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Meetings.Services.Archive;
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Platform.Converter.Converters.FileToPdf;
using Briraria.Platform.Converter.Module;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Middleware;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Aspose.Words;
using Aspose.Words.Saving;
using Briraria.Platform.ThirdParty;

namespace Briraria.Delo.Meetings.Services.Summons;

public class MtgSummonsService : IMtgSummonsService
{
    /// <summary>
    /// Supplies the RefFiles table used to expand linked documents; the meeting tables come from
    /// _mtgContext.
    /// </summary>
    private readonly IDataContext _context;
    private readonly IMtgContext _mtgContext;
    private readonly IHandleStreamAccessor _handleStreamAccessor;
    private readonly FileDeleteHelperService _fileDeleteHelperService;

    /// <summary>
    /// IssueItem is also a dictionary key in GetIssueNodesAsync, so lookups rely on record value
    /// equality over all three fields.
    /// </summary>
    private record IssueItem(long IsnIssue, long IssueNum, long? IsnParentIssue);

    /// <summary>
    /// One file to export for an issue; KindLink is null for entries added from a linked document's
    /// files.
    /// </summary>
    private record LinkItem(
        long IsnIssue,
        string LinkName,
        string RefFileName,
        BlobHandle Contents,
        long? IsnFileType,
        string KindLink,
        long? IsnRefDoc,
        long? SendEnabled);

    /// <summary>
    /// Immutable node of the export tree: Path is the folder inside the zip for the issue's files,
    /// and ChildNodes hold sub-issues whose folders nest inside it.
    /// </summary>
    private class IssueTreeNode(
        IssueItem issueItem,
        LinkItem[] linkItems,
        IssueTreeNode[] childNodes,
        string path)
    {
        public string Path { get; } = path;
        public IssueItem IssueItem { get; } = issueItem;
        public LinkItem[] LinkItems { get; } = linkItems;
        public IssueTreeNode[] ChildNodes { get; } = childNodes;
    }

    public MtgSummonsService(
        IDataContext context,
        IMtgContext mtgContext,
        IHandleStreamAccessor handleStreamAccessor,
        FileDeleteHelperService fileDeleteHelperService)
    {
        _context = context;
        _mtgContext = mtgContext;
        _handleStreamAccessor = handleStreamAccessor;
        _fileDeleteHelperService = fileDeleteHelperService;
    }

    /// <summary>
    /// Returns the archive as a download named by GetZipNameAsync; each root issue is saved in
    /// turn, with its sub-issues inside its folder.
    /// </summary>
    public async Task<FileStreamResult> GetZipAsync(long meetingIsn)
    {
        var zipName = await GetZipNameAsync(meetingIsn);
        var issueNodes = await GetIssueNodesAsync(meetingIsn);
        using var zipBuilder = ZipArchiveBuilder.Create(_fileDeleteHelperService);

        foreach (var node in issueNodes)
        {
            await SaveIssueAsync(zipBuilder, node);
        }

        return new FileStreamResult(zipBuilder.Compress(), "Application/zip")
        {FileDownloadName = zipName};
    }

    /// <summary>
    /// Depth-first: sub-issues are written before the node's own files, so child folders enter the
    /// zip ahead of the parent's files; links without contents are skipped.
    /// </summary>
    private async Task SaveIssueAsync(ZipArchiveBuilder zipBuilder, IssueTreeNode node)
    {
        var ctx = new QueryContext<IRefFile>();
        ctx.SetDeloContext(operationType: ExtProtOperationType.Load);
        foreach (var childNode in node.ChildNodes)
        {
            await SaveIssueAsync(zipBuilder, childNode);
        }

        foreach (var linkItem in node.LinkItems.Where(x => x.Contents != null))
        {
            // Each opened stream is disposed in the outer finally, even when conversion or writing
            // fails.
            var stream = await _handleStreamAccessor.GetStreamAsync(linkItem.Contents, ctx);
            try
            {
                // File type 2 is written unconverted under its link name.
                if (linkItem.IsnFileType == 2)
                {
                    var docNamePath = Path.Combine(node.Path, $"{linkItem.LinkName}");
                    await zipBuilder.WriteAsync(docNamePath, stream);
                }
                else
                {
                    //если файл не pdf - конвертировать в pdf
                    Stream pdfStream = null;
                    try
                    {
                        // The converter is chosen from RefFileName's extension, while the zip
                        // entry name comes from LinkName.
                        pdfStream = await GetPdfFromFileAsync(linkItem.RefFileName, stream);

                        // Only a non-null result gets a .pdf suffix, and only if LinkName lacks
                        // one; the check is case-sensitive, so 'Plan.docx' becomes 'Plan.docx.pdf'
                        // and 'Plan.PDF' becomes 'Plan.PDF.pdf'. A null result keeps the original
                        // name and bytes.
                        var normalizedPdfName = pdfStream == null || linkItem.LinkName.EndsWith(".pdf")
                            ? linkItem.LinkName
                            : $"{linkItem.LinkName}.pdf";

                        var instancePath = Path.Combine(node.Path, normalizedPdfName);
                        await zipBuilder.WriteAsync(instancePath, pdfStream ?? stream);
                    }
                    finally
                    {
                        if (pdfStream != null) await pdfStream.DisposeAsync();
                    }
                }
            }
            finally
            {
                if (stream != null) await stream.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Builds the archive file name from the meeting's session values; convocation 7, session 12,
    /// meeting 3 and no start date give 'Материалы повестки_7_12_3_.zip'.
    /// </summary>
    private async Task<string> GetZipNameAsync(long meetingIsn)
    {
        var zipDataQuery = _mtgContext.MtgArMeetingValues
            .AsNoTracking()
            .Where(x => x.IsnMtgMeeting == meetingIsn)
            .Select(x => new
            {
                x.SesConvocation,
                x.SesNumber,
                x.SesBegDate,
                x.MtgMeeting.MeetingNum
            });

        // No matching row throws ArgumentNullException; SingleOrDefaultAsync also throws if more
        // than one row matches.
        var zipData = await zipDataQuery.SingleOrDefaultAsync()
                      ?? throw new ArgumentNullException(nameof(IMtgArMeetingValue), "Не найден IMtgArMeetingValue");

        var result = $"Материалы повестки_{zipData.SesConvocation}_{zipData.SesNumber}_{zipData.MeetingNum}_{(zipData.SesBegDate != null ? zipData.SesBegDate.Value.ToString("dd_MM_yyyy") : "")}.zip";

        // Characters the current platform forbids in file names are dropped, for example a '/'
        // inside the session number.
        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(result.Where(ch => !invalidChars.Contains(ch)).ToArray());
    }

    /// <summary>
    /// Returns the input stream itself for .pdf, null for an extension found in none of the
    /// Settings lists, and otherwise a new PDF MemoryStream. The extension is lowercased before
    /// matching, so 'A.PDF' counts as PDF.
    /// </summary>
    private static async Task<Stream> GetPdfFromFileAsync(string name, Stream stream)
    {
        var ext = Path.GetExtension(name).ToLower();
        if (ext == ".pdf")
            return stream;

        var outStream = new MemoryStream();
        if (Settings.Current.HtmlExt.Contains(ext))
        {
            await ConvertHtmlToPdfAsync(stream, outStream, Settings.Current.PdfExportOptimize);
        }
        else if (Settings.Current.WordExt.Contains(ext))
        {
            AsposeWordConverter.Convert(stream, outStream, Settings.Current.PdfFormat,
                Settings.Current.PdfVersion, Settings.Current.PdfExportOptimize);
        }
        else if (Settings.Current.ExcelExt.Contains(ext))
        {
            AsposeExcelConverter.Convert(stream, outStream, Settings.Current.PdfFormat,
                Settings.Current.PdfVersion, Settings.Current.PdfExportOptimize);
        }
        else if (Settings.Current.PowerPointExt.Contains(ext))
        {
            AsposePowerPointConverter.Convert(stream, outStream, Settings.Current.PdfFormat,
                Settings.Current.PdfVersion, Settings.Current.PdfExportOptimize);
        }
        else if (Settings.Current.ImageExt.Contains(ext))
        {
            AsposeImageConverter.Convert(stream, outStream, Settings.Current.PdfFormat,
                Settings.Current.PdfVersion, Settings.Current.PdfExportOptimize);
        }
        else
        {
            return null;
        }

        // Rewind so the zip writer reads the PDF from its first byte.
        outStream.Position = 0;
        return outStream;
    }

    /// <summary>
    /// Reads the input as HTML text into an Aspose.Words document and saves it as PDF. The PDF is
    /// buffered in a temporary stream and then copied into outputStream, which the caller rewinds.
    /// </summary>
    private static async Task ConvertHtmlToPdfAsync(Stream input, Stream outputStream, int pdfExportOptimize)
    {
        AsposeLicense.SetAsposeLicense.WordsLicense();

        using var tempStream = new MemoryStream();
        tempStream.Position = 0;

        var doc = new Document();
        doc.RemoveAllChildren();

        var builder = new DocumentBuilder(doc);

        // Reading uses StreamReader's default encoding detection, and disposing the reader also
        // disposes input.
        using var reader = new StreamReader(input);
        builder.InsertHtml(await reader.ReadToEndAsync());
        var options = new PdfSaveOptions();
        // A positive setting is applied as JPEG quality; zero or less keeps the library default.
        if (pdfExportOptimize > 0)
        {
            options.JpegQuality = pdfExportOptimize <= 0 ? 20 : pdfExportOptimize;
        }

        doc.Save(tempStream, options);

        tempStream.Position = 0;
        await tempStream.CopyToAsync(outputStream);
    }

    /// <summary>
    /// Loads the meeting's issues and the links they own. Each link of kind material_doc or
    /// reason_doc then adds every RefFile of its referenced document whose SendEnabled is 1, as an
    /// extra link on the same issue named by the file's Description. Only issues without a parent
    /// become roots, so an issue whose parent chain never reaches a root is left out of the tree.
    /// </summary>
    private async Task<IssueTreeNode[]> GetIssueNodesAsync(long meetingIsn)
    {
        var issueItems = await _mtgContext.MtgIssues
            .AsNoTracking()
            .Where(x => x.IsnMtgMeeting == meetingIsn)
            .Select(x =>
                new IssueItem(x.IsnMtgIssue.Value, x.IssueNum.Value, x.IsnParentIssue))
            .ToArrayAsync();

        var issueIds = issueItems.Select(issue => issue.IsnIssue).ToArray();

        var linksQuery = _mtgContext.MtgLinks.AsNoTracking().Where(x => issueIds.Contains(x.IsnOwner.Value))
            .Select(x => new LinkItem(
                x.IsnOwner.Value, x.Name, x.RefFile.Name, x.RefFile.Contents, x.RefFile.IsnFileType, x.KindLink,
                x.IsnRefDoc, x.RefFile.SendEnabled));

        var links = await linksQuery.ToListAsync();

        var linkedLinks = links.Where(x => x.KindLink == "material_doc" || x.KindLink == "reason_doc").ToArray();

        var linkedDocIds = linkedLinks.Select(x => x.IsnRefDoc).Distinct().ToArray();
        // A single query fetches the files for all referenced documents at once, grouped by
        // document id for the lookup below.
        var linksFromRefDocs = await _context.RefFiles.Where(x => linkedDocIds.Contains(x.IsnRefDoc.Value) && x.SendEnabled == 1)
            .GroupBy(x => x.IsnRefDoc)
            .ToDictionaryAsync(g => g.Key!.Value, g => g.ToArray());

        foreach (var linkedLink in linkedLinks)
        {
            // A referenced document with no sendable files adds nothing.
            if (!linksFromRefDocs.TryGetValue(linkedLink.IsnRefDoc!.Value, out var refFiles)) continue;
            links.AddRange(refFiles.Select(x => new LinkItem(
                linkedLink.IsnIssue, x.Description, x.Name, x.Contents, x.IsnFileType, null, x.IsnRefDoc,
                x.SendEnabled)));
        }

        // Each issue's array holds its own links plus those expanded from its linked documents.
        var linksByIssue = issueItems.ToDictionary(x => x, x => links.Where(y => y.IsnIssue == x.IsnIssue).ToArray());

        return
            linksByIssue
                .Where(x => !x.Key.IsnParentIssue.HasValue)
                .Select(x => CreateIssueTree(linksByIssue, x.Key))
                .ToArray();
    }

    /// <summary>
    /// Recursively builds a node and its sub-issues. Root issue 3 gets folder 'Вопрос №3', its
    /// child 1 gets 'Вопрос №3/Вопрос №3.1', and that child's child 2 gets 'Вопрос №3/Вопрос
    /// №3.1/Вопрос №3.1.2', using the platform separator.
    /// </summary>
    private static IssueTreeNode CreateIssueTree(
        Dictionary<IssueItem, LinkItem[]> dict,
        IssueItem issueItem,
        string path = null,
        int level = 0)
    {
        // The root is level 0, so any issue nested more than ten levels below a root throws
        // instead of recursing further.
        if (level > 10)
            throw new Exception(
                "Возникла бесконечная рекурсия при построении дерева для выгрузки повестки. Вероятнее всего, один из узлов ссылается сам на себя.");
        path = path == null ? $"Вопрос №{issueItem.IssueNum}" : Path.Combine(path, $"{Path.GetFileName(path)}.{issueItem.IssueNum}");
        // Children are found by scanning the whole dictionary, so each node costs a pass over all
        // of the meeting's issues.
        var children = dict
            .Where(x => x.Key.IsnParentIssue == issueItem.IsnIssue)
            .ToArray()
            .Select(x => CreateIssueTree(dict, x.Key, path, level + 1))
            .ToArray();
        return new IssueTreeNode(issueItem, dict[issueItem], children, path);
    }
}
