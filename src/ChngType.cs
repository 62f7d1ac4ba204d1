/*
 * Converts between integers or doubles and char arrays in which each char carries one byte value.
 * The plain methods read and write the most significant byte first, and the WithSwap methods take
 * the least significant byte first. Double conversion goes through DtoAC, which lays char fields
 * over the eight byte positions of a double so the bytes can be set or read one at a time. Every
 * method is static and keeps no state.
 */
using System;
using System.Runtime.InteropServices;

namespace CALMELIO
{
    /// <summary>
    /// Change type handle class
    /// </summary>
    internal class ChngType
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public ChngType()
        { 
        }
        /// <summary>
        /// Each char field is two bytes wide but the fields sit one byte apart, so neighbouring
        /// fields overlap: only the low byte of each field lines up with its own byte of l, and the
        /// high byte of b7 lies past the end of the double.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DtoAC
        {
            [FieldOffset(0)]
            public char b0;
            [FieldOffset(1)]
            public char b1;
            [FieldOffset(2)]
            public char b2;
            [FieldOffset(3)]
            public char b3;
            [FieldOffset(4)]
            public char b4;
            [FieldOffset(5)]
            public char b5;
            [FieldOffset(6)]
            public char b6;
            [FieldOffset(7)]
            public char b7;
            [FieldOffset(0)]
            public double l;
        }
        /// <summary>
        /// Char array  -> UInt32
        /// </summary>
        public static UInt64 AryCharToLong(Char[] chr)
        {
            // chr[0] is the most significant byte, so {0x12,0x34,0x56,0x78} gives 0x12345678; each
            // char is expected to hold 0..255, because nothing masks it and a larger value spills
            // into the next byte position.
            UInt64 val 
                = chr[0] * 0x1000000UL + chr[1] * 0x10000UL + chr[2] * 0x100UL + chr[3] ;
        return val;
        }

		/// <summary>
		/// Char array  -> UInt16
		/// </summary>
        public static UInt16 AryCharToShort(Char[] chr)
        {
        	// {0x12,0x34} gives 0x1234; the cast keeps only the low 16 bits.
        	UInt16 val 
                =(UInt16)( chr[0] * 0x100 + chr[1] );
		return val;

        }

		/// <summary>
		/// Char array  -> UInt16 array
		/// </summary>
        public static UInt16[] AryCharToAryShort(Char[] chr ,int ArySize)
        {
        	// Reads 2 * ArySize chars, so a shorter chr throws IndexOutOfRangeException.
        	UInt16[] val = new UInt16[ArySize];
            for (int n = 0; n < ArySize; n++)
            {
                val[n] = (UInt16)(chr[n * 2] * 0x100 + chr[n * 2 + 1]);
            }
		return val;
        }
        
		/// <summary>
		///  Char array  -> UInt16 array
		/// </summary>
        public static void AryCharToAryShort(Char[] chr, UInt16[] arysht, int ArySize)
        {
            // Same conversion as the overload above, but it fills the caller's array, which must
            // hold at least ArySize entries.
            for (int n = 0; n < ArySize; n++)
            {
                arysht[n] = (UInt16)(chr[n * 2] * 0x100 + chr[n * 2 + 1]);
            }
        }
        
       	/// <summary>
       	/// Char array  -> UInt32 array
       	/// </summary>
        public static Int64[] AryCharToAryLong(Char[] chr, int ArySize)
        {
        	Int64[] val = new Int64[ArySize];
            for (int n = 0; n < ArySize; n++)
            {
                // Four chars per element, most significant first: {0,0,1,0} gives 256.
                val[n] = chr[n * 4] * 0x1000000L + chr[n * 4 + 1] * 0x10000L + chr[n * 4 + 2] * 0x100L + chr[n * 4 + 3];
            }
        return val;
        }

		/// <summary>
		/// Char array  -> String
		/// </summary>
        public static string AryCharToString(Char[] chr, int length)
        {
            // Keeps every char, zeros included, and length must not exceed chr.Length.
            string val = new String(chr, 0, length);
        	return val;
        }
        public static string AryCharToStringNotNull(Char[] chr, int length)
        {
            string val = "";
            for(int n=0;n<length;++n)
            {
                // Drops every zero char wherever it sits, not only trailing ones: {'A',0,'B'}
                // gives "AB".
                if (chr[n] != 0)
                {
                    val += chr[n];
                }
            }
            return val;
        }

		/// <summary>
		/// Char array  -> Double
		/// </summary>
        public static double AryCharToDouble(Char[] chr)
        {
            // The order of writes matters: on a little-endian host each field write also sets the
            // byte above it, and the next write then overwrites that byte, so writing b0 through
            // b7 in turn leaves byte i of l equal to the low byte of chr[7-i], which makes chr[0]
            // the most significant byte.
            ChngType.DtoAC val = new ChngType.DtoAC();
            val.l = 0.0;
            val.b0 = chr[7];
            val.b1 = chr[6];
            val.b2 = chr[5];
            val.b3 = chr[4];
            val.b4 = chr[3];
            val.b5 = chr[2];
            val.b6 = chr[1];
            val.b7 = chr[0];
            return val.l;
        }

