/*
 * Maps integer ids to strings read from an embedded resource. On the first GetString call,
 * StringTable opens the resource named by XorTransform(0), decodes it and reads length-prefixed
 * strings until the stream ends. Each string's id is derived from its byte offset, so for the
 * string at offset 0 the id is (0+90)^25677 = 25623.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceStrings
{
	private delegate string StringDecoder(int p0);

	public static string GetString(int a)
	{
		return StringTable.Instance.Lookup(a);
	}

	public static string XorTransform(int a)
	{
		char[] array = "(8*\t".ToCharArray();
		int num = array.Length;
		while ((num = num - 1) >= 0)
		{
			// Each character is XORed with 121 and with the argument, so an argument of 0 applies
			// only the 121.
			array[num] = (char)(array[num] ^ 121 ^ a);
		}
		return new string(array);
	}

	private sealed class StringTable
	{
		private static readonly StringDecoder Decoder = XorTransform;

		public static readonly StringTable Instance = new StringTable();

		private Dictionary<int, string> entries;

		private StringTable()
		{
			Stream input = ResourceStreamDecoder.Decode(Assembly.GetExecutingAssembly().GetManifestResourceStream(Decoder(0)));
			long length = input.Length;
			BinaryReader binaryReader = new BinaryReader(input);
			entries = new Dictionary<int, string>();
			while (input.Position < length)
			{
				// Each ReadString consumes at least one byte, so offsets strictly increase and,
				// because XOR is one-to-one, keys never collide on Add.
				entries.Add(((int)input.Position + 90) ^ 25677, binaryReader.ReadString());
			}
		}

		public string Lookup(int a)
		{
			// An id that is not in the table throws KeyNotFoundException.
			return entries[a];
		}
	}
}
