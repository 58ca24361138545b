/*
 * Wires the meetings module into the host's dependency injection container. It first initializes
 * the static TechRightMtg value, then binds a set of shared interfaces and one abstract base class
 * to meetings-specific implementations, and returns the same collection. Init runs at registration
 * time, not on resolve, so TechRightMtg.MtgDecisionType is already set before any service is
 * built. Each Add call appends a descriptor, so calling AddMtgServices twice would register every
 * binding twice.
 */
using Briraria.Delo.Bpm.Services.Logic.AspectLogic;
using Briraria.Delo.Meetings.Helpers.Rights;
using Briraria.Delo.Meetings.Middlewares;
using Briraria.Delo.Meetings.Overrides;
using Briraria.Delo.Meetings.Services;
using Briraria.Delo.Meetings.Services.Blob.BusinessBlobApis;
using Briraria.Delo.Meetings.Services.Logic;
using Briraria.Delo.Meetings.Services.Logic.AspectLogic;
using Briraria.Delo.Meetings.Services.Logic.Correctors;
using Briraria.Delo.Meetings.Services.Rights;
using Briraria.Delo.Meetings.Services.Rights.QueryCheckers;
using Briraria.Delo.Meetings.Services.Summons;
using Briraria.Delo.Platform.Storage.Middlewares;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Logic;
using Briraria.Delo.Platform.Storage.Services.Logic.AspectLogic;
using Briraria.Delo.Platform.Storage.Services.Logic.Correctors;
using Briraria.Delo.Platform.Storage.Services.Overrides;
using Briraria.Delo.Platform.Storage.Services.Rights;
using Briraria.Delo.Platform.Storage.Services.Rights.QueryCheckers;
using Briraria.Platform.Storage.Blob;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Meetings.Extensions
{
    /// <summary>
    /// Методы расширения для коллекции сервисов.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Зарегистрировать сервисы для работы с собранием.
        /// </summary>
        /// <param name="services">Расширяемая коллекция сервисов.</param>
        /// <returns>Расширяемая коллекция сервисов.</returns>
        public static IServiceCollection AddMtgServices(this IServiceCollection services)
        {
            // MtgClassifMutationLogic reads TechRightMtg.MtgDecisionType, which Init sets.
            TechRightMtg.Init();
            // Scoped registrations (this, the blob API, DocRcFromPrjRegistration and the summons
            // service) get one instance per request; the rest are singletons shared across all requests.
            services.AddScoped<IRefFileQueryRightsChecker, RefFileQueryRightsCheckerMtg>();
            // AddSingleton appends a descriptor rather than replacing one. If other modules also
            // register IQueryRightsCheckerMapPart, resolving an IEnumerable of it returns every
            // registered part, while resolving a single instance gets the last one registered.
            services.AddSingleton<IQueryRightsCheckerMapPart, QueryRightsCheckerMapPartMtg>();
            services.AddSingleton<IPolymorphicCorrector, PolymorphicCorrectorMtgLink>();
            services.AddSingleton<IMutationLogicMapPart, MutationLogicMapPartMtg>();
            services.AddSingleton<IGenerationLogicTypes, GenerationLogicTypesMtg>();
            services.AddSingleton<IWeightLogicTypes, WeightLogicTypesMtg>();
            services.AddSingleton<IValidationLogicTypes, ValidationLogicTypesMtg>();
            services.AddSingleton<IProtocolFieldsGenerationLogicTypes, ProtocolFieldsGenerationLogicTypesMtg>();
            services.AddScoped<IBusinessBlobApi, MtgOpinionBusinessBlobApi>();
            // The binding is keyed by the abstract class, not an interface, so consumers must
            // request MutationLogicOrderMapPartBase itself to receive this instance.
            services.AddSingleton<MutationLogicOrderMapPartBase, MutationLogicOrderMapPartMtg>();
            services.AddSingleton<IRefFileLogicDescriptor, RefFileLogicDescriptorMtg>();
            services.AddScoped<IDocRcFromPrjRegistration, DocRcFromPrjRegistration>();
            services.AddScoped<IMtgSummonsService, MtgSummonsService>();
            // Returning the same collection lets the caller chain further registrations onto this
            // call.
            return services;
        }
    }
}