		/// <summary>
		/// UInt32 -> char array
		/// </summary>
        public static Char[] LongToAryChar(UInt64 lng)
        {
        	var val = new Char[4];
                // Only bits 0..31 survive the masks, so any higher bits of lng are dropped;
                // 0x12345678 gives {0x12,0x34,0x56,0x78}.
                val[0] = (Char)((lng / 0x1000000) & 0xff);
                val[1] = (Char)((lng / 0x10000) & 0xff);
                val[2] = (Char)((lng / 0x100) & 0xff);
                val[3] = (Char)((lng) & 0xff);
        	return val;
        }
        
		/// <summary>
		/// UInt16 -> char array 
		/// </summary>
        public static Char[] ShortToAryChar(UInt16 sht)
        {
        	var val = new Char[2];
                // 0x1234 gives {0x12,0x34}.
                val[0] = (Char)((sht / 0x100) & 0xff);
                val[1] = (Char)((sht) & 0xff);
        	return val;
        }

		/// <summary>
		/// UInt32 array -> char array
		/// </summary>
        public static Char[] AryLongToAryChar(UInt64[] lng, int ArySize)
        {
        	// Produces four chars per element, most significant first, the inverse of
        	// AryCharToAryLong.
        	Char[] val = new Char[ArySize * 4];
            for (int n = 0; n < ArySize; n++)
            {
            	val[n * 4 + 0] = (Char)((lng[n] / 0x1000000) & 0xff);
            	val[n * 4 + 1] = (Char)((lng[n] / 0x10000) & 0xff);
            	val[n * 4 + 2] = (Char)((lng[n] / 0x100) & 0xff);
            	val[n * 4 + 3] = (Char)((lng[n]) & 0xff);
            }
        	return val;
        }
        
		/// <summary>
		/// UInt16 array -> char array
		/// </summary>
        public static Char[] AryShortToAryChar(UInt16[] sht, int ArySize)
        {
        	// Produces two chars per element, high byte first.
        	Char[] val = new Char[ArySize * 2];
            for (int n = 0; n < ArySize; n++)
            {
            	val[n * 2 + 0] = (Char)((sht[n] / 0x100) & 0xff);
            	val[n * 2 + 1] = (Char)((sht[n]) & 0xff);
            }
            return val;
        }

		/// <summary>
		/// String -> char array
		/// </summary>
        public static Char[] StringToAryChar(string str, int length)
        {
        	// Copies the first length chars, so a string shorter than length throws
        	// IndexOutOfRangeException.
        	var val = new Char[length];
            for (int n = 0; n < length; n++)
            {
            	val[n] =  str[n];
            }
            return val;
        }

		/// <summary>
		/// Double -> char array
		/// </summary>
        public static Char[] DoubleToAryChar(double dbl)
        {
            Char[] val = new Char[8];
            ChngType.DtoAC ud = new ChngType.DtoAC();
            ud.b0 = ' ';
            ud.b1 = ' ';
            ud.b2 = ' ';
            ud.b3 = ' ';
            ud.b4 = ' ';
            ud.b5 = ' ';
            ud.b6 = ' ';
            ud.b7 = ' ';

            // Setting l overwrites bytes 0..7, and masking each field with 0xff keeps only the
            // byte at its own offset; the reversed indexes put the most significant byte in
            // val[0], which mirrors AryCharToDouble.
            ud.l = dbl;
            val[7] = (Char)(ud.b0 & 0xff);
            val[6] = (Char)(ud.b1 & 0xff);
            val[5] = (Char)(ud.b2 & 0xff);
            val[4] = (Char)(ud.b3 & 0xff);
            val[3] = (Char)(ud.b4 & 0xff);
            val[2] = (Char)(ud.b5 & 0xff);
            val[1] = (Char)(ud.b6 & 0xff);
            val[0] = (Char)(ud.b7 & 0xff);
            return val;
        }

		public static UInt16 AryCharToShortWithSwap(Char[] chr)
        {
        	// Low byte first: {0x34,0x12} gives 0x1234.
        	UInt16 val 
                =(UInt16)( chr[1] * 0x100 + chr[0] );
	        return val;

        }

		public static UInt64 AryCharToLongWithSwap(Char[] chr)
        {
        	// {0x78,0x56,0x34,0x12} gives 0x12345678.
        	UInt64 val 
                = chr[3] * 0x1000000UL + chr[2] * 0x10000UL + chr[1] * 0x100UL + chr[0];
        return val;
        }

		public static UInt16[] AryCharToAryShortWithSwap(Char[] chr, int ArySize)
        {
        	UInt16[] val = new UInt16[ArySize];
            for (int n = 0; n < ArySize; n++)
            {
                // Each pair is read low byte first, the reverse of AryCharToAryShort.
                val[n] = (UInt16)(chr[n * 2 + 1] * 0x100 + chr[n * 2]);
            }
    		return val;
        }

		public static UInt64[] AryCharToAryLongWithSwap(Char[] chr, int ArySize)
        {
        	UInt64[] val = new UInt64[ArySize];
            for (int n = 0; n < ArySize; n++)
            {
                // Each group of four chars is read least significant first.
                val[n] = chr[n * 4 + 3] * 0x1000000UL + chr[n * 4 + 2] * 0x10000UL + chr[n * 4 + 1] * 0x100UL + chr[n * 4];
            }
        return val;
        }
		
				/// <summary>
		/// UInt16 -> char array (swapped)
		/// </summary>
        public static Char[] ShortToAryCharWithSwap(UInt16 sht)
        {
        	var val = new Char[2];
                // The high byte goes to index 1, the opposite of ShortToAryChar.
                val[1] = (Char)(sht / 0x100);
                val[0] = (Char)(sht);
        	return val;
        }

    }
}
