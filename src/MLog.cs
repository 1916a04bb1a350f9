/*
 * Keeps an in-memory text log behind a lazily created shared instance. Log, LogFromScript,
 * LogError and LogEngineError append a line and echo it to the Unity console depending on
 * verbosity; Conditional attributes remove their calls unless UNITY_EDITOR or DEVELOPMENT_BUILD is
 * defined. LogBadKey and LogBadID only record each reported key or id once, without writing text.
 * GetLog reads the lines back, Clear empties all stored state, and the static Assert and Mark
 * helpers exist only in editor builds.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

public class MLog {
    /// <summary>
    /// Created on first read of Instance; the getter takes no lock.
    /// </summary>
    private static MLog _instance;

    Dictionary<string, List<string>> badKeys = new Dictionary<string, List<string>>();
    Dictionary<MData.Category, List<string>> badIDs = new Dictionary<MData.Category, List<string>>();
    List<string> logLines = new List<string> ();
    /// <summary>
    /// At 0 nothing is echoed, at 1 only LogError and LogEngineError echo, above 1 Log and
    /// LogFromScript echo too; lines are stored either way.
    /// </summary>
    public int verbosity = 1;

    public MLog() {
    }
    public static MLog Instance {
        get {
            if( _instance == null ) {
                _instance = new MLog();
            }
            
            return _instance;
        }
    }
    public void Clear() {
        badKeys.Clear();
        badIDs.Clear();
        logLines.Clear();
    }
    
    public string GetLog() {
        // Lines are joined with no separator, unlike the ranged overload, which puts "\n" between
        // them.
        return string.Concat(logLines.ToArray());
    }
    
    public int lines { get { return logLines.Count; } }

    public class MLogAssertException : Exception {
        public string report;
        public string dumps;

        /// <summary>
        /// The stack walk and both Dump calls run once, when the exception is built.
        /// </summary>
        public MLogAssertException(string exp, string msg, MData caller, MData context) : base("Model Assertion Failed") {
            report = "---- MODEL ASSERT ----\n";
            report += "Expression [" + exp + "]\n";
            report += "Message [" + msg + "]\n";
            var st = new System.Diagnostics.StackTrace();

            // Frame 0 is this constructor and frame 1 the method that threw it, so frame 2 is that
            // method's caller, e.g. the code that called Assert.
            if(st.FrameCount > 2) {
                report += "  IN [" + st.GetFrame(2).ToString() + "]\n";
            }

            if(caller != null) { report += "-------- CALLER --------\n" + caller.Dump() + "\n"; }
            if(context != null) { report += "-------- CONTEXT --------\n" + context.Dump() + "\n"; }
            UpdateReport();
        }

        public void UpdateReport() {
            // While dumps is null, concatenation adds nothing.
            report += dumps;
        }
    }
    /// <summary>
    /// Clamps the window to the stored lines: with 10 lines, (-3, 5) becomes (0, 2) and (8, 5)
    /// becomes (8, 2).
    /// </summary>
    public string GetLog(int firstLine, int lineCount) {
        if(firstLine >= logLines.Count) { return string.Empty; }
        if(firstLine < 0) { 
            lineCount += firstLine; // reduce the count by the count of lines that won't be printed
            firstLine = 0; 
        } 
        
        if(firstLine + lineCount >= logLines.Count) {
            lineCount = logLines.Count - firstLine;
        }
        // A count left at zero or below also yields nothing, since the loop would not run.
        if(lineCount == 0) { return string.Empty; }
        if(lineCount == 1) { return logLines[firstLine]; }

        var sb = new System.Text.StringBuilder(); // if we have multiple lines, add a newline at the end of each except the last
        for(int i = 0; i < lineCount; ++i) {
            if(i > 0) { sb.Append("\n"); }
            sb.Append(logLines[firstLine + i]);
        }
        return sb.ToString();
    }
    void AddLine(string s) {
        logLines.Add( s );
    }

    /// <summary>
    /// With neither symbol defined, calls to this method and the evaluation of their arguments are
    /// removed at compile time.
    /// </summary>
    [System.Diagnostics.Conditional ("UNITY_EDITOR")]
    [System.Diagnostics.Conditional ("DEVELOPMENT_BUILD")]
    public void Log( string s ) {
        AddLine( s );

        if(verbosity > 1) {
            Debug.Log( s );
        }
    }

    [System.Diagnostics.Conditional ("UNITY_EDITOR")]
    [System.Diagnostics.Conditional ("DEVELOPMENT_BUILD")]
    public void LogFromScript( string s ) {
        var str = "[log] " + s;
        AddLine( str );
        if(verbosity > 1) {
            Debug.Log( str );
        }
    }

    [System.Diagnostics.Conditional ("UNITY_EDITOR")]
    [System.Diagnostics.Conditional ("DEVELOPMENT_BUILD")]
    public void LogError( string s ) {
        string str;
        // Prefixes the current script context when there is one, so data errors can be traced to
        // their source.
        if(ScriptContext.current != null) {
            str = "DATA ERROR [" + ScriptContext.current.ToString() + "]: " + s;
        } else {
            str = "DATA ERROR: " + s;
        }
        AddLine(str);

        if(verbosity > 0) {
            Debug.Log( str );
        }
    }

    [System.Diagnostics.Conditional ("UNITY_EDITOR")]
    [System.Diagnostics.Conditional ("DEVELOPMENT_BUILD")]
    public void LogEngineError( string s ) {
        string str = "ENGINE ERROR: " + s;
        AddLine( str );
        if(verbosity > 0) {
            Debug.Log( str );
        }
    }

    [System.Diagnostics.Conditional ("UNITY_EDITOR")]
    [System.Diagnostics.Conditional ("DEVELOPMENT_BUILD")]
    public void LogBadKey( MData.Category cat, string key, string id ) {            
        // Category name and id form the dictionary key; each bad key is kept once per such pair,
        // and a repeat returns early.
        var systemKey = cat.ToString() + id;
        if(badKeys.ContainsKey( systemKey )) {
            if(badKeys[systemKey].Contains( key )) {
                return;
            } else { // second key on same thing
                badKeys[systemKey].Add( key );
            }
        } else {
            badKeys[systemKey] = new List<string>();
            badKeys[systemKey].Add( key );
        }
    }

    [System.Diagnostics.Conditional ("UNITY_EDITOR")]
    [System.Diagnostics.Conditional ("DEVELOPMENT_BUILD")]
    public void LogBadID( MData.Category cat, string id ) {
        // Each id is kept once per category; repeats are ignored.
        if(badIDs.ContainsKey( cat )) {
            if(badIDs[cat].Contains( id )) {
                return; // already reported
            } else {
                badIDs[cat].Add( id );
            }
        } else {
            badIDs[cat] = new List<string>();
            badIDs[cat].Add( id );
        }
    }

    [System.Diagnostics.Conditional ("UNITY_EDITOR")]
    public static void Assert( System.Linq.Expressions.Expression<Func<bool>> exp, string msg = "", MData caller = null, MData context = null ) {
        // The expression is compiled anew on every call before it is evaluated.
        bool result = exp.Compile()();
        if(!result) {
            try {

                // Throwing inside the try lets the catch log the full report to the console before
                // the exception is rethrown to the caller.
                throw new MLogAssertException(exp.Body.ToString(), msg, caller, context );
            } catch(MLogAssertException e) {
                e.UpdateReport();
                Debug.Log( "Assert! [" + exp.Body.ToString() + "] [" + msg + "]\n" + e.report );
                throw e;
            }
        }
    }

    [System.Diagnostics.Conditional ("UNITY_EDITOR")]
    public static void Mark( params System.Object[] msgs ) {
        string str = "Mark";
        var st = new System.Diagnostics.StackTrace();
        
        // Frame 1 is the method that called Mark, giving a label like "12.5:Type.Method" with real
        // time since startup.
        if(st.FrameCount > 1) {
            var stframe = st.GetFrame( 1 );
            str = string.Format( "{2}:{0}.{1}", stframe.GetMethod().DeclaringType, stframe.GetMethod().Name, Time.realtimeSinceStartup.ToString() );
        }
        var sb = new System.Text.StringBuilder();
        sb.Append(str);
        foreach(var o in msgs) {
            sb.Append(" [");
            // Each argument is appended in brackets after the label.
            sb.Append(o);
            sb.Append("]");
        }
        Debug.Log(sb.ToString());
    }
}
