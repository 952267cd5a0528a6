/*
 * Round-trips one file through the library's compression stream. The whole file is read into
 * memory and written compressed beside it. It is then decompressed into a memory buffer and
 * compared byte for byte, and the exit code reports the outcome.
 */
using System;
using System.IO;
using ZalriLio.Compression.ZLib;
using ZalriLio.Util;

// Writes FILE through a CompressionStream to FILE.z, reads it back through a second one and
// compares the bytes.
class Program
{
	static int Main(string[] args)
	{
		if (args.Length != 1)
		{
			Console.Error.WriteLine("usage: dotnet run --project example -- FILE");
			// Exit code 2 marks a usage error, kept apart from 1, which means the read-back
			// differed.
			return 2;
		}
		byte[] original = FileUtils.ReadFile(args[0]);
		string compressedFile = args[0] + ".z";

		// Passing true makes this a writing stream; the using block ends it before the file is
		// opened again for reading.
		using (CompressionStream writer = new CompressionStream(File.Create(compressedFile), true))
		{
			writer.Write(original, 0, original.Length);
		}

		MemoryStream readBack = new MemoryStream();
		using (CompressionStream reader = new CompressionStream(File.OpenRead(compressedFile), false))
		{
			reader.CopyTo(readBack);
		}

		bool same = readBack.ToArray().AsSpan().SequenceEqual(original);
		Console.WriteLine("{0}: {1} bytes", args[0], original.Length);
		Console.WriteLine("{0}: {1} bytes", compressedFile, new FileInfo(compressedFile).Length);
		Console.WriteLine(same ? "read back: the bytes match" : "read back: the bytes DIFFER");
		return same ? 0 : 1;
	}
}
