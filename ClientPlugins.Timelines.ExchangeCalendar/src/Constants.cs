/*
 * Serves numeric constants from an embedded manifest resource through a lazily built singleton.
 * The first call to any Get method constructs ConstantData, which opens the resource named by
 * ResourceName and passes it through ResourceStreamDecoder.Decode. ReadTables then reads four
 * count-prefixed tables holding int, long, float and double values. The getters only index into
 * those arrays. LoadArray decodes a caller-supplied buffer in the same way and reads a single
 * typed array through ReadArray and FillArray.
 */
using System;
using System.IO;
using System.Reflection;

internal class Constants
{
	private sealed class ConstantData
	{
		/// <summary>
		/// Static initializers run in textual order, so this delegate is assigned before Instance
		/// runs the constructor that calls it; swapping the two lines would make the constructor
		/// hit a null delegate.
		/// </summary>
		private static readonly ResourceNameFunc ResourceNameSource = ResourceName;

		public static readonly ConstantData Instance = new ConstantData();

		internal int[] Int32Values;

		internal long[] Int64Values;

		internal float[] SingleValues;

		internal double[] DoubleValues;

		private ConstantData()
		{
			Stream input = ResourceStreamDecoder.Decode(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceNameSource()));
			ReadTables(input);
		}

		private void ReadTables(Stream input)
		{
			BinaryReader binaryReader = new BinaryReader(input);

			// Each table starts with a 32-bit count XORed with its own key; a count of zero or
			// less leaves that array null, and any getter call on it then throws.
			int num = binaryReader.ReadInt32() ^ 1307456624;
			if (num > 0)
			{
				Int32Values = new int[num];
				// Values are stored from the last index down: with a count of 3, the first value
				// read goes to [2] and the last to [0].
				while ((num = num - 1) >= 0)
				{
					Int32Values[num] = binaryReader.ReadInt32() ^ 1960087006;
				}
			}

			num = binaryReader.ReadInt32() ^ 801230546;
			if (num > 0)
			{
				Int64Values = new long[num];
				while ((num = num - 1) >= 0)
				{
					// The int key is widened to long, and since it is positive its high 32 bits
					// are zero, so only the low 32 bits of each value change.
					Int64Values[num] = binaryReader.ReadInt64() ^ 1566652677;
				}
			}

			num = binaryReader.ReadInt32() ^ 594525972;
			if (num > 0)
			{
				SingleValues = new float[num];
				while ((num = num - 1) >= 0)
				{
					SingleValues[num] = binaryReader.ReadSingle();
				}
			}

			num = binaryReader.ReadInt32() ^ 942240440;
			if (num > 0)
			{
				DoubleValues = new double[num];
				while ((num = num - 1) >= 0)
				{
					DoubleValues[num] = binaryReader.ReadDouble();
				}
			}
		}

		internal static Array ReadArray(Stream input)
		{
			BinaryReader binaryReader = new BinaryReader(input);
			// The layout is a length XORed with a key, then a length-prefixed type name, then a
			// one-byte type code; codes 1 and 2 return byte and char arrays directly.
			int length = binaryReader.ReadInt32() ^ 665549788;
			string typeName = binaryReader.ReadString();
			byte typeCode = binaryReader.ReadByte();
			if (typeCode == 1)
			{
				byte[] bytes = new byte[length];
				binaryReader.Read(bytes, 0, length);
				return bytes;
			}
			if (typeCode == 2)
			{
				return binaryReader.ReadChars(length);
			}
			// Type.GetType is called with throwOnError set, so an unresolvable type name throws
			// instead of returning null.
			Array array = Array.CreateInstance(Type.GetType(typeName, true), length);
			FillArray(typeCode, array, length, binaryReader);
			return array;
		}

		private static void FillArray(byte typeCode, Array array, int length, BinaryReader binaryReader)
		{
			for (int index = 0; index < length; index++)
			{
				object value;
				// Each code maps to one BinaryReader primitive; an unknown code throws on the
				// first element, but with a length of 0 the loop never runs and no error is
				// raised.
				switch (typeCode)
				{
				case 3:
					value = binaryReader.ReadBoolean();
					break;
				case 4:
					value = binaryReader.ReadDouble();
					break;
				case 5:
					value = binaryReader.ReadInt16();
					break;
				case 6:
					value = binaryReader.ReadInt32();
					break;
				case 7:
					value = binaryReader.ReadInt64();
					break;
				case 8:
					value = binaryReader.ReadSByte();
					break;
				case 9:
					value = binaryReader.ReadSingle();
					break;
				case 10:
					value = binaryReader.ReadUInt16();
					break;
				case 11:
					value = binaryReader.ReadUInt32();
					break;
				case 12:
					value = binaryReader.ReadUInt64();
					break;
				case 13:
					value = binaryReader.ReadDecimal();
					break;
				default:
					throw new InvalidOperationException();
				}
				// SetValue throws if the boxed value cannot be stored in the element type named by
				// the stream.
				array.SetValue(value, index);
			}
		}
	}

	private delegate string ResourceNameFunc();

	/// <summary>
	/// Accessing Instance here triggers the one-time load; an index outside the table throws
	/// IndexOutOfRangeException.
	/// </summary>
	public static int GetInt32(int a)
	{
		return ConstantData.Instance.Int32Values[a];
	}

	public static long GetInt64(int a)
	{
		return ConstantData.Instance.Int64Values[a];
	}

	public static float GetSingle(int a)
	{
		return ConstantData.Instance.SingleValues[a];
	}

	public static double GetDouble(int a)
	{
		return ConstantData.Instance.DoubleValues[a];
	}

	public static Array LoadArray(byte[] buffer)
	{
		using Stream input = ResourceStreamDecoder.Decode(new MemoryStream(buffer));
		return ConstantData.ReadArray(input);
	}

	public static string ResourceName()
	{
		// Each character is XORed with a fixed value, working from the end, to produce the
		// resource name at runtime.
		char[] array = "àíÅè".ToCharArray();
		int num = array.Length;
		while ((num = num - 1) >= 0)
		{
			array[num] = (char)(array[num] ^ 138);
		}
		return new string(array);
	}
}
