/*
 * Runs each driver setter and getter against the opened module and checks the ranges and error
 * codes it enforces. It also reads back that each accepted value stuck and that refused calls
 * changed nothing. Tests that change persistent settings set them back in finally blocks. The last
 * test checks that unknown module ids are refused.
 */
using System;
using CALMELIO;
using ModuleComm;
using Xunit;

namespace Tests
{
    public class SettingsTests : ModuleFixture
    {
        [Fact]
        public void ReadModuleProperties()
        {
            var module = new Usb2Struct.CModuleProperty();
            Assert.Equal(Ok, driver.USB2_getModuleProperty(Id, ref module));
            Assert.Equal(1024, module.pixel);
            Assert.Equal(16, module.resolution);

            var position = new Usb2Struct.CDataPositionProperty();
            Assert.Equal(Ok, driver.USB2_getDataPositionProperty(Id, ref position));
            // Data position runs from 0 up to 255; setting 256 is refused below.
            Assert.Equal(255, position.upperposition);
            long count = 0, transmit = 0;
            Assert.Equal(Ok, driver.USB2_getDataCountProperty(Id, ref count));
            Assert.Equal(Ok, driver.USB2_getDataTransmitProperty(Id, ref transmit));
            Assert.Equal(100, count);
            Assert.Equal(100, transmit);
            var offset = new Usb2Struct.CDataTriggerOffsetProperty();
            Assert.Equal(Ok, driver.USB2_getDataTriggerOffsetProperty(Id, ref offset));
            Assert.Equal(1000, offset.upper);

            var exposure = new Usb2Struct.CExposureProperty();
            Assert.Equal(Ok, driver.USB2_getExposureProperty(Id, ref exposure));
            Assert.Equal(10.0, exposure.lowertime);
            // Exposure time runs from 10 to 10000000, and the lower cycle is 600.
            Assert.Equal(10000000.0, exposure.uppertime);
            Assert.Equal(600.0, exposure.lowercycle);

            long gain = 0;
            Assert.Equal(Ok, driver.USB2_getGainProperty(Id, (long)GAIN_MODE.GAIN_MODE_HIGH, ref gain));
            Assert.Equal(1, gain);
            // GAIN_MODE_MAX is a bound, not a mode, so it is refused.
            Is(ERROR.DCMERR_PARAMETER, driver.USB2_getGainProperty(Id, (long)GAIN_MODE.GAIN_MODE_MAX, ref gain));

            var ad = new Usb2Struct.CAdOffsetProperty();
            Assert.Equal(Ok, driver.USB2_getAdOffsetProperty(Id, ref ad));
            // The AD offset range ends at 1023, so 1024 is refused later.
            Assert.Equal(1023, ad.upper);
            var cooling = new Usb2Struct.CCoolingProperty();
            Assert.Equal(Ok, driver.USB2_getCoolingProperty(Id, ref cooling));
            // Cooling targets run from -20.0 to 25.0; -20.5 and 25.5 are refused later.
            Assert.Equal(-20.0, cooling.lower);
            Assert.Equal(25.0, cooling.upper);
            var wave = new Usb2Struct.CWaveLengthProperty();
            Assert.Equal(Ok, driver.USB2_getWaveLengthProperty(Id, ref wave));
            Assert.Equal(340, wave.lowerwavelength);
            Assert.Equal(780, wave.upperwavelength);

            long x = 0, y = 0;
            Assert.Equal(Ok, driver.USB2_getImageSize(Id, ref x, ref y));
            Assert.Equal(1024, x);
            Assert.Equal(1, y);
        }

        [Fact]
        public void SetAndGetExposure()
        {
            double time = 0, cycle = 0;
            // The cycle is set first, so that a time of 8000 fits within it.
            Assert.Equal(Ok, driver.USB2_setExposureCycle(Id, 20000));
            Assert.Equal(Ok, driver.USB2_setExposureTime(Id, 8000));
            Assert.Equal(Ok, driver.USB2_getExposureTime(Id, ref time));
            Assert.Equal(Ok, driver.USB2_getExposureCycle(Id, ref cycle));
            Assert.Equal(8000.0, time);
            Assert.Equal(20000.0, cycle);

            // Past the upper limit of 10000000, and under the lower limit of 10.
            Is(ERROR.DCMERR_HIGHOUTOFRANGE, driver.USB2_setExposureTime(Id, 10000001));
            Is(ERROR.DCMERR_LOWOUTOFRANGE, driver.USB2_setExposureTime(Id, 9));
            // 20001 lies within the time range but exceeds the current cycle of 20000.
            Is(ERROR.DCMERR_OUTOFRANGE, driver.USB2_setExposureTime(Id, 20001));
            Is(ERROR.DCMERR_HIGHOUTOFRANGE, driver.USB2_setExposureCycle(Id, 20000001));
            // 599 is under the cycle floor of 600. 7999 is valid, but it is below the time of
            // 8000.
            Is(ERROR.DCMERR_LOWOUTOFRANGE, driver.USB2_setExposureCycle(Id, 599));
            Is(ERROR.DCMERR_OUTOFRANGE, driver.USB2_setExposureCycle(Id, 7999));
            // None of the refused calls changed the time.
            Assert.Equal(Ok, driver.USB2_getExposureTime(Id, ref time));
            Assert.Equal(8000.0, time);
        }

