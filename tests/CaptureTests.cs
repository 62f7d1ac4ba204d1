/*
 * Drives captures through CYVEBEX on module Id, taking driver, Id, Ok and Is from ModuleFixture.
 * The constructor runs before each test and puts the module into a known state: exposure, cycle,
 * subarray, both gains, offset, one frame per capture and per transfer, and the image size in x
 * and y. A test allocates buffer slots, optionally registers an event, and starts a capture. It
 * polls status through WaitForFrames, then reads frames through Image and checks pixel values that
 * follow from exposure, offset, gain and frame order. Dispose stops any capture and restores the
 * settings that a running capture refuses.
 */
using System;
using System.Threading;
using CALMELIO;
using ModuleComm;
using Xunit;

namespace Tests
{
    public class CaptureTests : ModuleFixture
    {
        /// <summary>
        /// Filled by USB2_getImageSize in the constructor. Every image buffer in this class is x *
        /// y ushorts.
        /// </summary>
        long x, y;

        /// <summary>
        /// xUnit builds a fresh instance for each test, so this setup runs before every test and
        /// Dispose after it.
        /// </summary>
        public CaptureTests()
        {
            // Exposure 5000 us in a 10000 us cycle, full sensor, gains 1, no A/D offset.
            Assert.Equal(Ok, driver.USB2_setExposureCycle(Id, 10000));
            Assert.Equal(Ok, driver.USB2_setExposureTime(Id, 5000));
            Assert.Equal(Ok, driver.USB2_setBinningSubarray(Id, 1, 1, 0, 0, 1024, 1));
            Assert.Equal(Ok, driver.USB2_setGain(Id, (long)GAIN_MODE.GAIN_MODE_NORMAL, 0));
            // A high gain of 1 is the baseline that ImageFollowsSettingsAndIsClamped raises to
            // 1300.
            Assert.Equal(Ok, driver.USB2_setGain(Id, (long)GAIN_MODE.GAIN_MODE_HIGH, 1));
            Assert.Equal(Ok, driver.USB2_setAdOffset(Id, 0));
            // The size is read after the subarray is set, so x and y describe the 1024 x 1 area.
            Assert.Equal(Ok, driver.USB2_getImageSize(Id, ref x, ref y));
            Assert.Equal(Ok, driver.USB2_setDataCount(Id, 1));
            // A data count and transmit of 1 means one frame per capture and one frame per
            // transfer.
            Assert.Equal(Ok, driver.USB2_setDataTransmit(Id, 1));
        }

        /// <summary>
        /// The 200 ms pause happens only when a capture was actually stopped. The restore calls
        /// come after it because SettingsAreRefusedDuringCapture shows they fail while capturing.
        /// Their codes are ignored, so teardown also works for tests that never started a capture.
        /// </summary>
        public override void Dispose()
        {
            if (driver.USB2_captureStop(Id) == Ok)
            {
                Thread.Sleep(200);
            }
            driver.USB2_setCaptureMode(Id, (long)CAPTURE_MODE.CAPTURE_STANDARD);
            driver.USB2_setAdOffset(Id, 0);
            driver.USB2_setGain(Id, (long)GAIN_MODE.GAIN_MODE_HIGH, 1);
            driver.USB2_releaseBuffer(Id);
            base.Dispose();
        }

        /// <summary>
        /// Polls up to 500 times, 10 ms apart, which is about 5 s. It returns as soon as the code
        /// is Ok and at least atLeast frames are reported. DCMERR_CAPTURING counts as still
        /// running, and any other code fails with its name. index is updated on every poll.
        /// </summary>
        long WaitForFrames(long atLeast, ref long index, long id = Id)
        {
            long frames = 0;
            for (int i = 0; i < 500; i++)
            {
                long code = driver.USB2_getCaptureStatus(id, ref frames, ref index);
                if (code == Ok && frames >= atLeast)
                {
                    return frames;
                }
                Assert.True(code == Ok || code == (long)ERROR.DCMERR_CAPTURING, ((ERROR)code).ToString());
                Thread.Sleep(10);
            }
            throw new TimeoutException("no frame");
        }

        /// <summary>
        /// Reads one frame from slot index into a new x * y buffer, and fails the test unless the
        /// read returns Ok.
        /// </summary>
        ushort[] Image(long index, long id = Id)
        {
            ushort[] image = new ushort[x * y];
            ulong[] time = new ulong[1];
            Assert.Equal(Ok, driver.USB2_getImageData(id, ref image, index, 1, ref time));
            return image;
        }

