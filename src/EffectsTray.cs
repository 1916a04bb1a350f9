/*
 * Keeps a tray of EffectTrayButtons in step with MPlayer.instance.effects, a map from effect id to
 * count, and slides the tray open, closed or out of view. Each Update adds buttons for new
 * effects, refreshes counts and tooltips, and destroys buttons whose effects are gone. It then
 * decides whether the tray is hidden. ToggleOpenClosed flips the closed flag, which is kept among
 * the player's bools. PosTarget turns the hidden and closed flags into a target position that
 * Update approaches a capped step at a time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class EffectsTray : MonoBehaviour
{
	private const string KEY_EFFECTS_CLOSED = "__UI_EFFECTS_TRAY_CLOSED";
	public float hideOffset = 10f;
	public float openCloseTime = 0.25f;
	public int maxButtonParentRootWidth = 768;

	public Transform buttonParent;
	public EffectTrayButton buttonPrefab;
	public LayoutElement buttonParentRootLayout;
	public Image stateImage;
	public Sprite showSprite;
	public Sprite hideSprite;
	public Text effectCountText;

	private List< EffectTrayButton > m_aryEtb = new List< EffectTrayButton >();
	private Vector3 m_posBase;
	private bool m_fHidden;
	private bool m_fClosed;
	private int m_wButtons;
	private bool m_fScrollToEnd;
	private ScrollRect m_scroll;

	private void Start()
	{
		m_posBase = transform.localPosition;
		m_fHidden = true;
		SetClosed( MPlayer.instance.GetBool( KEY_EFFECTS_CLOSED ) );
		// m_wButtons is still 0 here, so the closed offset is not applied yet; the first Update
		// measures the width and slides there.
		transform.localPosition = PosTarget();
		m_scroll = GetComponentInChildren< ScrollRect >();
	}

	private void Update()
	{
		if( m_scroll != null ) {
			Vector2 vec = m_scroll.normalizedPosition;
			// Set when a button was added; a normalized position of (1,1) shows the end of the
			// list.
			if( m_fScrollToEnd ) {
				m_fScrollToEnd = false;
				vec = Vector2.one;
			} else {
				vec.x = Mathf.Clamp01( vec.x );
				vec.y = Mathf.Clamp01( vec.y );
			}
			m_scroll.normalizedPosition = vec;
		}

		MPlayer mplayer = MPlayer.instance;
		foreach( var kvp in mplayer.effects ) {
			int n = -1;
			int i;
			// Linear search by effect id; n stays -1 when no button exists yet.
			for( i = 0; i < m_aryEtb.Count; i++ ) {
				if( m_aryEtb[i].effectid == kvp.Key ) {
					n = i;
					break;
				}
			}

			EffectTrayButton etb;
			if( n >= 0 ) {
				etb = m_aryEtb[n];
				if( etb.count != kvp.Value ) {
					etb.count = kvp.Value;
					MEffect effectFullDescription = ModelManager.GetEffect( kvp.Key );
					if( effectFullDescription != null ) {
						etb.tooltipText = effectFullDescription.StrFullDescription( kvp.Value );
					}
				}
				m_aryEtb[n].count = kvp.Value;
				continue;
			}

			MEffect effect = ModelManager.GetEffect( kvp.Key );
			// Effects without a model entry get no button and are looked up again every frame.
			if( effect == null ) {
				continue;
			}

			etb = Instantiate< EffectTrayButton >( buttonPrefab );
			etb.transform.SetParent( buttonParent, false );
			m_aryEtb.Add( etb );
			etb.name = kvp.Key;
			etb.effectid = kvp.Key;
			etb.tooltipText = effect.StrFullDescription( kvp.Value );

			Sprite sprite = SpriteLoader.SpriteForName( effect.GetString( "icon" ) );
			if( sprite != null ) {
				etb.icon = sprite;
			}

			etb.count = kvp.Value;
			m_fScrollToEnd = true;
		}

		// Walks backwards so RemoveAt does not skip the following button.
		for( int i = m_aryEtb.Count-1; i >= 0; i-- ) {
			EffectTrayButton etb = m_aryEtb[i];
			if( mplayer.effects.ContainsKey( etb.effectid ) ) {
				continue;
			}

			Destroy( etb.gameObject );
			m_aryEtb.RemoveAt( i );
		}

		m_fHidden = true;
		if( Waa.instance != null && Waa.instance.hideOverlays ) {
			m_fHidden = true;
		} else if( ClockState.IsPaused( ClockState.Clock.World ) ) {
			m_fHidden = true;
		} else if( WestOfLoathing.instance == null || WestOfLoathing.instance.hideUI ) {
			m_fHidden = true;
		} else {
			m_fHidden = m_aryEtb.Count == 0;
		}

		if( effectCountText != null ) { // do before size calculations
			if( m_fClosed ) {
				effectCountText.gameObject.SetActive( true );
				effectCountText.text = m_aryEtb.Count.ToString();
			} else {
				effectCountText.gameObject.SetActive( false );
			}
		}

		RectTransform rtf = buttonParent as RectTransform;
		Rect rect = rtf.rect;
		m_wButtons = Mathf.CeilToInt( rect.width );

		// The parent's width, capped at maxButtonParentRootWidth, becomes the root's minimum width
		// and the slide distance when closed.
		if( buttonParentRootLayout != null ) {
			m_wButtons = Mathf.Min( m_wButtons, maxButtonParentRootWidth );
			buttonParentRootLayout.minWidth = m_wButtons;
		}

		Vector3 vecTarget = PosTarget();
		Vector3 posCur = transform.localPosition;
		Vector3 vecDist = vecTarget - posCur;
		// Each axis moves at most its full slide distance times dt / openCloseTime, so a full
		// slide takes openCloseTime; with 0.25 and a 0.05 s frame, a 300-wide tray moves at most
		// 60 units.
		float wAnim = ClockState.Dt( ClockState.Clock.Dialog ) / openCloseTime;
		float xMax = wAnim * m_wButtons;
		float yMax = wAnim * Mathf.Abs( hideOffset );
		vecDist.x = Mathf.Clamp( vecDist.x, -xMax, xMax );
		vecDist.y = Mathf.Clamp( vecDist.y, -yMax, yMax );
		transform.localPosition = posCur + vecDist;
	}

	public void ToggleOpenClosed()
	{
		SoundPlayer.ButtonClick();
		SetClosed( !m_fClosed );
	}

	private void SetClosed( bool fClosed )
	{
		m_fClosed = fClosed;
		if( stateImage != null ) {
			stateImage.sprite = m_fClosed ? showSprite : hideSprite;
			MPlayer.instance.SetBool( KEY_EFFECTS_CLOSED, m_fClosed );
		}
	}

	private Vector3 PosTarget()
	{
		Vector3 vec = m_posBase;
		if( m_fClosed ) {
			// Closed shifts left by the button width; hidden shifts by hideOffset on y.
			vec.x -= m_wButtons;
		}
		if( m_fHidden ) {
			vec.y += hideOffset;
		}
		return vec;
	}
}
