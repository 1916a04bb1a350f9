/*
 * Builds the list of game option descriptions from the "options" bucket, one OptionInfo per usable
 * line, and rebuilds it whenever ModelManager's load count changes. Reading optionInfo runs the
 * rebuild check, and the list returned is the same instance each time, cleared and refilled in
 * place.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class MOptions
{
	static int s_loadcountLast = -1;
	static List<OptionInfo> s_aryOptinfo = new List<OptionInfo>();

	public MOptions()
	{
	}

	public static List<OptionInfo> optionInfo
	{
		get { Refresh(); return s_aryOptinfo; }
	}

	private static void Refresh()
	{
		// With no ModelManager yet, the previous list, possibly empty, is kept and the load count
		// stays unrecorded so the next read retries.
		if (ModelManager.Instance == null || s_loadcountLast == ModelManager.Instance.loadCount)
		{
			return;
		}

		s_loadcountLast = ModelManager.Instance.loadCount;
		s_aryOptinfo.Clear();
		var bucket = ModelManager.GetBucket("options");
		if (bucket != null && bucket.lines != null)
		{
			foreach (string strLine in bucket.lines)
			{
				var aryParams = MCommand.SplitArgs(strLine);
				// A line needs at least a flag and a display name.
				if (aryParams.Length < 2)
				{
					continue;
				}

				int iParam = 0;
				// Line layout: flag, then any of the keywords invert, always, title, combat in any
				// order, then display name, then optional checked and unchecked tooltips.
				string flag = aryParams[iParam++];
				bool invert = false;
				bool always = false;
				bool title = false;
				bool combat = false;
				// The loop reads keywords with iParam and stops at the end of the array. If every
				// remaining arg is a keyword, the check below skips the line.
				for (int i=0 ; iParam<aryParams.Length ; i++)
				{
					if (aryParams[iParam] == "invert")
					{
						iParam++;
						invert = true;
					}
					else if (aryParams[iParam] == "always")
					{
						iParam++;
						always = true;
					}
					else if (aryParams[iParam] == "title")
					{
						iParam++;
						title = true;
					}
					else if (aryParams[iParam] == "combat")
					{
						iParam++;
						combat = true;
					}
					else
					{
						break;
					}
				}
				
				if (iParam >= aryParams.Length)
				{
					continue;
				}

				string displayName = aryParams[iParam++];

				// Parentheses around a tooltip are stripped, so "(Shows X)" becomes "Shows X".
				string tooltipChecked = (iParam >= aryParams.Length) ? null : aryParams[iParam++];
				if (tooltipChecked != null && tooltipChecked.StartsWith('(') && tooltipChecked.EndsWith(')'))
				{
					tooltipChecked = tooltipChecked.Substring(1, tooltipChecked.Length - 2);
				}

				// With no unchecked tooltip, the checked tooltip is used for both states.
				string tooltipUnchecked = (iParam >= aryParams.Length) ? tooltipChecked : aryParams[iParam++];
				if (tooltipUnchecked != null && tooltipUnchecked.StartsWith('(') && tooltipUnchecked.EndsWith(')'))
				{
					tooltipUnchecked = tooltipUnchecked.Substring(1, tooltipUnchecked.Length - 2);
				}

				OptionInfo optinfo;
				optinfo.flag = flag;
				optinfo.displayName = displayName;
				optinfo.tooltipChecked = tooltipChecked;
				optinfo.tooltipUnchecked = tooltipUnchecked;
				optinfo.always = always;
				optinfo.invert = invert;
				optinfo.title = title;
				optinfo.combat = combat;

				s_aryOptinfo.Add(optinfo);
			}
		}
	}
}
