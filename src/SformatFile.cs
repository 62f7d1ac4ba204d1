using System;					// for COT (String, File I/O,)
using System.IO;				// for File I/O

namespace CALMELIO
{
    /// <summary>
    /// A firmware image loaded from an S-record file into a char array used as a 0xff-filled ROM
    /// image, one byte per char.
    /// </summary>
    internal class SformatFile
    {

        /*   Constants */
        public const uint CHECK_SUM_VALUE = 0xFFFF;

        /*   Variables */
        private char[] m_pRomBuffer;
        /// <summary>
        /// Counts the data bytes taken from S1, S2 and S3 records, not the highest address written.
        /// </summary>
        private uint m_dwDataSize;					/* for Security from Inavlid data */

        /*Functions*/
        public uint GetDataSize() { return m_dwDataSize; }

        /******************************************************************
         * NAME :  GetFirmVersion
         * FUNCTION : Get Major/Minor Version from Virtual ROM
         * INPUT :	dwAddress : Major/Minor Version information 
         *			pMajor : Major Version
         *			pMinor : Minor Version
         * OUTPUT : Insert to pMajor/pMinor value from virtual ROM
         *          Return true : if Succeed, return false : unless
         *******************************************************************/
        public bool GetFirmVersion(uint dwAddress, ref long dwMajor, ref long dwMinor)
        {
            // No bounds check. If dwAddress + 1 is past the buffer, this throws. The method always
            // returns true when it doesn't throw.
            dwMajor = m_pRomBuffer[dwAddress];
            dwMinor = m_pRomBuffer[(dwAddress + 1)];

            return true;
        }

        /*********************************************************
         * NAME : CheckFileSum
         * FUNCTION : Check Sum of Receving Data
         * INPUT :  dwStart : Start Address when writing
         * dwEnd : End Address when writing
         * OUTPUT : Return true : if Succeed, return false : unless
        ************************************************************/
        public bool CheckFileSum(uint dwStart, uint dwEnd)
        {
            bool bRet = true;
            uint idx;
            ushort wSum = 0;
            ushort wBuffer = 0;

            try
            {
                // Adds big or little 16-bit words over [dwStart, dwEnd), stepping 2. The sum wraps
                // modulo 65536 and must equal 0xFFFF. If the range would read past the buffer, the
                // method returns false.
                for (idx = dwStart; idx < dwEnd; idx += 2)
                {
                    char[] szTemp = new char[2];

                    Array.Copy(m_pRomBuffer, idx, szTemp, 0, 2);
                    wBuffer = ChngType.AryCharToShort(szTemp);
                    wSum += wBuffer;
                }
            }
            catch (Exception)
            {
                // Reading past the buffer or having a null buffer ends up here.
                return false;
            }

            if (wSum != CHECK_SUM_VALUE)
            {
                bRet = false;
            }

            return bRet;
        }// ENDOF_CHECK_SFILE_SUM

        /************************************
         * NAME :   ReadSfile
         * FUNCTION : Read Sformat file and save virtual ROM
         * INPUT : 	pFileName : name of the S-format file
         *			dwBufferSize : Size of Virtual ROM
         * OUTPUT : Reutn true : ok, or false
         ***********************************/
        public bool ReadSfile(string pFileName, uint dwBufferSize)
        {
            uint k;
            StreamReader readfile = null;
            string wkstr;

            if (m_pRomBuffer != null)
            {
                m_pRomBuffer = null;
            }
            m_dwDataSize = 0;

            try
            {
                // Any previous image is dropped before allocating, so a failed load leaves the
                // image empty or partly filled.
                m_pRomBuffer = new char[dwBufferSize];
            }
            catch (System.OutOfMemoryException)
            {
                return false;
            }

            try
            {
                if (!File.Exists(pFileName))
                {
                    return false;
                }

                FileStream fs = new FileStream(pFileName, FileMode.Open, FileAccess.Read);
                readfile = new StreamReader(fs);

                if (m_pRomBuffer == null)
                {
                    return false;
                }

                for (k = 0; k < dwBufferSize; k++)
                {
                    // Bytes not covered by a record stay 0xff.
                    m_pRomBuffer[k] = (char)0xff;
                }

                if (readfile == null)
                {
                    return false;
                }

                wkstr = readfile.ReadLine();
                // Reading stops at the first empty line, so records after a blank line are
                // ignored.
                while ((wkstr != null) && (wkstr != string.Empty))
                {
                    ReadSfileLine(wkstr);
                    wkstr = readfile.ReadLine();
                }

                readfile.Close();
            }
            catch (Exception)
            {
                if (readfile != null)
                {
                    readfile.Close();
                }
                return false;
            }

            return true;
        }//ENDOF_READ_SFILE

