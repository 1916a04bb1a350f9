/*
 * Wraps Steam achievements behind static calls that all forward to one lazily created
 * implementation object. That object runs a small state machine. Refresh and GiveAchievement set
 * "wants" flags and then call UpdateState, which moves from Nil to NoSteam or Ready. From Ready it
 * moves into Storing first, or else Refreshing, and SetState issues the Steam request for that
 * step and sets a "pending" flag. The Steam callbacks clear the pending flag and run UpdateState
 * again, which returns the machine to Ready. HasAchievement answers Nil until a refresh has come
 * back OK.
 */
using System.IO;
using Steamworks;

public class Achievements {
	public Achievements() {
	}

	/// <summary>
	/// Created on first access; every static entry point shares this single instance and its state.
	/// </summary>
	private static AchievementsImplementation instance {
		get {
			if ( s_ach == null ) {
				s_ach = new AchievementsImplementation();
			}

			return s_ach;
		}
	}

	private static AchievementsImplementation s_ach;

	public static void OnStart()
	{
		instance.Refresh();
	}


	public static bool isReady
	{
		get { return instance.isReadyInternal; }
	}

	public static TFN HasAchievement(string strKey)
	{
		return instance.HasAchievementInternal( strKey );
	}

	public static void GiveAchievement(string strKey)
	{
		instance.GiveAchievementInternal( strKey );
	}

	public static void TakeAchievement(string strKey)
	{
		instance.TakeAchievementInternal( strKey );
	}

	public static void ClearAchievements()
	{
		instance.ClearAchievementsInternal();
	}

	public static void LogAchievements()
	{
		instance.LogAchievementsInternal();
	}

	private const string LOG_PREFIX = "[steam achievements] ";

	private static void LogAchievementHeader() {
		Log( "listing:" );
	}

	private static void LogAchievement( string str ) {
		Log( "  " + str );
	}

	private static void LogAchievementFooter() {
		Log( "---" );
	}

	private static void Log( string str ) {
	}

	private static void LogError( string str ) {
	}

	private class AchievementsImplementation {
		public AchievementsImplementation() {
		}

		/// <summary>
		/// Both Ready and NoSteam count as ready, so callers get true without Steam; Nil,
		/// Refreshing and Storing give false.
		/// </summary>
		public bool isReadyInternal {
			get {
				switch ( m_state ) {
				case State.Ready:
				case State.NoSteam:
					return true;
				default:
					return false;
				}
			}
		}

		public void Refresh() {
			// A call during Storing still sets the wants flag: once the store callback returns the
			// machine to Ready, the next UpdateState pass goes straight on to Refreshing.
			if ( m_state == State.Refreshing ) {
				// no need to restart it
				return;
			}

			m_fWantsRefresh = true;
			this.UpdateState();
		}

		/// <summary>
		/// Three-valued answer: Nil when no refresh has yet returned OK or the Steam query itself
		/// fails, otherwise True or False from the achievement's unlocked flag.
		/// </summary>
		public TFN HasAchievementInternal( string strKey ) {
			if ( !this.hasRefreshed ) {
				return TFN.Nil;
			}

			bool bQueryResult;

			if ( !SteamUserStats.GetAchievement( strKey, out bQueryResult ) ) {
				LogError( "failed to check for Steam achievement [" + strKey + "]" );
				return TFN.Nil;
			}

			return bQueryResult ? TFN.True : TFN.False;
		}

		/// <summary>
		/// The store is requested even when SetAchievement fails. If a refresh or store is still
		/// pending, the machine stays put and the store runs after that callback brings it back to
		/// Ready.
		/// </summary>
		public void GiveAchievementInternal( string strKey ) {
			if ( !SteamManager.Initialized ) {
				return;
			}
			if ( !SteamUserStats.SetAchievement( strKey ) ) {
				LogError( "failed to give Steam achievement [" + strKey + "]" );
			}
			this.m_fWantsStore = true;
			this.UpdateState();
		}

		public void TakeAchievementInternal( string strKey ) {
			// we don't allow this
			LogError( "Tried to take away an achievement, we don't allow that (but we COULD!)" );
		}

		public void ClearAchievementsInternal() {
			// we don't allow this
			LogError( "Tried to clear achievements, we don't allow that (but we COULD!)" );
		}

		/// <summary>
		/// Walks achievement indices 0 to count-1, logging each API name between the header and
		/// footer lines.
		/// </summary>
		public void LogAchievementsInternal() {
			uint cAchievement = SteamUserStats.GetNumAchievements();
			LogAchievementHeader();
			for ( uint idx = 0 ; idx < cAchievement ; idx++ ) {
				LogAchievement( SteamUserStats.GetAchievementName( idx ) );
			}
			LogAchievementFooter();
		}

		// events

		private void OnUserStatsReceived( UserStatsReceived_t usr ) {
			// Clearing the pending flag is what lets UpdateState leave Refreshing. On a non-OK
			// result, hasRefreshed stays false, so HasAchievement keeps answering Nil.
			m_fRefreshPending = false;
			if ( usr.m_eResult == EResult.k_EResultOK ) {
				this.hasRefreshed = true;
			} else {
				LogError( "refresh didn't return OK, got [" + usr.m_eResult + "]" );
			}
			this.UpdateState();
		}

