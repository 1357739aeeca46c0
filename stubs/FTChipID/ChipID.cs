// Stand-in for the FTDI chip-ID library (FTChipIDNet). It reads the licence cables plugged into
// the machine; there is no such cable here, so it always reports that none is connected.
namespace FTChipID
{
    public static class ChipID
    {
        public static void GetNumDevices(ref int devices)
        {
            devices = 0;
        }

        public static void GetDeviceChipID(int index, ref int chipid)
        {
            throw new System.ArgumentOutOfRangeException("index", "No licence cable is connected.");
        }
    }
}