        [Fact]
        public void SetAndGetCaptureMode()
        {
            long mode = -1;
            Assert.Equal(Ok, driver.USB2_setCaptureMode(Id, (long)CAPTURE_MODE.CAPTURE_BULB_LOW));
            Assert.Equal(Ok, driver.USB2_getCaptureMode(Id, ref mode));
            Assert.Equal((long)CAPTURE_MODE.CAPTURE_BULB_LOW, mode);
            // BULB_HIGH is refused even though BULB_LOW is accepted.
            Is(ERROR.DCMERR_PARAMETER, driver.USB2_setCaptureMode(Id, (long)CAPTURE_MODE.CAPTURE_BULB_HIGH));
            Is(ERROR.DCMERR_PARAMETER, driver.USB2_setCaptureMode(Id, -1));
            // Sets the standard mode back.
            Assert.Equal(Ok, driver.USB2_setCaptureMode(Id, (long)CAPTURE_MODE.CAPTURE_STANDARD));
        }

        [Fact]
        public void SetAndGetDataSettings()
        {
            long value = 0;
            Assert.Equal(Ok, driver.USB2_setDataPosition(Id, 10));
            Assert.Equal(Ok, driver.USB2_getDataPosition(Id, ref value));
            Assert.Equal(10, value);
            Is(ERROR.DCMERR_OUTOFRANGE, driver.USB2_setDataPosition(Id, 256));

            Assert.Equal(Ok, driver.USB2_setDataCount(Id, 5));
            Assert.Equal(Ok, driver.USB2_getDataCount(Id, ref value));
            Assert.Equal(5, value);
            // The data count runs from 1 to 100.
            Is(ERROR.DCMERR_OUTOFRANGE, driver.USB2_setDataCount(Id, 0));
            Is(ERROR.DCMERR_OUTOFRANGE, driver.USB2_setDataCount(Id, 101));

            Assert.Equal(Ok, driver.USB2_setDataTriggerOffset(Id, 500));
            Assert.Equal(Ok, driver.USB2_getDataTriggerOffset(Id, ref value));
            Assert.Equal(500, value);
            Is(ERROR.DCMERR_OUTOFRANGE, driver.USB2_setDataTriggerOffset(Id, 1001));

            // The transmit count may not pass the data count, and a new one releases the buffers.
            Assert.Equal(Ok, driver.USB2_getImageSize(Id, ref value, ref value));
            // Buffers are allocated first so that a new transmit count can release them.
            Assert.Equal(Ok, driver.USB2_allocateBuffer(Id, 2));
            // The data count is 5 at this point, so a transmit of 6 is refused.
            Is(ERROR.DCMERR_OUTOFRANGE, driver.USB2_setDataTransmit(Id, 6));
            Assert.Equal(Ok, driver.USB2_setDataTransmit(Id, 2));
            Assert.Equal(Ok, driver.USB2_getDataTransmit(Id, ref value));
            Assert.Equal(2, value);
            // The buffers are gone, so capture cannot start.
            Is(ERROR.DCMERR_BUFFERING, driver.USB2_captureStart(Id, 1));
            // Sets transmit back before count, so that transmit never exceeds count.
            Assert.Equal(Ok, driver.USB2_setDataTransmit(Id, 1));
            Assert.Equal(Ok, driver.USB2_setDataCount(Id, 1));
        }

