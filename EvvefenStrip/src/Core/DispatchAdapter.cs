using System;
using System.Windows;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Core
{
    /// <summary>
    /// Gives the library synchronous access to the application's UI thread.
    /// </summary>
    public class DispatchAdapter : IDispatcher
    {
        private readonly Application application;

        public DispatchAdapter(Application application)
        {
            this.application = application;
        }

        public object Invoke(Delegate method, params object[] args)
        {
            return application.Dispatcher.Invoke(method, args);
        }
    }
}
