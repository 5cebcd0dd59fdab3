using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using NLog;

namespace Evvefen.Strip.Services
{
    /// <summary>
    /// Listens on a named pipe for commands from later instances of the application, so only one
    /// instance runs. The pipe is per user and session and only the same user can connect. Each
    /// connection carries one JSON message.
    /// </summary>
    public class CommandServer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public const string LaunchMainWindowCommand = "LaunchMainWindow";

        /// <summary>
        /// The name both sides use.
        /// </summary>
        public static string PipeName => $"Evvefen.Strip.Commands.{Process.GetCurrentProcess().SessionId}.{Environment.UserName}";

        /// <summary>
        /// Starts serving on a background task; the call returns at once.
        /// </summary>
        public void Listen()
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
                        {
                            await pipe.WaitForConnectionAsync();
                            using (var reader = new StreamReader(pipe))
                            {
                                Handle(JsonConvert.DeserializeObject<CommandClientArguments>(await reader.ReadToEndAsync()));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Failed to receive a command from another instance");
                    }
                }
            });
        }

        private void Handle(CommandClientArguments arguments)
        {
            logger.Info($"Received command {arguments?.Command}");
            if (arguments?.Command != LaunchMainWindowCommand || !(Application.Current is App app))
            {
                return;
            }

            var identifier = arguments.LaunchKey == null ? null : app.GetLaunchIdentifier(arguments.LaunchKey);
            if (identifier != null)
            {
                identifier.Value = arguments.LaunchValue;
            }

            // Handled on the UI thread, as the launch identifier of the first instance is.
            app.RunOnUiThread(() =>
            {
                app.DisplayCurrentWindow();
                app.ProcessLaunchIdentifier(identifier);
            });
        }
    }
}
