/*
 * Checks that every service the module registers resolves, inside a signed-in host session, to an
 * instance of exactly the registered implementation type.
 */
using Briraria.Delo.Meetings.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Meetings.Tests;

public class RegistrationTests
{
    [Fact]
    public void EveryRegistrationOfTheModuleResolvesInTheHost()
    {
        using var host = new TestHost();
        using var session = host.Open(Users.Of(1, "0.1."));
        var registrations = new ServiceCollection().AddMtgServices();

        // Without this, the loop below would pass on an empty registration list.
        Assert.NotEmpty(registrations);
        foreach (var registration in registrations)
            Assert.Contains(session.Provider.GetServices(registration.ServiceType),
                service => service!.GetType() == registration.ImplementationType);
    }
}
