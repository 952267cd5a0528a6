/*
 * Checks that FileUtils.ReadFile returns a temporary file's exact bytes, including 0 and 250, and
 * deletes the file even when the assertion fails.
 */
using System.IO;
using Xunit;
using ZalriLio.Util;

namespace ZalriLio.Tests
{
	public class FileUtilsTests
	{
		[Fact]
		public void ReadFileGivesTheFilesBytes()
		{
			string path = Path.GetTempFileName();
			byte[] content = { 1, 2, 3, 250, 0, 7 };
			File.WriteAllBytes(path, content);
			try
			{
				Assert.Equal(content, FileUtils.ReadFile(path));
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
