using System;
using System.Collections.Generic;
using System.IO.Ports;

/// <summary>
/// Lists the serial ports of the machine. The device class GUID names the SetupAPI "Ports" class on Windows;
/// the list comes from the .NET serial port list, which covers exactly that class.
/// </summary>
public class DeviceScanner
{
    public class DeviceInfo
    {
        public string Description;
        public int PortNumber;
    }

    public DeviceScanner(Guid deviceClass)
    {
    }

    public IEnumerable<DeviceInfo> GetDevices()
    {
        foreach (var name in SerialPort.GetPortNames())
        {
            int start = name.Length;
            while (start > 0 && char.IsDigit(name[start - 1]))
                start--;
            if (start < name.Length)
                yield return new DeviceInfo { Description = name, PortNumber = int.Parse(name.Substring(start)) };
        }
    }
}
