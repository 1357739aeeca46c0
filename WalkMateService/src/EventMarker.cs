/*
 * Holds a 16-bit marker whose low 15 bits are an address and whose top bit is an overflow flag. It
 * converts to and from two bytes, which are in little-endian order on any host.
 */
using System;
using System.Linq;

namespace WalkMateService
{
	class EventMarker
	{
		UInt16 _data;

		internal UInt16 Address
		{
			get
			{
				return (UInt16) (_data & 0x7FFF);
			}
			set
			{
				if (value > 0x7FFF)
					throw new InvalidOperationException ("Значение адреса слишком велико.");
				// Replaces the address while keeping the overflow bit.
				_data = (UInt16) ((_data & 0x8000) | value);
			}
		}

		internal bool Overflow
		{
			get
			{
				return ((_data & 0x8000) == 0x8000);
			}
			set
			{
				if (value)
					_data |= 0x8000;
				else
					_data &= 0x7fff;
			}
		}

		internal byte[] RawData
		{
			get
			{
				// On a big-endian host the host-order bytes are reversed, so the output is low
				// byte first.
				if (LBUSOperations._littleendian)
					return BitConverter.GetBytes (_data);
				else
					return BitConverter.GetBytes (_data).Reverse ().ToArray();
			}
		}

		internal EventMarker (byte[] data = null)
		{
			if (data == null)
				data = new byte[2];
			// A null argument gives a zero marker.
			_data = BitConverter.ToUInt16 (LBUSOperations._littleendian ? data : data.Reverse ().ToArray(), 0);
		}
	}
}