        [Fact]
        public void CaptureOneFrame()
        {
            // With offset 100, pixel i should read 50 + i + 100.
            Assert.Equal(Ok, driver.USB2_setAdOffset(Id, 100));
            Assert.Equal(Ok, driver.USB2_allocateBuffer(Id, 2));
            var ready = new ManualResetEvent(false);
            var otherReady = new ManualResetEvent(false);
            Assert.Equal(Ok, driver.USB2_setEventHandle(Id, (long)CAPTURE_EVENT.CAPTURE_EVENT_END_CAPTURE, ready));
            // An event on module 1 is registered only to show, below, that a capture on Id does
            // not signal it.
            Assert.Equal(Ok, driver.USB2_setEventHandle(1, (long)CAPTURE_EVENT.CAPTURE_EVENT_END_CAPTURE, otherReady));
            Assert.Equal(Ok, driver.USB2_captureStart(Id, 2));
            Assert.True(ready.WaitOne(5000));
            Assert.False(otherReady.WaitOne(0));

            long index = -1;
            // With a data count of 1, a single frame arrives and it sits in slot 0.
            Assert.Equal(1, WaitForFrames(1, ref index));
            Assert.Equal(0, index);
            ushort[] header = new ushort[256];
            ushort[] image = new ushort[x * y];
            ulong[] time = new ulong[1];
            // header[1] and header[2] carry the 1024 x 1 subarray size set in the constructor.
            Assert.Equal(Ok, driver.USB2_getImageHeaderData(Id, ref header, ref image, 0, 1, ref time));
            Assert.Equal(1024, header[1]);
            Assert.Equal(1, header[2]);
            // Exposure 5000 us gives 50, plus the pixel's place, plus the A/D offset of 100.
            for (int i = 0; i < 1024; i += 100)
            {
                // For example, pixel 200 reads 50 + 200 + 100 = 350.
                Assert.Equal(150 + i, image[i]);
            }

            double readout = 0;
            Assert.Equal(Ok, driver.USB2_getModuleReadoutTime(Id, ref readout));
            // The third argument compares to 9 decimal places.
            Assert.Equal(0.002148, readout, 9);
            Assert.Equal(Ok, driver.USB2_releaseBuffer(Id));
        }

        [Fact]
        public void SingleCaptureOfSeveralFrames()
        {
            // One frame a transfer, so the three frames come under three headers.
            Assert.Equal(Ok, driver.USB2_setDataCount(Id, 3));
            // Three slots are needed for three frames. Starting more frames than allocated slots
            // is refused, as CaptureRefusals shows.
            Assert.Equal(Ok, driver.USB2_allocateBuffer(Id, 3));
            var ready = new ManualResetEvent(false);
            Assert.Equal(Ok, driver.USB2_setEventHandle(Id, (long)CAPTURE_EVENT.CAPTURE_EVENT_END_CAPTURE, ready));
            Assert.Equal(Ok, driver.USB2_captureStart(Id, 3));
            Assert.True(ready.WaitOne(5000));
            long index = -1;
            Assert.Equal(3, WaitForFrames(3, ref index));
            // Pixel 0 rises by one per frame, so the three slots read 50, 51 and 52 in capture
            // order.
            Assert.Equal(new[] { 50, 51, 52 }, new int[] { Image(0)[0], Image(1)[0], Image(2)[0] });
        }

        [Fact]
        public void ImageFollowsSettingsAndIsClamped()
        {
            // The subarray starts at pixel 100 and is 600 wide, so only pixels 100 to 699 carry
            // the gained signal.
            Assert.Equal(Ok, driver.USB2_setBinningSubarray(Id, 1, 1, 100, 0, 600, 1));
            Assert.Equal(Ok, driver.USB2_setGain(Id, (long)GAIN_MODE.GAIN_MODE_HIGH, 1300));
            Assert.Equal(Ok, driver.USB2_setAdOffset(Id, 100));
            Assert.Equal(Ok, driver.USB2_allocateBuffer(Id, 1));
            Assert.Equal(Ok, driver.USB2_captureStart(Id, 1));
            long index = 0;
            WaitForFrames(1, ref index);
            ushort[] image = Image(0);
            Assert.Equal(100, image[0]);                 // outside the subarray: only the offset
            Assert.Equal(65000 + 100, image[100]);       // 50 x 1300, first pixel of the subarray
            Assert.Equal(65535, image[600]);             // 65500 + 100 is clamped
            // Pixel 700 is the first pixel past 100 + 600, so it again reads only the offset.
            Assert.Equal(100, image[700]);
        }

