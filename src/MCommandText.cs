/*
 * Looks up command text by key from the "commandtext" bucket. The cached map is rebuilt whenever
 * ModelManager's load count differs from the one last seen, and the initial -1 forces the first
 * load. Each line splits at its first colon into key and text.
 */
using System;
using System.Collections.Generic;

public class MCommandText
{
    public MCommandText() {
    }

    public static string StrTextForCommand(string strBase, int variant = -1) {
        string str = strBase;
        // Variants 0 and -1 leave the key unchanged, so strBase "attack" with variant 2 looks up
        // "attack2".
        if (variant > 0) {
            str += variant;
        }

        EnsureLoaded();

        string res;
        if (s_mpStrStr.TryGetValue(str, out res)) {
            return res;
        }

        return null;
    }

    private static void EnsureLoaded() {
        if (s_loadcount == ModelManager.Instance.loadCount) {
            return;
        }
        s_loadcount = ModelManager.Instance.loadCount;

        s_mpStrStr.Clear();

        MBucket bucket = ModelManager.GetBucket(BUCKET);
        if (bucket == null || bucket.lines == null) {
            return;
        }

        foreach (string str in bucket.lines) {
            int iEqual = str.IndexOf(':');
            if (iEqual < 0) {
                continue;
            }
            // A colon in first or last position would give an empty key or an empty text, so that
            // line is skipped.
            if (iEqual < 1) {
                continue;
            }
            if (iEqual >= str.Length - 1) {
                continue;
            }
            // If a key repeats, the text from its last line wins.
            s_mpStrStr[str.Substring(0, iEqual)] = str.Substring(iEqual + 1);
        }
    }

    private const string BUCKET = "commandtext";

    static Dictionary<string, string> s_mpStrStr = new Dictionary<string, string>();
    static int s_loadcount = -1;
}
