/*
 * Application release states, with Unknown as the zero default value.
 */
namespace Steamworks
{
	public enum EAppReleaseState
	{
		k_EAppReleaseState_Unknown,
		k_EAppReleaseState_Unavailable,
		k_EAppReleaseState_Prerelease,
		k_EAppReleaseState_PreloadOnly,
		k_EAppReleaseState_Released
	}
}
