/*
 * Tracks whether the Steam overlay is showing. OnStart registers a GameOverlayActivated callback
 * on a lazily created single instance, and each callback sets isOverlayActive from m_bActive,
 * where nonzero means active. Until OnStart has run and a callback has arrived, the property reads
 * false.
 */
using Steamworks;
public class SocialOverlay {
	public static void OnStart() {
		instance.OnStart();
	}

	public static bool isOverlayActive {
		get {
			return instance.isOverlayActive;
		}
	}

	private static SocialOverlayImplementation instance {
		get {
			if ( s_so == null ) {
				s_so = new SocialOverlayImplementation();
			}

			return s_so;
		}
	}

	private static SocialOverlayImplementation s_so;

	private class SocialOverlayImplementation {
		public bool isOverlayActive { get; private set; }

		private Callback<GameOverlayActivated_t> m_callbackOverlayActivated;

		public void OnStart() {
			this.m_callbackOverlayActivated = Callback<GameOverlayActivated_t>.Create(
				new Callback<GameOverlayActivated_t>.DispatchDelegate( OnOverlayActivated )
			);
		}

		private void OnOverlayActivated( GameOverlayActivated_t goa ) {
			this.isOverlayActive = ( goa.m_bActive != 0 );
		}

	}
}
