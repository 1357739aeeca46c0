/*
 * Builds command frames for a device and checks the replies, sending each frame through a
 * SendDelegate supplied by the caller. Each command starts with 0x80 and a command byte. A reply
 * is accepted only if its length and XOR checksum match; otherwise null is returned. Writes can be
 * verified by reading the same address back and comparing.
 */
using System.Linq;

namespace WalkMateService
{
	static class LBUSOperations
	{
		internal static byte[] AddXorCS (byte[] data)
		{
			// Appends the XOR of all bytes, so the XOR of the whole result is 0, which XorCSValid
			// tests.
			byte[] b = new byte[data.Length + 1];
			data.CopyTo (b, 0);
			b[b.Length - 1] = XorCS (data);
			return b;
		}

		internal static byte XorCS (byte[] data)
		{
			byte b = 0;
			foreach (var c in data)
				b ^= c;
			return b;
		}

		internal static bool XorCSValid (byte[] data)
		{
			byte b = 0;
			foreach (var c in data)
				b ^= c;
			// A frame with its checksum appended XORs to zero; an empty array also counts as
			// valid.
			return b == 0;
		}

		/// <summary>
		/// BitConverter works in host byte order; this flag lets callers reverse bytes so
		/// multi-byte values are sent low byte first.
		/// </summary>
		internal static bool _littleendian = System.BitConverter.IsLittleEndian;

		internal static class Ping
		{
			private static byte[] bytes = new byte[] { 0x80, 0xA0, 0x20 };

			internal static byte[] Result (SendDelegate method)
			{
				byte[] b = method (bytes);
				// A ping is accepted only when the reply is the single byte 0x20.
				if (b != null && b.Length == 1 && b[0] == 0x20)
					return b;
				else
					return null;
			}
		}

		internal static class ReadEEPROM
		{
			static byte[] header = new byte[] { 0x80, 0xA2 };

			internal static byte[] Result (SendDelegate method, byte address, byte count)
			{
				var l = new System.Collections.Generic.List<byte> (header);
				l.Add (address);
				l.Add (count);
				byte[] b = method (AddXorCS (l.ToArray ()));
				// The reply must hold count data bytes plus one trailing checksum byte.
				if (b != null && b.Length == count + 1 && XorCSValid (b))
					return b;
				else
					return null;
			}
		}

		internal static class WriteEEPROM
		{
			static byte[] header = new byte[] { 0x80, 0xAA };

			internal static byte[] Result (SendDelegate method, byte address, byte[] data, bool verify = true)
			{
				var l = new System.Collections.Generic.List<byte> (header);
				l.Add (address);
				// The length is cast to byte, so data longer than 255 bytes wraps.
				l.Add ((byte) data.Length);
				// This checksum covers only the header, address and length. The data follows it
				// without its own checksum byte, and the device's one-byte reply must equal the
				// XOR of the data.
				l.Add (XorCS (l.ToArray ()));
				l.AddRange (data);
				byte xorcs = XorCS (data);
				byte[] b = method (l.ToArray ());
				if (b != null && b.Length == 1 && b[0] == xorcs)
				{
					if (!verify)
						return b;
					else
					{
						var rb = ReadEEPROM.Result (method, address, (byte) data.Length);
						// Only the first data.Length bytes of the read-back are compared, so its
						// trailing checksum byte is ignored.
						if (rb != null && System.Linq.Enumerable.SequenceEqual(data, System.Linq.Enumerable.Take (rb, data.Length)))
							return b;
						else
							return null;
					}
				}
				else
					return null;
			}
		}

		internal static class ReadI2C
		{
			static byte[] header = new byte[] { 0x80, 0xA4 };

			internal static byte[] Result (SendDelegate method, ushort address, byte count)
			{
				var l = new System.Collections.Generic.List<byte> (header);
				// The 16-bit address is sent low byte first on any host.
				l.AddRange (_littleendian ? System.BitConverter.GetBytes (address) : System.BitConverter.GetBytes (address).Reverse ());
				l.Add (count);
				byte[] b = method (AddXorCS (l.ToArray ()));
				if (b != null && b.Length == count + 1 && XorCSValid (b))
					return b;
				else
					return null;
			}
		}

		internal static class WriteI2C
		{
			static byte[] header = new byte[] { 0x80, 0xAC };

			internal static byte[] Result (SendDelegate method, ushort address, byte[] data, bool verify = true)
			{
				var l = new System.Collections.Generic.List<byte> (header);
				l.AddRange (_littleendian ? System.BitConverter.GetBytes (address) : System.BitConverter.GetBytes (address).Reverse ());
				l.Add ((byte) data.Length);
				l.Add (XorCS (l.ToArray ()));
				l.AddRange (data);
				byte xorcs = XorCS (data);
				byte[] b = method (l.ToArray ());
				if (b != null && b.Length == 1 && b[0] == xorcs)
				{
					if (!verify)
						return b;
					else
					{
						var rb = ReadI2C.Result (method, address, (byte) data.Length);
						if (rb != null && System.Linq.Enumerable.SequenceEqual(data, System.Linq.Enumerable.Take (rb, data.Length)))
							return b;
						else
							return null;
					}
				}
				else
					return null;
			}
		}
	}
}