        [Fact]
        public void SetAndGetTrigger()
        {
            long value = 0;
            Assert.Equal(Ok, driver.USB2_setTriggerMode(Id, (long)TRIGGER_MODE.TRIGGER_BULB));
            Assert.Equal(Ok, driver.USB2_getTriggerMode(Id, ref value));
            Assert.Equal((long)TRIGGER_MODE.TRIGGER_BULB, value);
            // TRIGGER_MAX is a bound, not a mode.
            Is(ERROR.DCMERR_TRIGGER_MODE, driver.USB2_setTriggerMode(Id, (long)TRIGGER_MODE.TRIGGER_MAX));

            Assert.Equal(Ok, driver.USB2_setTriggerPolarity(Id, (long)TRIGGER_POLARITY.TRIGGER_POSITIVE));
            Assert.Equal(Ok, driver.USB2_getTriggerPolarity(Id, ref value));
            Assert.Equal((long)TRIGGER_POLARITY.TRIGGER_POSITIVE, value);
            Is(ERROR.DCMERR_TRIGGER_POLARITY, driver.USB2_setTriggerPolarity(Id, 2));

            Assert.Equal(Ok, driver.USB2_setTriggerOutput(Id, (long)TRIGGER_OUTPUT.TRIGGER_OUT_M1));
            Assert.Equal(Ok, driver.USB2_getTriggerOutput(Id, ref value));
            Assert.Equal((long)TRIGGER_OUTPUT.TRIGGER_OUT_M1, value);
            // 0 is not an accepted output value.
            Is(ERROR.DCMERR_TRIGGER_OUTPUT, driver.USB2_setTriggerOutput(Id, 0));
            // Puts the no-wait trigger mode back.
            Assert.Equal(Ok, driver.USB2_setTriggerMode(Id, (long)TRIGGER_MODE.TRIGGER_NOWAIT));
        }

        [Fact]
        public void SetAndGetBinningSubarray()
        {
            long bx = 0, by = 0, px = 0, py = 0, sx = 0, sy = 0;
            try
            {
                // The size is cut to a multiple of 4 x binning.
                Assert.Equal(Ok, driver.USB2_setBinningSubarray(Id, 2, 1, 100, 0, 203, 1));
                Assert.Equal(Ok, driver.USB2_getBinningSubarray(Id, ref bx, ref by, ref px, ref py, ref sx, ref sy));
                // Sizes are cut to a multiple of 4 × binning. 203 with binning 2 gives 200, and 1
                // with binning 1 gives 0.
                Assert.Equal(new long[] { 2, 1, 100, 0, 200, 0 }, new[] { bx, by, px, py, sx, sy });

                // A binning of 3 is refused.
                Is(ERROR.DCMERR_SUBARRAY_ERROR, driver.USB2_setBinningSubarray(Id, 3, 1, 0, 0, 1024, 1));
                // x 1024 and y 1 are past the 1024 × 1 sensor.
                Is(ERROR.DCMERR_SUBARRAY_POSITION, driver.USB2_setBinningSubarray(Id, 1, 1, 1024, 0, 4, 1));
                Is(ERROR.DCMERR_SUBARRAY_POSITION, driver.USB2_setBinningSubarray(Id, 1, 1, 0, 1, 4, 1));
                // 1000 + 100 runs past x = 1024, and a height of 2 runs past y = 1.
                Is(ERROR.DCMERR_SUBARRAY_SIZE, driver.USB2_setBinningSubarray(Id, 1, 1, 1000, 0, 100, 1));
                Is(ERROR.DCMERR_SUBARRAY_SIZE, driver.USB2_setBinningSubarray(Id, 1, 1, 0, 0, 4, 2));
                Assert.Equal(Ok, driver.USB2_getBinningSubarray(Id, ref bx, ref by, ref px, ref py, ref sx, ref sy));
                // The refused calls left the earlier size in place.
                Assert.Equal(200, sx);
            }
            finally
            {
                // Puts back the full 1024 × 1 frame with no binning.
                driver.USB2_setBinningSubarray(Id, 1, 1, 0, 0, 1024, 1);
            }
        }

