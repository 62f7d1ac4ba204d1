/*
 * Initializes the driver, then walks the list of connected modules one at a time. For each module
 * it opens the module, prints its identity, spectro data and image size, then captures one frame
 * in single mode. The capture steps run in a fixed order: mode, cycle, exposure, data count,
 * buffer, event, start, wait, status, image read, buffer release. Every call's return code goes
 * through Report, and the program carries on after an error. The module is closed before the next
 * one is opened, and the driver is uninitialized at the end.
 */
using System;
using System.Threading;
using CALMELIO;
using ModuleComm;

// Lists the connected modules, prints each one's identity and captures one frame from it.
class Program
{
    /// <summary>
    /// Strips trailing 0xFF, NUL and space chars from a fixed-width text field, so "ABC\0\0" prints
    /// as "ABC".
    /// </summary>
    static string Text(string s)
    {
        return s.TrimEnd('\u00FF', '\0', ' ');
    }

    static void Report(string call, long code)
    {
        // Casting to ERROR prints the member name, for example DCMERR_NOERROR for 0. A code that
        // has no member prints as its plain number.
        Console.WriteLine("{0}: {1}", call, (ERROR)code);
    }

    static void Main()
    {
        var driver = new CYVEBEX();
        Report("USB2_initialize", driver.USB2_initialize());

        // The driver fills the first number entries of list, and the loop below reads only those
        // entries.
        short[] list = new short[8];
        ushort number = 0;
        Report("USB2_getModuleConnectionList", driver.USB2_getModuleConnectionList(list, ref number));

        for (int i = 0; i < number; i++)
        {
            // The short id is widened to long because every later USB2_ call takes the id as a
            // long.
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

            // One frame in single mode; the exposure differs per module (microseconds).
            double exposure = 4000 * (i + 1);
            // Module 0 gets 4000 us, module 1 gets 8000 us, and so on. For the first two modules
            // the exposure stays inside the 10000 us cycle set next.
            Report("USB2_setCaptureMode", driver.USB2_setCaptureMode(id, (long)CAPTURE_MODE.CAPTURE_STANDARD));
            Report("USB2_setExposureCycle", driver.USB2_setExposureCycle(id, 10000));
            Report("USB2_setExposureTime", driver.USB2_setExposureTime(id, exposure));
            Report("USB2_setDataCount", driver.USB2_setDataCount(id, 1));
            // One buffer slot matches the data count of 1 and the frame count passed to
            // captureStart.
            Report("USB2_allocateBuffer", driver.USB2_allocateBuffer(id, 1));
            var ready = new ManualResetEvent(false);
            // The event is registered before captureStart so that the end of the capture can
            // signal it.
            Report("USB2_setEventHandle", driver.USB2_setEventHandle(id, (long)CAPTURE_EVENT.CAPTURE_EVENT_END_CAPTURE, ready));
            Report("USB2_captureStart", driver.USB2_captureStart(id, 1));
            // The wait lasts at most 5000 ms. Its result is not checked, so the status read runs
            // either way.
            ready.WaitOne(5000);
            long frames = 0, index = 0;
            // index receives the slot of the newest frame, which is the slot read by getImageData
            // below.
            Report("USB2_getCaptureStatus", driver.USB2_getCaptureStatus(id, ref frames, ref index));
            // The buffer holds one frame of x by y pixels, for example 1024 ushorts for a 1024 x 1
            // image.
            ushort[] image = new ushort[x * y];
            ulong[] time = new ulong[1];
            Report("USB2_getImageData", driver.USB2_getImageData(id, ref image, index, 1, ref time));
            // Reads pixels 0 to 4, so the image must hold at least five pixels.
            Console.WriteLine("  exposure {0} us: pixels 0-4 {1}, {2}, {3}, {4}, {5}", exposure, image[0], image[1], image[2], image[3], image[4]);
            // The buffer is released before USB2_close of the same module.
            Report("USB2_releaseBuffer", driver.USB2_releaseBuffer(id));

            Report("USB2_close", driver.USB2_close(id));
        }

        Report("USB2_uninitialize", driver.USB2_uninitialize());
    }
}
