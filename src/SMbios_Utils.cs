/*
 * Reads the raw SMBIOS firmware table through GetSystemFirmwareTable and walks its structures to
 * pull out vendor values. Each public method follows the same sequence. It calls once with a null
 * buffer to learn the size, allocates unmanaged memory and calls again to fill it. It then skips
 * the RawSMBIOSData header and steps from structure to structure by adding the formatted-area
 * length and skipping the string set up to its double-zero terminator. getPlatformID searches type
 * 11 OEM strings, isExcaliburCapableBIOS scans the token list of type 218 structures, and
 * GetManufacturingDate copies two strings from type 208; each return after allocation frees the
 * buffer.
 */
using System;
using System.Linq;
using System.Text;
using NativeWrapper;
using System.Runtime.InteropServices;

namespace utilities
{
    public static class SMbios_utils
    {
        /// <summary>
        /// SMBIOS structure type 11 is the OEM Strings structure, whose formatted area carries a
        /// string count and whose strings hold free-form vendor text.
        /// </summary>
        private const byte SMBIOS_O_STR = 11;
        /// <summary>
        /// Structure type searched by isExcaliburCapableBIOS; SMBIOS reserves types from 128 up for
        /// OEM-specific layouts, so its fields come from the WinAPI structs rather than the
        /// standard.
        /// </summary>
        private const byte SMBIOS_TORRITIX_TYPE = 218;
        /// <summary>
        /// Structure type whose first two strings GetManufacturingDate copies.
        /// </summary>
        private const byte MANUFACTURING_TYPE = 208;
        /// <summary>
        /// TokenID value that ends the token list inside a type 218 structure.
        /// </summary>
        private const ushort END_TOKENS = 0xFFFF;
        /// <summary>
        /// TokenID whose presence makes isExcaliburCapableBIOS return true.
        /// </summary>
        private const ushort BIOS_SA900_TOKEN = 0x800F;

        /// <summary>
        /// Returns string number stringIndex (1-based, as SMBIOS numbers strings) of a set starting
        /// at startPtr by reading each zero-terminated ANSI string in turn. With bytes "ab\0cd\0"
        /// and index 2, the first pass reads "ab" and advances 3 bytes, and the second reads "cd".
        /// An index of 0 or less skips the loop and returns the empty string. The walk does not
        /// look for the set's double-zero end, so callers pass an index no larger than the string
        /// count.
        /// </summary>
        public static string getBIOSTableString(IntPtr startPtr, int stringIndex)
        {
            string s = string.Empty;
            for (int i = 1; i <= stringIndex; i++)
            {
                s = Marshal.PtrToStringAnsi(startPtr);
                // Adding one steps over the zero terminator to the first byte of the next string.
                startPtr = startPtr + s.Length + 1;
            }
            return s;
        }

