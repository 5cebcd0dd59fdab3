namespace Evvefen.StripLib.Sync.CodebookCloud
{
	using HttpTracer.Logger;
	using NLog;

	/// <summary>
	/// A logger for <see cref="HttpTracer.HttpTraceHandler"/> that forwards output to <see cref="NLog.Logger"/>
	/// </summary>
	public class NLogHttpTraceLogger : HttpTracer.Logger.ILogger
	{
		/// <summary>
		/// Set once in the constructor; a null logger fails only when Log is first called.
		/// </summary>
		private Logger logger;

		/// <summary>
		/// Instantiate a new logger
		/// </summary>
		/// <param name="logger">The NLog logger instance to use</param>
		public NLogHttpTraceLogger( Logger logger )
		{
			this.logger = logger;
		}

		/// <summary>
		/// Write a log message
		/// </summary>
		/// <param name="message">The message</param>
		public void Log( string message )
		{
			// Every traced request and response is written at Debug level, so it appears only when
			// NLog enables Debug for this logger.
			logger.Debug( message );
		}
	}
}
