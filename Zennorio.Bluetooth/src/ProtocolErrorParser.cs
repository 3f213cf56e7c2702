using System;
using System.Collections.Generic;

namespace Zennorio.Bluetooth
{
    internal static class ProtocolErrorParser
    {
        /// <summary>
        /// Returns an empty string for null, the table name for a known code, and otherwise a text
        /// with the decimal code, e.g. 0x12 gives "unknown protocol error (18)".
        /// </summary>
        internal static string ParseProtocolError(this byte? error)
        {
            if (error == null)
            {
                return string.Empty;
            }

            if (knownProtocolErrors.TryGetValue(error.Value, out var parsedError))
            {
                return parsedError;
            }

            // Invariant formatting keeps the number free of culture-specific formatting.
            return FormattableString.Invariant($"unknown protocol error ({error.Value})");
        }

        /// <summary>
        /// The ATT error codes 0x01 to 0x11 of the Bluetooth Core specification.
        /// </summary>
        private static readonly
            Dictionary<byte, string> knownProtocolErrors =
            new Dictionary<byte, string>()
            {
                { 0x01, "InvalidHandle" },
                { 0x02, "ReadNotPermitted" },
                { 0x03, "WriteNotPermitted" },
                { 0x04, "InvalidPdu" },
                { 0x05, "InsufficientAuthentication" },
                { 0x06, "RequestNotSupported" },
                { 0x07, "InvalidOffset" },
                { 0x08, "InsufficientAuthorization" },
                { 0x09, "PrepareQueueFull" },
                { 0x0A, "AttributeNotFound" },
                { 0x0B, "AttributeNotLong" },
                { 0x0C, "InsufficientEncryptionKeySize" },
                { 0x0D, "InvalidAttributeValueLength" },
                { 0x0E, "UnlikelyError" },
                { 0x0F, "InsufficientEncryption" },
                { 0x10, "UnsupportedGroupType" },
                { 0x11, "InsufficientResources" }
            };
    }
}
