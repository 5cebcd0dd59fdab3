/*
 * Tracks five nullable sync conditions. Each setter raises LocalSystemStateChanged with its own
 * change type, but only when the value actually changes. The constructor subscribes
 * MonitorCanSyncWithCodebookCloud to that event; it recomputes CanSyncSyncWithCodebookCloud on
 * every change and raises CanSyncWithCodebookCloudChanged only when the combined answer flips.
 * SyncKeyEncodingResponse alongside it simply holds two QR code strings.
 */
using System;

namespace Evvefen.StripLib.Sync
{
  public class SyncKeyEncodingResponse
  {
    public string QRCode1 { get; set; }

    public string QRCode2 { get; set; }
  }

  public class SyncStatusAvailability
  {
    public event EventHandler<bool> CanSyncWithCodebookCloudChanged;

    /// <summary>
    /// Cached last answer. It starts false, matching the all-null starting state, so no change
    /// event fires until every condition allows syncing.
    /// </summary>
    private bool canSyncWithCodebookCloud;
    private bool? codebookCloudAuthenticated = null;
    private bool? syncKeyPresent = null;
    private bool? autoSyncEnabled = null;
    private bool? codebookCloudSubscriptionPresent = null;
    private bool? codebookCloudServerAvailable = null;

    public SyncStatusAvailability()
    {
      // Added before any outside handler can subscribe, so this handler runs first on each change,
      // and CanSyncWithCodebookCloudChanged fires before other LocalSystemStateChanged handlers
      // run.
      LocalSystemStateChanged += MonitorCanSyncWithCodebookCloud;
    }

    public bool? CodebookCloudAuthenticated
    {
      get { return codebookCloudAuthenticated; }
      set
      {
        var prior = codebookCloudAuthenticated;
        var updated = value;
        // Nullable comparison: null to false counts as a change, while setting the same value
        // again raises nothing.
        var changed = prior != updated;
        codebookCloudAuthenticated = value;
        if (changed)
        {
          LocalSystemStateChanged?.Invoke(this, SyncStatusChangeType.CodebookCloudAuthentication);
        }
      }
    }

    public bool? SyncKeyPresent
    {
      get { return syncKeyPresent; }
      set
      {
        var prior = syncKeyPresent;
        var updated = value;
        var changed = prior != updated;
        syncKeyPresent = value;
        if (changed)
        {
          LocalSystemStateChanged?.Invoke(this, SyncStatusChangeType.SyncKeyPresence);
        }
      }
    }

    public bool? AutoSyncEnabled
    {
      get { return autoSyncEnabled; }
      set
      {
        var prior = autoSyncEnabled;
        var updated = value;
        var changed = prior != updated;
        autoSyncEnabled = value;
        if (changed)
        {
          LocalSystemStateChanged?.Invoke(this, SyncStatusChangeType.AutoSyncToggle);
        }
      }
    }

    public bool? CodebookCloudSubscriptionPresent
    {
      get { return codebookCloudSubscriptionPresent; }
      set
      {
        var prior = this.codebookCloudSubscriptionPresent;
        var updated = value;
        var changed = prior != updated;
        codebookCloudSubscriptionPresent = value;
        if (changed)
        {
          LocalSystemStateChanged?.Invoke(this, SyncStatusChangeType.CodebookCloudSubscriptionPresence);
        }
      }
    }

    public bool? CodebookCloudServerAvailable
    {
      get { return codebookCloudServerAvailable; }
      set
      {
        var prior = codebookCloudServerAvailable;
        var updated = value;
        var changed = prior != updated;
        codebookCloudServerAvailable = value;
        if (changed)
        {
          LocalSystemStateChanged?.Invoke(this, SyncStatusChangeType.CodebookCloudServerAvailability);
        }
      }
    }

    public event EventHandler<SyncStatusChangeType> LocalSystemStateChanged;

    /// <summary>
    /// Reports a change that no flag above records, such as local changes saved to the database.
    /// </summary>
    public void RaiseLocalSystemStateChanged(SyncStatusChangeType changeType)
    {
      // Raised unconditionally, and it also makes the monitor recompute the combined answer.
      LocalSystemStateChanged?.Invoke(this, changeType);
    }

    /// <summary>
    /// Each null counts as false, and CodebookCloudServerAvailable is not consulted. With
    /// authenticated, key and auto-sync all true, a null subscription gives false and a true one
    /// gives true.
    /// </summary>
    public virtual bool CanSyncSyncWithCodebookCloud()
    {
      if (CodebookCloudAuthenticated.HasValue && CodebookCloudAuthenticated.Value)
      {
        if (SyncKeyPresent.HasValue && SyncKeyPresent.Value)
        {
          if (AutoSyncEnabled.HasValue && AutoSyncEnabled.Value)
          {
            if (CodebookCloudSubscriptionPresent.HasValue)
            {
              return CodebookCloudSubscriptionPresent.Value;
            }
          }
        }
      }
      return false;
    }

    public void SignOut()
    {
      // When all were true, the first setter flips the answer to false and raises
      // CanSyncWithCodebookCloudChanged. The second still raises LocalSystemStateChanged but does
      // not flip the answer again.
      CodebookCloudAuthenticated = false;
      CodebookCloudSubscriptionPresent = false;
    }

    private void MonitorCanSyncWithCodebookCloud(object sender, SyncStatusChangeType e)
    {
      bool updatedCanSyncWithCodebookCloud = CanSyncSyncWithCodebookCloud();
      if (updatedCanSyncWithCodebookCloud == canSyncWithCodebookCloud)
      {
        return;
      }
      canSyncWithCodebookCloud = updatedCanSyncWithCodebookCloud;

      CanSyncWithCodebookCloudChanged?.Invoke(this, updatedCanSyncWithCodebookCloud);
    }
  }
}
