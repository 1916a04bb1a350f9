// Stand-in for the Steamworks platform client (Steamworks.NET and its SteamManager): a local,
// in-memory client with the members the game calls. Achievements live for the run, no add-on is
// owned unless a test marks one, and callbacks queued by a call are delivered on the next
// SteamManager.RunCallbacks().
using System;
using System.Collections.Generic;

/// <summary>
/// Starts the client; the player loop calls RunCallbacks once a frame.
/// </summary>
public class SteamManager {
	public static bool Initialized { get; private set; }

	/// <summary>
	/// A started client owns no add-on until a test marks one.
	/// </summary>
	public static void OnStart() {
		Initialized = true;
		Steamworks.SteamApps.s_owned.Clear();
	}

	/// <summary>
	/// Delivers what was queued before this call; what the handlers queue waits for the next one.
	/// </summary>
	public static void RunCallbacks() {
		for ( int c = s_queue.Count ; c > 0 ; c-- ) {
			s_queue.Dequeue()();
		}
	}

	/// <summary>
	/// Test-only: the user opens or closes the platform's overlay; queues its GameOverlayActivated_t.
	/// </summary>
	public static void SetOverlayActiveForTest( bool fActive ) {
		Steamworks.GameOverlayActivated_t goa;
		goa.m_bActive = (byte)( fActive ? 1 : 0 );
		Post( goa );
	}

	internal static void Post<T>( T param ) {
		s_queue.Enqueue( () => Steamworks.Callback<T>.Dispatch( param ) );
	}

	private static Queue<Action> s_queue = new Queue<Action>();
}

namespace Steamworks
{
	public enum EResult
	{
		k_EResultOK = 1,
		k_EResultFail = 2
	}

	public struct AppId_t
	{
		public uint m_AppId;

		public AppId_t( uint value ) {
			m_AppId = value;
		}

		public override string ToString() {
			return m_AppId.ToString();
		}
	}

	public struct CSteamID
	{
		public ulong m_SteamID;

		public CSteamID( ulong id ) {
			m_SteamID = id;
		}

		public override string ToString() {
			return m_SteamID.ToString();
		}
	}

	public struct UserStatsReceived_t
	{
		public EResult m_eResult;
	}

	public struct UserStatsStored_t
	{
		public EResult m_eResult;
	}

	public struct GameOverlayActivated_t
	{
		public byte m_bActive;
	}

	public struct DlcInstalled_t
	{
		public AppId_t m_nAppID;
	}

	/// <summary>
	/// A registered handler; every handler of T gets each queued T.
	/// </summary>
	public sealed class Callback<T>
	{
		public delegate void DispatchDelegate( T param );

		private DispatchDelegate m_func;
		private static List<Callback<T>> s_callbacks = new List<Callback<T>>();

		public static Callback<T> Create( DispatchDelegate func ) {
			Callback<T> cb = new Callback<T>();
			cb.m_func = func;
			s_callbacks.Add( cb );
			return cb;
		}

		internal static void Dispatch( T param ) {
			foreach ( Callback<T> cb in s_callbacks.ToArray() ) {
				cb.m_func( param );
			}
		}
	}

	public static class SteamUser
	{
		/// <summary>
		/// The id the client runs as; a test or the start program may set another.
		/// </summary>
		public static ulong steamId = 1;

		public static CSteamID GetSteamID() {
			return new CSteamID( steamId );
		}
	}

	/// <summary>
	/// Achievements known in this run, in the order first named, and which of them are set.
	/// </summary>
	public static class SteamUserStats
	{
		private static List<string> s_names = new List<string>();
		private static HashSet<string> s_achieved = new HashSet<string>();

		public static bool GetAchievement( string pchName, out bool pbAchieved ) {
			Know( pchName );
			pbAchieved = s_achieved.Contains( pchName );
			return true;
		}

		public static bool SetAchievement( string pchName ) {
			Know( pchName );
			s_achieved.Add( pchName );
			return true;
		}

		public static uint GetNumAchievements() {
			return (uint)s_names.Count;
		}

		public static string GetAchievementName( uint iAchievement ) {
			return s_names[(int)iAchievement];
		}

		public static bool StoreStats() {
			UserStatsStored_t uss;
			uss.m_eResult = EResult.k_EResultOK;
			SteamManager.Post( uss );
			return true;
		}

		public static bool RequestCurrentStats() {
			UserStatsReceived_t usr;
			usr.m_eResult = EResult.k_EResultOK;
			SteamManager.Post( usr );
			return true;
		}

		private static void Know( string pchName ) {
			if ( !s_names.Contains( pchName ) ) {
				s_names.Add( pchName );
			}
		}
	}

	/// <summary>
	/// The add-ons the platform knows are exactly the owned ones, and none is owned unless a
	/// test calls SetDlcOwnedForTest.
	/// </summary>
	public static class SteamApps
	{
		internal static List<AppId_t> s_owned = new List<AppId_t>();

		public static int GetDLCCount() {
			return s_owned.Count;
		}

		public static bool BGetDLCDataByIndex( int iDLC, out AppId_t pAppID, out bool pbAvailable, out string pchName, int cchNameBufferSize ) {
			pAppID = s_owned[iDLC];
			pbAvailable = true;
			pchName = pAppID.ToString();
			return true;
		}

		public static bool BIsDlcInstalled( AppId_t appID ) {
			return s_owned.Contains( appID );
		}

		/// <summary>
		/// Test-only: marks the add-on owned and installed, and queues its DlcInstalled_t.
		/// </summary>
		public static void SetDlcOwnedForTest( AppId_t appID ) {
			s_owned.Add( appID );
			DlcInstalled_t dlc;
			dlc.m_nAppID = appID;
			SteamManager.Post( dlc );
		}
	}
}
