/*
 * Stores frames of image data in one flat char array split into slots, with a header area and a
 * timestamp table alongside it. AlocBuffer must run first, since it sizes all three arrays and
 * sets the slot count that every other method checks. SetData byte-swaps the incoming data and
 * writes it into a slot. GetData and GetHeader copy frame consecutive slots starting at
 * dwBufferNo, wrapping to slot 0 after the last, so the slots behave as a ring. A single Mutex
 * guards every access to the arrays.
 */
using System;
using System.Threading;

namespace CALMELIO
{
	/// <summary>
	/// Image buffer class
	/// </summary>
	internal class ImageBuffer
	{
        #region Const definition
        // Data size
        public const Int64 DATA_SIZE = 2;

        // Image header block size
        public const Int64 HEADER_SIZE = 0x100;

        // Image header information size
        public const Int64 HEADER_INFOSIZE = 2;

        // image buffer size
		public Int64 DEFAULT_IMAGE_DATA_SIZE = (2752512);
        #endregion

        #region Member variable
        // Buffer Count
        public UInt32 m_nBufferCount;

        // Image data size
        public UInt32 m_nImageDataSize;

        // Pointer of Image data
        private Char[] m_pwImageData;

        // Pointer of Header data
        private Char[] m_pwHeadData;

        // Pointer of Time data
        private UInt64[] m_plTimeData;

        /// <summary>
        /// Every method that touches the arrays waits on this and releases it on both the normal
        /// and the exception path.
        /// </summary>
        private Mutex m_mutex;