        [Fact]
        public void CaptureContinuouslyIntoTheRing()
        {
            // Fast mode keeps capturing into the allocated slots, reusing them as a ring.
            Assert.Equal(Ok, driver.USB2_setCaptureMode(Id, (long)CAPTURE_MODE.CAPTURE_FAST));
            Assert.Equal(Ok, driver.USB2_allocateBuffer(Id, 3));
            Assert.Equal(Ok, driver.USB2_captureStart(Id, 3));
            long index = -1;
            // Waiting for 4 frames in 3 slots guarantees the ring has wrapped at least once.
            WaitForFrames(4, ref index);
            Assert.Equal(Ok, driver.USB2_captureStop(Id));
            Thread.Sleep(200);

            long frames = WaitForFrames(4, ref index);
            // The newest slot is (frames - 1) % 3. For example, 5 frames puts the newest in slot
            // 1.
            Assert.Equal((frames - 1) % 3, index);
            // The newest slot holds the last frame, the one before it the frame before.
            Assert.Equal(50 + frames - 1, Image(index)[0]);
            // (index + 2) % 3 steps back one slot with wrap, so slot 0's predecessor is slot 2.
            Assert.Equal(50 + frames - 2, Image((index + 2) % 3)[0]);

            // A time array shorter than the transfer is refused, and the capture goes on.
            Assert.Equal(Ok, driver.USB2_setDataCount(Id, 2));
            // With a transmit of 2, one transfer carries two frames, so a one-entry time array is
            // too short.
            Assert.Equal(Ok, driver.USB2_setDataTransmit(Id, 2));
            Assert.Equal(Ok, driver.USB2_allocateBuffer(Id, 3));
            Assert.Equal(Ok, driver.USB2_captureStart(Id, 3));
            WaitForFrames(1, ref index);
            ushort[] pair = new ushort[x * y * 2];
            ulong[] times = new ulong[1];
            Is(ERROR.DCMERR_GETIMAGE, driver.USB2_getImageData(Id, ref pair, index, 1, ref times));
            // Waiting for 3 frames after the refused read shows that the capture kept running.
            WaitForFrames(3, ref index);
            Assert.Equal(Ok, driver.USB2_captureStop(Id));
            Thread.Sleep(200);

            // Buffers allocated before the image size was read keep a slot each.
            Assert.Equal(Ok, driver.USB2_open(1));
            try
            {
                Assert.Equal(Ok, driver.USB2_setCaptureMode(1, (long)CAPTURE_MODE.CAPTURE_FAST));
                Assert.Equal(Ok, driver.USB2_allocateBuffer(1, 2));
                Assert.Equal(Ok, driver.USB2_captureStart(1, 2));
                WaitForFrames(2, ref index, 1);
                Assert.Equal(Ok, driver.USB2_captureStop(1));
                Thread.Sleep(200);
                // Math.Abs is used because either slot may hold the newer frame, and consecutive
                // frames differ by exactly 1 at pixel 0.
                Assert.Equal(1, Math.Abs(Image(0, 1)[0] - Image(1, 1)[0]));
            }
            finally
            {
                driver.USB2_captureStop(1);
                driver.USB2_setCaptureMode(1, (long)CAPTURE_MODE.CAPTURE_STANDARD);
                driver.USB2_releaseBuffer(1);
                driver.USB2_close(1);
            }

            double time = 0;
            // The exposure is set after the capture has stopped, when settings are accepted again,
            // and is read back exactly.
            Assert.Equal(Ok, driver.USB2_setExposureTime(Id, 6000));
            Assert.Equal(Ok, driver.USB2_getExposureTime(Id, ref time));
            Assert.Equal(6000.0, time);
        }

