/*
 * Shows a one-line text prompt, filters what may be typed and hands the entered text to
 * subscribers of onFilled when Enter is pressed. Start pushes a prompt state onto Controls and
 * activates the field, then Update watches Controls.prompt for Enter and calls Submit. Submit
 * invokes the callbacks, pops the prompt state and destroys the object. PopDisableKeys makes that
 * pop happen once, whether the object ends through Submit or is destroyed another way. Configure
 * can set the length limit and allowed characters from a named style bucket, and OnValidateInput
 * enforces them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public class DialogPrompt : MonoBehaviour
{
	public delegate void PromptCallback( string str );
	private const string DEFAULT_ALLOWED_SYMBOLS = " '\"()";
	private const int INITIAL_WAIT_FRAMES = 1;

	public Text label;
	public InputField input;
	public Text inputPlaceholder;

	private PromptCallback cr;

	public string allowedCharacters;

	[SerializeField]
	private int characterLimit;

	/// <summary>
	/// Frames still to skip after Awake; while above zero, Update ignores Enter and OnValidateInput
	/// rejects every character.
	/// </summary>
	private int m_cWaitFrames;
	private bool m_fPopDisableControls;

	public int sizePerCharacter = 25;
	public int extraSize = 25;

	/// <summary>
	/// Lock-free add and remove: each loop reads cr, builds the combined delegate and retries if
	/// another thread replaced cr before the exchange.
	/// </summary>
	public event PromptCallback onFilled {
		add {
			PromptCallback origValue, newValue;
			do {
				origValue = cr;
				newValue = (PromptCallback) Delegate.Combine( origValue, value );
			} while( Interlocked.CompareExchange( ref cr, newValue, origValue ) != origValue );
		}
		remove {
			PromptCallback origValue, newValue;
			do {
				origValue = cr;
				newValue = (PromptCallback) Delegate.Remove( origValue, value );
			} while( Interlocked.CompareExchange( ref cr, newValue, origValue ) != origValue );
		}
	}

	public string text {
		get { return label.text; }
		set { label.text = value; }
	}

	public string defaultOutput {
		get { return inputPlaceholder.text; }
		set { inputPlaceholder.text = value; }
	}

	public int maxLength {
		get { return characterLimit; }
		set {
			characterLimit = value;
			if( input != null ) {
				input.characterLimit = characterLimit;
				LayoutElement le = input.GetComponent<LayoutElement>();
				if( le != null ) {
					// Width grows with the limit; with the default sizes a limit of 10 gives 25 +
					// 10 * 25 = 275.
					le.preferredWidth = extraSize + characterLimit * sizePerCharacter;
				}
			}
		}
	}

	private void Awake()
	{
		input.onValidateInput += OnValidateInput;
		m_cWaitFrames = INITIAL_WAIT_FRAMES;
	}

	private void Start()
	{
		m_fPopDisableControls = true;
		Controls.PushPrompt();
		input.ActivateInputField();
	}

	private void PopDisableKeys()
	{
		if( !m_fPopDisableControls ) {
			return;
		}
		m_fPopDisableControls = false;
		Controls.PopPrompt();
	}

	private void OnDestroy()
	{
		PopDisableKeys();
	}

	private void Update()
	{
		if( m_cWaitFrames > 0 ) {
			m_cWaitFrames--;
			return;
		}

		if( Controls.prompt.GetKey( KeyCode.Return ) || Controls.prompt.GetKey( KeyCode.KeypadEnter ) ) {
			Submit();
		}
	}

	public void Configure( string strPromptStyle )
	{
		MBucket btPrompt = ModelManager.GetBucket( strPromptStyle );
		if( btPrompt != null ) {
			for( int i = 0; i < btPrompt.lines.Count; i++ ) {
				string str = btPrompt.lines[i];
				// A line such as "length:12" sets maxLength to 12; Substring(7) drops the
				// "length:" prefix, just as Substring(11) drops "characters:".
				if( str.StartsWith( "length:" ) ) {
					int n;
					if( int.TryParse( str.Substring( 7 ), out n ) ) {
						maxLength = n;
					} else {
						MEvalContext.LogErrorStatic( "Prompt style bucket [" + strPromptStyle + "] has invalid length specifier [" + str + "]" );
					}
				} else if( str.StartsWith( "characters:" ) ) {
					string strAllowed = str.Substring( 11 );
					if( !string.IsNullOrEmpty( strAllowed ) ) {
						allowedCharacters = strAllowed;
					} else {
						MEvalContext.LogErrorStatic( "Prompt style bucket [" + strPromptStyle + "] seems to allow no characters due to [" + str + "]" );
					}
				} else {
					MEvalContext.LogErrorStatic( "Prompt style bucket [" + strPromptStyle + "] contains the unexpected line [" + str + "]" );
				}
			}
		} else {
			MEvalContext.LogErrorStatic( "Prompt style bucket [" + strPromptStyle + "] wasn't found!" );
		}
	}

	public void Submit()
	{
		if( cr != null ) {
			string resultString = input.text;
			if( string.IsNullOrEmpty( resultString ) ) { // if the result is empty, use the placeholder instead
				resultString = inputPlaceholder.text;
			}
			cr( resultString );
		}

		// Runs even with no subscriber, so Enter always closes the prompt.
		PopDisableKeys();
		Destroy( gameObject );
	}

	public char OnValidateInput( string str, int n, char c )
	{
		if( m_cWaitFrames > 0 ) {
			// Returning character 0 tells the InputField to drop the typed character.
			return (char) 0;
		}
		// Once the text reaches maxLength nothing more is accepted; an empty field is never
		// refused by this check.
		if( !string.IsNullOrEmpty( str) && str.Length >= maxLength ) {
			return (char) 0;
		}
		if( !string.IsNullOrEmpty( allowedCharacters ) ) {
			if( allowedCharacters.IndexOf( c ) < 0 ) {
				return (char) 0;
			}
		} else if( !( char.IsLetterOrDigit( c ) || DEFAULT_ALLOWED_SYMBOLS.IndexOf( c ) >= 0 ) ) {
			return (char) 0;
		}
		return c;
	}
}