		private Usb2Struct.HeaderInfo m_Info;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public ImageBuffer()
        {
            try
            {
                m_mutex = new Mutex();
                m_Info = new Usb2Struct.HeaderInfo();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// swap function
        /// </summary>        
        public void Swap(Char[] data)
        {
            // Swaps each pair and keeps only the low byte of each char: {0x12,0x34,0x56} becomes
            // {0x34,0x12,0x56}, and an odd trailing char is left in place.
            for (int i = 0; i < data.Length; i += 2)
            {
                if (data.Length - i == 1)
                {
                    return;
                }

            	Char temp = (Char)(data[i] & 0xff);
                data[i] = (Char)(data[i + 1] & 0xff);
                data[i+1] = (Char)(temp & 0xff);
            }
        }

        /// <summary>
        /// Clear data 
        /// </summary>        
        public void ClearData(UInt32 dwBufferNo, UInt32 no, UInt32 dwDataLen)
        {
            // An out-of-range slot is ignored without any error.
            if (m_nBufferCount <= dwBufferNo)
            {
                return ;
            }
            try
            {
                m_mutex.WaitOne();
                // Offset example: slot 1, m_nImageDataSize 1000, no 2, dwDataLen 100 gives (1000 +
                // 200) * 2 = 2400, and 200 chars are cleared.
                Array.Clear(m_pwImageData,
                    (int)((dwBufferNo * m_nImageDataSize + no * dwDataLen) * DATA_SIZE), (int)(dwDataLen * DATA_SIZE));
                m_mutex.ReleaseMutex();
            }
            catch (Exception)
            {
                m_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Release Image buffer
        /// </summary>
        public bool ReleaseBuffer()
        {
            // DeleteBuffer only zeroes the slot count, so after this every slot check rejects all
            // slots.
            bool bret1 = false;

            try
            {
                bret1 = DeleteBuffer();
            }
            catch (Exception)
            {
                bret1 = false;
            }

            return bret1;
        }

        /// <summary>
        /// Create Image buffer
        /// </summary>        
        public bool AlocBuffer(UInt32 n, Int64 lTransmit)
        {
            bool ret = false;

            // A zero count is rejected before the current buffer is touched.
            if (n == 0)
            {
                return false;
            }

            // Delite old buffer
            if (!DeleteBuffer())
            {
                return false;
            }

            // Image data buffer
            try
            {
                // Image buffer
                if (m_nImageDataSize > 0)
                {
                    // With n = 4 and m_nImageDataSize = 1000 this allocates 8000 image chars, plus
                    // n * HeaderInfo.GetSize() * 2 header chars and n * lTransmit timestamps.
                    m_pwImageData = new Char[(n * m_nImageDataSize * DATA_SIZE)];
                    m_pwHeadData = new Char[n * Usb2Struct.HeaderInfo.GetSize() * HEADER_INFOSIZE];
                    m_plTimeData = new UInt64[n * (UInt64)lTransmit];
                }
                else
                {
                    // When no image size has been set, the default slot size is used instead.
                    m_pwImageData = new Char[(n * DEFAULT_IMAGE_DATA_SIZE * DATA_SIZE)];
                    m_pwHeadData = new Char[n * Usb2Struct.HeaderInfo.GetSize() * HEADER_INFOSIZE];
                    m_plTimeData = new UInt64[n * (UInt64)lTransmit];
                }
            }
            catch (OutOfMemoryException)
            {
                // The slot count stays 0 from DeleteBuffer, so a failed allocation leaves every
                // slot rejected.
                return ret;
            }
            // The count is set only after all three arrays have been allocated.
            m_nBufferCount = n;
            ret = true;

            return ret;
        }

        /// <summary>
        /// Read Image data
        /// </summary>
        public bool GetData(uint dwBufferNo, uint no, Char[] pwBuffer, UInt32 dwDataLen, UInt64[] pTime,Int64 frame)
        {
            bool ret = false;
            UInt32 nTransmit;
            uint to = 0;
            uint from = 0;
            // frame may not exceed the slot count, so one call reads each slot at most once.
            if ((m_nBufferCount <= dwBufferNo) || (m_nBufferCount < (UInt32)frame))
            {
                return false;
            }

            try
            {
                m_mutex.WaitOne();
                from = dwBufferNo;
                // With 4 slots, dwBufferNo 3 and frame 2, slots 3 and then 0 are read, landing in
                // pwBuffer at offsets 0 and dwDataLen * 2.
                for (to = 0; to < frame; ++to)
                {
                    Array.Copy(m_pwImageData, (Int32)(from * dwDataLen * DATA_SIZE), pwBuffer, (Int32)(to * dwDataLen * DATA_SIZE), (Int32)((dwDataLen) * DATA_SIZE));
                    for (nTransmit = 0; nTransmit < no; ++nTransmit)
                    {
                        // The timestamp source index is slot * no + nTransmit.
                        pTime[nTransmit] = m_plTimeData[from * no + nTransmit];
                    }
                    ++from;
                    if(from == m_nBufferCount)
                    {
                        from = 0;
                    }
                }
                m_mutex.ReleaseMutex();
            }
            catch (Exception)
            {
                m_mutex.ReleaseMutex();
                // On failure pwBuffer may already be partly filled.
                return false;
            }
            ret = true;

            return ret;
        }

        /// <summary>
        /// Set Image data 
        /// </summary>
        public bool SetData(UInt32 dwBufferNo, UInt32 no, Char[] pwBuffer, UInt32 dwDataLen, UInt64 lTime)
        {
            bool ret = false;
            if (m_nBufferCount <= dwBufferNo)
            {
                return false;
            }
            try
            {
                m_mutex.WaitOne();
                // The swap works in place, so the caller's pwBuffer comes back byte-swapped and
                // masked to low bytes.
                Swap(pwBuffer);
                Array.Copy(pwBuffer, 0, m_pwImageData, (Int32)((dwBufferNo * m_nImageDataSize + no * dwDataLen) * DATA_SIZE), (Int32)((dwDataLen) * DATA_SIZE));
                // The timestamp index is slot * (m_nImageDataSize / dwDataLen) + no; with 1000 /
                // 100 = 10 entries per slot, slot 1 and no 2 give index 12. A dwDataLen of 0
                // throws here and the call returns false.
                m_plTimeData[dwBufferNo * (UInt64)(m_nImageDataSize / dwDataLen) + no] = lTime;
                m_mutex.ReleaseMutex();
            }
            catch (Exception)
            {
                m_mutex.ReleaseMutex();
                return false;
            }
            ret = true;

            return ret;
        }

        /// <summary>
        /// Read Header information
        /// </summary>
        public bool GetHeader(uint dwBufferNo, Char[] pwBuffer, UInt32 dwDataLen,Int64 frame)
        {
            bool ret = false;
            uint to = 0;
            uint from = 0;
            if ((m_nBufferCount <= dwBufferNo) || (m_nBufferCount < (UInt32)frame))
            {
                return false;
            }

            try
            {
                m_mutex.WaitOne();
                from = dwBufferNo;
                // This uses the same ring walk as GetData; header slots start at multiples of
                // HeaderInfo.GetSize(), and dwDataLen chars are copied for each frame.
                for (to = 0; to < frame; ++to)
                {
                    Array.Copy(m_pwHeadData, (Int32)(from * Usb2Struct.HeaderInfo.GetSize()), pwBuffer, (Int32)(to * Usb2Struct.HeaderInfo.GetSize()), (Int32)dwDataLen);
                    ++from;
                    if (from == m_nBufferCount)
                    {
                        from = 0;
                    }
                }
                m_mutex.ReleaseMutex();
            }
            catch (Exception)
            {
                m_mutex.ReleaseMutex();
                return false;
            }            
            ret = true;

            return ret;
        }
        
        /// <summary>
        /// Set Header information
        /// </summary>
        public bool SetHeader(UInt32 dwBufferNo, Char[] pwBuffer, UInt32 dwDataLen)
        {
            bool ret = false;
            if (m_nBufferCount <= dwBufferNo)
            {
                return false;
            }

            try
            {
               m_mutex.WaitOne();
               // Header data is copied as is, without the swap SetData applies.
               Array.Copy(pwBuffer, 0, m_pwHeadData, (Int32)(dwBufferNo * Usb2Struct.HeaderInfo.GetSize()), (Int32)dwDataLen);
               m_mutex.ReleaseMutex();
            }
            catch (Exception)
            {
                m_mutex.ReleaseMutex();
                return false;
            }            
            ret = true;

            return ret;
        }

        /// <summary>
        /// The image buffer of the deleting 
        /// </summary>
        private bool DeleteBuffer()
        {
            // The arrays stay allocated; only the count is reset, and AlocBuffer replaces them.
            m_nBufferCount = 0;

            return true;
        }
    }
}
