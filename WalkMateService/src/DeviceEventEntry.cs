using System;
using System.Linq;

namespace WalkMateService
{
	/// <summary>
	/// One logged event record: bytes 0 to 3 hold the key number, bytes 4 to 7 the time stamp.
	/// </summary>
	class DeviceEventEntry
	{
		byte[] _data;
		bool _maskflag;

		internal DateTime DateTime
		{
			get
			{
				// Only minute, hour, day and month are stored; seconds are always zero.
				int minute = BitwiseByteOperations.BCDToInt (BitwiseByteOperations.GetMaskedValue (_data[4], 0x7f));
				int h = BitwiseByteOperations.BCDToInt ((byte) (_data[5] & 0x3f)); // hour
				if (BitwiseByteOperations.GetMaskedValue (_data[5], 0xc0) == 3 && h < 12)
					h += 12; // check PM bit
				int d = BitwiseByteOperations.BCDToInt (BitwiseByteOperations.GetMaskedValue (_data[6], 0x3f)); // day
				int o = BitwiseByteOperations.BCDToInt (BitwiseByteOperations.GetMaskedValue (_data[6], 0xc0)); // offset
				int m = BitwiseByteOperations.BCDToInt (BitwiseByteOperations.GetMaskedValue (_data[7], 0x1f)); // month
				int y = DateTime.UtcNow.Year;
				// As in the clock state, the year is rebuilt when the flag is clear.
				if (!_maskflag) // if mask flag is set, year is not
				{ // calculate the correct year
					int i = y;
					while (!DateTime.IsLeapYear (i) || o > y - i)
						i--;
					y = i + o;
				}
				return new DateTime (y, m, d, h, minute, 0, DateTimeKind.Utc);
			}
		}

		/// <summary>
		/// The battery flag shares byte 4 with the minute, which is masked to seven bits.
		/// </summary>
		internal bool BatteryLow { get { return BitwiseByteOperations.GetBit (_data[4], 7); } }

		/// <summary>
		/// All four key bytes set to 0xFF mark a case-opened event rather than a key.
		/// </summary>
		internal bool CaseOpened { get { return (BitConverter.ToUInt32 (_data, 0) == 0xFFFFFFFF); } }

		internal uint KeyNumber
		{
			get
			{
				if (LBUSOperations._littleendian)
					return BitConverter.ToUInt32 (_data, 0);
				else
					return BitConverter.ToUInt32 (_data.Take(4).Reverse().ToArray(), 0);
			}
		}

		internal DeviceEventEntry (byte[] data, bool maskflag)
		{
			_data = data;
			_maskflag = maskflag;
		}
	}
}