        // get Platform Id from SMBios type 11
        // A 0F 00 E8 9F 00 00 01 02 48 43 3A 40 40 40 53 59 53 44 49 4D 00 00 
        // 31 5B 35 42 31 5D 40 40 40 00
        // "1[5B1]@@@"
        public static string getPlatformID()
        {
            // Returns the bracketed text of the first OEM string that starts with "1" and matches
            // the pattern, or the empty string when the table can't be read or nothing matches;
            // failures are logged, not thrown.
            WinAPI.RawSMBIOSData rawSmbiosData = new WinAPI.RawSMBIOSData();
            WinAPI.SMBIOSHEADER smbiosHeader = new WinAPI.SMBIOSHEADER();
            WinAPI.OEMString oemString = new WinAPI.OEMString();
            WinAPI.Provider provider = WinAPI.Provider.RSMB;
            int sz;
            try
            {
                // The zero-length call with a null buffer only asks for the required size; the two
                // catches turn a missing library or entry point into an empty result.
                sz = WinAPI.GetSystemFirmwareTable(provider, 0, IntPtr.Zero, 0);
            }
            catch (DllNotFoundException)
            {
                LogWrapper.Logger.Error("getPlatformID Dll not found");
                return string.Empty;
            }
            catch (EntryPointNotFoundException)
            {
                LogWrapper.Logger.Error("getPlatformID EntryPoint not found");
                return string.Empty;
            }

            if (sz <= 0)
            {
                LogWrapper.Logger.Error("getPlatformID GetSystemFirmwareTable return illegal size:" + sz);
                return string.Empty;
            }
            IntPtr Ptr = Marshal.AllocHGlobal(sz);
            WinAPI.GetSystemFirmwareTable(provider, 0, Ptr, sz);
            // Any nonzero last Win32 error after the fill call counts as failure, so the buffer is
            // released before returning.
            if (Marshal.GetLastWin32Error() != 0)
            {
                LogWrapper.Logger.Error(String.Format("getPlatformID GetSystemFirmwareTable failed Get Last Win32 Error {0}", Marshal.GetLastWin32Error()));
                Marshal.FreeHGlobal(Ptr);
                return string.Empty;
            }

            // The 8-byte RawSMBIOSData header supplies the table length; structures start right
            // after it, and lastOffSet marks the first byte past them.
            rawSmbiosData = (WinAPI.RawSMBIOSData)Marshal.PtrToStructure(Ptr, typeof(WinAPI.RawSMBIOSData));
            IntPtr startOffSet = new IntPtr(Ptr.ToInt64() + 0x8);
            IntPtr lastOffSet = new IntPtr(startOffSet.ToInt64() + rawSmbiosData.Length);
            // Stops once a full SMBIOSHEADER no longer fits before lastOffSet, so a trailing
            // fragment is never read as a header.
            while (isValidDataSpace(startOffSet, typeof(WinAPI.SMBIOSHEADER), lastOffSet) == true)
            {
                smbiosHeader = (WinAPI.SMBIOSHEADER)Marshal.PtrToStructure(startOffSet, typeof(WinAPI.SMBIOSHEADER));
                if (smbiosHeader.Type == SMBIOS_O_STR)  // SMBIOS_O_STR
                {

                    // Length is the formatted-area size, so adding it to the structure start lands
                    // on the first string; Count is the number of strings in the set.
                    oemString = (WinAPI.OEMString)Marshal.PtrToStructure(startOffSet, typeof(WinAPI.OEMString));
                    IntPtr oemStringPtr = startOffSet + oemString.Length;
                    string stringData = string.Empty;
                    for (int i = 1; i <= oemString.Count; i++)
                    {
                        // Each call rescans from the start of the set and returns string i.
                        stringData = getBIOSTableString(oemStringPtr, i);
                        if (stringData.StartsWith("1"))
                        {
                            // The greedy group takes everything between the first "1[" and the
                            // last "]": "1[AB]" yields "AB". A string that starts with "1" but
                            // lacks brackets falls through to the next string.
                            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"1\[(.*)\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            System.Text.RegularExpressions.Match m = regex.Match(stringData);
                            if (m.Success)
                            {
                                string platformId = m.Groups[1].ToString();
                                // PtrToStringAnsi already produced a managed copy, so the
                                // unmanaged buffer can be freed before returning it.
                                Marshal.FreeHGlobal(Ptr);
                                return platformId;
                            }
                        }
                    }
                }
                // Skips the string set: from the end of the formatted area, step one byte at a
                // time until the current and next bytes are both zero, then move 2 more to the
                // next header. For strings "A\0\0" the loop stops on the byte after "A" and lands
                // 2 bytes later; a structure with no strings starts on the double zero and just
                // skips it.
                IntPtr offSet = startOffSet + smbiosHeader.Length;

                while ((Marshal.ReadByte(offSet) | Marshal.ReadByte(offSet + 1)) != 0)
                {
                    offSet = offSet + 1;
                }
                // skip to open-address
                offSet = offSet + 2;
                startOffSet = offSet;

            }// end of parsing all data 

            // Reached only when every structure was scanned without a match.
            Marshal.FreeHGlobal(Ptr);
            return string.Empty;
        }
        /// <summary>
        /// act asal32 program, due to some devices(such as Ramboard - XPS 13Q2C)
        /// somehow would expose 64bit/32bit Torritix_RMBIOS
        /// </summary>
        public static bool isExcaliburCapableBIOS(WinAPI.Provider provider, int table)
        {
            // Searches the firmware table named by provider and table for a type 218 structure
            // whose token list holds BIOS_SA900_TOKEN. It returns false on any load, size, read or
            // bounds failure. Unlike the other methods, it logs offsets relative to the buffer
            // start whenever a calling-interface block, token entry or string byte would lie past
            // lastOffSet.
            WinAPI.RawSMBIOSData rawSmbiosData = new WinAPI.RawSMBIOSData();
            WinAPI.SMBIOSHEADER smbiosHeader = new WinAPI.SMBIOSHEADER();
            WinAPI.TokenEntry tokenEntry = new WinAPI.TokenEntry();
            int sz;
            try
            {
                sz = WinAPI.GetSystemFirmwareTable(provider,table, IntPtr.Zero, 0);
            }
            catch (DllNotFoundException)
            {
                LogWrapper.Logger.Error("isExcaliburCapableBIOS Dll not found");
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                LogWrapper.Logger.Error("isExcaliburCapableBIOS EntryPoint not found");
                return false;
            }

            if (sz <= 0)
            {
                LogWrapper.Logger.Error("isExcaliburCapableBIOS GetSystemFirmwareTable return illegal size:" + sz);
                return false;
            }
            IntPtr Ptr = Marshal.AllocHGlobal(sz);
            WinAPI.GetSystemFirmwareTable(provider, table, Ptr, sz);
            if (Marshal.GetLastWin32Error() != 0)
            {
                LogWrapper.Logger.Error(String.Format("isExcaliburCapableBIOS GetSystemFirmwareTable failed. Last Win32 Error {0}",Marshal.GetLastWin32Error()));
                Marshal.FreeHGlobal(Ptr);
                return false;
            }

            rawSmbiosData = (WinAPI.RawSMBIOSData)Marshal.PtrToStructure(Ptr, typeof(WinAPI.RawSMBIOSData));
            // The header size comes from Marshal.SizeOf here instead of a literal, so the start
            // follows the RawSMBIOSData declaration.
            IntPtr startOffSet = new IntPtr(Ptr.ToInt64() + Marshal.SizeOf(typeof(WinAPI.RawSMBIOSData)));
            IntPtr lastOffSet = new IntPtr(startOffSet.ToInt64() + rawSmbiosData.Length);
            while (isValidDataSpace(startOffSet, typeof(WinAPI.SMBIOSHEADER), lastOffSet) == true)
            {

                smbiosHeader = (WinAPI.SMBIOSHEADER)Marshal.PtrToStructure(startOffSet, typeof(WinAPI.SMBIOSHEADER));

                // find matched SMBios type 218
                if (smbiosHeader.Type == SMBIOS_TORRITIX_TYPE)
                {
                    // A type 218 structure too short for the calling interface ends the whole
                    // scan, not just this structure, and the method returns false.
                    if (!isValidDataSpace(startOffSet, typeof(WinAPI.TORRITIXCallingInterface), lastOffSet))
                    {
                        LogWrapper.Logger.Error("isExcaliburCapableBIOS tried to access illegal address TORRITIXCallingInterface! "
                            + "offset:" + (startOffSet.ToInt64() - Ptr.ToInt64())
                            + ", lastoffset:" + (lastOffSet.ToInt64() - Ptr.ToInt64())
                            + ", SMbiosHeader.Type:" + smbiosHeader.Type
                            + ", WholeStarter:" + Ptr.ToInt64());
                        break;
                    }
                    WinAPI.TORRITIXCallingInterface torritixCalBuf = (WinAPI.TORRITIXCallingInterface)Marshal.PtrToStructure(startOffSet, typeof(WinAPI.TORRITIXCallingInterface));
                    // Token entries follow directly after the calling-interface block.
                    IntPtr tokenEntry_offset = startOffSet + Marshal.SizeOf(typeof(WinAPI.TORRITIXCallingInterface));
                    tokenEntry = (WinAPI.TokenEntry)Marshal.PtrToStructure(tokenEntry_offset, typeof(WinAPI.TokenEntry));
                    // find Excalibur token 0x800F
                    if (!isValidDataSpace(tokenEntry_offset, typeof(WinAPI.TokenEntry), lastOffSet))
                    {
                        LogWrapper.Logger.Error("isExcaliburCapableBIOS tried to access illegal address TokenEntry1 ! "
                            + "tokenEntry_offset:" + (tokenEntry_offset.ToInt64()-Ptr.ToInt64())
                            + ", lastoffset:" + (lastOffSet.ToInt64() - Ptr.ToInt64())
                            + ", tokenEntry.TokenID:" + tokenEntry.TokenID
                            + ", WholeStarter:" + Ptr.ToInt64());
                        break;
                    }

                    // Walks entries until the end marker, bounds-checking each one before testing
                    // it; a failed check leaves only this token loop, so scanning resumes with the
                    // next structure.
                    while (tokenEntry.TokenID != END_TOKENS)
                    {
                        if (!isValidDataSpace(tokenEntry_offset, typeof(WinAPI.TokenEntry), lastOffSet))
                        {
                            LogWrapper.Logger.Error("isExcaliburCapableBIOS tried to access illegal address TokenEntry2 ! "
                                + "tokenEntry_offset:" + (tokenEntry_offset.ToInt64() - Ptr.ToInt64())
                                + ", lastoffset:" + (lastOffSet.ToInt64() - Ptr.ToInt64())
                                + ", tokenEntry.TokenID:" + tokenEntry.TokenID
                                + ", WholeStarter:" + Ptr.ToInt64());
                            break;
                        }
                        if (tokenEntry.TokenID == BIOS_SA900_TOKEN)
                        {
                            // found Excalibur capable - return true
                            Marshal.FreeHGlobal(Ptr);
                            return true;
                        }
                        // Entries are 6 bytes apart: with entries at 0, 6 and 12 and an end marker
                        // at 18, the loop tests three IDs before stopping.
                        tokenEntry_offset = tokenEntry_offset + 6; // skip Cat,Select and Token 2+2+2 bytes
                        tokenEntry = (WinAPI.TokenEntry)Marshal.PtrToStructure(tokenEntry_offset, typeof(WinAPI.TokenEntry));   //extract Token ID
                    } // end of parsing tokens

                }
                // Same string-set skip as in getPlatformID, with a bounds check on every step
                // after the first pair of bytes.
                IntPtr offSet = startOffSet + smbiosHeader.Length;


                    byte byte1 = Marshal.ReadByte(offSet);
                    byte byte2 = Marshal.ReadByte(offSet + 1);
                    // A zero followed by a nonzero byte right after the formatted area is only
                    // logged; the loop below still walks on to the next double zero.
                    if ((byte1 == 0) && (byte2 != 0))
                    {
                        LogWrapper.Logger.Fatal("isExcaliburCapableBIOS start offset 1st byte is 0 but 2nd isn't 0! start offset: " 
                            + (offSet.ToInt64() - Ptr.ToInt64()) 
                            + ", byte2: " + byte2
                            + ", WholeStarter:" + Ptr.ToInt64());
                    }
                    while ((byte1 | byte2) != 0)
                    {
                        offSet = offSet + 1;
                        // Stops when the next two-byte read would reach past lastOffSet; offSet
                        // then moves 2 further beyond the data, so the outer isValidDataSpace
                        // check ends the scan.
                        if (offSet.ToInt64() + 1 > lastOffSet.ToInt64())
                        {
                            LogWrapper.Logger.Fatal("isExcaliburCapableBIOS tried to access illegal address when skip double 0 in loop! "
                                + "string_offset:" + (offSet.ToInt64() - Ptr.ToInt64())
                                + ", lastoffset:" + (lastOffSet.ToInt64()-Ptr.ToInt64())
                                + ", byte1:" + byte1
                                + ", byte2:" + byte2
                                + ", WholeStarter:" + Ptr.ToInt64());
                            break;
                        }
                        byte1 = Marshal.ReadByte(offSet);
                        byte2 = Marshal.ReadByte(offSet + 1);
                    }


                    // skip to open-address
                    offSet = offSet + 2;
                startOffSet = offSet;

            }// end of parsing all data

            // Reached after a full scan without the token, or after a bounds failure on a calling
            // interface or first token entry.
            Marshal.FreeHGlobal(Ptr);
            return false;
        }
        /// <summary>
        /// get manufacturing and first poweron date from string
        /// </summary>
        public static void GetManufacturingDate(out string manufacture_date, out string first_poweron_date)
        {
            // Copies the first two strings of the first type 208 structure into the out
            // parameters, at most 8 characters each; both stay empty when the table can't be read
            // or no such structure exists.
            WinAPI.RawSMBIOSData rawSmbiosData = new WinAPI.RawSMBIOSData();

            WinAPI.SMBIOSHEADER smbiosHeader = new WinAPI.SMBIOSHEADER();

            WinAPI.Provider provider = WinAPI.Provider.RSMB;

            manufacture_date = String.Empty;
            first_poweron_date = String.Empty;
            int sz;
            // A non-positive size returns silently, and missing-library exceptions are not caught
            // in this method.
            if ((sz = WinAPI.GetSystemFirmwareTable(provider, 0, IntPtr.Zero, 0)) <= 0)
            {
                return;
            }

            IntPtr Ptr = Marshal.AllocHGlobal(sz);
            WinAPI.GetSystemFirmwareTable(provider, 0, Ptr, sz);
            if (Marshal.GetLastWin32Error() != 0)
            {
                LogWrapper.Logger.Error(String.Format("GetManufacturingDate GetSystemFirmwareTable failed {0}", Marshal.GetLastWin32Error()));
                Marshal.FreeHGlobal(Ptr);
                return;
            }

            rawSmbiosData = (WinAPI.RawSMBIOSData)Marshal.PtrToStructure(Ptr, typeof(WinAPI.RawSMBIOSData));
            // Uses the fixed 8-byte header offset, as getPlatformID does.
            IntPtr startOffSet = new IntPtr(Ptr.ToInt64() + 0x8);
            IntPtr lastOffSet = new IntPtr(startOffSet.ToInt64() + rawSmbiosData.Length);
            while (startOffSet.ToInt64() < lastOffSet.ToInt64())
            {
                byte[] buf = new byte[1];
                smbiosHeader = (WinAPI.SMBIOSHEADER)Marshal.PtrToStructure(startOffSet, typeof(WinAPI.SMBIOSHEADER));
                if (smbiosHeader.Type == MANUFACTURING_TYPE)
                {
                    // point to first string 
                    startOffSet = startOffSet + 16;
                    // Copies one byte at a time and decodes it alone as UTF-8, so each byte below
                    // 0x80 becomes one character; reading stops at the zero terminator or after 8
                    // characters.
                    while (manufacture_date.Length < 8)
                    {
                        Marshal.Copy(startOffSet, buf, 0, 1);
                        if (buf[0] == 0)
                        {
                            break;
                        }
                        manufacture_date = manufacture_date + Encoding.UTF8.GetString(buf, 0, 1);
                        startOffSet = startOffSet + 1;
                    }
                    // Steps over the zero that ended the first string to reach the second.
                    startOffSet = startOffSet + 1;
                    while (first_poweron_date.Length < 8)
                    {
                        Marshal.Copy(startOffSet, buf, 0, 1);
                        if (buf[0] == 0)
                        {
                            break;
                        }
                        first_poweron_date = first_poweron_date + Encoding.UTF8.GetString(buf, 0, 1);
                        startOffSet = startOffSet + 1;
                    }
                    startOffSet = startOffSet + 1;
                    // Only the first type 208 structure is read.
                    break;
                }
                IntPtr offSet = startOffSet + smbiosHeader.Length;

                // Skips the string set to its double zero, as in getPlatformID.
                while ((Marshal.ReadByte(offSet) | Marshal.ReadByte(offSet + 1)) != 0)
                {
                    offSet = offSet + 1;
                }
                // skip to open-address
                offSet = offSet + 2;
                startOffSet = offSet;

            }// end of parsing all data

            Marshal.FreeHGlobal(Ptr);
        }

        /// <summary>
        /// does valid data exist?
        /// </summary>
        private static bool isValidDataSpace(IntPtr startOffset, Type targetType, IntPtr lastOffset)
        {
            // True when a whole targetType, sized by Marshal.SizeOf, fits between startOffset and
            // lastOffset: a 4-byte struct at 100 fits when lastOffset is 104 but not when it is
            // 103.
            if (startOffset.ToInt64() + Marshal.SizeOf(targetType) <= lastOffset.ToInt64())
            {
                return true;
            }
            return false;
        }

    }
}
