namespace WalkMateService
{
    /// <summary>
    /// События службы. Те, что записываются в журнал, равны кодам типов событий в БД
    /// (DeployStaticData); остальные передаются клиентам только по имени.
    /// </summary>
    internal enum SystemEventType
    {
        RouteImported = 2,
        DeviceInitialized = 5,
        ClientLogon = 8,
        ClientLogoff = 9,
        DeviceRegistered = 11,
        DeviceNumberChanged = 12,
        DevicesReassigned = 13,
        DeviceConnected = 100,
        DeviceDisconnected,
        DeviceReadyForSession,
        DeviceCompletedForSession,
        DeviceBadLicense,
        DeviceProcessed,
        ReaderOnline,
        DevicePlugged,
        DeviceUnplugged
    }

    /// <summary>
    /// Уровни событий, равные кодам состояний событий в БД.
    /// </summary>
    internal enum SystemEventLevel
    {
        Informational = 1,
        Notice = 5,
        Warning = 7
    }
}
