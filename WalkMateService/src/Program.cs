using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace WalkMateService
{
    static class Program
    {
        static void Main()
        {
            CreateSettingsKey();
            ServiceBase.Run(new WMService());
        }

        /// <summary>
        /// Ключ настроек службы создаётся установщиком; на новой машине его создаёт запуск.
        /// </summary>
        internal static void CreateSettingsKey()
        {
            using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                rootKey.CreateSubKey(WMService._settingskey).Dispose();
        }
    }
}
