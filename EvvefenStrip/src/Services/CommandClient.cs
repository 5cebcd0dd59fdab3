using System;
using System.IO;
using System.IO.Pipes;
using Newtonsoft.Json;
using NLog;

namespace Evvefen.Strip.Services
{
    /// <summary>
    /// What a second instance asks of the running one: a command and, when it was started from a
    /// codebook: link, the link's key and value.
    /// </summary>
    public class CommandClientArguments
    {
        public string Command { get; set; }
        public string LaunchKey { get; set; }
        public string LaunchValue { get; set; }
    }

    /// <summary>
    /// Sends a command to the instance that is already running. A failure is only logged: the
    /// caller ends its own process either way.
    /// </summary>
    public class CommandClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const int ConnectTimeoutMilliseconds = 5000;

        public void Send(CommandClientArguments arguments)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", CommandServer.PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly))
                {
                    pipe.Connect(ConnectTimeoutMilliseconds);
                    using (var writer = new StreamWriter(pipe))
                    {
                        writer.Write(JsonConvert.SerializeObject(arguments));
                    }
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException || e is UnauthorizedAccessException)
            {
                logger.Error(e, "Failed to send a command to the running instance");
            }
        }
    }
}