        [Fact]
        public void SetAndGetGainPerMode()
        {
            long normal = (long)GAIN_MODE.GAIN_MODE_NORMAL, high = (long)GAIN_MODE.GAIN_MODE_HIGH, gain = -1;
            try
            {
                Assert.Equal(Ok, driver.USB2_setGain(Id, normal, (long)ELECTRIC_GAIN.GAIN_GAIN2));
                // Normal and high modes keep separate gains.
                Assert.Equal(Ok, driver.USB2_setGain(Id, high, 3));
                Assert.Equal(Ok, driver.USB2_getGain(Id, normal, ref gain));
                Assert.Equal((long)ELECTRIC_GAIN.GAIN_GAIN2, gain);
                Assert.Equal(Ok, driver.USB2_getGain(Id, high, ref gain));
                Assert.Equal(3, gain);

                // Unit "F3" is no InGaAs unit: its sensor gain is GAIN1 or GAIN2 only.
                Is(ERROR.DCMERR_ECGAIN_OUTOFRANGE, driver.USB2_setGain(Id, normal, (long)ELECTRIC_GAIN.GAIN_GAIN4));
                Is(ERROR.DCMERR_ECGAIN_OUTOFRANGE, driver.USB2_setGain(Id, high, (long)ELECTRIC_GAIN.GAIN_GAIN1));
                Is(ERROR.DCMERR_PARAMETER, driver.USB2_setGain(Id, (long)GAIN_MODE.GAIN_MODE_MAX, 1));
                // A negative mode is refused on get as well.
                Is(ERROR.DCMERR_PARAMETER, driver.USB2_getGain(Id, -1, ref gain));
            }
            finally
            {
                // Puts back GAIN1 in normal mode and 1 in high mode.
                driver.USB2_setGain(Id, normal, (long)ELECTRIC_GAIN.GAIN_GAIN1);
                driver.USB2_setGain(Id, high, 1);
            }
        }

        [Fact]
        public void SetAndGetAdOffset()
        {
            long offset = 0;
            try
            {
                Assert.Equal(Ok, driver.USB2_setAdOffset(Id, 100));
                Assert.Equal(Ok, driver.USB2_getAdOffset(Id, ref offset));
                Assert.Equal(100, offset);
                // The accepted range is 0 to 1023.
                Is(ERROR.DCMERR_AD_OFFSET, driver.USB2_setAdOffset(Id, 1024));
                Is(ERROR.DCMERR_AD_OFFSET, driver.USB2_setAdOffset(Id, -1));
            }
            finally
            {
                // Puts the offset back to 0.
                driver.USB2_setAdOffset(Id, 0);
            }
        }

        [Fact]
        public void SetAndGetCalibrationCoefficients()
        {
            double[] first = { 350.5, 0.42, -1e-5, 2e-9, 0, 1 };
            double[] second = { 1, 2, 3, 4, 5, 6 };
            // Each index holds six doubles, and only indices 0 and 1 exist.
            Assert.Equal(Ok, driver.USB2_SetCalibrationCoefficient(Id, 0, first));
            Assert.Equal(Ok, driver.USB2_SetCalibrationCoefficient(Id, 1, second));
            double[] read = new double[6];
            Assert.Equal(Ok, driver.USB2_getCalibrationCoefficient(Id, 0, read));
            Assert.Equal(first, read);
            Assert.Equal(Ok, driver.USB2_getCalibrationCoefficient(Id, 1, read));
            Assert.Equal(second, read);
            // Index 2 and negative indices are refused.
            Is(ERROR.DCMERR_INDEX, driver.USB2_getCalibrationCoefficient(Id, 2, read));
            Is(ERROR.DCMERR_INDEX, driver.USB2_SetCalibrationCoefficient(Id, -1, first));
        }

        [Fact]
        public void CoolTheModule()
        {
            long status = -1;
            double temperature = 0;
            ushort mode = 0, peltier = 0, thermistor = 0, fan = 0, counter = 0, counter2 = 0;
            try
            {
                Assert.Equal(Ok, driver.USB2_setCoolingStatus(Id, 1));
                Assert.Equal(Ok, driver.USB2_getCoolingStatus(Id, ref status));
                Assert.Equal(1, status);
                // Status is only 0 or 1, and 2 returns DCMERR_INVALID_MEMORY.
                Is(ERROR.DCMERR_INVALID_MEMORY, driver.USB2_setCoolingStatus(Id, 2));

                Assert.Equal(Ok, driver.USB2_setCoolingTemperature(Id, -5.5));
                Assert.Equal(Ok, driver.USB2_getCoolingTemperature(Id, ref temperature));
                Assert.Equal(-5.5, temperature);
                Is(ERROR.DCMERR_TEMP_LOWERLIMITOVER, driver.USB2_setCoolingTemperature(Id, -20.5));
                Is(ERROR.DCMERR_TEMP_UPPERLIMITOVER, driver.USB2_setCoolingTemperature(Id, 25.5));

                Assert.Equal(Ok, driver.USB2_getCurrentTemperature(Id, ref temperature));
                // The current temperature equals the target that was just set.
                Assert.Equal(-5.5, temperature);
                Assert.Equal(Ok, driver.USB2_GetStatusData(Id, ref mode, ref peltier, ref thermistor, ref fan, ref counter));
                // The thermistor word is the temperature × 10 as a ushort, so -5.5 gives
                // (ushort)-55.
                Assert.Equal(new ushort[] { 1, 1, unchecked((ushort)-55), 1 }, new[] { mode, peltier, thermistor, fan });

                // With the Peltier off, the temperature reads 25.0, the thermistor 250, and the
                // Peltier and fan 0.
                Assert.Equal(Ok, driver.USB2_ShutDownPeltiter(Id, '\0'));
                Assert.Equal(Ok, driver.USB2_getCurrentTemperature(Id, ref temperature));
                Assert.Equal(25.0, temperature);
                Assert.Equal(Ok, driver.USB2_GetStatusData(Id, ref mode, ref peltier, ref thermistor, ref fan, ref counter2));
                Assert.Equal(new ushort[] { 1, 0, 250, 0 }, new[] { mode, peltier, thermistor, fan });
                // The counter went up by exactly one between the two status reads.
                Assert.Equal(counter + 1, counter2);
            }
            finally
            {
                // Turns the Peltier back on and switches cooling off.
                driver.USB2_ShutDownPeltiter(Id, (char)1);
                driver.USB2_setCoolingStatus(Id, 0);
            }
        }

