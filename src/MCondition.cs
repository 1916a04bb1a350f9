/*
 * Holds a condition's text and evaluates it through MExpression.Evaluate, where any nonzero result
 * counts as true. The constructor always marks the condition as parsed.
 */
using UnityEngine;

public class MCondition
{
    public MCondition(string s) {
        original = s;

        fParsedCorrectly = true;
    }

    public bool fParsedCorrectly { get; private set; }

    public override string ToString() {
        return "(" + original + ")";
    }

    public bool Evaluate() {

        int ret = MExpression.Evaluate(original);
        if (ret == 0) {
            return false;
        }
        return true;
    }

    public string original;
}
