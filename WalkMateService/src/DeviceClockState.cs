using System;

namespace WalkMateService
{
	/// <summary>
	/// Wraps a raw device clock register image and reads or writes its BCD fields under a lock; the
	/// array is shared, not copied.
	/// </summary>
	class DeviceClockState
	{
		object _statelock = new object ();

		byte[] _state;

		internal FunctionMode Mode
		{
			get
			{
				lock (_statelock)
					return (FunctionMode) BitwiseByteOperations.GetMaskedValue (_state[0], 48);
			}

			set
			{
				lock (_statelock)
					BitwiseByteOperations.SetMaskedValue (ref _state[0], 48, (byte) value);
			}
		}

		internal bool? TimerFlag
		{
			get
			{
				bool? f;
				// Bit 2 (alarm enable) decides whether bits 0 and 1 read as timer/alarm flags or
				// as seconds/minutes flags; the other pair is null.
				lock (_statelock)
					if (BitwiseByteOperations.GetBit (_state[0], 2))
						f = BitwiseByteOperations.GetBit (_state[0], 0);
					else
						f = null;
				return f;
			}
		}

		internal bool? SecondsFlag
		{
			get
			{
				bool? f;
				lock (_statelock)
					if (!BitwiseByteOperations.GetBit (_state[0], 2))
						f = BitwiseByteOperations.GetBit (_state[0], 0);
					else
						f = null;
				return f;
			}
		}

		internal bool? AlarmFlag
		{
			get
			{
				bool? f;
				lock (_statelock)
					if (BitwiseByteOperations.GetBit (_state[0], 2))
						f = BitwiseByteOperations.GetBit (_state[0], 1);
					else
						f = null;
				return f;
			}
		}

		internal bool? MinutesFlag
		{
			get
			{
				bool? f;
				lock (_statelock)
					if (!BitwiseByteOperations.GetBit (_state[0], 2))
						f = BitwiseByteOperations.GetBit (_state[0], 1);
					else
						f = null;
				return f;
			}
		}

		internal bool AlarmEnable
		{
			get
			{
				lock (_statelock)
					return BitwiseByteOperations.GetBit (_state[0], 2);
			}

			set
			{
				lock (_statelock)
					BitwiseByteOperations.SetBit (ref _state[0], 2, value);
			}
		}

		internal bool MaskFlag
		{
			get
			{
				lock (_statelock)
					return BitwiseByteOperations.GetBit (_state[0], 3);
			}

			set
			{
				lock (_statelock)
					BitwiseByteOperations.SetBit (ref _state[0], 3, value);
			}
		}

		internal bool HoldLastCountFlag
		{
			get
			{
				lock (_statelock)
					return BitwiseByteOperations.GetBit (_state[0], 6);
			}

			set
			{
				lock (_statelock)
					BitwiseByteOperations.SetBit (ref _state[0], 6, value);
			}
		}

		internal bool StopCountingFlag
		{
			get
			{
				lock (_statelock)
					return BitwiseByteOperations.GetBit (_state[0], 7);
			}

			set
			{
				lock (_statelock)
					BitwiseByteOperations.SetBit (ref _state[0], 7, value);
			}
		}