		private void OnUserStatsStored( UserStatsStored_t uss ) {
			// A failed store is only logged and is not retried unless another achievement is
			// given.
			m_fStorePending = false;
			if ( uss.m_eResult != EResult.k_EResultOK ) {
				LogError( "store didn't return OK, got [" + uss.m_eResult + "]" );
			}
			this.UpdateState();
		}

		// state machine helpers

		private enum State {
			Nil,
			NoSteam,
			Refreshing,
			Storing,
			Ready,
		}
		/// <summary>
		/// Starts as Nil, the enum default. No transition ever leads back to Nil.
		/// </summary>
		private State m_state;

		protected Callback<UserStatsReceived_t> m_callbackUserStatsReceived;
		protected Callback<UserStatsStored_t> m_callbackUserStatsStored;

		/// <summary>
		/// A "wants" flag means work is queued. A "pending" flag means the Steam call was issued
		/// and its callback has not yet arrived.
		/// </summary>
		private bool m_fWantsRefresh;
		private bool m_fRefreshPending;

		private bool m_fWantsStore;
		private bool m_fStorePending;

		private bool hasRefreshed { get; set; }

		/// <summary>
		/// Loops until a pass leaves the state unchanged, so one call can chain transitions. For
		/// example, with Steam up and a refresh wanted, it goes Nil to Ready on pass 1, Ready to
		/// Refreshing on pass 2, and stops on pass 3 while the refresh is pending. cMax caps the
		/// chain at 100 transitions.
		/// </summary>
		private void UpdateState() {
			const int cMax = 100;
			int c = 0;

			for ( ; ; ) {
				State stateOld = m_state;

				switch ( this.m_state ) {
				default:
				// NoSteam has no case of its own and falls into this branch, so it moves to Ready
				// if Steam is initialized by a later update.
				case State.Nil:
					if ( !SteamManager.Initialized ) {
						this.SetState( State.NoSteam );
						break;
					}

					this.SetState( State.Ready );
					break;

				case State.Ready:
					if ( this.m_fWantsStore ) {
						this.SetState( State.Storing );
						break;
					}

					if ( this.m_fWantsRefresh ) {
						this.SetState( State.Refreshing );
						break;
					}

					break;

				case State.Storing:
					if ( !this.m_fStorePending ) {
						this.SetState( State.Ready );
					}
					break;

				case State.Refreshing:
					if ( !this.m_fRefreshPending ) {
						this.SetState( State.Ready );
					}
					break;

				} // end of switch

				if ( stateOld == this.m_state ) {
					break;
				}
				c++;

				if ( c == cMax ) {
					// shouldn't happen
					LogError(
						string.Format(
							"Steam achievements update loop ran {0} times, something's wrong\n\t{1}{2}{3}{4}{5}",
							cMax,
							this.m_state,
							this.m_fWantsRefresh ? ", wants refresh" : string.Empty,
							this.m_fRefreshPending ? ", refresh pending" : string.Empty,
							this.m_fWantsStore ? ", wants store" : string.Empty,
							this.m_fStorePending ? ", store pending" : string.Empty
						)
					);
					break;

				}
			}

		}

		/// <summary>
		/// Returns early for the current state, which is what makes UpdateState's "no change" test
		/// end its loop.
		/// </summary>
		private void SetState( State state ) {
			if ( state == this.m_state ) {
				return;
			}

			State stateOld = this.m_state;

			switch ( stateOld ) {
			case State.Nil:
				// Steam callbacks are created only when leaving Nil with Steam initialized. Since
				// nothing returns to Nil, this happens at most once.
				if ( SteamManager.Initialized ) {
					this.m_callbackUserStatsReceived = Callback<UserStatsReceived_t>.Create(
						this.OnUserStatsReceived
					);

					this.m_callbackUserStatsStored = Callback<UserStatsStored_t>.Create(
						this.OnUserStatsStored
					);
				}
				break;
			}

			this.m_state = state;

			switch ( this.m_state ) {
			case State.Storing:
				// The wants flag is cleared before calling Steam. If StoreStats fails, pending
				// stays false, so the next UpdateState pass returns to Ready instead of retrying.
				this.m_fWantsStore = false;
				if ( SteamManager.Initialized ) {
					if ( SteamUserStats.StoreStats() ) {
						this.m_fStorePending = true;
					} else {
						LogError( "failed to store achievements" );
					}
				} else {
					LogError( "can't store because Steamwork wasn't initialized" );
				}
				break;

			case State.Refreshing:
				// If RequestCurrentStats fails, pending stays false and the machine drops back to
				// Ready on the next pass without setting hasRefreshed.
				this.m_fWantsRefresh = false;
				if ( SteamManager.Initialized ) {
					if ( SteamUserStats.RequestCurrentStats() ) {
						this.m_fRefreshPending = true;
					} else {
						LogError( "failed to request achievements" );
					}
				} else {
					LogError( "can't refresh because Steamworks wasn't initialized!" );
				}
				break;
			}
		}
	}
}
