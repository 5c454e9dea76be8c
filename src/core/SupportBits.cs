/*
 * Holds a set of capability flags in a BitArray, addressed by the index constants NWBC_Navigation
 * through NWBC_PUSH_CHANNEL_INTEGRATION. An instance is built either empty with five bits or by
 * parsing a hex string. Join combines two instances with a bitwise AND, and ToString writes the
 * bits back to hex in the same nibble order the parser reads.
 */
using com.sap.nw.nwbc.util.trace;
using System;

namespace com.sap.nw.nwbc.httpruntime.core
{
	public class SupportBits
	{
        //To add new bit stream here, don't forget to update the _MaxSupportBit variable
        public static int NWBC_Navigation = 0;
        public static int NWBC_OBN_Navigation = 1;
        public static int NWBC_TABBED_Browsing = 2; 

        public static int NWBC_NATIVE_SAPGUI_NAV = 3; // same as run_native
        public static int NWBC_PUSH_CHANNEL_INTEGRATION = 4;

        /// <summary>
        /// Size of the default array. Five bits cover indices 0 to 4, so this value must stay above
        /// the highest index constant.
        /// </summary>
        private const int _MaxSupportBit = 5;

        private System.Collections.BitArray _supportBits = null;
		
		public SupportBits()
		{
			_supportBits = new System.Collections.BitArray(_MaxSupportBit);
		}

        public SupportBits(string value)
        {
            SetupFromString(value);
        }

        public void Set(int bit, bool value)
        {
            // BitArray throws ArgumentOutOfRangeException for an index at or past its length, for
            // example index 8 or higher on a value parsed from two characters.
            _supportBits.Set(bit, value);
        }

        public void Set(int bit)
        {
            _supportBits.Set(bit, true);
        }

        public bool Get(int bitIndex)
        {
            return _supportBits.Get(bitIndex);
        }

        private void SetupFromString(string value)
        {
            if (value == null)
                throw new SupportBitsException("HttpRuntime: The SupportBits string is NULL");

            int valueLength = value.Length;
            // Two hex characters form one byte: the second character fills the lower four bits and
            // the first fills the upper four. For "1A", 'A' (1010) sets bits 1 and 3, and '1' sets
            // bit 4, giving an eight-bit array. An empty string yields zero bits, and lowercase
            // input is accepted after upper-casing.
            _supportBits = new System.Collections.BitArray(valueLength * 4);   // each character is 4 bits

            if ( valueLength > 0 )
            {
                value = value.ToUpperInvariant();
                if (valueLength % 2 == 0)
                {
                    for (int i = 0; i < valueLength; i += 2)
                    {
                        AddCharToBits(value[i + 1], i * 4);
                        AddCharToBits(value[i], (i + 1) * 4);
                    }
                }
                else
                    throw new SupportBitsException("HttpRuntime: The SupportBits string is incorrect. The SupportBits length must be even number.");
            }
        }

		private void AddCharToBits(char v, int index)
		{
			int c = 0;
			if (v >= 'A' && v <= 'F')
			{
				c = v - 'A' + 10;
			}
			else
            {
                if (v >= '0' && v <= '9')
				    c = v - '0';
				else
                    throw new SupportBitsException("Symbol '" + v + "' is not correct");
            }

            // Bit 0 of the nibble maps to index and bit 3 to index+3. Bits are only ever set here,
            // so the code relies on the new array starting all false.
            if ((c & 0x01) != 0)
                _supportBits.Set(index, true);

            if ((c & 0x02) != 0)
                _supportBits.Set(index+1, true);

            if ((c & 0x04) != 0)
                _supportBits.Set(index+2, true);

            if ((c & 0x08) != 0)
                _supportBits.Set(index+3, true);
		}

		/// <summary>
		/// This is a convenience method.
		/// A different way to call is: supportBits.Join(joinBits)
		/// Method joins this instance of SupportBits with the value passed in
		/// </summary>
		/// <param name="supportBits">instance of supportbits</param>
		/// <param name="joinBits">new supportBits</param>
		/// <returns>new instance of SupportBits</returns>
		public static SupportBits Join(SupportBits supportBits, SupportBits joinBits)
		{
			return supportBits.Join(joinBits);
		}

		public void And(SupportBits sb)
		{
            // Modifies this instance in place. BitArray.And throws ArgumentException when the two
            // lengths differ, for example a parsed eight-bit value against a default five-bit one.
            _supportBits.And(sb._supportBits);

        }

        public SupportBits Join(SupportBits joinBits)
        {
            SupportBits joined = new SupportBits();

            // Cloning leaves this instance unchanged, and the result holds only the bits set in
            // both.
            joined._supportBits = (System.Collections.BitArray) _supportBits.Clone();
            joined.And(joinBits);

            return joined;
        }

        public override string ToString()
        {
            int length = _supportBits.Length;
            if( length > 0 )
            {
                // Each byte becomes two characters, upper nibble first, mirroring the parser. Bits
                // past the length count as zero, so a default five-bit value with bits 0 and 2 set
                // prints "05".
                int cnt = (length + 7) / 8;
                System.Text.StringBuilder sb = new System.Text.StringBuilder(cnt * 2);
                for (int i = 0; i < cnt; i++)
                {
                    int res = 0;
                    for (int j = 7; j >= 4; j--)
                    {
                        int index = i * 8 + j;
                        if (index < length && _supportBits.Get(index))
                            res += 1 << (j - 4);
                    }
                    sb.Append((char)(res >= 10 ? 'A' + res - 10 : '0' + res));

                    res = 0;
                    for (int j = 3; j >= 0; j--)
                    {
                        int index = i * 8 + j;
                        if (index < length && _supportBits.Get(index))
                            res += 1 << j;
                    }
                    sb.Append((char)(res >= 10 ? 'A' + res - 10 : '0' + res));
                }
                return sb.ToString();
            }
            else
            {
                return "";
            }
        }
    }

	public class SupportBitsException : Exception
	{
		public SupportBitsException(string description)
		{
			// The description is only written to the error log; it is not passed to the base
			// Exception as its message.
			Log.Error("\r\n" + description + "\r\n");
		}
	}
	
}
