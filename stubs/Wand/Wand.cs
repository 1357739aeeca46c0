// Stand-in for the WalkMate wand, a device: plays one on a serial line (one end of a pty pair made
// with socat) and answers the LBUS frames the service sends (ping; EEPROM and I2C reads and writes,
// with their checksums) from its own memory. EEPROM: init date and time at 0..4 (year - 2000,
// month, day, hour, minute), wand number at 5, event marker at 6..7, page count at 8. I2C memory:
// the ring of 8-byte events from 0 (key number, then minute, hour, day, month in BCD) and the
// clock block at 0x8000.
//
//   mono Wand.exe PORT NUMBER [KEY@TIME[!] ...]
//
// KEY is a key number (4294967295: the case was opened), TIME a UTC time such as 2026-12-13T10:05,
// and ! marks the battery as low at that pass. The keys are written into the ring in that order,
// with the marker after the last; past the ring's end they wrap round and the marker's overflow
// bit is set.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

static class Wand
{
    const int Pages = 1;                        // 1 page * 32 * 8 = 256 bytes, 32 events
    static byte[] eeprom = new byte[256];
    static byte[] i2c = new byte[0x10000];

    static byte Bcd(int v) { return (byte)(((v / 10) << 4) | (v % 10)); }

    static byte Xor(byte[] b, int from, int count)
    {
        byte x = 0;
        for (int i = from; i < from + count; i++) x ^= b[i];
        return x;
    }

    static void Main(string[] args)
    {
        eeprom[0] = 0; eeprom[1] = 1; eeprom[2] = 1;   // never initialised: 2000-01-01 00:00
        eeprom[5] = byte.Parse(args[1]);
        eeprom[8] = Pages;
        int size = Pages * 32 * 8, at = 0;
        bool overflow = false;
        foreach (string a in args.Skip(2))
        {
            string[] p = a.TrimEnd('!').Split('@');
            DateTime t = DateTime.Parse(p[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            BitConverter.GetBytes(uint.Parse(p[0])).CopyTo(i2c, at);
            i2c[at + 4] = (byte)(Bcd(t.Minute) | (a.EndsWith("!") ? 0x80 : 0));
            i2c[at + 5] = Bcd(t.Hour);
            i2c[at + 6] = (byte)(Bcd(t.Day) | (t.Year % 4) << 6);
            i2c[at + 7] = Bcd(t.Month);
            at += 8;
            if (at >= size) { at = 0; overflow = true; }
        }
        BitConverter.GetBytes((ushort)(at | (overflow ? 0x8000 : 0))).CopyTo(eeprom, 6);
        DateTime now = DateTime.UtcNow;
        new byte[] { 0, Bcd(now.Millisecond / 10), Bcd(now.Second), Bcd(now.Minute), Bcd(now.Hour),
            (byte)(Bcd(now.Day) | (now.Year % 4) << 6), (byte)(Bcd(now.Month) | (int)now.DayOfWeek << 5) }.CopyTo(i2c, 0x8000);

        using (var s = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
        using (var w = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
            while (true)
            {
                byte[] h = Read(s, 2);
                if (h[0] != 0x80) continue;
                byte[] reply = null;
                switch (h[1])
                {
                    case 0xA0:      // ping
                        if (Read(s, 1)[0] == 0x20) reply = new byte[] { 0x20 };
                        break;
                    case 0xA2:      // EEPROM read: address, count, checksum
                    case 0xA4:      // I2C read: address (low byte first), count, checksum
                    {
                        bool e = h[1] == 0xA2;
                        byte[] f = h.Concat(Read(s, e ? 3 : 4)).ToArray();
                        if (Xor(f, 0, f.Length) != 0) break;
                        int addr = e ? f[2] : f[2] | f[3] << 8, count = f[f.Length - 2];
                        byte[] mem = e ? eeprom : i2c;
                        if (addr + count > mem.Length) break;
                        reply = new byte[count + 1];
                        Array.Copy(mem, addr, reply, 0, count);
                        reply[count] = Xor(reply, 0, count);
                        break;
                    }
                    case 0xAA:      // EEPROM write: address, length, header checksum, data
                    case 0xAC:      // I2C write: address (low byte first), length, header checksum, data
                    {
                        bool e = h[1] == 0xAA;
                        byte[] f = h.Concat(Read(s, e ? 3 : 4)).ToArray();
                        if (Xor(f, 0, f.Length) != 0) break;
                        int addr = e ? f[2] : f[2] | f[3] << 8, count = f[f.Length - 2];
                        byte[] data = Read(s, count);
                        byte[] mem = e ? eeprom : i2c;
                        if (addr + count > mem.Length) break;
                        data.CopyTo(mem, addr);
                        reply = new byte[] { Xor(data, 0, count) };
                        break;
                    }
                }
                if (reply != null)
                {
                    w.Write(reply, 0, reply.Length);
                    w.Flush();
                }
            }
    }

    static byte[] Read(Stream s, int count)
    {
        byte[] b = new byte[count];
        for (int o = 0; o < count; )
        {
            int r = s.Read(b, o, count - o);
            if (r <= 0) throw new EndOfStreamException();
            o += r;
        }
        return b;
    }
}
