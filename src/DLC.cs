/*
 * Answers whether a named DLC is owned. Internal names are mapped to Steam app ids from the "dlc"
 * model bucket, one "name,appid" pair per line. Refresh rebuilds Steam's DLC list; it runs on
 * start and whenever Steam reports an install. RemapNames then writes one permanent player flag,
 * "dlc_" plus the name, for each mapped name, and FHasDlc only reads that flag. Remapping happens
 * once per refresh or model reload, tracked by m_fRemappedNames and m_cLoad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;

public class DLC {
	public DLC() {
	}

	private static DlcImplementation instance {
		get {
			if ( s_dlc == null ) {
				s_dlc = new DlcImplementation();
			}

			return s_dlc;
		}
	}

	private static DlcImplementation s_dlc;

	public static bool FHasDlc( string strName ) {
		return instance.FHasDlc( strName );
	}

	public static void ReportAllDLC() {
		instance.ReportAll();
	}

	public static void OnStart() {
		instance.OnStart();
	}

	private static void Log( string str ) {
	}

	private class DlcImplementation {
		public const string DLC_PREFIX = "dlc_";
		private Callback<DlcInstalled_t> m_callbackDlcInstalled;

		private const string REMAP_BUCKET_NAME = "dlc";

		public const string LOG_PREFIX = "[steam dlc] ";

		private Dictionary<string,string> m_mpStrInternalAppid = new Dictionary<string,string>();
		private bool m_fRemappedNames;
		private int m_cLoad = -1;

		public DlcImplementation() {
		}

		private void EnsureMapping() {
			// Re-parses only when the model load count changes; m_cLoad starts at -1, so the first
			// call always parses. If the bucket or its lines are missing, the old map and remap
			// flag are kept.
			if ( this.m_cLoad == ModelManager.Instance.loadCount ) {
				return;
			}

			this.m_cLoad = ModelManager.Instance.loadCount;
			MBucket buc = ModelManager.GetBucket( REMAP_BUCKET_NAME );

			if ( buc == null || buc.lines == null ) {
				return;
			}

			this.m_mpStrInternalAppid.Clear();
			this.m_fRemappedNames = false;

			foreach ( string strLine in buc.lines ) {
				// Splits at the first comma, so "gold,12345" maps gold to "12345". Lines with no
				// comma, or with the comma first or last, are skipped, and a repeated name keeps
				// its last value.
				int irTheComma = strLine.IndexOf( ',' );
				if ( irTheComma < 0 ) {
					// no pair
					continue;
				}
				if ( irTheComma == 0 || irTheComma == strLine.Length - 1 ) {
					// no key / value
					continue;
				}

				string strInternalName = strLine.Substring( 0, irTheComma );
				string strAppId = strLine.Substring( irTheComma + 1 );

				this.m_mpStrInternalAppid[strInternalName] = strAppId;
			}
		}

		public void OnStart() {
			this.m_callbackDlcInstalled = Callback<DlcInstalled_t>.Create( OnDlcInstalled );
			Refresh();
		}

		private void OnDlcInstalled( DlcInstalled_t dlc ) {
			Refresh();
		}

		public void ReportAllSteam() {
			DLC.Log( "All Steam DLC:" );
			foreach ( DlcInfo di in m_aryDi ) {
				DLC.Log(
					"(" +
					( !di.installed ? ' ' : 'x' ) +
					") " +
					di.appid +
					" - " +
					di.niceName
				);

			}
		}

		private struct DlcInfo {
			public string niceName;
			public string appid;
			public bool installed;
		}

		private List<DlcInfo> m_aryDi = new List<DlcInfo>();

		private void Refresh() {
			this.m_fRemappedNames = false;
			this.m_aryDi.Clear();

			int count = SteamApps.GetDLCCount();

			for ( int i = 0 ; i < count ; i++ ) {
				AppId_t nId;
				bool installed;
				string name;
				// DLC whose data lookup fails is left out of the list. The installed flag comes
				// from BIsDlcInstalled, not from the lookup's own out value.
				if ( SteamApps.BGetDLCDataByIndex( i, out nId, out installed, out name, 1024 ) ) {
					DlcInfo di;
					di.niceName = name;
					di.appid = nId.ToString();
					di.installed = SteamApps.BIsDlcInstalled( nId );
					this.m_aryDi.Add(
						di
					);
				}
			}
		}

		public void RemapNames() {
			EnsureMapping();

			if ( this.m_fRemappedNames ) {
				return;
			}

			this.m_fRemappedNames = true;

			foreach ( var kvp in this.m_mpStrInternalAppid ) {
				bool fFound = false;
				bool fKnown = false;
				for ( int i = 0 ; i < m_aryDi.Count ; i++ ) {
					DlcInfo di = m_aryDi[i];
					if ( di.appid == kvp.Value ) {
						// A name counts as found only if its app id is in Steam's list and that
						// DLC is installed; unknown ids are logged and written as false.
						fFound = m_aryDi[i].installed;
						fKnown = true;
						break;
					}
				}

				if ( !fKnown ) {
					Log(
						"Warning: the dlc bucket contains [" +
						kvp.Key +
						"] -> [" +
						kvp.Value +
						"], but no such DLC is known to Steam!"
					);
				}

				// Flags are rewritten on every remap, so a DLC that is no longer installed turns
				// its flag back to false. Names absent from the bucket get no flag written here.
				MPlayer.instance.permaflags.SetBool( DLC_PREFIX + kvp.Key, fFound );
			}

		}

		public bool FHasDlc( string strName ) {
			RemapNames();

			return MPlayer.instance.permaflags.GetBool( DLC_PREFIX + strName, false, false );
		}

		public void ReportAll() {
			EnsureMapping();
			Log( "Current DLC:" );
			foreach ( var kvp in this.m_mpStrInternalAppid ) {
				bool f = FHasDlc( kvp.Key );
				Log(
					"(" +
					( !f ? ' ' : 'x' ) +
					") " +
					kvp.Key +
					" - " +
					kvp.Value
				);
			}
			ReportAllSteam();
		}

	}
}
