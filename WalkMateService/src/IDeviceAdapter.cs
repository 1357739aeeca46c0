/*
 * Declares what the service needs from a reader: the identity and state of the wand currently in
 * it, an OnEvent notification of connection changes, and reads and writes of device data.
 */
using System;

namespace WalkMateService
{
    /// <summary>
    /// AdapterBase raises it from its life-cycle thread, and from the caller's thread when
    /// deactivation ends with a device still connected, so handlers must not assume any one thread.
    /// </summary>
    internal delegate void AdapterEventHandler(IDeviceAdapter adapter, AdapterEventArgs e);

    /// <summary>
    /// Отправляет устройству кадр LBUS и возвращает байты ответа (null, если ответа нет).
    /// </summary>
    internal delegate Byte[] SendDelegate(Byte[] data);

    /// <summary>
    /// In AdapterBase only a change of state raises an event, so Connect and Disconnected
    /// alternate.
    /// </summary>
    internal enum AdapterEventType
    {
        Connect,
        Disconnected
    }

    internal enum DeviceBatteryState
    {
        OK,
        Low,
        Unknown
    }

    /// <summary>
    /// Адаптер, через который служба работает с жезлом.
    /// </summary>
    internal interface IDeviceAdapter
    {
        String Name { get; }
        Boolean Active { get; set; }
        Guid? DeviceTag { get; set; }
        Int32? DeviceNumber { get; set; }
        Boolean DeviceProcessed { get; set; }
        Boolean DeviceConnected { get; }
        event AdapterEventHandler OnEvent;
        Int32 ReadDeviceNumber();
        Boolean WriteDeviceNumber(Byte number);
        DateTime ReadInitDateTime();
        DeviceClockState ReadClockState();
        EventMarker ReadEventMarker();
        UInt16 ReadI2CMemorySize();
        DeviceEventEntry[] ReadEvents();
        DeviceBatteryState ReadBatteryState(UInt16 address, Boolean mask);
        DateTime InitDevice();
    }
}
