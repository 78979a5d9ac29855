/*
 * Converts between data URIs and binary files, and between base64 data URIs in memory and files.
 * Header parsing finds the first comma within the first 128 characters and returns the media type,
 * the base64 flag and the offset just past the comma. The decoding methods need a base64 header
 * and write the bytes after that offset to the output file. The file-to-file paths stream in fixed
 * chunks sized so that each chunk converts on its own without breaking a base64 group.
 */
using System;
using System.IO;
using System.Text;

namespace Utility
{
	public class DataURIHeader
	{
		public string MediaType;
		public Boolean IsBase64;
		public int DataOffset;
	}

	public static class DataURIConverter
	{
		public static DataURIHeader DataUriHeader_ReadFromFile(string dataURIFile)
		{
			// Only the first 128 bytes are read, which matches the 128-character comma limit in
			// DataUriHeader_FromStr.
			byte[] hdrBin = new byte[128];
			int rc;

			
			using (FileStream fsIn = new FileStream(dataURIFile, FileMode.Open, FileAccess.Read))
			{
				rc = fsIn.Read(hdrBin, 0, hdrBin.Length);
			}
			return DataUriHeader_FromStr(Encoding.ASCII.GetString(hdrBin, 0, rc));
		}

		public static DataURIHeader DataUriHeader_FromStr(string dataURI)
		{
			int commaIdx = dataURI.IndexOf(',');
			// A comma at index 127 or later is rejected, so the header is at most 128 characters
			// long.
			if (commaIdx == -1 || commaIdx > 127)
			{
				throw new InvalidDataException("Data part is missing.");
			}
			commaIdx++; // include comma
			// Group 1 is the media type and group 2 is ";base64". For example,
			// "data:image/png;base64," gives "image/png" and ";base64".
			var match = System.Text.RegularExpressions.Regex.Match(dataURI.Substring(0, commaIdx), @"^data:([^,]*?);?(;base64)?,");
			if (!match.Success)
			{
				throw new InvalidDataException("DataURI format is invalid..");
			}
			// This default applies when the header names no media type, as in "data:,".
			string mediaType = "text/plain; charset=US-ASCII";
			if (match.Groups[1].Value != "")
			{
				mediaType = match.Groups[1].Value;
			}
			Boolean isBase64 = false;
			if (match.Groups[2].Value != "")
			{
				isBase64 = true;
			}
			// DataOffset counts the comma, so for "data:;base64,AAAA" the comma is at 12 and the
			// data starts at 13.
			return new DataURIHeader { MediaType = mediaType, IsBase64 = isBase64, DataOffset = commaIdx };
		}

		public static void DataURIFile_ToBinFile(string inFile, string outFile)
		{
			DataURIHeader hdr = DataUriHeader_ReadFromFile(inFile);
			if (!hdr.IsBase64)
			{
				throw new InvalidDataException("DataURI Converter only support base64 format.");
			}
			
			using (FileStream fsIn = new FileStream(inFile, FileMode.Open, FileAccess.Read))
			using (FileStream fsOut = new FileStream(outFile, FileMode.Create))
			{
				// 800 characters is 200 whole base64 groups, so each chunk can be passed to
				// FromBase64String without the groups before or after it.
				byte[] buf = new byte[800];  // multiple of 4
				// The header was read through a different stream, so this one skips past it to the
				// first data character.
				fsIn.Seek(hdr.DataOffset, SeekOrigin.Begin);
				int rc;
				while ((rc = fsIn.Read(buf, 0, buf.Length)) != 0)
				{
					var bin = Convert.FromBase64String(Encoding.ASCII.GetString(buf, 0, rc));
					fsOut.Write(bin, 0, bin.Length);
				}
			}
		}
		public static void DataURIStr_ToBinFile(string dataURI, string outFile)
		{
			var hdr = DataUriHeader_FromStr(dataURI);
			if (!hdr.IsBase64)
			{
				throw new InvalidDataException("DataURI Converter only support base64 format.");
			}

			string b64dat = dataURI.Substring(hdr.DataOffset);
			var bin = Convert.FromBase64String(b64dat);
			using (FileStream fsOut = new FileStream(outFile, FileMode.Create))
			{
				fsOut.Write(bin, 0, bin.Length);
			}
		}

		public static void BinFile_ToDataURIFile(string inFile, String mediaType, string outFile)
		{
			using (FileStream fsIn = new FileStream(inFile, FileMode.Open, FileAccess.Read))
			using (FileStream fsOut = new FileStream(outFile, FileMode.Create))
			{
				var hdr = Encoding.ASCII.GetBytes("data:" + mediaType + ";base64,");
				fsOut.Write(hdr, 0, hdr.Length);
				// 600 bytes encodes to exactly 800 characters with no '=' padding, so joining the
				// chunks gives the same text as encoding the whole file. Only the last chunk can
				// be padded.
				byte[] buf = new byte[ 600 ];      // multiple of 3  
				int rc;
				while ((rc = fsIn.Read(buf, 0, buf.Length)) != 0)
				{
					var b64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(buf, 0, rc));
					fsOut.Write(b64, 0, b64.Length);
				}
			}
		}
		public static string BinFile_ToDataURIStr(string inFile, String mediaType)
		{
			StringBuilder sb = new StringBuilder(850);
			using (FileStream fsIn = new FileStream(inFile, FileMode.Open, FileAccess.Read))
			{
				sb.Append("data:" + mediaType + ";base64,");
				byte[] buf = new byte[600];      // multiple of 3  
				int rc;
				while ((rc = fsIn.Read(buf, 0, buf.Length)) != 0)
				{
					sb.Append(Convert.ToBase64String(buf, 0, rc));
				}
			}
			return sb.ToString();
		}
	} // class
} // namespace
