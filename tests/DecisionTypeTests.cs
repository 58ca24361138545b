/*
 * Tests, through the test host's sessions, that saving decision and issue type classifiers draws
 * keys from the seq_classif sequence and order numbers, needs the decision type right, keeps
 * decision type names unique and registers decision-mode protocol field generation.
 */
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Services.Logic.AspectLogic;
using Briraria.Platform.Storage.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Meetings.Tests;

/// <summary>
/// The decision and issue type classifiers.
/// </summary>
public class DecisionTypeTests : IDisposable
{
    /// <summary>
    /// The right users are granted so that changes of decision types pass; the rights test below
    /// grants 60 and 62 instead and expects this number in the error.
    /// </summary>
    private const int MtgDecisionTypeRight = 61;
    private readonly TestHost _host = new();

    [Fact]
    public async Task NewDecisionTypeTakesAClassifierKeyAndTheNextWeight()
    {
        _host.Seed(new MtgDecisionType { IsnMtgDecisionType = 1001, ClassifName = "Принять", Weight = 4 },
            new MtgDecisionType { IsnMtgDecisionType = 1002, ClassifName = "Отклонить", Weight = 9 });
        using var session = _host.Open(Users.Of(1, "0.1.", MtgDecisionTypeRight));
        var decisionType = new MtgDecisionType { ClassifName = "Отложить" };
        session.Db.Add(decisionType);

        await session.SaveAsync();

        // The seeded weights are 4 and 9, so the new record is numbered one past the largest: 9 +
        // 1 = 10.
        Assert.Equal(10, decisionType.Weight);
        // The sequence's next value being one past the new key shows the key was drawn from
        // seq_classif.
        Assert.Equal(decisionType.IsnMtgDecisionType + 1, session.Db.NextSequenceValue("seq_classif"));
    }

    [Fact]
    public async Task NewIssueTypeTakesAClassifierKey()
    {
        // No right is granted, so issue types are saved without the decision type right.
        using var session = _host.Open(Users.Of(1, "0.1."));
        var issueType = new MtgIssueType();
        session.Db.Add(issueType);

        await session.SaveAsync();

        Assert.Equal(issueType.IsnMtgIssueType + 1, session.Db.NextSequenceValue("seq_classif"));
    }

    [Theory]
    [InlineData(EntityState.Added)]
    [InlineData(EntityState.Modified)]
    [InlineData(EntityState.Deleted)]
    public async Task ChangingADecisionTypeNeedsItsTechRight(EntityState state)
    {
        var stored = new MtgDecisionType { IsnMtgDecisionType = 1001, ClassifName = "Принять", Weight = 1 };
        _host.Seed(stored);
        using var session = _host.Open(Users.Of(1, "0.1.", 60, 62));
        // Added uses a fresh record, while Modified and Deleted mark the stored one, so each kind
        // of change is refused alike.
        session.Db.Entry(state == EntityState.Added
            ? new MtgDecisionType { ClassifName = "Отклонить" }
            : (await session.Db.FindAsync<MtgDecisionType>(stored.IsnMtgDecisionType))!).State = state;

        var exception = await Assert.ThrowsAsync<BusinessLogicException>(session.SaveAsync);

        Assert.Contains("61", exception.Message);
    }

    [Fact]
    public async Task DecisionTypeNameIsUnique()
    {
        _host.Seed(new MtgDecisionType { IsnMtgDecisionType = 1001, ClassifName = "Принять", Weight = 1 });
        using var session = _host.Open(Users.Of(1, "0.1.", MtgDecisionTypeRight));
        session.Db.Add(new MtgDecisionType { ClassifName = "Принять" });

        // The duplicate's name is expected in the error message.
        Assert.Contains("Принять", (await Assert.ThrowsAsync<BusinessLogicException>(session.SaveAsync)).Message);
    }

    [Fact]
    public void ProtocolFieldsOfDecisionTypesAreGeneratedInDecisionMode()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));

        var types = session.Get<IProtocolFieldsGenerationLogicTypes>().SupportedTypes;

        Assert.Equal(ProtocolFieldsGenerationFillMode.Decision, Assert.Single(types, t => t.Key == typeof(IMtgDecisionType)).Value);
    }

    public void Dispose() => _host.Dispose();
}
