/*
 * Handles a deferred login token by casting the application context to ICodebookCloud and opening
 * its contact window with the token, passing null for the other two arguments.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

using Core;
using Processors;

public class ViewContactProcessor : DeferredLoginTokenProcessor
{
    public ViewContactProcessor(IApplicationContext application) : base(application)
    {
    }

    protected override void ProcessToken()
    {
        ((ICodebookCloud)ApplicationContext).DisplayContactWindow(null, null, Token);
    }
}
