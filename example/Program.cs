using System;
using CALMELIO;
using ModuleComm;

// Lists the connected modules and prints each one's identity.
class Program
{
    static string Text(string s)
    {
        return s.TrimEnd('\u00FF', '\0', ' ');
    }

    static void Report(string call, long code)
    {
        Console.WriteLine("{0}: {1}", call, (ERROR)code);
    }

    static void Main()
    {
        var driver = new CYVEBEX();
        Report("USB2_initialize", driver.USB2_initialize());

        short[] list = new short[8];
        ushort number = 0;
        Report("USB2_getModuleConnectionList", driver.USB2_getModuleConnectionList(list, ref number));

        for (int i = 0; i < number; i++)
        {
            long id = list[i];
            Console.WriteLine("module {0}", id);
            Report("USB2_open", driver.USB2_open(id));

            var info = new Usb2Struct.CModuleInformation();
            Report("USB2_getModuleInformation", driver.USB2_getModuleInformation(id, ref info));
            Console.WriteLine("  vendor {0}, product {1}, serial {2}, firmware {3}, driver {4}, library {5}",
                Text(info.vender), Text(info.product), Text(info.serial), Text(info.firmware), info.driver, info.library);

            var spectro = new Usb2Struct.CSpectroInformation();
            Report("USB2_getSpectroInformation", driver.USB2_getSpectroInformation(id, ref spectro));
            Console.WriteLine("  unit {0}, sensor {1}", Text(spectro.unit), Text(spectro.sensor));

            long x = 0, y = 0;
            Report("USB2_getImageSize", driver.USB2_getImageSize(id, ref x, ref y));
            Console.WriteLine("  image {0} x {1}", x, y);

            Report("USB2_close", driver.USB2_close(id));
        }

        Report("USB2_uninitialize", driver.USB2_uninitialize());
    }
}
