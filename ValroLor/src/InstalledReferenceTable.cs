/*
 * Reads a reference table from an installed file, falling back to a resource embedded in the
 * assembly when the file or its folder is missing, and yields the table one line at a time.
 * IsDataError lets callers separate read and decode failures from other exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace ValroLor
{
	internal static class InstalledReferenceTable
	{
		/// <summary>
		/// As an iterator, this opens nothing until enumeration starts, so open errors surface at
		/// that point.
		/// </summary>
		internal static IEnumerable<string> ReadLines(string path, string resource)
		{
			Stream stream;
			try
			{
				stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
			}
			catch (FileNotFoundException)
			{
				stream = OpenBundled(resource);
			}
			catch (DirectoryNotFoundException)
			{
				stream = OpenBundled(resource);
			}
			using (stream)
			using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
			{
				string line;
				while ((line = reader.ReadLine()) != null) yield return line;
			}
		}

		private static Stream OpenBundled(string resource)
		{
			Stream stream = typeof(InstalledReferenceTable).Assembly.GetManifestResourceStream(resource);
			if (stream == null) throw new FileNotFoundException("Missing installed reference table: " + resource);
			return stream;
		}

		internal static bool IsDataError(Exception error)
		{
			return error is IOException || error is UnauthorizedAccessException || error is DecoderFallbackException || error is FormatException || error is System.Security.SecurityException;
		}
	}
}
