using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Used to switch between different fonts based on the user's language preferences.
/// </summary>
public class FontSwitcher : MonoBehaviour
{
	public	Font	mainFont;		// prefferred font for languages that support it
	public	int		mainSizeAdjustment;
	public	Font	alternateFont;	// nice-looking alternate if main font doesn't support a language
	public	int		alternateSizeAdjustment;
	public	Font	arial;			// arial, as a default
	public	int		arialSizeAdjustment;
	public	WolFont	defaultFont = WolFont.Alternate;
	
	public	bool	allowAlternateFont;	// prefer alternate over arial?

	static FontSwitcher	instance;
	/// <summary>
	/// The lists are static, so texts can register before any FontSwitcher exists and get their
	/// font when one applies it.
	/// </summary>
	static List<WolText> s_aryText = new List<WolText>();
	static List<WolTextMesh> s_aryTextMesh = new List<WolTextMesh>();

	/// <summary>
	/// Nil matches no case in SetFont, so the first SetFont call always applies a font.
	/// </summary>
	WolFont	m_wolfont = WolFont.Nil;
	WolFont	m_wolfontRequested = WolFont.Nil;

	/// <summary>
	/// These methods are used by Text and TextMesh components to register themselves for centralized font-control.
	/// </summary>
	public static void AddText(WolText text)
	{
		// Duplicates are not checked, so adding the same text twice means it is updated twice.
		s_aryText.Add(text);

		if (instance != null)
		{
			instance.ApplyFont(text);
		}
	}

	public static void RemoveText(WolText text)
	{
		s_aryText.Remove(text);
	}

	public static void AddTextMesh(WolTextMesh text)
	{
		s_aryTextMesh.Add(text);

		if (instance != null)
		{
			instance.ApplyFont(text);
		}

	}

	public static void RemoveTextMesh(WolTextMesh text)
	{
		s_aryTextMesh.Remove(text);
	}

	public static void SetFont(WolFont wolfont)
	{
		if (instance == null)
		 return;
		
		// Skipping an unchanged font lets Update call this every frame without reapplying to every
		// registered text.
		if (instance.m_wolfont == wolfont) return;

		instance.m_wolfont = wolfont;
		
		switch (wolfont)
		{
		case WolFont.Main:
			ApplyFont(instance.mainFont, instance.mainSizeAdjustment);
			break;
			
		case WolFont.Alternate:
			ApplyFont(instance.alternateFont, instance.alternateSizeAdjustment);
			break;
			
		case WolFont.Arial:
			ApplyFont(instance.arial, instance.arialSizeAdjustment);
			break;
		}
	
	}

	public static string StrFont()
	{
		if (instance == null)
			return "<UNKNOWN>";

		switch (instance.m_wolfont)
		{
		case WolFont.Main:
			// This throws if the matching Font field is left unassigned.
			return instance.mainFont.name;
			
		case WolFont.Alternate:
			return instance.alternateFont.name;
			
		case WolFont.Arial:
			return instance.arial.name;
		}

		return "<UNKNOWN>";
	}

	
	/// <summary>
	/// The GUI font selector will call this if the current language can't represent the current font.  Advances to next logical font.
	/// </summary>
	public static void AdvanceToNext()
	{
		// The cycle is Main, then Alternate or Arial, then back to Main or Alternate, so repeated
		// calls loop rather than stop.
		if (instance == null)
		 	return;
		
		// jump to next in sequence
		//
		switch (instance.m_wolfont)
		{
		case WolFont.Main:
			if (instance.allowAlternateFont)
			{
				SetFont(WolFont.Alternate);
			}
			else
			{
				SetFont(WolFont.Arial);
			}
			break;
			
		case WolFont.Alternate:
			SetFont(WolFont.Arial);
			break;
			
		case WolFont.Arial:
			if (instance.allowAlternateFont || instance.defaultFont == WolFont.Main)
			{
				SetFont(WolFont.Main);
			}
			else
			{
				SetFont(WolFont.Alternate);
			}
			break;
		}
	}

	private static void ApplyFont(Font font, int sizeOffset)
	{
		for (int i = 0; i < s_aryText.Count; i++)
		{
			WolText text = s_aryText[i];
			text.SetFont(font, sizeOffset);
		}
		
		for (int i = 0; i < s_aryTextMesh.Count; i++)
		{
			WolTextMesh text = s_aryTextMesh[i];
			text.SetFont(font, sizeOffset);
		}
	}

	private void ApplyFont(WolText text)
	{
		switch(m_wolfont)
		{
		case WolFont.Main:
			text.SetFont(mainFont, mainSizeAdjustment);
			break;
			
		case WolFont.Alternate:
			text.SetFont(alternateFont, alternateSizeAdjustment);
			break;

		case WolFont.Arial:
			text.SetFont(arial, arialSizeAdjustment);
			break;
		}
	}

	private void ApplyFont(WolTextMesh text)
	{
		switch(m_wolfont)
		{
		case WolFont.Main:
			text.SetFont(mainFont, mainSizeAdjustment);
			break;
			
		case WolFont.Alternate:
			text.SetFont(alternateFont, alternateSizeAdjustment);
			break;
			
		case WolFont.Arial:
			text.SetFont(arial, arialSizeAdjustment);
			break;
		}
	}

	private WolFont fontRequested
	{
		// This only ever asks for Arial or Main; Alternate is reached only through AdvanceToNext.
		get { return MPlayer.instance.bestFontMode ? WolFont.Arial : WolFont.Main; }
	}


	private void Awake()
	{
		instance = this;

		// Applying the font at once means texts registered before the first frame do not show the
		// wrong font.
		this.Update();
	}


	private void Update()
	{
		WolFont wolFontBest = fontRequested;

		// A request from AdvanceToNext lasts until the requested font changes.
		if (wolFontBest != m_wolfontRequested)
		{
			m_wolfontRequested = wolFontBest;
			FontSwitcher.SetFont(wolFontBest);
		}
	}

	private void OnDestroy()
	{
		instance = null;
	}
}
