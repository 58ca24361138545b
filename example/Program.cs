// The host's part, done plainly: the stand-in platform and the meetings module in one service
// collection, a database in a file, and a user of department 0.1. who saves a meeting, reads the
// meetings back and downloads the meeting's summons archive.
using System.IO.Compression;
using System.Text;
using Briraria.Delo.Meetings.Extensions;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Meetings.Services.Summons;
using Briraria.Delo.Platform.Storage.Helpers;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Platform.Storage.Middleware;
using Microsoft.Extensions.DependencyInjection;

var services = new ServiceCollection()
    .AddDeloPlatform<MtgDataContext>(Path.Combine(Path.GetTempPath(), "meetings-example.db"))
    .AddScoped<IMtgContext>(sp => sp.GetRequiredService<MtgDataContext>())
    .AddMtgServices()
    .BuildServiceProvider();
using var scope = services.CreateScope();
var provider = scope.ServiceProvider;
var db = provider.GetRequiredService<MtgDataContext>();
db.Database.EnsureDeleted();
db.Database.EnsureCreated();

// The platform's data: the user's right to view the events of department 0.1., and a file of a
// registered document with its contents.
var user = new User { Isn = 1, UserCl = new UserCl { DueDep = "0.1." } };
db.UserDeps.Add(new UserDep { IsnLclassif = user.Isn, FuncNum = (long)AbsoluteRightDelo.ViewEvents, Due = "0.1." });
var budget = new RefFile { Name = "budget.html", Description = "Бюджет", IsnRefDoc = 500, KindDoc = 3 };
db.Add(budget);
await db.SaveChangesAsync();
db.DeloBlobs.Add(new DeloBlob { IsnBlob = budget.IsnRefFile, Contents = Encoding.UTF8.GetBytes("<h1>Budget 2027</h1>") });
await db.SaveChangesAsync();
provider.GetRequiredService<DataContextHelperService>().User = user;
var context = MiddlewareHelper.CreateMutationContext(db, user, false, null, null, default, default);

// A meeting with a chairman and an issue, saved through the module's logic.
var meeting = new MtgMeeting { MeetingNum = "7", Name = "Заседание правления", MeetingStatus = (MtgMeetingStatus)1, DueDep = "0.1." };
meeting.MtgParticipants.Add(new MtgParticipant { DueDl = "0.1.2.", RoleType = MtgParticipantRoleType.Chairman, RoleName = "Председатель" });
var issue = new MtgIssue { MtgMeeting = meeting, IssueNum = 1, IssueText = "О бюджете" };
var link = new MtgLink { Name = "Бюджет", KindLink = "material", RefFile = budget };
issue.MtgLinks.Add(link);
db.AddRange(meeting, issue, link, new MtgArMeetingValue { MtgMeeting = meeting, SesConvocation = 3, SesNumber = 12, SesBegDate = new DateTime(2026, 12, 14) });
// Another department's meeting, which the user may not see.
var other = new MtgMeeting { MeetingNum = "8", Name = "Совещание отдела", MeetingStatus = (MtgMeetingStatus)1, DueDep = "0.2." };
other.MtgParticipants.Add(new MtgParticipant { DueDl = "0.2.", RoleType = MtgParticipantRoleType.Chairman });
other.MtgParticipants.Add(new MtgParticipant { DueDl = "0.2.", RoleType = MtgParticipantRoleType.Responsible });
db.Add(other);
await db.SaveChangesAsync(provider, context);
Console.WriteLine($"Saved meeting {meeting.IsnMtgMeeting} «{meeting.Name}», participants:");
foreach (var participant in meeting.MtgParticipants)
    Console.WriteLine($"  {participant.RoleType} {participant.RoleName} {participant.DueDl}");

var visible = await db.AsQueryable<IMtgMeeting>().ToListAsync(provider, new QueryContext<IMtgMeeting>(context));
Console.WriteLine("Meetings the user may see: " + string.Join(", ", visible.Select(m => $"{m.MeetingNum} «{m.Name}»")));

var zip = await provider.GetRequiredService<IMtgSummonsService>().GetZipAsync(meeting.IsnMtgMeeting);
Console.WriteLine($"Summons archive {zip.FileDownloadName}:");
using (var archive = new ZipArchive(zip.FileStream))
    foreach (var entry in archive.Entries)
        Console.WriteLine($"  {entry.FullName} ({entry.Length} bytes)");
