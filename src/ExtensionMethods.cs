/*
 * Small helpers used across the game, each a standalone static extension that keeps no state. They
 * cover a recursive transform search and Animator parameter accessors that check the name and type
 * before touching a parameter. Others handle Vector2, Vector3 and Rect math, copying and JSON
 * conversion of string dictionaries, char tests and string-separator splitting of strings, and
 * alpha and fade helpers.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public static class ExtensionMethods {

    /// <summary>
    /// Returns the root itself for a null or empty name or a name match. It then tries
    /// Transform.Find on the root, then searches each child's subtree depth-first in child order,
    /// returning the first hit or null.
    /// </summary>
    public static Transform FindDescendant(this Transform xfmRoot, string strName) {
        if (string.IsNullOrEmpty(strName) || xfmRoot.name == strName) {
            return xfmRoot;
        }

        var xfmChild = xfmRoot.Find(strName);
        if (xfmChild != null) {
            return xfmChild;
        }

        int cChild = xfmRoot.childCount;
        for (int iChild = 0; iChild < cChild; iChild++) {
            var xfmTryChild = xfmRoot.GetChild(iChild);
            var xfmFound = xfmTryChild.FindDescendant(strName);
            if (xfmFound != null) {
                return xfmFound;
            }
        }

        return null;
    }

    // setbool/getbool done per http://answers.unity3d.com/questions/759721/trying-to-get-animator-parameters-but-only-get-bad.html
    // not a problem in 5.4.1f1 but is in 5.4.0f3
    static void LogMissingParameter(Animator ator, string strName, AnimatorControllerParameterType type) {
    }
    /// <summary>
    /// Both logging hooks have empty bodies, so a missing or mistyped parameter is simply skipped.
    /// </summary>
    static void LogMistypedParameter(Animator ator, string strName, AnimatorControllerParameterType typeIn, AnimatorControllerParameterType typeActual) {
    }


    /// <summary>
    /// Only the first parameter with a matching name is considered, and it is set only if it is a
    /// Bool. Pass aAp to reuse one fetched animator.parameters array across several calls.
    /// </summary>
    public static void SetBoolSafe(this Animator animator, string strName, bool f, AnimatorControllerParameter[] aAp = null) {
        if (aAp == null) {
            aAp = animator.parameters;
        }
        foreach (var ap in aAp) {
            if (ap.name == strName) {
                if (ap.type == AnimatorControllerParameterType.Bool) {
                    animator.SetBool(ap.name, f);
                } else {
                    LogMistypedParameter(animator, strName, AnimatorControllerParameterType.Bool, ap.type);
                }
                return;
            }
        }

        LogMissingParameter(animator, strName, AnimatorControllerParameterType.Bool);
    }

    /// <summary>
    /// Unlike the setter, a name match of the wrong type does not stop the scan, and fDefault is
    /// returned unless a Bool of that name is found.
    /// </summary>
    public static bool GetBoolSafe(this Animator animator, string strName, bool fDefault, AnimatorControllerParameter[] aAp = null) {
        if (aAp == null) {
            aAp = animator.parameters;
        }
        foreach (var ap in aAp) {
            if (ap.name == strName) {
                if (ap.type == AnimatorControllerParameterType.Bool) {
                    return animator.GetBool(ap.name);
                } else {
                    LogMistypedParameter(animator, strName, AnimatorControllerParameterType.Bool, ap.type);
                }
            }
        }
        return fDefault;
    }


    public static void SetIntegerSafe(this Animator animator, string strName, int n, AnimatorControllerParameter[] aAp = null) {
        if (aAp == null) {
            aAp = animator.parameters;
        }
        foreach (var ap in aAp) {
            if (ap.name == strName) {
                if (ap.type == AnimatorControllerParameterType.Int) {
                    animator.SetInteger(ap.name, n);
                } else {
                    LogMistypedParameter(animator, strName, AnimatorControllerParameterType.Int, ap.type);
                }
                return;
            }
        }

        LogMissingParameter(animator, strName, AnimatorControllerParameterType.Int);
    }

    public static int GetIntegerSafe(this Animator animator, string strName, int nDefault, AnimatorControllerParameter[] aAp = null) {
        if (aAp == null) {
            aAp = animator.parameters;
        }
        foreach (var ap in aAp) {
            if (ap.name == strName) {
                if (ap.type == AnimatorControllerParameterType.Int) {
                    return animator.GetInteger(ap.name);
                } else {
                    LogMistypedParameter(animator, strName, AnimatorControllerParameterType.Bool, ap.type);
                }
            }
        }
        return nDefault;
    }


    public static void SetTriggerSafe(this Animator animator, string strName, AnimatorControllerParameter[] aAp = null) {
        if (aAp == null) {
            aAp = animator.parameters;
        }
        foreach (var ap in aAp) {
            if (ap.name == strName) {
                if (ap.type == AnimatorControllerParameterType.Trigger) {
                    animator.SetTrigger(ap.name);
                } else {
                    LogMistypedParameter(animator, strName, AnimatorControllerParameterType.Trigger, ap.type);
                }
                return;
            }
        }

        LogMissingParameter(animator, strName, AnimatorControllerParameterType.Int);
    }

    /// <summary>
    /// Treats x and y as a range: (2, 6) gives 4.
    /// </summary>
    public static float Midpoint(this Vector2 v) {
        return (v.x + v.y) * 0.5f;
    }

    public static float Rand(this Vector2 v) {
        return UnityEngine.Random.Range(v.x, v.y);
    }

    /// <summary>
    /// Swaps so that x &lt;= y, e.g. (5, 2) becomes (2, 5). Vector2 is a struct, so the caller's
    /// value changes only if the result is assigned back.
    /// </summary>
    public static Vector2 Sort(this Vector2 v) {
        if (v.x > v.y) {
            float t = v.x;
            v.x = v.y;
            v.y = t;
        }

        return v;
    }

    /// <summary>
    /// Mathf.Round sends halves to the even integer, so (2.5, 3.5) becomes (2, 4).
    /// </summary>
    public static Vector2 Snap(this Vector2 v) {
        v.x = Mathf.Round(v.x);
        v.y = Mathf.Round(v.y);

        return v;
    }

    /// <summary>
    /// Rotates counter-clockwise by rad radians with the standard rotation matrix: (1, 0) by pi/2
    /// gives about (0, 1).
    /// </summary>
    public static Vector2 Rotate(this Vector2 v, float rad) {
        Vector2 vRet;

        var cos = Mathf.Cos(rad);
        var sin = Mathf.Sin(rad);

        vRet.x = v.x * cos - v.y * sin;
        vRet.y = v.x * sin + v.y * cos;

        return vRet;
    }

    public static Vector3 Snap(this Vector3 v) {
        v.x = Mathf.Round(v.x);
        v.y = Mathf.Round(v.y);
        v.z = Mathf.Round(v.z);

        return v;
    }

    /// <summary>
    /// Strict comparisons mean rects that only share an edge, such as r0.xMax 10 and r1.xMin 10, do
    /// not intersect.
    /// </summary>
    public static bool FIsIntersecting(this Rect r0, Rect r1) {
        return
            r0.xMax > r1.xMin &&
            r0.yMax > r1.yMin &&
            r0.xMin < r1.xMax &&
            r0.yMin < r1.yMax;
    }

    /// <summary>
    /// Copies into a new dictionary with the default comparer; keys and values are strings, so
    /// later edits to either dictionary do not affect the other.
    /// </summary>
    public static Dictionary<string, string> Clone(this Dictionary<string, string> mpStrStrIn) {
        var mpRet = new Dictionary<string, string>();

        foreach (var kvp in mpStrStrIn) {
            mpRet.Add(kvp.Key, kvp.Value);
        }

        return mpRet;
    }

    /// <summary>
    /// Calls AddField once per pair on a new JSONObject, in the dictionary's enumeration order.
    /// </summary>
    public static JSONObject Serialize(this Dictionary<string, string> mpStrStr) {
        var json = new JSONObject();

        foreach(var kvp in mpStrStr) {
            json.AddField(kvp.Key, kvp.Value);
        }

        return json;
    }

    /// <summary>
    /// A null or empty string gives false instead of throwing.
    /// </summary>
    public static bool StartsWith(this string str, char ch) {
        return !string.IsNullOrEmpty(str) && str[0] == ch;
    }

    public static bool EndsWith(this string str, char ch) {
        return !string.IsNullOrEmpty(str) && str[str.Length - 1] == ch;
    }

    public static string[] Split(this string str, string sep) {
        // A null or empty input gives an empty array, not one empty item.
        if (string.IsNullOrEmpty(str)) {
            return new string[0];
        }

        var aStr = new List<string>();
        // Splits at each occurrence of sep. A trailing separator adds no empty
        // last item, e.g. "a\n\nb\n\n" gives ["a","b"].
        int ichMax = 0;
        // Middle and leading separators still produce empty items: with sep "," the input ",a,,b"
        // gives "", "a", "", "b".
        while (ichMax < str.Length) {
            int ichFound = str.IndexOf(sep, ichMax);
            if(ichFound < 0) {
                aStr.Add(str.Substring(ichMax));
                break;
            } else {
                aStr.Add(str.Substring(ichMax, ichFound - ichMax));
                ichMax = ichFound + sep.Length;
            }
        }


        return aStr.ToArray();
    }

    public static Color WithAlpha(this Color colIn, float gAlpha) {
        var colOut = colIn;
        colOut.a = gAlpha;
        return colOut;
    }

    /// <summary>
    /// Covers this object and its active descendants. Reading rndr.material gives each renderer its
    /// own material instance, so shared materials are left unchanged.
    /// </summary>
    public static void SetAlpha(this GameObject gobj, float gAlpha) {
        if (gobj == null) {
            return;
        }

        var arndr = gobj.GetComponentsInChildren<Renderer>();

        foreach(var rndr in arndr) {
            rndr.material.color = rndr.material.color.WithAlpha(gAlpha);
        }
    }

    /// <summary>
    /// Steps at most dGMax toward gTarget without overshooting: 0.9 toward 1 with dGMax 0.25 gives
    /// 1, and 0.5 toward 1 with the same step gives 0.75.
    /// </summary>
    public static float FadeTo(this float gCur, float gTarget, float dGMax) {
        if (gCur < gTarget) {
            gCur += dGMax;
            if (gCur > gTarget) {
                gCur = gTarget;
            }
        } else if (gCur > gTarget) {
            gCur -= dGMax;
            if (gCur < gTarget) {
                gCur = gTarget;
            }
        }

        return gCur;
    }

}
