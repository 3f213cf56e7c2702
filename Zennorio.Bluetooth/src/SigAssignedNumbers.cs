/*
 * Maps Bluetooth UUIDs to the names the Bluetooth SIG assigns to 16-bit ids, using a CSV table
 * embedded in the assembly. The table is read once, when the class is first used, into an array of
 * records. Each line gives an allocation type, a hex id and the name it is allocated for. A lookup
 * first reduces a Guid to a 16-bit id, which succeeds only for UUIDs built on the Bluetooth base
 * UUID. It then returns the first record whose id matches and whose type is one of those
 * requested, and failures during lookup yield null and are logged only once.
 */
namespace Zennorio.Bluetooth
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Zennorio.Bluetooth.Reflection;

    internal static class SigAssignedNumbers
    {
        private const string EmbeddedFileName
            = "bluetooth_16bit_uuids_2022-09-15.csv";

        /// <summary>
        /// Matches the resource by suffix because manifest resource names carry a namespace prefix.
        /// First throws InvalidOperationException when no name matches.
        /// </summary>
        private static Stream LoadEmbeddedStream()
        {
            var assembly = typeof(SigAssignedNumbers).Assembly;
            var resourceName = assembly
                               .GetManifestResourceNames()
                               .First(name => name.EndsWith(EmbeddedFileName, System.StringComparison.Ordinal));

            return assembly.GetManifestResourceStream(resourceName);
        }

        /// <summary>
        /// Parses every line with no header skipping, so every line of the resource must be a data
        /// record. One malformed line makes the whole load throw.
        /// </summary>
        private static Record[] ParseEmbeddedStream()
        {
            using (var stream = LoadEmbeddedStream())
            using (var reader = new StreamReader(stream))
            {
                var records = new List<Record>();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    records.Add(Record.Parse(line));
                }
                return records.ToArray();
            }
        }

        private readonly struct Record
        {
            internal string AllocationType { get; }
            internal ushort AllocatedUUID { get; }
            internal string AllocatedFor { get; }

            private Record(string type, ushort uuid, string @for)
            {
                this.AllocationType = type.Trim();
                this.AllocatedUUID = uuid;
                this.AllocatedFor = @for.Trim();
            }

            private static readonly char[]
                Separator = new[] { ',' };

            /// <summary>
            /// Expects at least three comma-separated fields: type, id as a two-character prefix
            /// plus four hex digits, and name. Fewer fields throw IndexOutOfRangeException; extra
            /// fields are ignored.
            /// </summary>
            internal static Record Parse(string line)
            {
                var parts = line.Split(Separator);
                if (parts[1].Length != 6) throw new FormatException("Invalid UUID length!");
                // Substring(2) drops the prefix, so "0x180F" parses to 0x180F. The length check
                // above limits the value to four hex digits, so it always fits a ushort.
                var assignedUuid = ushort.Parse(parts[1].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

                return new Record(
                        type: parts[0],
                        uuid: assignedUuid,
                        @for: parts[2]
                    );
            }
        }

        /// <summary>
        /// Loaded by the static initializer, so a missing resource or a malformed line makes the
        /// type fail to initialize.
        /// </summary>
        private static readonly Record[] records = ParseEmbeddedStream();

        /// <summary>
        /// Returns the name of the first matching record in file order, or null when none matches.
        /// Allocation types are compared ordinally, so case must match the trimmed CSV text.
        /// </summary>
        private static string FindName(string[] allocationTypes, ushort uuid)
        {
            var query = records
                        .Where(r => r.AllocatedUUID == uuid
                                    &&
                                    allocationTypes.Any(t => string.Equals(r.AllocationType, t, StringComparison.Ordinal))
                              );

            var enumerator = query.GetEnumerator();
            return enumerator.MoveNext() ? enumerator.Current.AllocatedFor : null;
        }

        /// <summary>
        /// Counts lookup failures across threads so that only the first one is logged and a
        /// persistent failure does not flood the debug log.
        /// </summary>
        private static int numExceptions_FindName = 0;

        /// <summary>
        /// Returns null both when the UUID is not a SIG 16-bit id and when the lookup throws.
        /// </summary>
        internal static string FindName(string[] allocationTypes, Guid uuid)
        {
            try
            {
                var assignedUuid = To16BitSigId(uuid);
                return assignedUuid.HasValue ? FindName(allocationTypes, assignedUuid.Value) : null;
            }
            catch (Exception ex)
            {
                var isFirst = (1 == Interlocked.Increment(ref numExceptions_FindName));
                if (isFirst)
                {
                    BluetoothSettings.RaiseDebugLog(
                        "Failed to detect SIG assigned name!", ex
                    );
                }
                return null;
            }
        }

        /*
         * We're only able to find SIG assigned 16-bit ids:
         * https://stackoverflow.com/questions/32361593/how-to-get-16-bits-uuid-from-a-128-bits
         * https://engineersportal.com/en/university/tutorials/440-how-to-represent-128-bit-uuids-on-applications/details
         * https://www.bluetooth.com/specifications/assigned-numbers/
         */
        private static readonly Guid BaseUuid = new Guid("00000000-0000-1000-8000-00805F9B34FB");

        /// <summary>
        /// Returns the 16-bit id when the UUID equals the base UUID apart from its lowest 16 bits,
        /// otherwise null.
        /// </summary>
        private static ushort? To16BitSigId(Guid uuid)
        {
            var bytes = uuid.ToByteArray();
            // Guid.ToByteArray stores the first 32-bit group little-endian, so bytes 0 and 1 hold
            // its low 16 bits. For 0000180F-0000-1000-8000-00805F9B34FB they are 0x0F and 0x18,
            // giving 0x180F.
            var shortId = (ushort)(bytes[0] | bytes[1] << 8);
            /*
             * Replace the first two bytes with zeros:
             */
            bytes[0] = 0x00;
            bytes[1] = 0x00;
            var main = new Guid(bytes);

            // Bytes 2 and 3 are left untouched, so a UUID whose first group uses more than 16
            // bits, such as 1234180F-0000-1000-8000-00805F9B34FB, does not match and yields null.
            return BaseUuid == main
                ? shortId
                : (ushort?)null;
        }
    }
}
