/*
 * Loads session.dll into an open SQLite connection as an extension, from an x86 or x64 folder
 * beside the running assembly.
 */
using System;
using System.IO;
using System.Reflection;
using Evvefen.StripLib.Data;
using NLog;

namespace Evvefen.StripLib.Extensions
{
	public class SQLCipherExtentions
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public static void Initialize(ISQLiteConnection connection)
		{
			var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
			string path = Uri.UnescapeDataString(uri.Path);

			string arch = IntPtr.Size == 4 ? "x86" : "x64";

			var extensionPath = Path.Combine(Path.GetDirectoryName(path),arch, "session.dll");
			logger.Info($"Attemping to load {extensionPath}");
			// Doubling single quotes keeps the path a valid SQL string literal.
			connection.ExecuteScalar($"SELECT load_extension('{extensionPath.Replace("'", "''")}');");
		}
	}
}
