/*
 * Helpers for reading and writing single bits or bit fields inside one byte, and for converting
 * two-digit packed BCD values. Masked fields are shifted down to bit 0 on read and up to the
 * mask's lowest set bit on write.
 */
using System;

namespace WalkMateService
{
	static class BitwiseByteOperations
	{
		internal static bool GetBit (byte value, int index)
		{
			byte mask = (byte) (1 << index);
			return ((value & mask) == mask);
		}

		internal static void SetBit (ref byte value, int index, bool bit)
		{
			byte mask = (byte) (1 << index);
			if (bit)
				value |= mask;
			else
			{
				mask = (byte) ~mask;
				value &= mask;
			}
		}

		internal static byte GetMaskedValue (byte source, byte mask)
		{
			byte result = (byte) (source & mask);
			// The mask needs at least one set bit, or this loop does not end. Example: source
			// 0x35, mask 0x30 gives 0x30 shifted right 4 times, which is 3.
			while ((mask & 1) == 0)
			{
				mask >>= 1;
				result >>= 1;
			}
			return result;
		}

		internal static void SetMaskedValue (ref byte target, byte mask, byte value)
		{
			byte s = mask;
			while ((s & 1) == 0)
			{
				s >>= 1;
				value <<= 1;
			}
			// Bits of value shifted beyond the mask are dropped, and target bits outside the mask
			// are kept.
			target = (byte) ((value & mask) | (target & ~mask));
		}

		internal static int BCDToInt (byte data)
		{
			// Example: 0x47 gives 4 * 10 + 7 = 47.
			return (((data & 0xf0) >> 4) * 10) + (data & 0x0f);
		}

		internal static byte IntToBCD (int data)
		{
			// Only 0 to 99 fits in two BCD digits.
			if (data > 99)
				throw new InvalidOperationException ();
			return (byte) (((data / 10) << 4) | (data % 10));
		}
	}
}
