/*
 * Declares what pages need from the host application: shared settings, reapplying colors,
 * crosshair and monitor, importing, language and look changes, logout and role testing.
 */
using System;

namespace Norneto
{
    internal interface IApp
    {
        Settings Settings { get; }
        void ApplyColors();
        void ApplyCrosshair();
        void ResetAll();
        void ShowOriginal(bool original);
        void RefreshStatus();
        void ApplyDesign(Action change);
        void ImportSettings(string path);
        void ApplyMonitor();
        void SetLanguage(bool english);
        void Logout();
        bool CanTest { get; }
        void TestRole(string typ);
        void ReloadLook();
    }
}
