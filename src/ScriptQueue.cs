/*
 * Runs script commands in per-context FIFO queues, advanced once per frame by Unity's Update on a
 * lazily created singleton component. Commands are grouped by their context's ectxQueue. Each
 * frame a queue starts its head command and keeps dequeuing and starting the next one while
 * commands finish at once, stopping at the first that must wait. A waiting command finishes after
 * a world-clock delay, or when an event name recorded by HandleStartEvent during its start is
 * cleared by HandleEndEvent. HandleDelayExecution, called while a command starts, leaves it
 * unstarted so it is retried next frame. New queues and Clear calls made during Update take effect
 * afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ScriptQueue : MonoBehaviour
{
	public static ScriptQueue instance
	{
		get
		{
			// The GameObject created here carries the component, so Unity calls its Update every
			// frame; later reads reuse the cached s_sq.
			if (s_sq == null) {
				// There doesn't seem to be a way to add just a script to a GameObject without adding the
				// transform too, so this is the next best thing
				GameObject gob = new GameObject("ScriptQueue", typeof(ScriptQueue));
				s_sq = gob.GetComponent<ScriptQueue>();
			}
			return s_sq;
		}
	}

	public static void StartOrAppendQueue(List<MCommand> aryCmd, MEvalContext ectx)
	{
		instance.AddOrAppendQueue(aryCmd, ectx);
	}

	public static void StartOrAppendQueue(MCommand cmd, MEvalContext ectx)
	{
		instance.AddOrAppendQueue(cmd, ectx);
	}

	public static void HandleStartEvent(string strName)
	{
		instance.OnStartEvent(strName);
	}

	public static void HandleEndEvent(string strName)
	{
		instance.OnEndEvent(strName);
	}

	public static void HandleDelayExecution()
	{
		instance.OnDelayExecution();
	}

	public static void ClearAllQueues()
	{
		instance.Clear();
	}

	public static bool hasQueue
	{
		get
		{
			return instance.m_aryQe.Count > 0 || instance.m_aryQeAdd.Count > 0;
		}
	}

	public static string Log()
	{
		return instance.LogInternal();
	}

	/// <summary>
	/// Looks up the queue for a context by == in both the running list and the pending list. A new
	/// queue goes only into m_aryQeAdd, so its commands start no earlier than the next Update.
	/// </summary>
	private QueueEntry QeEnsure(MEvalContext ectx)
	{
		foreach (QueueEntry qeIter in m_aryQe) {
			if (qeIter.ectx == ectx) {
				return qeIter;
			}
		}
		foreach (QueueEntry qeIter in m_aryQeAdd) {
			if (qeIter.ectx == ectx) {
				return qeIter;
			}
		}
		QueueEntry qe = new ScriptQueue.QueueEntry();
		qe.ectx = ectx;
		qe.queueCmd = new Queue<CommandEntry>();
		qe.fCommandStarted = false;
		m_aryQeAdd.Add(qe);
		return qe;
	}

	private void AddOrAppendQueue(List<MCommand> aryCmd, MEvalContext ectx)
	{
		// Grouping is by ectxQueue, so commands from different contexts that share one ectxQueue
		// run as one sequence, in the order they were added.
		QueueEntry qe = QeEnsure(ectx.ectxQueue);
		foreach (MCommand cmdIter in aryCmd) {
			DebugLog("adding [" + cmdIter + "]:" + ectx.uid + " to queue " + ectx.ectxQueue.uid);
			CommandEntry cmdEntry;
			cmdEntry.cmd = cmdIter;
			// queue the command on the ectx on which it was called, not the ectxQueue
			cmdEntry.ectx = ectx;
			qe.queueCmd.Enqueue(cmdEntry);
		}
	}

	private void AddOrAppendQueue(MCommand cmd, MEvalContext ectx)
	{
		QueueEntry qe = QeEnsure(ectx.ectxQueue);
		DebugLog("adding [" + cmd + "]:" + ectx.uid + " to queue " + ectx.ectxQueue.uid);
		CommandEntry cmdEntry;
		cmdEntry.cmd = cmd;
		// queue the command on the ectx on which it was called, not the ectxQueue
		cmdEntry.ectx = ectx;
		qe.queueCmd.Enqueue(cmdEntry);
	}

	private void Clear()
	{
		// Clearing while Update walks m_aryQe by index would disturb that loop, so the request is
		// stored and the finally block in Update calls Clear again.
		if (m_fUpdating) {
			m_fClearAfterUpdate = true;
			return;
		} else {
			m_fClearAfterUpdate = false;
		}
		m_aryQe.Clear();
		m_aryQeAdd.Clear();
	}

	private void Update()
	{
		try {
			m_fUpdating = true;
			double tNow = ClockState.T(ClockState.Clock.World);
			// Queues added since the last frame join here, before the loop. QeEnsure calls made
			// while commands run therefore only grow m_aryQeAdd and leave the list being indexed
			// unchanged.
			m_aryQe.AddRange(m_aryQeAdd);
			m_aryQeAdd.Clear();
			List<int> aryIEntryRemove = null;
			for (int iqe = 0; iqe < m_aryQe.Count; iqe++) {
				QueueEntry qe = m_aryQe[iqe];
				// Keeps running this queue's commands in the same frame while each completes at
				// once; for example, two non-blocking commands followed by a DELAY all start this
				// frame, and the loop stops at the DELAY.
				while (true) {
					if (qe.queueCmd.Count == 0) {
						// whole queue has executed, remove it
						if (aryIEntryRemove == null) {
							aryIEntryRemove = new List<int>();
						}
						aryIEntryRemove.Add(iqe);
						break;
					}
					CommandEntry cmdEntry = qe.queueCmd.Peek();
					// Reset before every start so that only a HandleDelayExecution call made
					// during this command's StartCommand counts.
					m_fExecutionDelayed = false;
					if (!qe.fCommandStarted) {
						try {
							DebugLog("start command [" + cmdEntry.cmd + "]:" + cmdEntry.ectx.uid + " in queue " + qe.ectx.uid);
							// OnStartEvent attaches event names to this queue only while this is
							// set, which is during StartCommand.
							m_qeExecutingCommand = qe;
							StartCommand(cmdEntry.ectx, cmdEntry.cmd);
						} catch (System.Exception e) {
							string err = "Queued command [" + cmdEntry.cmd + "] caused an exception:\n" + e;
							if (cmdEntry.ectx != null) {
								cmdEntry.ectx.LogError(err);
							} else {
								MEvalContext.LogErrorStatic(err);
							}
						} finally {
							m_qeExecutingCommand = null;
						}
						// A delayed command keeps fCommandStarted false, so the next frame calls
						// StartCommand for it again from the top.
						if (!m_fExecutionDelayed) {
							qe.fCommandStarted = true;
							qe.tCommandStarted = tNow;
						} else {
							DebugLog("delaying queue " + qe.ectx.uid);
						}
					}
					// dT is the world-clock seconds since this queue's head command started; for a
					// delayed command the completion check is skipped and the loop breaks.
					if (!m_fExecutionDelayed && FIsCommandComplete(qe, cmdEntry.cmd, (float)(tNow - qe.tCommandStarted))) {
						DebugLog("finished command [" + cmdEntry.cmd + "]:" + cmdEntry.ectx.uid + " in queue " + qe.ectx.uid);
						qe.queueCmd.Dequeue();
						qe.fCommandStarted = false;
					} else {
						// need to wait before executing the next command
						break;
					}
				}
			}
			if (aryIEntryRemove != null) {
				for (int i = aryIEntryRemove.Count - 1; i >= 0; i--) {
					m_aryQe.RemoveAt(aryIEntryRemove[i]);
				}
			}
		} finally {
			m_fUpdating = false;
			if (m_fClearAfterUpdate) {
				Clear();
			}
		}
	}

	private void StartCommand(MEvalContext ectx, MCommand cmd)
	{
		// RUNSCRIPT runs the script with a cloned context, while GOTO passes the caller's context
		// itself. RUNSCRIPT with no argument does nothing, and GOTO with more than two arguments
		// logs an error but still runs with the first two.
		switch (cmd.op) {
			case MCommand.Op.RUNSCRIPT:
				if (cmd.argCount < 1) {
					break;
				}
				RunScript(cmd.StrArg(0), null, ectx.Clone());
				break;
			case MCommand.Op.GOTO:
				if (cmd.argCount != 2) {
					ectx.LogError("Command [" + cmd + "] expects two arguments, has " + cmd.argCount + ".");
					if (cmd.argCount < 2) {
						break;
					}
				}
				RunScript(cmd.StrArg(0), cmd.StrArg(1), ectx);
				break;
			// DELAY does nothing when started; its wait is measured in FIsCommandComplete.
			case MCommand.Op.DELAY:
				break;
			default:
				// some commands look for the current ectx, so push it onto the stack first
				using (new MEvalContextPusher(ectx)) {
					cmd.Execute(ectx.CommandCallback);
					switch (cmd.op) {
						case MCommand.Op.ANIMATE:
						case MCommand.Op.ANIMATESNAP:
						case MCommand.Op.IDLE:
						case MCommand.Op.RESETANIMATION:
						case MCommand.Op.RESETANIMATIONS:
						case MCommand.Op.FIREPROJECTILE:
						case MCommand.Op.MOVETOTARGET:
						case MCommand.Op.MOVEHOME:
						case MCommand.Op.MOVEELEMENT:
						case MCommand.Op.TELEPORTELEMENT:
						case MCommand.Op.TELEPORTPIECES:
						case MCommand.Op.TELEPORTPLAYER:
							// these ops reload the fragment, they take care of waa update
							break;
						default:
							// re-load the temporarily edited waas whenever a script action doesn't handle it itself
							if (ectx.reloadWaaAfter) {
								Waa.instance.UpdateElementsAfterScript();
							}
							break;
					}
				}
				break;
		}
	}

	private void RunScript(string strScript, string strState, MEvalContext ectx)
	{
		ScriptContext sctx = new ScriptContext(strScript, ectx);
		if (string.IsNullOrEmpty(strState)) {
			sctx.Run();
		} else {
			sctx.RunState(strState);
		}
	}

	private bool FIsCommandComplete(QueueEntry qe, MCommand cmd, float dT)
	{
		switch (cmd.op) {
			case MCommand.Op.DELAY:
				// Example: a command started at world time 10.0 with argument 2 completes on the
				// first frame where tNow is at least 12.0.
				float cS = cmd.DtArg(0);
				return (dT >= cS);
			case MCommand.Op.ANIMATE:
			case MCommand.Op.ANIMATESNAP:
			case MCommand.Op.FIREPROJECTILE:
			case MCommand.Op.MOVETOTARGET:
			case MCommand.Op.MOVEHOME:
			case MCommand.Op.MOVEELEMENT:
				// blocking commands are complete when the entites that are animating are all stoped
				return (dT >= 0.0f && qe.strNameWaitingFor == null);
			default:
				// non-blocking commands are complete the moment they execute
				return true;
		}
	}

	private void OnStartEvent(string strName)
	{
		if (m_qeExecutingCommand != null) {
			m_qeExecutingCommand.strNameWaitingFor = strName;
			DebugLog("start event [" + strName + "]");
		} else {
			DebugLog("can't start event [" + strName + "], no command is executing");
		}
	}

	private void OnEndEvent(string strName)
	{
		// Clears every running queue waiting on this name; queues still in m_aryQeAdd are not
		// checked.
		foreach (QueueEntry qeIter in m_aryQe) {
			if (string.Equals(qeIter.strNameWaitingFor, strName)) {
				qeIter.strNameWaitingFor = null;
				DebugLog("end event [" + strName + "]");
			}
		}
	}

	private void OnDelayExecution()
	{
		m_fExecutionDelayed = true;
	}

	private string LogInternal()
	{
		return null;
	}

	private void DebugLog(string str)
	{
		if (m_fDebugLog) {
			Debug.Log(str);
		}
	}

	private class QueueEntry
	{
		public MEvalContext ectx;
		public Queue<CommandEntry> queueCmd;
		// true if the command at the top of the queue has been, i.e. if it's animating
		public bool fCommandStarted;
		public double tCommandStarted;
		// commands can't finish until all events have ended
		public string strNameWaitingFor;
	}

	private struct CommandEntry
	{
		public MCommand cmd;
		public MEvalContext ectx;
	}

	private static ScriptQueue s_sq = null;

	private List<QueueEntry> m_aryQe = new List<QueueEntry>();
	private List<QueueEntry> m_aryQeAdd = new List<QueueEntry>();
	private QueueEntry m_qeExecutingCommand;
	private bool m_fExecutionDelayed;
	private const bool m_fDebugLog = false;
	private bool m_fUpdating = false;
	private bool m_fClearAfterUpdate = false;
}
