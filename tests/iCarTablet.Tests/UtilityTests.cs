/*
 * Checks the data-URI converter and the file-name and directory helpers against real files. xUnit
 * builds a new instance for each test and calls Dispose after it, so every test gets its own fresh
 * temp directory, which is then deleted with its contents. The round-trip tests write 1000 random
 * bytes, convert them to a data URI (as a file or a string) and back, and compare the result byte
 * for byte. The header test checks the default media type, the base64 flag and where the data
 * starts.
 */
using System;
using System.IO;
using Utility;
using Xunit;

namespace iCarTablet.Tests
{
    public class UtilityTests : IDisposable
    {
        /// <summary>
        /// The trailing slash lets the tests build paths by plain string concatenation, such as
        /// _dir + "in.bin".
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "icartablet-" + Guid.NewGuid().ToString("N"))).FullName + "/";

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private byte[] WriteBinFile(string name)
        {
            var data = new byte[1000];
            // The fixed seed 1 gives the same bytes on every run, so a failure can be reproduced.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(_dir + name, data);
            return data;
        }

        [Fact]
        public void DataUriFilesRoundTrip()
        {
            var data = WriteBinFile("in.bin");
            DataURIConverter.BinFile_ToDataURIFile(_dir + "in.bin", "application/x.scratch.sb3", _dir + "uri.txt");
            DataURIConverter.DataURIFile_ToBinFile(_dir + "uri.txt", _dir + "out.bin");
            Assert.Equal(data, File.ReadAllBytes(_dir + "out.bin"));
        }

        [Fact]
        public void DataUriStringsRoundTrip()
        {
            var data = WriteBinFile("in.bin");
            var dataURI = DataURIConverter.BinFile_ToDataURIStr(_dir + "in.bin", "application/x.scratch.sb3");
            Assert.StartsWith("data:application/x.scratch.sb3;base64,", dataURI);
            DataURIConverter.DataURIStr_ToBinFile(dataURI, _dir + "out.bin");
            Assert.Equal(data, File.ReadAllBytes(_dir + "out.bin"));
        }

        [Fact]
        public void HeaderParsingFollowsTheDataUriRules()
        {
            var plain = DataURIConverter.DataUriHeader_FromStr("data:,abc");
            Assert.Equal("text/plain; charset=US-ASCII", plain.MediaType);
            Assert.False(plain.IsBase64);
            // DataOffset is the index just past the comma: "data:," is 6 characters, so the data
            // "abc" starts at 6.
            Assert.Equal(6, plain.DataOffset);

            var typed = DataURIConverter.DataUriHeader_FromStr("data:image/png;base64,AAAA");
            Assert.Equal("image/png", typed.MediaType);
            Assert.True(typed.IsBase64);
            // "data:" (5) + "image/png" (9) + ";base64" (7) + "," (1) gives 22.
            Assert.Equal(22, typed.DataOffset);

            var empty = DataURIConverter.DataUriHeader_FromStr("data:;base64,");
            Assert.Equal("text/plain; charset=US-ASCII", empty.MediaType);
            Assert.True(empty.IsBase64);
            // "data:" (5) + ";base64" (7) + "," (1) gives 13.
            Assert.Equal(13, empty.DataOffset);

            Assert.Throws<InvalidDataException>(() => DataURIConverter.DataUriHeader_FromStr("data:text/plain"));
            // A 123-character media type is expected to be rejected.
            Assert.Throws<InvalidDataException>(() => DataURIConverter.DataUriHeader_FromStr("data:" + new string('a', 123) + ",x"));
            Assert.Throws<InvalidDataException>(() => DataURIConverter.DataUriHeader_FromStr("text:,x"));
            // The header "data:,abc" parses, but writing it to a binary file is expected to throw,
            // since it has no ";base64" flag.
            Assert.Throws<InvalidDataException>(() => DataURIConverter.DataURIStr_ToBinFile("data:,abc", _dir + "out.bin"));
        }

        [Fact]
        public void FileNameHelpers()
        {
            Assert.Equal("a_b_c_d_e_f", Util.EscapeInvalidFileChar("a/b:c*d?e\"f"));
            Assert.Equal("a.b", Util.RemoveFileNameExtension("a.b.sb3"));
            Assert.Equal("abc", Util.RemoveFileNameExtension("abc"));
        }

        [Fact]
        public void CopyDirectoryCopiesTheGivenDepth()
        {
            Directory.CreateDirectory(_dir + "src/sub");
            File.WriteAllText(_dir + "src/top.txt", "1");
            File.WriteAllText(_dir + "src/sub/deep.txt", "2");

            Util.CopyDirectory(_dir + "src", _dir + "all");
            Assert.Equal("2", File.ReadAllText(_dir + "all/sub/deep.txt"));

            // A depth of 1 copies only the top-level files, so the "sub" folder is not created.
            Util.CopyDirectory(_dir + "src", _dir + "top", 1);
            Assert.True(File.Exists(_dir + "top/top.txt"));
            Assert.False(Directory.Exists(_dir + "top/sub"));
        }
    }
}
