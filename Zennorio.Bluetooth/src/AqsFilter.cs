
namespace Zennorio.Bluetooth
{
	/// <summary>
	/// This simplifies the creation of the Advanced Query Syntax (AQS) filters
	/// (https://docs.microsoft.com/en-us/windows/win32/search/-search-sql-devquery): helpers that
	/// build query strings by plain concatenation; callers combine the results, for example
	/// And(Protocol(ProtocolId.BLE), Not(x)).
	/// </summary>
	internal static class AqsFilter
	{
		internal static class ProtocolId
		{
			internal const string BluetoothClassic = "e0cbf06c-cd8b-4647-bb8a-263b43f0f974";
			internal const string BLE = "bb7bb05e-5972-42b5-94fc-76eaa7084d49";
		}

		internal static string And(params string[] parts)
		{
			return string.Join(" AND ", parts);
		}

		internal static string Not(string part)
		{
			return "NOT " + part;
		}

		internal static string Protocol(string protocolId)
		{
			// The id is wrapped in braces and the whole clause in parentheses so it stays one term
			// when joined with AND or NOT.
			return "(System.Devices.Aep.ProtocolId:=\"{" + protocolId + "}\")";
		}
	}
}