        public SformatFile()
        {
        }// ENDOF_SFORMATFILE constructor

        ~SformatFile()
        {
            if (m_pRomBuffer != null)
            {
                m_pRomBuffer = null;
            }
        }// ENDOF_SFORMATFILE destructor

        /***********************************************************************
         * NAME ：ReadSfileLine
         * FUNCTION  ：Read Sformat File and Virtual ROM
         * INPUT ：pBuffer : one line read from the sformatfile
         * OUTPUT：
         ***********************************************************************/
        bool ReadSfileLine(string pBuffer)
        {
            bool returnVal = false;
            ushort nLen;
            ushort nLengthOfAdd;
            ushort pCnt;
            uint nAddress;
            ushort nData;
            int nIndex;
            string arrStr = "";

            try
            {
                // Lines that don't start with 'S' are ignored. Failed record parses are also
                // ignored, because ReadSfile does not check the return value.
                if (pBuffer[0] == 'S')
                {
                    arrStr += pBuffer[2];
                    arrStr += pBuffer[3];

                    //Convert str to ushort value
                    nLen = ushort.Parse(arrStr, System.Globalization.NumberStyles.AllowHexSpecifier);
                    arrStr = string.Empty;
                    arrStr += pBuffer[4];
                    arrStr += pBuffer[5];
                    arrStr += pBuffer[6];
                    arrStr += pBuffer[7];

                    switch (pBuffer[1])
                    {
                        /* 16 Bit address */
                        case '1':
                            nLengthOfAdd = 2;
                            nAddress = ushort.Parse(arrStr, System.Globalization.NumberStyles.AllowHexSpecifier);
                            break;
                        /* 24 Bit address */
                        case '2':
                            arrStr += pBuffer[8];
                            arrStr += pBuffer[9];
                            nLengthOfAdd = 3;
                            // 24-bit and 32-bit addresses are parsed as a uint, so records above 0xFFFF
                            // land at their own address.
                            nAddress = uint.Parse(arrStr, System.Globalization.NumberStyles.AllowHexSpecifier);
                            break;
                        /* 32 Bit address */
                        case '3':
                            arrStr += pBuffer[8];
                            arrStr += pBuffer[9];
                            arrStr += pBuffer[10];
                            arrStr += pBuffer[11];
                            nLengthOfAdd = 4;
                            nAddress = uint.Parse(arrStr, System.Globalization.NumberStyles.AllowHexSpecifier);
                            break;
                        /* securiry value for S0 or S5~S9 */
                        case '0':
                        case '4':
                        case '5':
                        case '7':
                        case '8':
                        case '9':
                            returnVal = true;
                            return true;
                        default:
                            return true;
                    }

                    // Byte count minus the address bytes and one checksum byte. Example: S1, count
                    // 0x13 → 19 - 3 = 16 data bytes.
                    nLen = (ushort)(nLen - (nLengthOfAdd + 1));		/* step address bytes + Checksum byte(1)) */
                    // Data starts after 'S', the type char, 2 count chars and the address hex. For
                    // S1: 4 + 4 = 8.
                    pCnt = (ushort)(nLengthOfAdd * 2 + 4);	/* step address bytes + record type(2bytes) + record length(2bytes) */


                    arrStr = "";
                    for (nIndex = 0; nIndex < nLen; nIndex++)
                    {
                        arrStr += pBuffer[pCnt + nIndex * 2];
                        arrStr += pBuffer[pCnt + nIndex * 2 + 1];
                        nData = ushort.Parse(arrStr, System.Globalization.NumberStyles.AllowHexSpecifier);
                        // The record checksum is not verified. Writing past dwBufferSize throws,
                        // so the whole line is rejected after earlier bytes were already stored.
                        m_pRomBuffer[nAddress + nIndex] = (char)nData;
                        arrStr = string.Empty;
                    }

                    m_dwDataSize += nLen;
                    returnVal = true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return returnVal;
        }// ENDOF_READ_SFILE_LINE

    }// ENDOF_SFORMATFILE
}
