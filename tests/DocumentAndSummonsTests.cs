/*
 * Tests, against the test host, that registering a document from a project repoints the project's
 * meeting links the user can read to the document and its matching files. They also check that the
 * summons service zips each agenda issue's files, turning some into PDFs and nesting child issues
 * under their parent's folder. The last test checks the archive builder's temporary folder
 * directly.
 */
using System.IO.Compression;
using System.Text;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Meetings.Services.Archive;
using Briraria.Delo.Meetings.Services.Summons;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Overrides;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Meetings.Tests;

/// <summary>
/// Registering a document from a project, and the summons archive.
/// </summary>
public class DocumentAndSummonsTests : IDisposable
{
    private readonly TestHost _host = new();

    [Fact]
    public async Task RegisteringADocumentMovesTheProjectsReadableMeetingLinksToIt()
    {
        // Only the "0.1." meeting is covered by the ViewEvents grant below; links of the "0.2."
        // meeting must stay on the project.
        var readable = Meetings.With("0.1.", "0.1.");
        var hidden = Meetings.With("0.2.", "0.2.");
        _host.Seed(readable, hidden);
        var draft = new RefFile { Description = "Проект решения" };
        var other = new RefFile { Description = "Пояснения" };
        // The registered document's file, matched to the draft by their equal Description.
        var signed = new RefFile { IsnRefDoc = 800, KindDoc = 3, Description = "Проект решения" };
        _host.Seed(draft, other, signed);
        // Every link starts on project 700 of kind 7 and points at one file.
        MtgLink Link(MtgMeeting meeting, RefFile file) =>
            new() { OwnerKind = "meeting", IsnOwner = meeting.IsnMtgMeeting, IsnRefDoc = 700, KindDoc = 7, IsnRefFile = file.IsnRefFile };
        var moved = Link(readable, draft);
        var unmatched = Link(readable, other);
        var kept = Link(hidden, draft);
        _host.Seed(moved, unmatched, kept);
        var user = Users.Of(1, "0.1.");
        _host.Grant(user, AbsoluteRightDelo.ViewEvents, "0.1.");

        // The session is disposed before reading, so the assertions see what was stored rather
        // than entities tracked by the registering session.
        using (var session = _host.Open(user))
            foreach (var registration in session.Provider.GetServices<IDocRcFromPrjRegistration>())
                await registration.ProcessAsync(new DocRc { IsnDoc = 800, KindDoc = 3 }, new PrjRc { IsnPrj = 700 }, session.Context);

        using var reader = _host.Open(user);
        var links = await reader.Db.Set<MtgLink>().ToDictionaryAsync(l => l.IsnMtgLink, l => (l.IsnRefDoc, l.KindDoc, l.IsnRefFile));
        Assert.Equal((800L, 3L, signed.IsnRefFile), links[moved.IsnMtgLink]);
        // No file of document 800 shares the Description "Пояснения", so this link moves to the
        // document but keeps its file.
        Assert.Equal((800L, 3L, other.IsnRefFile), links[unmatched.IsnMtgLink]);
        Assert.Equal((700L, 7L, draft.IsnRefFile), links[kept.IsnMtgLink]);
    }

    /// <summary>
    /// Seeds a file, a blob under the file's key holding the file name in HTML, and an issue link
    /// showing it under the given name; fileType is set only on some files.
    /// </summary>
    private void SeedLink(MtgIssue issue, string name, string fileName, long? fileType = null)
    {
        var file = new RefFile { Name = fileName, IsnFileType = fileType };
        _host.Seed(file);
        _host.Seed(new DeloBlob { IsnBlob = file.IsnRefFile, Contents = Encoding.UTF8.GetBytes($"<p>{fileName}</p>") },
            new MtgLink { OwnerKind = "issue", IsnOwner = issue.IsnMtgIssue, Name = name, IsnRefFile = file.IsnRefFile });
    }

