using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using NLog;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Periodically attempts remove the WS_EX_TOPMOST extended window style flag from the window.
    /// </summary>
    public class TopMostWindowMonitor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Whether the monitor is running.
        /// </summary>
        private bool running;

        /// <summary>
        /// The window to monitor for the WS_EX_TOPMOST flag.
        /// </summary>
        private readonly Window window;

        /// <summary>
        /// The task that will be executed.
        /// </summary>
        private readonly Task monitorTask;

        /// <summary>
        /// Token sent to the monitorTask to cancel it.
        /// </summary>
        private readonly CancellationTokenSource tokenSource;

        /// <summary>
        /// Amount of time in milliseconds to wait between checks.
        /// </summary>
        private readonly int periodBetweenChecks = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

        /// <summary>
        /// Application Context
        /// </summary>
        private readonly IApplicationContext applicationContext;

        /// <summary>
        /// Triggered once the window's WS_EX_TOPMOST flag has been checked and possibly removed.
        /// </summary>
        private readonly AutoResetEvent triggerEvent = new AutoResetEvent(false);

        /// <summary>
        /// Constructs a new TopMostWindowMonitor.
        /// </summary>
        /// <param name="applicationContext">Application Context</param>
        /// <param name="window">The window to continuously monitor for WS_EX_TOPMOST.</param>
        public TopMostWindowMonitor(IApplicationContext applicationContext, Window window)
        {
            this.applicationContext = applicationContext;
            this.window = window;
            tokenSource = new CancellationTokenSource();
            // The task is created but not started. The token only stops it from being started
            // after Stop; CheckForTopMost never reads the token.
            monitorTask = new Task(CheckForTopMost, tokenSource.Token);
        }

        /// <summary>
        /// Start the Monitor
        /// </summary>
        public void Start()
        {
            // While running, repeated Start calls do nothing.
            if (running) { return; }
            running = true;

            // After Stop has cancelled the token, the task is never started again. A Task can only
            // be started once.
            if (!tokenSource.IsCancellationRequested)
            {
                monitorTask.Start();
            }
        }

        /// <summary>
        /// Stop the monitor and the status updates.
        /// </summary>
        public void Stop()
        {
            try
            {
                running = false;
                // Clearing running ends the loop after its current sleep, so shutdown can take up
                // to one period (10,000 ms).
                tokenSource.Cancel();
            }
            catch (OperationCanceledException ex)
            {
                logger.Info(ex, "Window monitor token was cancelled");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error occurred stopping the top most window monitor");
            }
        }

        /// <summary>
        /// Infinite loop that checks for the WS_EX_TOPMOST flag. This flag should be cleared from the window
        /// the main Taskbar window is moved to the top of the stack when a show desktop occurs.
        /// </summary>
        public void CheckForTopMost()
        {
            // Runs on a pool thread. Each pass sends the check to the UI thread, waits for it to
            // finish, then sleeps periodBetweenChecks (10 s).
            while (running)
            {
                try
                {                   
                    // Dispatch the window update job
                    applicationContext.RunOnUiThread(new Action(() => {
                        // The handle is read on the UI thread. It is IntPtr.Zero until the window
                        // has a native source.
                        IntPtr windowHandle = new WindowInteropHelper(window).Handle;
                        logger.Trace($"Checking Window({windowHandle}) for WS_EX_TOPMOST style");

                        uint exStyles = Native.GetWindowLong(windowHandle, Native.GWL_EXSTYLE);
                        if ((((uint)exStyles & (uint)Native.WS_EX_TOPMOST) == (uint)Native.WS_EX_TOPMOST))
                        {
                            // Attempt to remove the top most style flag
                            IntPtr hWndInsertAfter = Native.HWND_BOTTOM;
                            string hWndInsertAfterString = "HWND_BOTTOM";
                            logger.Info($"Window({windowHandle}) found with WS_EX_TOPMOST style set, attempting to remove WS_EX_TOPMOST");

                            // HWND_BOTTOM moves the window to the bottom of the Z-order, and Win32
                            // drops the topmost state when doing so. NOMOVE and NOSIZE keep the
                            // window's place and size, so the zero coordinates are ignored.
                            bool success = Native.SetWindowPos(
                                windowHandle,
                                hWndInsertAfter,
                                0,
                                0,
                                0,
                                0,
                                (UInt32)(Native.SWP_NOMOVE | Native.SWP_NOSIZE) | 0x4000u
                            );

                            logger.Info($"SetWindowPos({windowHandle}, {hWndInsertAfterString}) returned {success}");
                            if (success)
                            {
                                // The style is read again because a successful return alone does
                                // not confirm the flag is gone.
                                if ((((uint)Native.GetWindowLong(windowHandle, Native.GWL_EXSTYLE) & (uint)Native.WS_EX_TOPMOST) == (uint)Native.WS_EX_TOPMOST))
                                {
                                    logger.Info($"Failed to remove the WS_EX_TOPMOST style from Window({windowHandle})");
                                }
                                else
                                {
                                    logger.Info($"Successfully remove the WS_EX_TOPMOST style from Window({windowHandle})");
                                    // Once the window is no longer topmost, it is brought back to
                                    // the front as a normal window.
                                    Native.SetForegroundWindow(windowHandle);
                                }
                            }
                            else
                            {
                                logger.Error($"Last error was {Marshal.GetLastWin32Error()}");
                            }
                        }
                        else
                        {
                            logger.Trace($"Window({windowHandle}) does NOT have WS_EX_TOPMOST style set");
                        }

                        // Releases the monitor thread waiting below. Both branches reach this
                        // line.
                        triggerEvent.Set();
                    }), DispatcherPriority.Background);
                    
                    // Blocks until the UI-thread check completes, so checks never overlap. The
                    // AutoResetEvent resets itself for the next pass.
                    triggerEvent.WaitOne();

                    logger.Trace($"Sleeping for {periodBetweenChecks} milliseconds");
                    Thread.Sleep(periodBetweenChecks);
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop keeps going while running is true.
                    logger.Error(ex, "An error occurred while checking the monitored window for the WS_EX_TOPMOST flag");
                }
            }
        }

    }
}
