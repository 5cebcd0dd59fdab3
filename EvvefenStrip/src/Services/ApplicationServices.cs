using System;
using Castle.Facilities.Startable;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.Windsor;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.CodebookCloud.Monitors;

namespace Evvefen.Strip.Services
{
    /// <summary>
    /// The services that need the unlocked databases: preferences, the Codebook Cloud client and
    /// sync pipeline (triggers, monitors, sync service) and the contact sharing messages.
    /// Initialize runs on every unlock; the first call builds the container and later calls keep
    /// it, because the windows hold the services they resolved for the life of the process and the
    /// application's connection objects stay the same across a lock (they are closed and opened
    /// again, not replaced). Until the first unlock, and for anything not registered, the lookups
    /// return null or nothing.
    /// Startable components (triggers, monitors) start once all are registered; the sync service
    /// change monitor then starts or stops the others as the sync settings and lock state change.
    /// The application's own objects (connection, clock, file system, registry) are only lent to
    /// the container, so disposing it leaves them open.
    /// </summary>
    public class ApplicationServices : IApplicationServices
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IApplicationContext application;
        private IWindsorContainer container;

        public ApplicationServices(IApplicationContext application)
        {
            this.application = application;
        }

        public void Initialize()
        {
            if (container != null)
            {
                return;
            }

            logger.Info("Initializing application services");
            var services = new WindsorContainer();
            services.Kernel.Resolver.AddSubResolver(new CollectionResolver(services.Kernel));
            services.AddFacility<StartableFacility>(f => f.DeferredStart());
            services.Register(
                Component.For<IApplicationContext>().Instance(application),
                Component.For<ISQLCipherContext>().UsingFactoryMethod(() => application.Connection, managedExternally: true),
                Component.For<ISQLiteConnection>().UsingFactoryMethod(() => application.Connection.DatabaseConnection, managedExternally: true),
                Component.For<IClock>().UsingFactoryMethod(() => application.Clock, managedExternally: true),
                Component.For<IFileSystem>().UsingFactoryMethod(() => application.FileSystem, managedExternally: true),
                Component.For<IRegistryRepository>().UsingFactoryMethod(() => application.Registry, managedExternally: true),
                Component.For<TaskRunner>().UsingFactoryMethod(() => new TaskRunner(InvocationStyle.Asynchronous)),
                Component.For<UserPreferences, IOAuthCredentialStore>().ImplementedBy<UserPreferences>(),
                Component.For<OAuthClient>(),
                Component.For<ICodebookCloudClient, IMessageService>().ImplementedBy<CodebookCloudClient>(),
                Component.For<ISyncServiceFactory>().ImplementedBy<SyncServiceFactory>(),
                Component.For<ICodebookCloudSyncService>().ImplementedBy<CodebookCloudSyncService>(),
                Component.For<ISyncTrigger>().ImplementedBy<DirectRequestTrigger>().Named("DirectRequestTrigger"),
                Component.For<ISyncTriggerMonitor>().ImplementedBy<SyncTriggerMonitor>(),
                Component.For<IRemoteServerMonitor>().ImplementedBy<RemoteServerMonitor>(),
                Component.For<SyncServiceChangeMonitor>(),
                Component.For<IMessageCoordinator>().ImplementedBy<MessageCoordinator>(),
                Component.For<IKeyStore>().ImplementedBy<KeyStore>(),
                Component.For<PublicKeyRepository, IPublicKeyRepository>().ImplementedBy<PublicKeyRepository>(),
                Component.For<KeyPairRepository>(),
                Component.For<IPersistantDataRepository<MessageLog>>().ImplementedBy<MessageLogRepository>(),
                Component.For<IKeyFactory>().ImplementedBy<MLKemKeyFactory>(),
                Component.For<IMLCryptService>().ImplementedBy<MLCryptService>(),
                Component.For<ISignatureService>().ImplementedBy<MLSignatureService>(),
                Component.For<IUploadMessageFileFactory>().ImplementedBy<UploadMessageFileFactory>(),
                Component.For<IDownloadMessageFileProcessor>().ImplementedBy<DownloadMessageFileProcessor>());

            container = services;
        }

        public T GetApplicationService<T>()
        {
            var services = container;
            return services != null && services.Kernel.HasComponent(typeof(T)) ? services.Resolve<T>() : default;
        }

        public T GetApplicationService<T>(string argument)
        {
            var services = container;
            return services != null && services.Kernel.HasComponent(argument) ? services.Resolve<T>(argument) : default;
        }

        /// <summary>
        /// Resolves with constructor values supplied by the caller.
        /// </summary>
        public T GetApplicationService<T>(Arguments arguments)
        {
            var services = container;
            return services != null && services.Kernel.HasComponent(typeof(T)) ? services.Resolve<T>(arguments) : default;
        }

        public T[] GetAllApplicationServices<T>()
        {
            return container?.ResolveAll<T>() ?? Array.Empty<T>();
        }
    }
}