        [Fact]
        public void SoftwareTriggerReleasesTheFrame()
        {
            // Firing a trigger before any trigger-waiting capture returns DCMERR_DRIVER.
            Is(ERROR.DCMERR_DRIVER, driver.USB2_fireTrigger(Id));
            // Mode 2 is the mode that CamDevice.RecImageData treats as waiting for a trigger.
            Assert.Equal(Ok, driver.USB2_setCaptureMode(Id, (long)CAPTURE_MODE.CAPTURE_BULB_LOW));
            Assert.Equal(Ok, driver.USB2_allocateBuffer(Id, 2));
            Assert.Equal(Ok, driver.USB2_captureStart(Id, 2));
            Thread.Sleep(200);
            long frames = 0, index = 0;
            // After 200 ms with no trigger, status is DCMERR_CAPTURING and no frame has been
            // taken.
            Is(ERROR.DCMERR_CAPTURING, driver.USB2_getCaptureStatus(Id, ref frames, ref index));

            Assert.Equal(Ok, driver.USB2_fireTrigger(Id));
            Assert.Equal(1, WaitForFrames(1, ref index));
            Assert.Equal(50, Image(index)[0]);
        }

        [Fact]
        public void CaptureRefusals()
        {
            var ready = new ManualResetEvent(false);
            // An id outside the CAPTURE_EVENT values is refused with DCMERR_EVENT_ID.
            Is(ERROR.DCMERR_EVENT_ID, driver.USB2_setEventHandle(Id, 3, ready));
            // A zero-slot buffer is refused, so the allocation of 2 that follows succeeds.
            Is(ERROR.DCMERR_CAPTURE_FRAME, driver.USB2_allocateBuffer(Id, 0));
            Assert.Equal(Ok, driver.USB2_allocateBuffer(Id, 2));
            // Starting 3 frames with only 2 slots returns DCMERR_BUFFERING.
            Is(ERROR.DCMERR_BUFFERING, driver.USB2_captureStart(Id, 3));

            Assert.Equal(Ok, driver.USB2_setCaptureMode(Id, (long)CAPTURE_MODE.CAPTURE_FAST));
            Assert.Equal(Ok, driver.USB2_captureStart(Id, 2));
            long index = 0;
            WaitForFrames(1, ref index);
            ushort[] image = new ushort[x * y];
            ulong[] time = new ulong[1];
            // With 2 slots the valid indexes are 0 and 1, so index 2 returns DCMERR_INDEX.
            Is(ERROR.DCMERR_INDEX, driver.USB2_getImageData(Id, ref image, 2, 1, ref time));
        }

        [Fact]
        public void SettingsAreRefusedDuringCapture()
        {
            Assert.Equal(Ok, driver.USB2_setCaptureMode(Id, (long)CAPTURE_MODE.CAPTURE_FAST));
            Assert.Equal(Ok, driver.USB2_allocateBuffer(Id, 2));
            Assert.Equal(Ok, driver.USB2_captureStart(Id, 2));

            long value = 0;
            double real = 0;
            char[] data = new char[2];
            var module = new Usb2Struct.CModuleProperty();
            var info = new Usb2Struct.CModuleInformation();
            short[] list = new short[8];
            ushort number = 0;
            // Every call in the array runs, in order, while fast capture is active. Each one,
            // including close and the connection list, must return DCMERR_EXECPROHIBIT. Passing
            // value twice by ref is harmless because the results are ignored.
            foreach (long code in new[] {
                driver.USB2_getModuleInformation(Id, ref info), driver.USB2_getModuleProperty(Id, ref module),
                driver.USB2_setExposureTime(Id, 5000), driver.USB2_getExposureCycle(Id, ref real),
                driver.USB2_setCaptureMode(Id, 0), driver.USB2_setDataCount(Id, 1), driver.USB2_setDataTransmit(Id, 1),
                driver.USB2_setTriggerMode(Id, 0), driver.USB2_setBinningSubarray(Id, 1, 1, 0, 0, 1024, 1),
                driver.USB2_setGain(Id, 0, 0), driver.USB2_setAdOffset(Id, 0), driver.USB2_getImageSize(Id, ref value, ref value),
                driver.USB2_SetCalibrationCoefficient(Id, 0, new double[6]), driver.USB2_setCoolingTemperature(Id, 0),
                driver.USB2_writeEeprom(Id, 0, ref data, 2), driver.USB2_allocateBuffer(Id, 1), driver.USB2_releaseBuffer(Id),
                driver.USB2_captureStart(Id, 1), driver.USB2_getModuleConnectionList(list, ref number), driver.USB2_close(Id) })
            {
                Is(ERROR.DCMERR_EXECPROHIBIT, code);
            }
        }
    }
}
