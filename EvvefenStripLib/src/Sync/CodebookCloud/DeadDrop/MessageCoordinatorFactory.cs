/*
 * Builds a MessageCoordinator for the current application context. Each call creates a fresh
 * object graph: repositories on the shared connection and clock, a key store, an ML-KEM key
 * factory, and one crypt service and one signature service that the upload factory and the
 * DownloadMessageFileProcessor share. These are passed, with an asynchronous task runner, to the
 * coordinator. Only the message service and sync trigger monitor given to the constructor carry
 * over between calls.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop
{
    public class MessageCoordinatorFactory
    {
        private IApplicationContext applicationContext;
        private IMessageService messageService;
        private ISyncTriggerMonitor syncTriggerMonitor;

        public MessageCoordinatorFactory(
            IApplicationContext applicationContext,
            IMessageService messageService,
            ISyncTriggerMonitor syncTriggerMonitor
            )
        {
            this.applicationContext = applicationContext;
            this.messageService = messageService;
            this.syncTriggerMonitor = syncTriggerMonitor;
        }
        
        public MessageCoordinator Create()
        {
            var clock = applicationContext.Clock;

            var dbConnection = applicationContext.Connection.DatabaseConnection;

            var publicKeyRepository = new PublicKeyRepository(dbConnection, clock);
            var keyStore = new KeyStore(applicationContext.Connection, publicKeyRepository, new KeyPairRepository(dbConnection, clock));
            var logRepository = new MessageLogRepository(dbConnection, clock);
            var mlKemKeyFactory = new MLKemKeyFactory(new MLKeysPemTransformer());

            var mlCryptService = new MLCryptService();
            var mlSignatureService = new MLSignatureService();

            var uploadMessageFileFactory = new UploadMessageFileFactory(this.applicationContext, applicationContext.Connection, applicationContext.FileSystem, mlCryptService, mlSignatureService);
            // The application's own connection becomes the processor's database context, so
            // imported messages land in the main local database.
            var downloadMessageFileProcessor = new DownloadMessageFileProcessor(applicationContext, applicationContext.FileSystem, applicationContext.Connection, this.messageService, logRepository, mlCryptService, mlSignatureService);

            var taskRunner = new TaskRunner(InvocationStyle.Asynchronous);

            return new MessageCoordinator(applicationContext, applicationContext.Connection, applicationContext.FileSystem, keyStore, 
                publicKeyRepository, mlKemKeyFactory, this.messageService, uploadMessageFileFactory, downloadMessageFileProcessor, logRepository,
                this.syncTriggerMonitor, taskRunner);
        }
    }
}