    [Fact]
    public async Task SummonsArchiveHoldsEachIssuesFilesInItsFolder()
    {
        var meeting = Meetings.With("0.1.", "0.1.");
        meeting.MeetingNum = "3/1";
        var first = new MtgIssue { MtgMeeting = meeting, IssueNum = 1 };
        var second = new MtgIssue { MtgMeeting = meeting, IssueNum = 2 };
        _host.Seed(meeting, first, second, new MtgArMeetingValue
            { MtgMeeting = meeting, SesConvocation = 7, SesNumber = 12, SesBegDate = new DateTime(2024, 3, 5) });
        // Issue 3 is a child of issue 2, so its file is expected in the folder "Вопрос №2/Вопрос
        // №2.3".
        var child = new MtgIssue { IsnMtgMeeting = meeting.IsnMtgMeeting, IssueNum = 3, IsnParentIssue = second.IsnMtgIssue };
        _host.Seed(child);
        // Per the assertions, the typed .docx and the .pdf keep their bytes and names, the unknown
        // .xyz keeps its bytes under the bare link name, and the rest become PDFs named after the
        // link.
        SeedLink(first, "Устав.docx", "charter.docx", 2);
        SeedLink(first, "Справка", "note.HTML");
        SeedLink(first, "Отчёт.pdf", "report.pdf");
        SeedLink(first, "Данные", "data.xyz");
        SeedLink(first, "Решение", "decision.docx");
        SeedLink(first, "Слайды", "slides.pptx");
        SeedLink(first, "Скан", "scan.png");
        SeedLink(child, "Таблица", "table.xlsx");
        // A material_doc link draws on document 900's files; only this one, with SendEnabled set,
        // is expected in the archive, named by its Description.
        var letter = new RefFile { IsnRefDoc = 900, KindDoc = 3, SendEnabled = 1, Description = "Письмо", Name = "letter.pdf" };
        _host.Seed(letter, new RefFile { IsnRefDoc = 900, KindDoc = 3, Description = "Черновик", Name = "draft.pdf" },
            new MtgLink { OwnerKind = "issue", IsnOwner = second.IsnMtgIssue, KindLink = "material_doc", IsnRefDoc = 900 });
        _host.Seed(new DeloBlob { IsnBlob = letter.IsnRefFile, Contents = Encoding.ASCII.GetBytes("%PDF-1.4 letter") });
        using var session = _host.Open(Users.Of(1, "0.1."));

        var result = await session.Get<IMtgSummonsService>().GetZipAsync(meeting.IsnMtgMeeting);

        // The name joins convocation 7, session number 12, the meeting number "3/1" shown as 31,
        // and the start date 05_03_2024.
        Assert.Equal(("Материалы повестки_7_12_31_05_03_2024.zip", "Application/zip"), (result.FileDownloadName, result.ContentType));
        using var archive = new ZipArchive(result.FileStream);
        // Latin1 maps each byte to one char, so raw PDF bytes compare unchanged.
        var entries = archive.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open(), Encoding.Latin1).ReadToEnd());
        Assert.Equal(new[]
        {
            "Вопрос №1/Данные", "Вопрос №1/Отчёт.pdf", "Вопрос №1/Решение.pdf", "Вопрос №1/Скан.pdf",
            "Вопрос №1/Слайды.pdf", "Вопрос №1/Справка.pdf", "Вопрос №1/Устав.docx",
            "Вопрос №2/Вопрос №2.3/Таблица.pdf", "Вопрос №2/Письмо.pdf"
        }.Order(), entries.Keys.Order());
        Assert.Equal("<p>charter.docx</p>", entries["Вопрос №1/Устав.docx"]);
        Assert.Equal("<p>data.xyz</p>", entries["Вопрос №1/Данные"]);
        Assert.Equal("<p>report.pdf</p>", entries["Вопрос №1/Отчёт.pdf"]);
        Assert.Equal("%PDF-1.4 letter", entries["Вопрос №2/Письмо.pdf"]);
        // Converted files are checked only for a PDF header and trailer.
        foreach (var converted in new[] { "Вопрос №1/Справка.pdf", "Вопрос №1/Решение.pdf", "Вопрос №1/Слайды.pdf",
                     "Вопрос №1/Скан.pdf", "Вопрос №2/Вопрос №2.3/Таблица.pdf" })
            Assert.Matches(@"^%PDF-1\.\d\n(.|\n)*%%EOF\n$", entries[converted]);
    }

    [Fact]
    public async Task SummonsArchiveNeedsTheMeetingsValues()
    {
        var meeting = Meetings.With("0.1.", "0.1.");
        _host.Seed(meeting);
        using var session = _host.Open(Users.Of(1, "0.1."));

        // With no MtgArMeetingValue seeded for the meeting, the service is expected to throw
        // ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() =>
            session.Get<IMtgSummonsService>().GetZipAsync(meeting.IsnMtgMeeting));
    }

    [Fact]
    public void ArchiveBuilderWritesOnlyInsideItsFolderAndOnlyUntilDisposed()
    {
        var builder = ZipArchiveBuilder.Create(new FileDeleteHelperService());
        // The builder's private temporary folder, read by reflection to check its removal.
        var folder = (string)typeof(ZipArchiveBuilder).GetField("_tempDir",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(builder)!;
        builder.Write("a/b.txt", "text");
        // A rooted path outside the folder is refused.
        Assert.Throws<ArgumentException>(() => builder.Write(Path.Combine(Path.GetTempPath(), "c.txt"), "text"));

        builder.Dispose();

        Assert.False(Directory.Exists(folder));
        // After Dispose even a relative write fails.
        Assert.ThrowsAny<Exception>(() => builder.Write("d.txt", "text"));
    }

    public void Dispose() => _host.Dispose();
}
