// Stand-in for the outside MiniJSON library. src/ only names its namespace (MEffect.cs,
// MStatAdjustments.cs: `using MiniJSON;`) and calls none of its members, so the class is empty.
namespace MiniJSON {
	public static class Json {
	}
}
