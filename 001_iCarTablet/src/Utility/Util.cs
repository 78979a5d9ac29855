/*
 * Builds file names and copies folders: replaces unsafe characters, strips extensions and copies a
 * directory tree recursively with an optional depth limit.
 */
using System.Collections.Generic;
using System.IO;

namespace Utility
{
	public static class Util
	{
		public static string EscapeInvalidFileChar(string fileName)
		{
			// The platform's invalid characters are joined by control characters, DEL and path or
			// shell punctuation. Every match becomes '_', so "a/b:c.sb3" becomes "a_b_c.sb3".
			List<char> invalidFileChar = new List<char>(Path.GetInvalidFileNameChars());
			for (char ctrl = '\0'; ctrl < ' '; ctrl++)
			{
				invalidFileChar.Add(ctrl);
			}
			invalidFileChar.Add('\u007F');
			invalidFileChar.Add('/');
			invalidFileChar.Add('\\');
			invalidFileChar.Add('"');
			invalidFileChar.Add('\'');
			invalidFileChar.Add('*');
			invalidFileChar.Add('<');
			invalidFileChar.Add('>');
			invalidFileChar.Add('|');
			invalidFileChar.Add('&');
			invalidFileChar.Add('~');
			invalidFileChar.Add('$');
			invalidFileChar.Add('%');
			invalidFileChar.Add(':');
			invalidFileChar.Add(';');
			invalidFileChar.Add('?');

			foreach (var c in invalidFileChar)
			{
				fileName = fileName.Replace(c, '_');
			}
			return fileName;
		}

		public static string RemoveFileNameExtension(string fileName)
		{
			// The cut is made at the last dot: "a.b.sb3" becomes "a.b", ".x" becomes "", and a
			// name with no dot comes back unchanged.
			var idx = fileName.LastIndexOf('.');
			if (idx != -1)
			{
				fileName = fileName.Substring(0, idx);
			}
			return fileName;
		}

		public static void CopyDirectory(string srcDir, string dstDir, int depth = -1)  // top direcotry is 0.
		{
			// A depth of -1 means no limit. Otherwise each call first subtracts one. Depth 1
			// copies only the top-level files, and depth 0 copies nothing.
			if(depth != -1)
			{
				depth--;
				if(depth <= -1)
				{
					return;  // out of depth
				}
			}
			if (!Directory.Exists(dstDir))
			{
				Directory.CreateDirectory(dstDir);
			}
			// A trailing '/' is added so the file and subdirectory names can be appended directly.
			if (dstDir[dstDir.Length - 1] != '/')
			{
				dstDir += "/";
			}

			foreach (string file in Directory.GetFiles(srcDir))
			{
				File.Copy(file, dstDir + Path.GetFileName(file), true);
			}
			foreach (string subDir in Directory.GetDirectories(srcDir))
			{
				CopyDirectory(subDir, dstDir + Path.GetFileName(subDir), depth);
			}
		}
	} // class
} // namespace
