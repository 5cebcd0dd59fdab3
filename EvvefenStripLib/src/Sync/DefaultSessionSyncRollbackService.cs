/*
 * Keeps a copy of the main database file, and of the changesets file when one exists, in the sync
 * backup folder so that a sync can be undone. CreateBackup clears that folder, closes the data
 * context after detaching every non-main alias, copies the files, and reopens the context on every
 * exit path; a failed backup also deletes any partial copies. Rollback copies the backups back
 * over the live files, reopens the context and deletes the backups. One mutex serializes these
 * operations, and the status field records the last outcome, which decides whether Rollback acts.
 */
using System;
using System.IO;
using System.Threading;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;

namespace Evvefen.StripLib.Sync
{
  public class DefaultSessionSyncRollbackService : ISessionSyncRollbackService
  {
    /// <summary>
    /// The status starts as BackupSuccess because that is value 0, the default of an unassigned
    /// field, so Rollback proceeds even if CreateBackup was never called.
    /// </summary>
    private enum RollbackServiceStatus
    {
      BackupSuccess = 0,
      BackupFailure = 1,
      RollbackSuccess = 2
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private RollbackServiceStatus rollbackServiceStatus;
    /// <summary>
    /// System.Threading.Mutex is reentrant for the owning thread, which lets RemoveExistingBackups
    /// take it again while CreateBackup or Rollback already holds it; each WaitOne is balanced by a
    /// ReleaseMutex in a finally block.
    /// </summary>
    private readonly Mutex mutex = new Mutex();
    private readonly IApplicationContext applicationContext;
    private readonly ISQLCipherContext dataContext;
    private readonly IFileSystem fileSystem;
    /// <summary>
    /// Rollback looks for backups under these fixed names, while CreateBackup keeps each source
    /// file's own name, so these must match the names of the live database and changesets files.
    /// </summary>
    private readonly string mainDatabaseFilename = "strip.db";
    private readonly string changesetsDatabaseFilename = "changesets.db";

    public DefaultSessionSyncRollbackService(IApplicationContext applicationContext, ISQLCipherContext dataContext)
      : this(applicationContext, applicationContext.FileSystem, dataContext)
    {
    }

    public DefaultSessionSyncRollbackService(IApplicationContext applicationContext, IFileSystem fileSystem, ISQLCipherContext dataContext)
    {
      this.applicationContext = applicationContext;
      this.fileSystem = fileSystem;
      this.dataContext = dataContext;
    }

    public Either<Error, Unit> CreateBackup()
    {
      try
      {
        mutex.WaitOne();
        // Clearing the folder first keeps a changesets backup from an earlier run from being
        // restored alongside this main database, since Rollback restores changesets whenever that
        // file exists.
        RemoveExistingBackups();
        CloseAndDetachMainDatabase();
        Either<Error, Unit> result = Copy(applicationContext.DatabaseFilename, applicationContext.ApplicationSyncBackupFolder);
        if (result.ErrorExists())
        {
          rollbackServiceStatus = RollbackServiceStatus.BackupFailure;
          logger.Error("An error occurred creating backup of " + applicationContext.DatabaseFilename + " error:" + result.Error.Message);
          return new Either<Error, Unit>(result.Error);
        }
        logger.Info("Backup of " + applicationContext.DatabaseFilename + " successful");
        // The changesets file is optional; without it the backup succeeds with the main database
        // alone.
        if (fileSystem.FileExists(applicationContext.ChangesetsFilename))
        {
          result = Copy(applicationContext.ChangesetsFilename, applicationContext.ApplicationSyncBackupFolder);
          if (result.ErrorExists())
          {
            rollbackServiceStatus = RollbackServiceStatus.BackupFailure;
            logger.Error("An error occurred creating backup of " + applicationContext.ChangesetsFilename + " error:" + result.Error.Message);
            return new Either<Error, Unit>(result.Error);
          }
          logger.Info("Backup of " + applicationContext.ChangesetsFilename + " successful");
        }
        rollbackServiceStatus = RollbackServiceStatus.BackupSuccess;
        return new Either<Error, Unit>(Unit.Default);
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Failed to create backup");
        rollbackServiceStatus = RollbackServiceStatus.BackupFailure;
        return new Either<Error, Unit>(new Error(ex.Message));
      }
      finally
      {
        // Runs after the early error returns and after exceptions too, so the context is always
        // reopened. A failure status then deletes whatever was copied, and errors from that
        // cleanup are only logged.
        dataContext?.Open();
        if (rollbackServiceStatus == RollbackServiceStatus.BackupFailure)
        {
          try
          {
            logger.Info("Attempting to cleanup any backups made due to failure to complete backup successfully");
            RemoveExistingBackups();
          }
          catch (Exception ex)
          {
            logger.Error(ex, "BackupFailure to cleanup backups");
          }
        }
        mutex.ReleaseMutex();
      }
    }

