/*
 * Returns strings by numeric id from an embedded resource. The resource is decoded and read into a
 * dictionary once, by the nested table's static constructor, on the first GetString call.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceStrings
{
	public static string GetString(int id)
	{
		return LazyStringTable.Instance.Lookup(id);
	}

	private sealed class LazyStringTable
	{
		private const string ResourceName = "AutoCADRetriever.resources";

		public static readonly LazyStringTable Instance;

		private readonly Dictionary<int, string> _consts;

		static LazyStringTable()
		{
			Instance = new LazyStringTable();
		}

		private LazyStringTable()
		{
			Stream stream = ResourceStreamDecoder.Decode(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName));
			_consts = new Dictionary<int, string>();
			BinaryReader reader = new BinaryReader(stream);
			long length = stream.Length;
			while (stream.Position < length)
			{
				// A key is the string's start offset plus 33, XOR 17700. The string at offset 0
				// gets 17669. Lookup throws KeyNotFoundException for any other id.
				_consts.Add(((int)stream.Position + 33) ^ 17700, reader.ReadString());
			}
		}

		public string Lookup(int constantId)
		{
			return _consts[constantId];
		}
	}
}
