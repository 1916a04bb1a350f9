using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class Waa : MonoBehaviour
{
	public delegate void Callback( Waa waa );

	public static Callback onWaaLoaded;
	public static Callback onWaaReloading;

	public      const	string 		ID_ELEMENT_PLAYER = "player";   // id used for element corresponding to the player
	public      const	string 		ID_ELEMENT_PARDNER = "pardner"; // id _prefix_ used for element corresponding to the pardner
	public      const	string 		ID_ELEMENT_HORSE = "horse";   	// id _prefix_ used for element corresponding to the horse
	private 	const	string 		KEY_FOREGROUNDCURTAINS = "foregroundcurtains";  // waa key to show curtains in front of the foreground

	[SerializeField] private		Sprite						dropclothWhite;         // white sprite used for backgrounds

	public							Transform					elementParent;          // transform to attach elements to
	public							Transform					floorElementParent;     // transform to attach floor elements to
	public							Transform					backWallParent;			// transform to attach back wall elements to

	[SerializeField] private		Transform					sceneryParent;          // transform to atatch sceneries to
	[SerializeField] private		Transform					terrainParent;          // transform to atatch terrains to
	[SerializeField] private		Transform					foregroundParent;       // transform to atatch foregrounds to

	public							SpriteShadowCaster			spriteShadowPrefab;     // prefab for sprite shadows
	public							MeshShadowCaster			meshShadowPrefab;       // prefab for mesh shadows
	public							SkinnedShadowCaster			skinnedShadowPrefab;    // prefab for skinned animation shadows

	[SerializeField] private		Letterbox					letterbox;              // letterbox for foreground

	private static string[] s_aStrAmbientSoundKey = null;                  // keys for getting sound paths from waa data
	private static string[] s_aStrAmbientVolumeKey = null;                 // keys for getting sound volumes from waa data

	private	static WaaRequest	s_waareqTeleport					= WaaRequest.None;  // waa request that stores the next teleport request


	/// <summary>
	/// Data about sceneries that move in the background
	/// </summary>
	private struct MovingParallaxRecord
	{
		public Transform xfmParent;
		public string strName;

		public string strKeySpeed;
		public string strKeyLeftEdge;
		public string strKeyRightEdge;

		public static MovingParallaxRecord Create( string strKey, Transform xfmParent )
			=> new MovingParallaxRecord { xfmParent = xfmParent, strName = strKey, strKeySpeed = strKey + "speed", strKeyLeftEdge = strKey + "leftedge", strKeyRightEdge = strKey + "rightedge"};
	}

	private List<MovingParallaxRecord>	m_aryMpr;


	/// <summary>
	/// the singleton instance of the Waa object
	/// </summary>
	public static Waa instance { get; private set; }

	/// <summary>
	/// Returns the current WAA content data
	/// </summary>
	public MWaa waa { get; private set; }
	/// <summary>
	/// Returns the id of the current waa
	/// </summary>
	public string waaid {   get { return waa==null ? string.Empty : waa.id; } }

	/// <summary>
	/// Get the left edge of the current waa in world space
	/// </summary>
	public float 			leftEdge { get; private set; }
	
	/// <summary>
	/// Get the right edge of the current waa in world space
	/// </summary>
	public float 			rightEdge { get; private set; }

	/// <summary>
	/// Get the left geometry edge of the current waa in world space
	/// </summary>
	public float 			leftGeom { get; private set; }
	
	/// <summary>
	/// Get the right geometry edge of the current waa in world space
	/// </summary>
	public float 			rightGeom { get; private set; }

	/// <summary>
	/// Get the left geometry edge of the current waa in world space, assuming the waa is centered in a conceptual 16:9 resolution
	/// </summary>
	public float 			leftGeom16by9 { get; private set; }

	/// <summary>
	/// Get the right geometry edge of the current waa in world space, assuming the waa is centered in a conceptual 16:9 resolution
	/// </summary>
	public float 			rightGeom16by9 { get; private set; }

	/// <summary>
	/// Reference to the camera in use
	/// </summary>
	public FollowCamera		followCamera { get; private set; }

	/// <summary>
	/// Finds the "interesting" visible element nearest to xRef on x; false when there is none.
	/// </summary>
	public bool FGetNearestInterestPosition( float xRef, out Vector3 posOut )
	{
		posOut = Vector3.zero;
		if( m_mpStrElement == null ) return false;

		float dxBest = float.MaxValue;

		foreach( Element el in m_mpStrElement.Values )
		{
			// Elements whose condition is off are skipped.
			if( !el.condition ) continue;
			if( el.element == null ) continue;
			if( !el.element.GetBool( "interesting" ) ) continue;

			Vector3 pos = el.transform.position + el.centerSprite;
			float dx = Mathf.Abs( pos.x - xRef );
			if( dx < dxBest )
			{
				dxBest = dx;
				posOut = pos;
			}
		}

		// True only if at least one element qualified.
		if( dxBest < float.MaxValue ) return true;

		return false;
	}

	/// <summary>
	/// Returns the script to run after the next transition, as set by RunAfterNextTransition
	/// </summary>
	public static string scriptRunAfterTransition { get; private set; }
	
	/// <summary>
	/// Returns the script state to run after the next transition, as set by RunAfterNextTransition
	/// </summary>
	public static string scriptStateRunAfterTransition { get; private set; }

	/// <summary>
	/// Returns the current audio mixer snapshot that's set via waa data
	/// </summary>
	public static string mixerSnapshot { get; private set; }

	/// <summary>
	/// Sets a script to run after the next transition
	/// </summary>
	/// <param name="strScript">Script to run</param>
	/// <param name="strState">Script state to run it in</param>
	public static void RunAfterNextTransition( string strScript, string strState=null )
	{
		scriptRunAfterTransition = strScript;
		scriptStateRunAfterTransition = strState;
	}

	/// <summary>
	/// Next teleport call will use a UI fade instead of a world fade
	/// </summary>
	public static void FadeUINextTeleport()
	{
		s_waareqTeleport.flags |= WaaRequestFlags.FadeUI;
	}

	/// <summary>
	/// Next teleport call will not show the waa title card if one exists to avoid spoilers
	/// </summary>
	public static void NoTitleCardNextTeleport()
	{
		s_waareqTeleport.flags |= WaaRequestFlags.SuppressTitleCard;
	}

	/// <summary>
	/// Next teleport request, one will be made even if the player is already in the waa
	/// </summary>
	public static void ForceNextTeleport()
	{
		// Changing the uid makes Update treat the request as new even for the same waa.
		s_waareqTeleport.uid += 1;
	}

	/// <summary>
	/// Teleport with a fade UI that supports in-world map waas
	/// </summary>
	/// <param name="strDest">Destination</param>
	/// <param name="fSaveAfter">True if it should save after the transition has finished</param>
	public static void TeleportWithFadeUI( string strDest, bool fSaveAfter=true )
	{
		TeleportToWaa( strDest, fSaveAfter );
		FadeUINextTeleport();
	}


	/// <summary>
	/// Teleports to a waa, and sets it up so that it performs a secondary teleport to the specified coordinate once it's been loaded and saves as long as fSaveAfter is true
	/// </summary>
	/// <param name="strDest">Waa Destination</param>
	/// <param name="x">x coordinate to fake-teleport to after arriving (must be an integer)</param>
	/// <param name="z">z coordinate to fake-teleport to after arriving (must be an integer)</param>
	/// <param name="fSaveAfter">True if saving should happen after the transition is complete, for doing things that don't have their own save logic. Defaults to true</param>
	public static void TeleportWithPoint( string strDest, int x, int z, bool fSaveAfter = true )
	{
		TeleportToWaa( strDest, fSaveAfter );

		s_waareqTeleport.flags |= WaaRequestFlags.PlayerPosition;
		// Integer z is a grid row scaled by 1.5, as in startxy.
		s_waareqTeleport.pos.x = x;
		s_waareqTeleport.pos.y = 0;
		// Example: row 4 gives z 6.
		s_waareqTeleport.pos.z = z*1.5f;
	}

	public static void TeleportWithPoint(string strDest, Vector3 pos, bool fSaveAfter = true)
	{ 
		TeleportToWaa(strDest, fSaveAfter);

		s_waareqTeleport.flags |= WaaRequestFlags.PlayerPosition;
		s_waareqTeleport.pos = pos;
	}

	public static void TeleportToSavedWaa( string strDest )
	{
		// Here we accept exterior,50,36, (x,y,) because it can happen when the player saves their game
		// immediately after teleporting (unsaved waa transitions).
		string[] aStr = strDest.TrimEnd(',').Split(',');
		// "waa,x,z" comes from saves made right after a teleport; other part counts than 1 or 3
		// are ignored.
		if (aStr.Length == 3)
		{
			// could be coords, let's try it.
			TeleportWithPoint( aStr[0], int.Parse( aStr[1] ), int.Parse( aStr[2] ), false);
		}
		else if( aStr.Length == 1 )
		{
			TeleportToWaa(aStr[0], false);
		}
	}

	/// <summary>
	/// Requests a teleport of the player to the specified waa, if that waa exists.
	/// </summary>
	/// <param name="strWaaid">Waa Id.</param>
	/// <param name="fSaveAfter">True if saving should happen after the transition is complete, for doing things that don't have their own save logic. Defaults to true</param>
	public static void TeleportToWaa( string strWaaid, bool fSaveAfter = true )
	{
		if (string.IsNullOrEmpty(strWaaid))
		{
			return;
		}

		MWaa waa;
		// Unknown waa ids are ignored and leave any pending request unchanged.
		if (ModelManager.Instance.waas.TryGetValue( strWaaid, out waa) == false)
			return;
		
		// A new teleport resets all flags, so FadeUINextTeleport or NoTitleCardNextTeleport must
		// be called after this.
		s_waareqTeleport = WaaRequest.None;
		
		s_waareqTeleport.waaid = strWaaid;

		if( fSaveAfter ) s_waareqTeleport.flags |= WaaRequestFlags.Save;
	}


	/// <summary>
	/// Returns the current waa request wiht a force reload activated if it needs it for some reason
	/// </summary>
	public      WaaRequest	waareqCur       { get { return m_waareqCur;     } }
	private     WaaRequest	m_waareqCur;

	/// <summary>
	/// Returns the teleport request if one exists
	/// </summary>
	public static WaaRequest	waareqTeleport  { get { return s_waareqTeleport; } }



	/// <summary>
	/// Updates the scenery after a script is run
	/// </summary>
	public void UpdateElementsAfterScript()
	{
		UpdateElements();
	}

	/// <summary>
	/// Given a position and horizontal offset f the item, this function returns a position where is shouldn't collide with any blocking scenery
	/// </summary>
	/// <param name="pos">Desired position</param>
	/// <param name="offset">Horizontal offset from the desired position</param>
	public Vector3 PosNearestWalkable( Vector3 pos, Vector2 offset )
	{
		// Each element pushes the position out of its own blocking area in turn, so the result
		// depends on iteration order.
		foreach( Element el in m_mpStrElement.Values )
		{
			pos = el.PosNearestWalkable( pos,offset );
		}

		return pos;
	}

	/// <summary>
	/// Given a position and horizontal width, this function determines if the position passed collides with any blocking scenery
	/// </summary>
	/// <param name="pos">Current position</param>
	/// <param name="dX">Horizontal width of the box at that location that should be considered to collide with blocking scenery</param>
	public bool FIsIntersecting( Vector3 pos, float dX, float dZ )
	{
		foreach( Element el in m_mpStrElement.Values )
		{
			if( el.FIsIntersecting( pos, dX, dZ ) )
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Returns true if the playerid of the current Waa is the same as the waa that's loaded
	/// </summary>
	public bool isLoaded { get { return waa!=null && waa.id == waaid; } }

	/// <summary>
	/// Returns true if the waa is in night time
	/// </summary>
	public bool isDark { get { return waa==null ? false : waa.GetBool("dark"); } }
	
	/// <summary>
	/// Returns true if the waa should suppress use of the world map
	/// </summary>
	public bool suppressMap { get { return waa==null ? false : waa.GetBool("nomap"); } }
	
	/// <summary>
	/// Returns true if the waa should suppress use of the journal
	/// </summary>
	public bool suppressJournal { get { return waa==null ? false : waa.GetBool("nojournal"); } }
	
	/// <summary>
	/// Returns true if the waa should suppress showing a title card before waa introduction scripts run
	/// </summary>
	public bool suppressTitleCard { 
		get {
			// First check the teleport request - this way a title card can be suppressed by a script.
			if (m_waareqCur.F(WaaRequestFlags.SuppressTitleCard)) return true;

			// Test the waa for the setting to suppress it permanently.
			return waa==null ? true : waa.GetBool("notitlecard"); 
		} 
	}

	/// <summary>
	/// Returns true if the waa should suppress showing the player
	/// </summary>
	public bool hidePlayer { get { return waa==null ? false : waa.GetBool("hideplayer"); } }
	
	/// <summary>
	/// Returns true if the waa should turn off ui overlays such as 'wanted', typically during an introductory scene
	/// </summary>
	public bool hideOverlays { get { return waa==null ? true : waa.GetBool("nooverlays"); } }

	/// <summary>
	/// Returns true if the waa representing an interior space
	/// </summary>
	public bool             isInterior { get; private set; }

	/// <summary>
	/// Returns the current camera tilt
	/// </summary>
	public float            cameraTilt { get; private set; }

	/// <summary>
	/// Returns true if the waa uses the vibrato material for its horizon
	/// </summary>
	public bool             isElVibrato { get; private set; }

	/// <summary>
	/// Returns true if the Waa is currently loading or is about to run a load
	/// </summary>
	public bool isLoadingOrGoingToLoad { get { return m_crtLoad != null || !( lastLoadCount == ModelManager.Instance.loadCount ); } }

	private Dictionary<string, Element> m_mpStrElement = new Dictionary<string, Element>();

	private int				lastLoadCount;
	private Coroutine		m_crtLoad;
	private	bool			m_fLoadCoroutinePushedFader;        // true if the load coroutine had pushed a fader. If null is thrown out of teh coroutine, nothing catches it correctly if the coroutine has pushed a fader

	private void Awake()
	{
		// The last instance to wake becomes the singleton; OnDestroy clears it only if it is still
		// this one.
		instance = this;

		m_aryMpr = new List<MovingParallaxRecord>();
		// Keys here must match those passed to CreateSpriteWall so that the tiles exist and can be
		// found by name.
		m_aryMpr.Add( MovingParallaxRecord.Create( "parallax2", sceneryParent ) );
		m_aryMpr.Add( MovingParallaxRecord.Create( "parallax1", sceneryParent ) );
		m_aryMpr.Add( MovingParallaxRecord.Create( "ground", terrainParent ) );
		m_aryMpr.Add( MovingParallaxRecord.Create( "horizon", terrainParent ) );
		m_aryMpr.Add( MovingParallaxRecord.Create( "foregroundparallax", foregroundParent ) );
		m_aryMpr.Add( MovingParallaxRecord.Create( "foregroundparallax1", foregroundParent ) );
		m_aryMpr.Add( MovingParallaxRecord.Create( "foregroundparallax2", foregroundParent ) );
		m_aryMpr.Add( MovingParallaxRecord.Create( "foregroundparallax3", foregroundParent ) );

		// The key arrays are static and built once; four ambient channels map to ambientsound1..4.
		if( s_aStrAmbientSoundKey == null )
		{
			s_aStrAmbientSoundKey  = new string[4];
			s_aStrAmbientVolumeKey = new string[4];

			for( int nSound = 0; nSound < s_aStrAmbientSoundKey.Length; nSound++ )
			{
				s_aStrAmbientSoundKey[nSound] = "ambientsound" + (nSound + 1);
				s_aStrAmbientVolumeKey[nSound] = "ambientvolume" + (nSound + 1);
			}
		}
	}

	private void OnDestroy()
	{
		if( instance == this )
		{
			instance = null;
		}
	}

	private WaaRequest WaareqCurrent()
	{
		WaaRequest waareq = WaaRequest.None;
		
		// A state-machine request wins only if it forces a reload or differs in waa id or uid from
		// the current one.
		if( WestOfLoathing.instance.state_machine.FTryGetWaareq( ref waareq ) )
		{
			if( waareq.F( WaaRequestFlags.ForceReload )
			||  waareq.waaid != m_waareqCur.waaid
			||  waareq.uid != m_waareqCur.uid )
			{
				return waareq;
			}
		}
		
		// A changed model load count means the data was reloaded, so the current waa is reloaded
		// in place.
		if( lastLoadCount != ModelManager.Instance.loadCount )
		{
			if (onWaaReloading != null) {
				onWaaReloading( this );
			}
			waareq = m_waareqCur;
			waareq.flags |= WaaRequestFlags.ForceReload;

			// Preserve the player position so that if the waa was closed because of a leave waa or a game load, then it returns to the same spot once opened
			if( PlayerController.instance != null )
			{
				// The player position is kept so a reload after leaving or loading a game returns
				// to the same spot.
				waareq.pos = PlayerController.instance.transform.position;
				waareq.flags |= WaaRequestFlags.PlayerPosition;
			}
			else
			{
				waareq.flags &= ~WaaRequestFlags.PlayerPosition;
			}
		}

		return waareq;
	}

	private void Update()
	{
		WaaRequest waareq = WaareqCurrent();
		if( !waareq.isNone )
		{
			if( waareq.F( WaaRequestFlags.ForceReload )
				|| waareq.waaid != m_waareqCur.waaid
				|| waareq.uid != m_waareqCur.uid )
			{
				// ForceReload is cleared in the stored copy so the next frame does not load again.
				m_waareqCur = waareq;
				m_waareqCur.flags &= ~WaaRequestFlags.ForceReload;
				
				// Only one load runs at a time; a newer request stops the old coroutine, whose
				// finally block pops its fader.
				if( m_crtLoad != null ) StopCoroutine( m_crtLoad );
				
				lastLoadCount = ModelManager.Instance.loadCount;
				m_crtLoad = StartCoroutine( "IenLoad" );
			}
		}
		
		// Music, ambience and scrolling wait until loading is done so they never read a waa being
		// rebuilt.
		if( m_crtLoad != null ) return;

		//
		// Update global music
		//
		string strPathMusic = null;
		float rVolMusic = 1.0f;
		float dtFadeMusic = -1.0f;
		if( waa != null )
		{
			strPathMusic = waa.GetString( "music" );
			// Volume is stored as a percent. Example: 80 gives 0.8.
			rVolMusic = waa.GetInt( "musicvolume", 100 ) *   0.01f;
			dtFadeMusic =waa.GetFloat( "musicfadetime", -1 );
		}

		// Allow override from mPlayer
		strPathMusic = MPlayer.instance.GetString( "music", strPathMusic );

		SoundPlayer.instance.SetMusic( strPathMusic, rVolMusic, dtFadeMusic );

		//
		// Update ambient sounds
		//
		for( int nSound=0; nSound < s_aStrAmbientSoundKey.Length; nSound++ )
		{
			string strPathAmbient = null;
			float rVolAmbient = 1.0f;
			if( waa != null )
			{
				strPathAmbient = waa.GetString(s_aStrAmbientSoundKey[nSound]);
				rVolAmbient = waa.GetFloat(s_aStrAmbientVolumeKey[nSound],1);
			}
			
			SoundPlayer.instance.SetAmbientSound( nSound, strPathAmbient, rVolAmbient );
		}

		if( waa != null )
		{
			mixerSnapshot = waa.GetString( "mixer" );
		}
		else
		{
			mixerSnapshot = null;
		}

		mixerSnapshot = MPlayer.instance.GetString( "mixer", mixerSnapshot );
		
		//
		// Update elements
		//
		if( m_aryMpr != null && waa != null && !ClockState.IsPaused(ClockState.Clock.World))
		{
			for( int nMpr = 0; nMpr < m_aryMpr.Count; nMpr++ )
			{
				UpdateMovingParallax( m_aryMpr[nMpr] );
			}
		}
	}

	private void UpdateMovingParallax( MovingParallaxRecord mpr )
	{
		int dxySpeed = waa.GetInt( mpr.strKeySpeed );
		if( dxySpeed == 0 ) return;

		// Speed is in world units per second, scaled by the world clock delta, so pausing the
		// world clock stops the scroll.
		float wSpeed = dxySpeed * ClockState.Dt( ClockState.Clock.World );

		float leftEdge = waa.GetFloat( mpr.strKeyLeftEdge );
		float rightEdge = waa.GetFloat( mpr.strKeyRightEdge );

		for( int nChild = 0; nChild < mpr.xfmParent.childCount; nChild++ )
		{
			Transform xfm = mpr.xfmParent.GetChild( nChild );
			// Only children named exactly after the record key move; tiles created by
			// TileSpritesHorizontal carry that name, dropcloths do not.
			if( xfm.gameObject.name != mpr.strName ) continue;

			SpriteRenderer spr = xfm.GetComponent<SpriteRenderer>();
			if( spr == null ) continue;

			float wSprite = spr.bounds.size.x;
			Vector3 posSprite = xfm.position;

			posSprite.x += wSpeed;
			if( dxySpeed > 0 )
			{
				if( posSprite.x > rightEdge )
				{
					// Wraps a sprite back by the full tiled span once it passes the right edge, so
					// a right-moving strip loops endlessly.
					posSprite.x -= rightEdge - leftEdge;
				}
			}
			else
			{
				// For left-moving strips the sprite wraps only after it has fully left, i.e. its
				// left side is a whole sprite width past the left edge.
				if( posSprite.x < leftEdge - wSprite )
				{
					posSprite.x += rightEdge - leftEdge;
				}
			}

			xfm.position = posSprite;
		}
	}

	private IEnumerator IenLoad()
	{
		Fader fader = null;
		try
		{
			WaaRequest waareq = m_waareqCur;

			Popup.instance.ForceUntrigger();

			if( waareq.F( WaaRequestFlags.FadeUI ) || FadeState.instance.uiFader.isOn )
			{
				fader = FadeState.instance.uiFader;
			}
			else
			{
				fader = FadeState.instance.worldFader;
			}
			// The flag stops a second Push when Update restarts this coroutine while an earlier
			// run still held a pushed fader.
			if( !m_fLoadCoroutinePushedFader )
			{
				fader.Push();
				m_fLoadCoroutinePushedFader = true;
			}

			// Waits until the screen is fully faded so teardown and rebuild are hidden.
			while( !fader.isOn )
			{
				yield return null;
			}

			ScriptQueue.ClearAllQueues();

			MWaa waaNext;
			if( waareq.waaid != null
			&&	ModelManager.Instance.waas.TryGetValue( waareq.waaid, out waaNext ) )
			{
				// Clearing must come before the new elements are built, or stale elements from the
				// last waa would remain in the id map.
				Clear();

				// Works on a clone because the load writes edge values into the waa with SetFloat
				// and must not change the shared model.
				waa = waaNext.Clone();

				MPlayer.instance.SetLocation( waaid );

				// The init script runs before geometry and elements are built, so values it sets
				// can shape the layout; onenter runs only after the player is placed and the game
				// saved.
				RunInitScript();

				isElVibrato = waa.GetBool( "elvibrato" );

				string strCamera = waa.GetString( "camera", "exterior" );

				isInterior = strCamera == "interior";
				// Default tilt used when the camera prefab or its Camera is missing; later code
				// tilts walls and the wall toucher by this value.
				cameraTilt = 12;
				GameObject goCamera = Resources.Load<GameObject>("prefabs/camera_" + strCamera);
				if(goCamera != null)
				{
					goCamera = GameObject.Instantiate(goCamera);
					goCamera.transform.SetParent(sceneryParent, true);

					followCamera = goCamera.GetComponent<FollowCamera>();
					if(followCamera != null)
					{
						followCamera.Cut();
					}
					Camera cm = goCamera.GetComponentInChildren<Camera>();
					if( cm!=null )
					{
						Vector3 euler = cm.transform.eulerAngles;
						cameraTilt = euler.x;
					}
				}

				rightEdge = waa.GetFloat( "width", 1.0f );
				leftEdge = 0;

				rightGeom = rightEdge;
				leftGeom = leftEdge;

				// The waa width is given in 1024-unit screens. Example: width 2.5 gives edges 0
				// and 2560.
				leftEdge *= 1024f;
				rightEdge *= 1024f;
				leftGeom *= 1024f;
				rightGeom *= 1024f;

				string strLeft = waa.GetString("leftwall");
				string strRight = waa.GetString("rightwall");

				float native = (float)Screen.width/(float)Screen.height;

				// Record the 16/9 geometry that this thing would be at in the middle of the screen given that conceptual resolution.
				rightGeom16by9 = rightGeom;
				leftGeom16by9 = leftGeom;
				// A fixed 16:9 ratio so the 16:9 edges do not depend on the actual screen.
				var backwardsComp = (16.0f/9.0f);

				// Create the edges for the UI at a flat 4:3 aspect ratio, but extend them as the user widens their resolution.
				// Do not trim them as the users maybe more narrow, because then we could cut off content.
				if(strLeft == null)
				{
					// Without a wall the geometry extends 256 units past the edge, scaled from 4:3
					// to the current aspect. Example: at 16:9 that is 256*1.778/1.333, about 341
					// units.
					leftGeom -= 256 * native / 1.33333f;
					leftGeom16by9 -= 256 * backwardsComp / 1.33333f;
				}
				if(strRight == null)
				{
					rightGeom += 256 * native / 1.33333f;
					rightGeom16by9 += 256 * backwardsComp / 1.33333f;
				}

				CreateGeometry();

				var sorter = sceneryParent.GetComponent<DepthSortingElement>();
				if (sorter) sorter.RequestUpdate();

				UpdateElements();
				CreateClutter();

				if( !hidePlayer )
				{
					float xLeft = leftEdge-256;
					float xRight = rightEdge+256;

					// attach ground toucher
					GameObject goToucher = new GameObject("ground_toucher", new System.Type[]{typeof(GroundTouchDetector)});
					goToucher.transform.SetParent(elementParent, false);
					goToucher.transform.localEulerAngles = new Vector3(90,0,0);

					GroundTouchDetector toucher = goToucher.GetComponent<GroundTouchDetector>();
					Vector2[] colliderpoints = new Vector2[4];
					colliderpoints[0] = new Vector2(xLeft, 0);
					colliderpoints[1] = new Vector2(xRight, 0);
					colliderpoints[2] = new Vector2(xRight, 384);
					colliderpoints[3] = new Vector2(xLeft, 384);
					toucher.points = colliderpoints;
					toucher.onTouch += OnTouchGround;

					// attach wall toucher
					goToucher = new GameObject("wall_toucher", new System.Type[]{typeof(WallTouchDetector)});
					goToucher.transform.SetParent(elementParent, false);
					goToucher.transform.localPosition = new Vector3(0,0,385);
					goToucher.transform.localEulerAngles = new Vector3(cameraTilt,0,0);

					WallTouchDetector toucherw = goToucher.GetComponent<WallTouchDetector>();
					colliderpoints = new Vector2[4];
					colliderpoints[0] = new Vector2(xLeft, 0);
					colliderpoints[1] = new Vector2(xRight, 0);
					colliderpoints[2] = new Vector2(xRight, 1000);
					colliderpoints[3] = new Vector2(xLeft, 1000);
					toucherw.points = colliderpoints;
					toucherw.onTouch += OnTouchGround;
				}

				// Must create clouds after geometry since they depend on geometry to property set themselves up.
				string strSky = waa.GetString("sky");
				if( strSky != null )
				{
					// create the sky
					GameObject goSky = Resources.Load<GameObject>("prefabs/sky_" + strSky);
					if(goSky != null)
					{
						goSky = GameObject.Instantiate(goSky);
						goSky.transform.SetParent(sceneryParent, true);

						CloudSystem cloudsys = GetComponentInChildren<CloudSystem>();
						if( cloudsys != null )
						{
							float right = (waa.GetFloat("width", 1.0f) + 1) * 1024f;
							float left = -1024f;
							cloudsys.Init(left, right);
						}
					}
				}

				if(letterbox != null)
				{
					if(isInterior || waa.GetBool(KEY_FOREGROUNDCURTAINS))
					{
						letterbox.gameObject.SetActive(true);
						letterbox.SetEdges(leftEdge, rightEdge);
					}
					else
					{
						letterbox.gameObject.SetActive(false);
					}
				}
			}

			if( PlayerController.instance != null )
			{
				Vector3 posPlayer = PlayerController.instance.transform.position;
				if( waareq.F( WaaRequestFlags.PlayerPosition ) )
				{
					posPlayer = waareq.pos;
				}
				else if( waa != null )
				{
					string strStartPos = waa.GetString( "startxy" );
					if( !string.IsNullOrEmpty( strStartPos ) )
					{
						string[] aStrCoords = strStartPos.Split( ',' );
						if (aStrCoords.Length == 2)
						{
							Vector3 posStart;

							// startxy is "x,row"; rows are scaled by 1.5 like TeleportWithPoint.
							// Example: "300,4" gives x 300, z 6.
							posStart.x = int.Parse(aStrCoords[0]);
							posStart.y = 0;
							posStart.z = int.Parse(aStrCoords[1]) * 1.5f; // the z coordinate is given in grid rows, so scale it by the grid size here

							posPlayer = posStart; 
						}
					}
				}

				PlayerController.instance.transform.position = posPlayer;
				// The player faces toward the farther edge: right if nearer the left side, else
				// left.
				if( posPlayer.x - leftEdge < rightEdge - posPlayer.x )
				{
					PlayerController.instance.FaceRight();
				}
				else
				{
					PlayerController.instance.FaceLeft();
				}
			}

			string strMap = MPlayer.instance.GetString( "map" );
			if( !string.IsNullOrEmpty( strMap ) )
			{
				MMap mapCur = MMap.MapFind( strMap );
				if( mapCur != null )
				{
					// The map marker is looked up by root waa, then by this waa, and finally the
					// waa id itself is used.
					string nodeindex = MapScroll.StrRootWaa(waaid);

					string nodeMapIcon = mapCur.NodeIdFromWaaid(nodeindex);
					if(string.IsNullOrEmpty(nodeMapIcon))
					{
						nodeMapIcon = mapCur.NodeIdFromWaaid(waaid);
						if(string.IsNullOrEmpty(nodeMapIcon))
						{
							nodeMapIcon = waaid;
						}
					}

					MPlayer.instance.SetMapLocationVisited( nodeMapIcon );
				}
			}

			if( waareq.F( WaaRequestFlags.Save ) )
			{
				WestOfLoathing.AutoSave();
			}

			// Throw out any cached sounds and sprites now that the new waa's assets are loaded.
			SoundLoader.Checkpoint();
			SpriteLoader.Checkpoint();

			RunOnEnter();

			RunPostTransitionScript();
		}
		finally
		{
			// Pops the fader even when the coroutine is stopped or throws, so the screen never
			// stays faded.
			if( fader != null )
			{
				m_fLoadCoroutinePushedFader = false;
				fader.Pop();
			}
		
			m_crtLoad = null;
		}

		// The loaded callback runs outside the try, so it is skipped if the load was stopped or
		// threw.
		if (onWaaLoaded != null) {
			onWaaLoaded( this );
		}
	}

	private void RunInitScript()
	{
		RunScriptWaa( "initscript" );
	}
	
	private void RunOnEnter()
	{
		RunScriptWaa( "onenter" );
	}

	public static void RunPostTransitionScript()
	{
		// The script is cleared before running so a script that asks for another transition is not
		// lost or run twice.
		if( !string.IsNullOrEmpty( scriptRunAfterTransition ) )
		{
			string strScript = scriptRunAfterTransition;
			string strState = scriptStateRunAfterTransition;
			scriptRunAfterTransition = null;
			scriptStateRunAfterTransition = null;
			instance.RunScriptWithReloadElements( strScript, strState );
		}
	}
	
	private void RunScriptWaa( string strKey )
	{
		if( waa == null ) return;

		string strScript = waa.GetString( strKey );
		if( string.IsNullOrEmpty( strScript ) ) return ;

		ScriptContext pContext = new ScriptContext( strScript, MPlayer.instance, waa, /* element = */ null, /* fUserAction */ false );
		if( pContext.isError ) return;
		
		pContext.Run();
	}

	private void RunScriptWithReloadElements(string strScript, string strState)
	{
		ScriptContext context = new ScriptContext(strScript, strState, MPlayer.instance, waa, /* element = */ null, /* fReloadElements */ true);
		if (context.isError) return;

		context.Run();
	}

	private void RunScriptElement( Element element, string strScript )
	{
		ScriptContext pContext = new ScriptContext( strScript, MPlayer.instance, waa, element.element, /* fUserAction */ false );
		pContext.evalContext.AddNamespace("element", element.element);
		pContext.Run();
	}
	
	private void Clear()
	{
		m_mpStrElement.Clear();
		DestroyChildren( elementParent );
		DestroyChildren( terrainParent );
		DestroyChildren( floorElementParent );
		DestroyChildren( backWallParent );
		DestroyChildren( sceneryParent );
		DestroyChildren( foregroundParent );
	}
	
	private void DestroyChildren( Transform xfmParent )
	{
		while( xfmParent.childCount > 0 )
		{
			Transform xfmChild = xfmParent.GetChild(0);

			// Unparenting first makes childCount drop right away, since Destroy only happens at
			// frame end; without it this loop would never end.
			xfmChild.SetParent(null);
			Destroy( xfmChild.gameObject );
		}
	}

	private void CreateClutter()
	{
		int cClutter = waa.GetInt( "cluttercount", 0 );
		if( cClutter == 0 ) return;
		
		List<string> arystrClutterSprites = waa.GetArray( "cluttersprites" );
		if( arystrClutterSprites == null || arystrClutterSprites.Count == 0 ) return;

		GameObject goClutterSystem = new GameObject( "clutter_system", new System.Type[]{ typeof(ClutterSystem) } );
		goClutterSystem.transform.SetParent( elementParent,true );

		ClutterSystem cluttersys = goClutterSystem.GetComponent<ClutterSystem>();
		cluttersys.spriteNames      = arystrClutterSprites.ToArray();
		cluttersys.count            = cClutter;
		cluttersys.seed             = (uint)waa.GetInt("clutterseed");
		cluttersys.hasColliders     = waa.GetBool("cluttersolid");
		cluttersys.hasShadows       = waa.GetBool("cluttershadow");
	}

	public Element ElementForId( string strId )
	{
		Element element;
		if( m_mpStrElement.TryGetValue( strId, out element ) ) return element;
		
		return null;
	}

	private void UpdateElements()
	{
		List<Element> aryElCreated = null;

		Element elPlayer = null;
		// Existing elements are kept by id and reinitialised, so this may run again after scripts
		// without duplicates.
		foreach( MWaa.MElement mElement in waa.elements )
		{
			Element element;
			m_mpStrElement.TryGetValue( mElement.id, out element );
			if( element == null )
			{
				// first time create
				element = new GameObject( mElement.id, typeof( Element ) ).GetComponent<Element>();
				m_mpStrElement[mElement.id] = element;
			}

			if( mElement.id == ID_ELEMENT_PARDNER )
			{ // if this set of sprites represents the pardner, get the appropriate data from cold storage

				int iPardner = MPlayer.instance.pardnerIndex;
				// The pardner, horse and coldstorage elements take data from cold storage without
				// overwriting waa values; if missing they are force-disabled.
				MWaa.MElement mElementPardner = MWaa.ElementFromColdStorage( "pardner_" + iPardner );
				if( mElementPardner != null )
				{
					mElement.CopyNoOverwrite( mElementPardner );
				}
				else
				{
					mElement.SetBool( "__forcedisable", true );
				}
			}
			else if( mElement.id == ID_ELEMENT_HORSE )
			{ // if this set of sprites represents the horse, get the appropriate data from cold storage

				int iHorse = MPlayer.instance.horseIndex;
				MWaa.MElement mElementHorse = MWaa.ElementFromColdStorage( "horse_" + iHorse );
				if( mElementHorse != null )
				{
					mElement.CopyNoOverwrite( mElementHorse );
				}
				else
				{
					mElement.SetBool( "__forcedisable", true );
				}
			}
			else if( mElement.id == ID_ELEMENT_PLAYER )
			{
				elPlayer = element;
				elPlayer.isPlayer = true;
			}
			else if( mElement.GetBool( "coldstorage" ) )
			{
				MWaa.MElement mElementColdstorage = MWaa.ElementFromColdStorage( mElement.id );
				if( mElementColdstorage != null )
				{
					mElement.CopyNoOverwrite( mElementColdstorage );
				}
				else
				{
					mElement.SetBool( "__forcedisable", true );
				}
			}

			bool fCreated = element.FInit( mElement );
			if( element.isFloorDecal )
			{
				element.transform.SetParent( floorElementParent, true );
			}
			else if( element.isBackWall )
			{
				element.transform.SetParent( backWallParent, true );
			}
			else
			{
				element.transform.SetParent( elementParent, true );
			}

			foreach( Shootable shootable in element.GetComponentsInChildren<Shootable>() )
			{
				// Shootable handlers are added on every call, so repeated updates can stack
				// handlers on the same element.
				shootable.onShoot += delegate(Vector3 Vector3) { OnShootElement(element); };
			}

			if( fCreated )
			{   // functions that run when the element is first created into the world

				string strScriptOnCreate = element.onCreateScript;
				if( !string.IsNullOrEmpty( strScriptOnCreate ) )
				{
					// On-create scripts are gathered and run only after every element exists and
					// is parented, so they can refer to other elements.
					if( aryElCreated == null ) aryElCreated = new List<Element>();
					aryElCreated.Add( element );
				}
			}
		}

		if( elPlayer == null && !hidePlayer )
		{   // If there is no player element, create one

			// A player element is made only if none is mapped and the waa does not hide the
			// player.
			if( !m_mpStrElement.TryGetValue( ID_ELEMENT_PLAYER, out elPlayer ) )
			{
				GameObject goPlayer = new GameObject( ID_ELEMENT_PLAYER, typeof( Element ) );
				goPlayer.transform.SetParent(elementParent,true);
				elPlayer = goPlayer.GetComponent<Element>();
				m_mpStrElement[ID_ELEMENT_PLAYER] = elPlayer;
				elPlayer.isPlayer = true;
			}
		}

		if( aryElCreated != null )
		{
			for( int iElement = 0; iElement < aryElCreated.Count; iElement++ )
			{
				Element element = aryElCreated[iElement];
				string strScriptOnCreate = element.onCreateScript;

				RunScriptElement( element, strScriptOnCreate );
			}
		}

		// The path mesh is rebuilt last so it sees every blocking element.
		PathMesh.Rebuild( rightEdge );
	}

	private void OnShootElement( Element element )
	{
		if( hidePlayer ) return;
		
		PlayerController player = PlayerController.instance;
		if( player == null ) return;
		
		player.RequestMoveToElement( element );
	}

	private void OnTouchGround( Vector3 pos )
	{
		if( hidePlayer ) return;

		PlayerController player = PlayerController.instance;
		if( player == null ) return;

		player.RequestMoveToPoint( pos );
	}

	private void CreateGeometry()
	{
		string strLeft = waa.GetString("leftwall");
		string strRight = waa.GetString("rightwall");

		// Interiors and waas with a side wall get a larger ground so its edges are hidden under
		// walls and dropcloth.
		bool needDropcloth = isInterior;
		if(!needDropcloth)
		{
			bool needWall = !string.IsNullOrEmpty(strLeft) || !string.IsNullOrEmpty(strRight);
			if(needWall == true) needDropcloth = true;
		}

		Sprite sprGroundtexture = SpriteLoad( waa.GetString( "groundtexture" ) );
		if( sprGroundtexture != null )
		{
			float left = leftGeom;
			float right = rightGeom;

			float bottom = 0;
			float top = 384;

			// ground
			if(needDropcloth)
			{
				left -= 5;
				right += 5;
				top += 15;
			}
			else
			{
				top += .1f;
			}

			Vector3 pos;
			pos.x = left;
			pos.y = 0;
			pos.z = bottom;

			Vector3 eulers = Vector3.right * 90;

			Vector3 scale;
			scale.x = 1;
			// The ground is stretched to the full 384-unit depth (plus margin): depth over the
			// sprite height in world units.
			scale.y = (top-bottom) / (sprGroundtexture.rect.height/sprGroundtexture.pixelsPerUnit);
			scale.z = 1;

			List<Sprite> aryspr = new List<Sprite>();
			aryspr.Add( sprGroundtexture );

			TileSpritesHorizontal( "ground", aryspr, aryspr, 1, pos, eulers, scale, new Color32( 0xff, 0xff, 0xff, 0xff ), 600, right, left, terrainParent );
		}

		// Side of cliffs behind player
		CreateSpriteWall( "horizon", Vector3.forward * 384 + Vector3.down * 0.1f, Color.white, 800, terrainParent, isElVibrato ? WestOfLoathing.instance.elVibratoMaterial : null, false, 0, Color.white );

		Color colParallax0 = Color.white * WorldConstants.ParallaxColorForPlane(0);
		CreateSpriteWall( "parallax1", Vector3.up * WorldConstants.ParallaxYForPlane(0) + Vector3.forward * WorldConstants.ParallaxZForPlane(0), colParallax0.WithAlpha(1), 400, sceneryParent, null, true, WorldConstants.ParallaxDropclothHeightForPlane(0), colParallax0.WithAlpha(1) );

		Color colParallax1 = Color.white * WorldConstants.ParallaxColorForPlane(1);
		CreateSpriteWall( "parallax2", Vector3.up * WorldConstants.ParallaxYForPlane(1) + Vector3.forward * WorldConstants.ParallaxZForPlane(1), colParallax1.WithAlpha(1), 200, sceneryParent, null, true, WorldConstants.ParallaxDropclothHeightForPlane(1), colParallax1.WithAlpha(1) );

		for( int nForeground = 0; nForeground < 3; nForeground++ )
		{
			string strKey = "foregroundparallax";
			if( nForeground > 0 )
			{
				strKey += ( nForeground + 1 );
			}

			CreateSpriteWall( strKey, Vector3.up * 0.0f + Vector3.forward * 0.0f, ( Color.white * waa.GetFloat( "foregroundbrightness", 1 ) ).WithAlpha(1), 21000, foregroundParent, null, true, 50+nForeground, (Color.white * 0).WithAlpha(1));
		}

		string strLeftTerrain = waa.GetString("leftwall");
		if( strLeftTerrain != null )
		{
			Sprite sprite = SpriteLoader.SpriteForName( strLeftTerrain );
			if( sprite )
			{
				GameObject go = new GameObject( "left_wall" );
				SpriteRenderer spriteRenderer = go.AddComponent<SpriteRenderer>();
				spriteRenderer.sprite = sprite;
				spriteRenderer.sortingOrder = 800;
				Transform xfm = go.transform;
				xfm.position = Vector3.forward * 384;
				xfm.eulerAngles = Vector3.up * 90;
				// Side walls are turned 90 degrees and scaled so their width covers the 384-unit
				// depth.
				xfm.localScale = new Vector3( 384 / (sprite.rect.width / sprite.pixelsPerUnit), 1, 1 );
				xfm.SetParent( terrainParent, true );
			}

			// dropcloth is between player level and terrain background
			if( sprite )
			{
				GameObject go = new GameObject("left_wall_dropcloth");
				SpriteRenderer spriteRenderer = go.AddComponent<SpriteRenderer>();
				spriteRenderer.sprite = dropclothWhite;
				spriteRenderer.color = Color.black;
				spriteRenderer.sortingOrder = 800;
				Transform xfm = go.transform;
				float height = sprite.rect.height / sprite.pixelsPerUnit;
				xfm.position = Vector3.up * height;
				xfm.eulerAngles = Vector3.up * 180;
				xfm.localScale = new Vector3( 1024f, height, 1 );
				xfm.SetParent( terrainParent, true );
			}
		}
		string strRightTerrain = waa.GetString("rightwall");
		if( strRightTerrain != null )
		{
			Sprite sprite = SpriteLoader.SpriteForName( strRightTerrain );
			if( sprite )
			{
				GameObject go = new GameObject( "right_wall" );
				SpriteRenderer spriteRenderer = go.AddComponent<SpriteRenderer>();
				spriteRenderer.sprite = sprite;
				spriteRenderer.sortingOrder = 800;
				Transform xfm = go.transform;
				xfm.position = Vector3.forward * 384 + Vector3.right * rightEdge;
				xfm.eulerAngles = Vector3.up * 90;
				xfm.localScale = new Vector3( 384 / (sprite.rect.width / sprite.pixelsPerUnit), 1, 1 );
				xfm.SetParent( terrainParent, true );
			}
			
			// dropcloth is between player level and terrain background
			if( sprite )
			{
				GameObject go = new GameObject("right_wall_dropcloth");
				SpriteRenderer spriteRenderer = go.AddComponent<SpriteRenderer>();
				spriteRenderer.sprite = dropclothWhite;
				spriteRenderer.color = Color.black;
				spriteRenderer.sortingOrder = 800;
				Transform xfm = go.transform;
				float height = sprite.rect.height / sprite.pixelsPerUnit;
				xfm.position = Vector3.right * rightEdge + Vector3.up * height;
				xfm.localScale = new Vector3( 1024f, height, 1 );
				xfm.SetParent( terrainParent, true );
			}
		}

		// create corners
		string cornersprite = waa.GetString("cornersprite");
		if( !string.IsNullOrEmpty( cornersprite ) )
		{
			Sprite sprite = SpriteLoader.SpriteForName( cornersprite );
			if( sprite != null )
			{
				GameObject gocorner = new GameObject("corner_left", new System.Type[]{typeof(SpriteRenderer)});
				SpriteRenderer sprite_renderer = gocorner.GetComponent<SpriteRenderer>();
				sprite_renderer.sprite = sprite;
				sprite_renderer.sortingOrder = 801;
				Transform xfm = sprite_renderer.transform;
				xfm.position = new Vector3(0, 0, 384);
				xfm.SetParent(terrainParent, true);
				// The copy keeps the corner's position and is turned to lie on the side wall.
				gocorner = GameObject.Instantiate(gocorner);
				xfm = gocorner.transform;
				xfm.SetParent(terrainParent, true);
				xfm.eulerAngles = new Vector3(0, 90, 0);
			}

			if( sprite != null )
			{
				GameObject gocorner = new GameObject("corner_right", new System.Type[]{typeof(SpriteRenderer)});
				SpriteRenderer sprite_renderer = gocorner.GetComponent<SpriteRenderer>();
				sprite_renderer.sprite = sprite;
				sprite_renderer.sortingOrder = 801;
				Transform xfm = sprite_renderer.transform;
				xfm.position = new Vector3(rightEdge, 0, 384);
				xfm.localScale = new Vector3(-1, 1, 1);
				xfm.SetParent(terrainParent, true);
				gocorner = GameObject.Instantiate(gocorner);
				xfm = gocorner.transform;
				xfm.SetParent(terrainParent, true);
				xfm.eulerAngles = new Vector3(0, -90, 0);
			}
		}

		// attach renderers to groups
		{
			// Terrain and foreground renderers move to depth-group layers 1 and 3 only after
			// everything above has been built.
			string strLayerMid = DepthSortingElement.s_mpDgroupLayerName[1];
			foreach( Renderer renderer in terrainParent.GetComponentsInChildren<Renderer>() )
			{
				renderer.sortingLayerName = strLayerMid;
			}
		}
		{
			string strLayerMid = DepthSortingElement.s_mpDgroupLayerName[3];
			foreach( Renderer renderer in foregroundParent.GetComponentsInChildren<Renderer>() )
			{
				renderer.sortingLayerName = strLayerMid;
			}
		}
	}

	private void CreateSpriteWall(string strKey, Vector3 posBase, Color col, int nDrawOrder, Transform xfmParent, Material matReplace, bool fCreateDropcloth, float dYDropcloth, Color colDropcloth)
	{
		bool fUpdateSpriteMaterial = false;
		if( matReplace == null )
		{ // try to load the material with the backup key
			string strMaterial = waa.GetString( strKey + "shader" );
			if( !string.IsNullOrEmpty( strMaterial ) )
			{
				matReplace = Resources.Load<Material>( "materials/" + strMaterial );
			}
		}
		if( matReplace != null )
		{
			fUpdateSpriteMaterial = true;
		}

		List<Sprite> arysprLeft;
		List<Sprite> aryspr;
		int cSprRepeat;
		if( !FTryLoadSpriteList( waa.GetString( strKey ), out arysprLeft, out aryspr, out cSprRepeat, fUpdateSpriteMaterial ) )
		{
			return; // no sprites that exist for this wall
		}

		// The offset key shifts both tiles and dropcloth vertically.
		float dyOffset = waa.GetInt( strKey + "offset" );
		posBase += Vector3.up * dyOffset;

		Vector3 eul = Vector3.zero;
		bool fTilt = waa.GetBool( strKey + "tilt" );
		if( fTilt )
		{
			eul.x = cameraTilt;
		}
		float s = 1;

		float alpha = waa.GetFloat( strKey + "alpha", 1 );
		TileSpritesHorizontal( strKey, arysprLeft, aryspr, cSprRepeat, posBase, eul, Vector3.one*s, ((Color)col).WithAlpha( alpha ), nDrawOrder, rightGeom, leftGeom, xfmParent, matReplace );

		if( fCreateDropcloth )
		{
			// make backdrop
			GameObject go = new GameObject( strKey + "_dropcloth" );
			SpriteRenderer spriteRenderer = go.AddComponent<SpriteRenderer>();
			spriteRenderer.sprite = dropclothWhite;
			spriteRenderer.color = colDropcloth.WithAlpha( alpha );
			spriteRenderer.sortingOrder = nDrawOrder;
			Transform xfm = go.transform;
			// Subtracting Vector3.left adds leftGeom, so the dropcloth starts at the left geometry
			// edge and spans to the right one.
			xfm.position = posBase - Vector3.left * leftGeom;
			xfm.localScale = new Vector3( rightGeom - leftGeom, dYDropcloth, 1 );
			xfm.SetParent( xfmParent, true );
		}
	}

	private void TileSpritesHorizontal( string strKey, List<Sprite> arySprLeft, List<Sprite> arySpr, int cSprRepeat, Vector3 posBase, Vector3 eul, Vector3 vecScale, Color32 col, int nDrawOrder, float width, float widthLeft, Transform xfmParent, Material matReplace = null)
	{
		Vector3 pos = posBase;
		int iSpr = 0;
		float x = posBase.x;
		int iSprEnd = arySpr.Count - cSprRepeat;

		// scrolling parallax backgrounds need extra space horizontally to compensate for the fact
		// that hardcoded background pieces are not guaranteed to cover the seam when they move off-
		// screen. This is the reported "black bar on the side" issue
		int cSprMinimum = 0;
		float widthSourceRight = width;
		// A non-zero speed under the same key that UpdateMovingParallax reads marks this backdrop
		// as scrolling.
		int speed = waa.GetInt( strKey + "speed" );
		if( speed != 0 )
		{
			cSprMinimum = arySpr.Count;
			float maxpicwidth = 0;
			for( int iisprite = 0; iisprite < arySpr.Count; iisprite++ )
			{
				Sprite picwidthsprite = arySpr[iisprite];
				// Widths are in world units: texture pixels over pixels per unit, times the
				// horizontal scale.
				maxpicwidth = Mathf.Max( maxpicwidth, vecScale.x * picwidthsprite.rect.width / picwidthsprite.pixelsPerUnit );
			}

			widthSourceRight += maxpicwidth;
		}

		int cSpr = 0;
		// Keeps placing tiles until the run reaches the right geometry edge; when the backdrop
		// scrolls it also places at least one full pass of the list, so every piece appears once
		// even in a narrow scene.
		while( x < widthSourceRight || cSpr < cSprMinimum )
		{
			GameObject go = new GameObject(strKey, new System.Type[]{typeof(SpriteRenderer)});
			SpriteRenderer spriteRenderer = go.GetComponent<SpriteRenderer>();
			Sprite spr = arySpr[iSpr];
			spriteRenderer.sprite = spr;
			spriteRenderer.color = col;
			spriteRenderer.sortingOrder = nDrawOrder;

			if( matReplace != null )
			{
				spriteRenderer.material = matReplace;
			}

			float sprw = vecScale.x * spr.rect.width / spr.pixelsPerUnit;
			Transform xfm = go.transform;
			xfm.eulerAngles = eul;
			xfm.localScale = vecScale;
			xfm.localPosition = pos;
			xfm.SetParent( xfmParent, true );

			Vector3 dPos = sprw * Vector3.right;
			pos += dPos;
			x += sprw;

			cSpr++;
			iSpr++;

			// After the last sprite, cycling restarts at the first of the final cSprRepeat
			// sprites, so earlier entries appear once as a lead-in. Example: 5 sprites with
			// cSprRepeat 2 give 0,1,2,3,4,3,4,3,4...
			if( iSpr >= iSprEnd + cSprRepeat )
			{
				iSpr = iSprEnd;
			}
		}

		float widthExtra = x;

		// Now extend to the left if needed
		x = posBase.x;
		iSpr = 0;
		pos = posBase;
		while( x > widthLeft )
		{
			// Walks the left list backwards with wrap-around, so the piece nearest the base
			// position is the last entry of the left list.
			iSpr = ( iSpr + arySprLeft.Count - 1 ) % arySprLeft.Count;
			Sprite spr = arySprLeft[iSpr];

			float sprw = vecScale.x * spr.rect.width / spr.pixelsPerUnit;
			Vector3 dPos = sprw * Vector3.right;
			pos -= dPos;
			x -= sprw;

			GameObject go = new GameObject(strKey, new System.Type[]{typeof(SpriteRenderer)});
			SpriteRenderer spriteRenderer = go.GetComponent<SpriteRenderer>();
			spriteRenderer.sprite = spr;
			spriteRenderer.color = col;
			spriteRenderer.sortingOrder = nDrawOrder;

			if( matReplace != null )
			{
				spriteRenderer.material = matReplace;
			}

			Transform xfm = go.transform;
			xfm.eulerAngles = eul;
			xfm.localScale = vecScale;
			xfm.localPosition = pos;
			xfm.SetParent( xfmParent, true );
		}

		float leftedge = x;

		// For right-moving backdrops both recorded edges move right by the extra width added
		// above, so the wrap span in UpdateMovingParallax keeps the length of the laid-out strip.
		if( speed > 0 )
		{
			// for scrolling backgrounds, allow for an elongated parallaxing background to be passed
			// in, in the idea that it should continue to parallax once it goes out of bouncs to the
			// right.
			widthExtra -= width - widthSourceRight;
			leftedge -= width - widthSourceRight;
		}

		// These values are read back each frame by UpdateMovingParallax as the wrap limits for
		// this key, so they must be written into the waa copy after tiling.
		waa.SetFloat( strKey + "rightedge", widthExtra );
		waa.SetFloat( strKey + "leftedge", leftedge );
	}

	private Sprite SpriteLoad( string str, float pixelsPerUnit = -1, bool fRect=false )
	{
		if( fRect )
		{
			return SpriteLoader.SpriteLoadRectQuick( str, pixelsPerUnit );
		}
		else
		{
			return SpriteLoader.SpriteForName( str, pixelsPerUnit );
		}
	}

	private bool FTryLoadSpriteList( string str, out List<Sprite> arySprLeft, out List<Sprite> arySpr, out int cSprRepeat, bool fRects = false, float pixelsPerUnit = -1 )
	{
		arySprLeft = null;
		arySpr = null;
		cSprRepeat = -1;
		
		if( string.IsNullOrEmpty( str ) ) return false;
		
		arySpr = new List<Sprite>();

		int cSpritesEmpty = 0;
		string[] aStrSprites = str.Split(',');
		foreach( string strSprite in aStrSprites )
		{
			// A leading '-' marks a sprite that is only used when extending left, and '*' gives
			// the repeat count; an empty entry between commas would fail on this index.
			if( strSprite[0] == '-' )
			{
				Sprite spr = SpriteLoad( strSprite.Substring(1), pixelsPerUnit, fRects );
				if( spr != null )
				{
					if( arySprLeft == null ) arySprLeft = new List<Sprite>();
					arySprLeft.Add( spr );
				}
			}
			else if( strSprite[0] == '*' )
			{
				cSprRepeat = int.Parse( strSprite.Substring(1) );
			}
			else
			{
				Sprite spr = SpriteLoad( strSprite, pixelsPerUnit, fRects );
				if( spr != null )
				{
					arySpr.Add( spr );
				}
				else
				{
					cSpritesEmpty++;
				}
			}
		}
		
		if( arySpr.Count == 0 )
		{
			return false;
		}

		// A missing or non-positive "*n" entry means the whole list repeats.
		if( cSprRepeat <= 0 )
		{
			cSprRepeat = arySpr.Count;
		}
		else
		{
			// The repeat count is cut by the number of names that failed to load and clamped to
			// 1..loaded count. Example: "*3" with one missing sprite and 4 loaded gives 2.
			cSprRepeat = Mathf.Max( 1, Mathf.Min( ( cSprRepeat - cSpritesEmpty ), arySpr.Count ) );
		}

		if( arySprLeft == null )
		{
			// Without dedicated left sprites, leftward extension reuses the main list.
			arySprLeft = arySpr;
		}

		return true;
	}

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.grey;
		DrawGizmos();
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.yellow;
		DrawGizmos();
	}
	
	private void DrawGizmos()
	{
		// Shows the playable edges, then the wider geometry edges, around the same center.
		Vector3 VecMin = new Vector3( leftEdge, 0, 0 );
		Vector3 VecMax = new Vector3(  rightEdge,  256, 384 );
		Vector3 p = (VecMin+VecMax)*0.5f;
		Gizmos.DrawWireCube( p, VecMax-VecMin );

		VecMin.x = leftGeom;
		VecMax.x = rightGeom;
		Gizmos.DrawWireCube( p, VecMax-VecMin );
	}
}
