/*
 * Device facts such as screen size, OS, model, network and free cache space, with a dictionary
 * form for posts. Callers may set screen size, OS version and free space.
 */
using System.Collections.Generic;

namespace DraleRel
{
    internal interface IDeviceInfo
    {
        //Window size after updates
        double ScreenWidth { get; set; }
        double ScreenHeight { get; set; }
        string OsVersion { get; set; }
        ConfigConnectionType ConnectionType { get; }
        Dictionary<string, string> AsUrlPost();
        string UserAgent { get; }
        string Model { get; }
        string Manufacturer { get; }
        string OsName { get; }
        string NetworkOperator { get; }
        string HardwareId { get; }
        ulong FreeSpc { get; set; }  // amount of free space in service cache

    }
}
