/*
 * Static byte tables and the broadcast MAC address shared by the packet code. StripResponse checks
 * the first byte of a response against ValidWraps. TibboBroadcast falls back to BroadcastMAC when
 * no target is given. Each property returns the stored array or object itself, not a copy, so a
 * caller that writes into one changes it for every other user.
 */
using System.Net.NetworkInformation;

namespace HardwareUtility
{
    class CommonConstants
    {
        /// <summary>
        /// Parsed once when the type is initialised; all six bytes set is the Ethernet broadcast
        /// address.
        /// </summary>
        private static PhysicalAddress bcmac = PhysicalAddress.Parse("FF-FF-FF-FF-FF-FF");
        internal static PhysicalAddress BroadcastMAC
        {
            get
            {
                return bcmac;
            }
        }
        /// <summary>
        /// StripResponse enforces its additive checksum only when response[0] equals one of these
        /// bytes. Any other first byte skips the check.
        /// </summary>
        private static byte[] validwraps = { 0x41, 0x43, 0x4E };
        internal static byte[] ValidWraps
        {
            get
            {
                return validwraps;
            }
        }
        /// <summary>
        /// Grouped by the trailing comments; one comment may cover a run of several codes on the
        /// same line.
        /// </summary>
        private static byte[] validtypes = { 
            0x04,                                                   // Ping response
            0x29,                                                   // Remote upgrade error response 
            0x60,                                                   // Read IP
            0x70, 0x71, 0x72, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78,   // Set IP
            0x79, 0x7D,
            0x7A, 0x7B, 0x7C, 0x7F,
            0x80, 0x81, 0x82, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89, 0x8A, 0x8C
        };
        public static byte[] ValidTypes
        {
            get
            {
                return validtypes;
            }
        }
        /// <summary>
        /// Like ValidTypes, this is exposed as the array itself, so order and contents are shared
        /// by every reader.
        /// </summary>
        private static byte[] oldtypes1 = { 
            0x03,                                                  // UFP-R140 responses 
            0x05,                                                  // Inventory
            0x22,                                                  // Scan
            0x26,                                                  // Set Special Output
            0x28,
            0x4D, 0x4E,                                            // Read source parameters    
            0x53,                                                  // CAN send
            0x56, 0x57, 0x59                                       // Clear outgoing buffer
        };
        public static byte[] OldTypes1
        {
            get
            {
                return oldtypes1;
            }
        }
        /// <summary>
        /// Four zero bytes, handed out as the same array on every read.
        /// </summary>
        private static byte[] oldhubrespref = new byte[] { 0x00, 0x00, 0x00, 0x00 };
        public static byte[] OldHubResPref
        {
            get
            {
                return oldhubrespref;
            }
        }
    }
}