    public Either<Error, Unit> Rollback()
    {
      try
      {
        mutex.WaitOne();
        // Returns success without copying when the last backup failed or a rollback already
        // succeeded; only a successful CreateBackup resets the status.
        if (rollbackServiceStatus == RollbackServiceStatus.BackupFailure || rollbackServiceStatus == RollbackServiceStatus.RollbackSuccess)
        {
          logger.Info((rollbackServiceStatus == RollbackServiceStatus.BackupFailure) ? "Rollback should not be called as the CreateBackup operation failed" : "Rollback already performed, exiting");
          return new Either<Error, Unit>(Unit.Default);
        }
        logger.Info("Rollback database operation beginning");
        CloseAndDetachMainDatabase();
        string mainDatabaseFile = Path.Combine(applicationContext.ApplicationSyncBackupFolder, mainDatabaseFilename);
        string changesetsDatabaseFile = Path.Combine(applicationContext.ApplicationSyncBackupFolder, changesetsDatabaseFilename);
        // The main database is restored into the application data folder, and the changesets file
        // below it into the sync folder.
        Either<Error, Unit> errorResult = Copy(mainDatabaseFile, applicationContext.ApplicationDataFolder);
        // An error here reopens the database context before returning.
        if (errorResult.ErrorExists())
        {
          dataContext.Open();
          logger.Error("An error occurred rolling back " + mainDatabaseFile + " error:" + errorResult.Error.Message);
          return new Either<Error, Unit>(errorResult.Error);
        }
        logger.Info("Restore " + mainDatabaseFile + " from backup successful");
        // The changesets db backup may not exist
        if (fileSystem.FileExists(changesetsDatabaseFile))
        {
          errorResult = Copy(changesetsDatabaseFile, applicationContext.ApplicationSyncFolder);
          if (errorResult.ErrorExists())
          {
            dataContext.Open();
            logger.Error("An error occurred rolling back " + changesetsDatabaseFile + " error:" + errorResult.Error.Message);
            return new Either<Error, Unit>(errorResult.Error);
          }
          logger.Info("Restore " + changesetsDatabaseFile + " from backup successful");
        }
        dataContext.Open();
        // Backups are deleted only after every copy succeeds, so a failed restore leaves them in
        // place and the status unchanged, which allows another attempt.
        RemoveExistingBackups();
        rollbackServiceStatus = RollbackServiceStatus.RollbackSuccess;
        logger.Info("Rolling back to backup database successful");
        return new Either<Error, Unit>(Unit.Default);
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Failed to rollback database");
        return new Either<Error, Unit>(new Error(ex.Message));
      }
      finally
      {
        mutex.ReleaseMutex();
      }
    }

    /// <summary>
    /// Deletes the backup files without touching the status field.
    /// </summary>
    public void DiscardBackup()
    {
      RemoveExistingBackups();
    }

    /// <summary>
    /// Deletes every file in the backup folder. An exception is logged rather than thrown, and it
    /// stops deletion of the files that remain.
    /// </summary>
    private void RemoveExistingBackups()
    {
      try
      {
        mutex.WaitOne();
        // Remove any backups that may exist
        string[] existingBackupFiles = fileSystem.GetFiles(applicationContext.ApplicationSyncBackupFolder, "*.*");
        if (existingBackupFiles == null || existingBackupFiles.Length == 0)
        {
          return;
        }
        foreach (string existingBackupFile in existingBackupFiles)
        {
          fileSystem.DeleteFile(existingBackupFile);
          logger.Info("Removal of " + existingBackupFile + " successful");
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Failed to remove existing backups");
      }
      finally
      {
        mutex.ReleaseMutex();
      }
    }

    /// <summary>
    /// Copies the file into the destination directory under its own file name. Exceptions are
    /// turned into an Error carrying the exception message instead of propagating.
    /// </summary>
    private Either<Error, Unit> Copy(string sourceFilePath, string destinationDirectory)
    {
      try
      {
        FileInfo sourceFileInfo = new FileInfo(sourceFilePath);
        string destinationFilePath = Path.Combine(destinationDirectory, sourceFileInfo.Name);
        fileSystem.CopyFile(sourceFilePath, destinationFilePath);
        logger.Trace("Copying " + sourceFilePath + " to " + destinationFilePath);
        return new Either<Error, Unit>(Unit.Default);
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Failed to perform copy from source:" + sourceFilePath + " to destination:" + destinationDirectory);
        return new Either<Error, Unit>(new Error(ex.Message));
      }
    }

    /// <summary>
    /// Detaches every alias except DatabaseAlias.Main, compared ordinally, then closes the context.
    /// Failures are logged and swallowed, so callers go on to copy files even if the close failed.
    /// </summary>
    private void CloseAndDetachMainDatabase()
    {
      try
      {
        var databaseAliasList = dataContext.GetDatabaseAliasList();
        if (databaseAliasList != null)
        {
          foreach (string alias in databaseAliasList)
          {
            if (string.CompareOrdinal(alias, DatabaseAlias.Main) != 0)
            {
              logger.Info("Attempting to detach database alias:" + alias);
              dataContext.DetachDatabase(alias);
            }
          }
        }
        logger.Info("Attempting to close database context");
        dataContext.Close();
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Failed to close and detach main database");
        return;
      }
    }
  }
}
