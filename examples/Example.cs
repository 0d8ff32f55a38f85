// Discovers devices, lists a device's services and interfaces, and reads and writes an attribute
// over a TCP session.
//
//     mono Example.exe <own loopback address> <device's loopback address>
using System;
using System.Net;
using LibEtherNetIPV2;

class Example
{
    static void Main(string[] args)
    {
        string ownIp = args[0];
        string deviceIp = args[1];
        var scanner = new SimpleScanner();
        var eipComm = new EipCommunication { BroadcastAddress = IPAddress.Parse("127.255.255.255") };

        foreach (SimpleScanner.DeviceIdentity device in scanner.DiscoverDevices(eipComm, ownIp, 1))
            Console.WriteLine("found " + device.ProductName + " at " + Helpers.IPaddressify(device.sin_addr) + ", serial " + Helpers.hexify((int)device.SerialNumber));
        foreach (SimpleScanner.DeviceService service in scanner.ListServices(eipComm, ownIp, deviceIp, 1))
            Console.WriteLine("service " + service.NameOfService.TrimEnd('\0') + ", flags " + Helpers.hexify(service.CapabilityFlags));
        foreach (string item in scanner.ListInterfaces(eipComm, ownIp, deviceIp, 1))
            Console.WriteLine("interface item: " + Helpers.MessageToHumanReadableString(item));

        var conn = new EipCommunication.UcmmConnection(2000, ownIp, deviceIp);
        conn.Connect();
        var client = new EipCommunication.CipExplicitClient(conn);
        // Identity attribute 7, the product name, is a length byte and the text
        Console.WriteLine("product name (1/1/7): " + client.GetAttributeSingle(1, 1, 7).Substring(1));
        client.SetAttributeSingle(4, 100, 3, "\x11\x22\x33\x44");
        Console.WriteLine("assembly data (4/100/3) after writing 11 22 33 44: " + Helpers.MessageToHumanReadableString(client.GetAttributeSingle(4, 100, 3)));
        conn.Close();
    }
}
