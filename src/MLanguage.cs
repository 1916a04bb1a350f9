/*
 * Translates text into another language by word-for-word lookup in a model bucket named
 * "language_" plus the language id, whose lines each hold "word,translation". TranslateString
 * expands madlib tokens first, then splits the result into runs of letters or digits and runs of
 * everything else, and sends only the word runs through StrXlat. Missing buckets or words give
 * bracketed marker text and a logged error instead of an exception.
 */
using System;
using System.Text;

public class MLanguage
{
	public MLanguage()
	{
	}

	public static string TranslateString(string strLang, string strInput)
	{
		if (string.IsNullOrEmpty(strInput))
		{
			return string.Empty;
		}

		var str = MCommand.MadlibString(strInput);

		var bucket = BucketFind(strLang);
		if (bucket == null)
		{
			return "[UNKNOWN LANGUAGE " + strLang + ":" + str + "]";
		}

		StringBuilder stringBuilder = null;
		int ichStartNext = 0;
		// The type of the first character seeds the run; the loop starts at 1 and cuts a part each
		// time the type changes, so "Hi, you" splits into "Hi", ", " and "you".
		bool fIsWord = Char.IsLetterOrDigit(str[0]);
		for (int i=1 ; i<str.Length ; i++)
		{
			char ch = str[i];
			bool fIsWordNext = Char.IsLetterOrDigit(ch);
			if (fIsWordNext != fIsWord)
			{
				if (stringBuilder == null)
				{
					stringBuilder = new StringBuilder();
				}

				var strPart = str.Substring(ichStartNext, i - ichStartNext);
				if (fIsWord)
				{
					strPart = StrXlat(strLang, strPart, bucket);
				}
				stringBuilder.Append(strPart);

				ichStartNext = i;
				fIsWord = fIsWordNext;
			}
		}

		// No type change means the whole string is one run, translated whole if it is a word.
		if (stringBuilder == null)
		{
			if (fIsWord)
			{
				return StrXlat(strLang, str, bucket);
			}
			return str;
		}

		// The loop only emits a run when the next one starts, so the final run is added here.
		if (ichStartNext < str.Length)
		{
			var strPart = str.Substring(ichStartNext, str.Length - ichStartNext);
			if (fIsWord)
			{
				strPart = StrXlat(strLang, strPart, bucket);
			}
			stringBuilder.Append(strPart);
		}

		return stringBuilder.ToString();
	}

	public static string TranslateWord(string strLang, string strWord)
	{
		if (string.IsNullOrEmpty(strWord))
		{
			return null;
		}

		// Without a language the word passes through untranslated, and no bucket lookup or error
		// log happens.
		if (string.IsNullOrEmpty(strLang))
		{
			return strWord;
		}

		var bucket = BucketFind(strLang);
		if (bucket == null)
		{
			return "[UNKNOWN LANGUAGE " + strLang + ":" + strWord + "]";
		}

		return StrXlat(strLang, strWord, bucket);
	}

	private static MBucket BucketFind(string strLang)
	{
		var bucket = ModelManager.GetBucket("language_" + strLang);
		if (bucket == null)
		{
			MEvalContext.LogErrorStatic("Missing language bucket for [" + strLang + "]");
		}
		else if (bucket.lines == null || bucket.lines.Count == 0)
		{
			MEvalContext.LogErrorStatic("Empty language bucket for [" + strLang + "]");
		}
		else
		{
			return bucket;
		}

		return null;
	}

	private static string StrXlat(string strLang, string strWord, MBucket bucket)
	{
		// A context flag "word_<lang>_<word>" keeps the word unchanged.
		if (MEvalContext.GetBool("word_" + strLang + "_" + strWord))
		{
			return strWord;
		}

		for (int i=0 ; i<bucket.lines.Count ; i++)
		{
			string strLine = bucket.lines[i];
			// The first line of the form "word,translation" wins; the length check needs a
			// non-empty translation, so "cat,mrow" yields "mrow".
			if (strLine.Length > (strWord.Length + 1) && strLine.StartsWith(strWord) && strLine[strWord.Length] == ',')
			{
				return strLine.Substring(strWord.Length + 1);
			}
		}

		MEvalContext.LogErrorStatic("Missing translation for [" + strWord + "] in language [" + strLang + "]");
		return "[MISSING WORD IN " + strLang + ":" + strWord + "]";
	}
}