        [Fact]
        public void WriteAndReadEeprom()
        {
            char[] data = "ABCD".ToCharArray();
            char[] read = new char[4];
            Assert.Equal(Ok, driver.USB2_writeEeprom(Id, 16, ref data, 4));
            Assert.Equal(Ok, driver.USB2_readEeprom(Id, 16, ref read, 4));
            Assert.Equal(data, read);

            char[] user = "user".ToCharArray();
            Assert.Equal(Ok, driver.USB2_writeEepromUserArea(Id, 0, ref user, 4));
            // User-area offset 0 is EEPROM address 384.
            Assert.Equal(Ok, driver.USB2_readEeprom(Id, 384, ref read, 4));
            Assert.Equal(user, read);
            read = new char[4];
            Assert.Equal(Ok, driver.USB2_readEepromUserArea(Id, 0, ref read, 4));
            Assert.Equal(user, read);

            // The module holds 2048 bytes: it refuses what lies past them.
            Is(ERROR.DCMERR_EEPROM, driver.USB2_writeEeprom(Id, 2046, ref data, 4));
            Is(ERROR.DCMERR_EEPROM, driver.USB2_readEeprom(Id, 2046, ref read, 4));
        }

        [Fact]
        public void ReadDefectivePixels()
        {
            int[] pixels = new int[3];
            Assert.Equal(Ok, driver.USB2_GetDefectivePixel(Id, ref pixels));
            // Three entries are read, so the module reports pixels 17, 512 and 1000.
            Assert.Equal(new[] { 17, 512, 1000 }, pixels);
        }

        [Fact]
        public void GetParameterAndReserved()
        {
            // Both control transfers run, and the call keeps its own DCMERR_DRIVER.
            Is(ERROR.DCMERR_DRIVER, driver.USB2_GetParameter(Id));
            // A vendor IN request carries its length: the module sends that many bytes.
            byte[] status = new byte[2];
            // Result 0 is expected for a 2-byte status read at request 1.
            Assert.Equal(0, Device(driver, (int)Id).winusb.USB_ControlInRequest(IntPtr.Zero, 1, 0, 0, 2, ref status));
            // A null record is refused before anything is sent.
            Is(ERROR.DCMERR_NULLPOINTER, driver.USB2_reserved(null));
            Is(ERROR.DCMERR_SUCCESS, driver.USB2_reserved(new Usb2Struct.Reserved()));
        }

        [Fact]
        public void UnknownModuleIsRefused()
        {
            long value = 0;
            double time = 0;
            // Id 7 and -1 are not open modules, so setters and getters alike return
            // DCMERR_DEVICEID.
            Is(ERROR.DCMERR_DEVICEID, driver.USB2_setExposureTime(7, 1000));
            Is(ERROR.DCMERR_DEVICEID, driver.USB2_getExposureTime(7, ref time));
            Is(ERROR.DCMERR_DEVICEID, driver.USB2_setDataCount(7, 1));
            Is(ERROR.DCMERR_DEVICEID, driver.USB2_getGain(7, 0, ref value));
            Is(ERROR.DCMERR_DEVICEID, driver.USB2_setCoolingStatus(-1, 1));
        }
    }
}