		internal DateTime ClockValue
		{
			get
			{
				lock (_statelock)
				{
					// The hundredths count is scaled to milliseconds, for example BCD 0x42 gives
					// 420 ms.
					int ms = BitwiseByteOperations.BCDToInt (_state[1]) * 10; // sub second count, stored in units of 100th second
					int s = BitwiseByteOperations.BCDToInt (_state[2]); // second
					int m = BitwiseByteOperations.BCDToInt (_state[3]); // minute
					int h = BitwiseByteOperations.BCDToInt (BitwiseByteOperations.GetMaskedValue (_state[4], 0x3f)); // hour
					// Both top bits set means 12-hour mode with PM, so 12 is added (12 PM is noon).
					if (BitwiseByteOperations.GetMaskedValue (_state[4], 0xc0) == 3 && h < 12)
						h += 12; // check PM bit
					int d = BitwiseByteOperations.BCDToInt (BitwiseByteOperations.GetMaskedValue (_state[5], 0x3f)); // day
					// The two-bit year offset counts years since the last leap year, 0 to 3.
					int o = BitwiseByteOperations.BCDToInt (BitwiseByteOperations.GetMaskedValue (_state[5], 0xc0)); // offset
					int month = BitwiseByteOperations.BCDToInt (BitwiseByteOperations.GetMaskedValue (_state[6], 0x1f));
					int y = DateTime.UtcNow.Year;
					// With the mask flag clear, the year is rebuilt by walking back from the
					// current UTC year to the latest leap year that, with the offset added, is not
					// past the current year, then adding the offset.
					if (!BitwiseByteOperations.GetBit (_state[0], 3)) // if mask flag is set, year is not
					{ // calculate the correct year
						int i = y;
						// Example: in 2023 with offset 1 the loop stops at leap year 2020, giving
						// 2021; with offset 3 it also stops at 2020, giving 2023.
						while (!DateTime.IsLeapYear (i) || o > y - i)
							i--;
						y = i + o;
					}
					return new DateTime (y, month, d, h, m, s, ms, DateTimeKind.Utc);
				}
			}

			set
			{
				lock (_statelock)
				{
					// create and mask the correct year value
					int y = value.Year;
					// The stored year is only the distance from the previous leap year; for 2023
					// that is 2023 - 2020 = 3.
					while (!DateTime.IsLeapYear (y))
						y--;
					y = value.Year - y;
					// save data to state, YY is corrected by input parameters
					_state[1] = BitwiseByteOperations.IntToBCD (value.Millisecond / 10);
					_state[2] = BitwiseByteOperations.IntToBCD (value.Second);
					_state[3] = BitwiseByteOperations.IntToBCD (value.Minute);
					var h = value.Hour;
					// Bit 7 of the hour byte holds the 12/24 setting and is read before being
					// rewritten.
					int twelvehour = BitwiseByteOperations.GetBit (_state[4], 7) ? 1 : 0; // 12/24 flag
					int pmbit = h >= 12 ? 1 : 0; // check PM, noon included
					if (twelvehour > 0 && h > 12) // if 12 hour format is in use and hh is greater than 12
						h -= 12; // convert to 12 hour format
					BitwiseByteOperations.SetMaskedValue (ref _state[4], 0x3f, BitwiseByteOperations.IntToBCD (h));
					// The top two hour bits become the 12/24 flag and the PM bit, in that order.
					BitwiseByteOperations.SetMaskedValue (ref _state[4], 0xc0, (byte) ((twelvehour << 1) | pmbit));
					BitwiseByteOperations.SetMaskedValue (ref _state[5], 0x3f, BitwiseByteOperations.IntToBCD (value.Day));
					BitwiseByteOperations.SetMaskedValue (ref _state[5], 0xc0, BitwiseByteOperations.IntToBCD (y));
					BitwiseByteOperations.SetMaskedValue (ref _state[6], 0x1f, BitwiseByteOperations.IntToBCD (value.Month));
					// Day of week goes into the top three bits of the month byte, 0 meaning
					// Sunday.
					BitwiseByteOperations.SetMaskedValue (ref _state[6], 0xe0, BitwiseByteOperations.IntToBCD ((int) value.DayOfWeek));
				}
			}
		}

		/// <summary>
		/// Returns the live array, so later setters change what callers already hold.
		/// </summary>
		internal byte[] RawData { get { lock (_statelock) return _state; } }

		internal DeviceClockState (byte[] state)
		{
			lock (_statelock)
				_state = state;
		}

		internal enum FunctionMode
		{
			RealtimeClock,
			FiftyHertzClock,
			EventCounter,
			TestMode
		}
	}
}
