/*
 * Translates text word by word: it runs madlib substitution, splits the result into alternating
 * runs of letters or digits and runs of other characters, and replaces each letter run from the
 * "language_<lang>" bucket, whose lines take the form "word,translation". A word whose
 * "word_<lang>_<word>" flag is true is kept as it is. A missing language or word yields a
 * bracketed marker in place of the text and logs an error.
 */
using System;
using System.Text;


public class MLanguage {

    /// <summary>
    /// For example, "Hi, bob!" splits into "Hi", ", ", "bob" and "!"; the two letter runs are
    /// translated and the others are copied unchanged. An empty input returns "" before any lookup.
    /// </summary>
    public static string TranslateString(string strLang, string strInput) {
        if (string.IsNullOrEmpty(strInput)) {
            return "";
        }

        string strMadlibbed = MCommand.MadlibString(strInput);

        MBucket bucket = BucketFind(strLang);
        if (bucket == null) {
            return "[UNKNOWN LANGUAGE " + strLang + ":" + strMadlibbed + "]";
        }

        //This is slow, but simple-ish.  If things slowdown, I can make it more efficient.

        StringBuilder bld = null;

        int ichPre = 0;
        // fLetters records the kind of the current run, and a new run starts wherever that kind
        // flips.
        bool fLetters = Char.IsLetterOrDigit(strMadlibbed[0]);
        for (int ich = 1; ich < strMadlibbed.Length; ich++) {
            bool fLettersLoop = Char.IsLetterOrDigit(strMadlibbed[ich]);
            if (fLettersLoop != fLetters) {
                if (bld == null) {
                    bld = new StringBuilder();
                }

                string strWord = strMadlibbed.Substring(ichPre, ich - ichPre);
                if (fLetters) {
                    strWord = StrXlat(strLang, strWord, bucket);
                }

                bld.Append(strWord);

                ichPre = ich;
                fLetters = fLettersLoop;
            }
        }

        // A null builder means no flip was found, so the whole string is one run.
        if (bld == null) {
            if (fLetters) {
                return StrXlat(strLang, strMadlibbed, bucket);
            }
            else {
                return strMadlibbed;
            }
        }
        else {
            // The loop flushes a run only when the next one starts, so the last run is appended
            // here.
            if (ichPre < strMadlibbed.Length) {
                string strWord = strMadlibbed.Substring(ichPre, strMadlibbed.Length - ichPre);
                if (fLetters) {
                    strWord = StrXlat(strLang, strWord, bucket);
                }

                bld.Append(strWord);
            }

            return bld.ToString();
        }
        
    }

    /// <summary>
    /// Unlike TranslateString, this applies no madlib and no splitting; an empty word gives null,
    /// and an empty language name returns the word unchanged.
    /// </summary>
    public static string TranslateWord(string strLang, string strWord) {
        if (string.IsNullOrEmpty(strWord)) {
            return null;
        }

        if (string.IsNullOrEmpty(strLang)) {
            return strWord;
        }

        MBucket bucket = BucketFind(strLang);
        if (bucket == null) {
            return "[UNKNOWN LANGUAGE " + strLang + ":" + strWord + "]";
        }

        return StrXlat(strLang, strWord, bucket);

    }

    /// <summary>
    /// Returns null for a missing or empty bucket, logging which of the two it was.
    /// </summary>
    static MBucket BucketFind( string strLang ) {
        MBucket bucket = ModelManager.GetBucket("language_" + strLang);
        if (bucket == null) {
            MEvalContext.LogErrorStatic("Missing language bucket for [" + strLang + "]");
        }
        else if (bucket.lines == null || bucket.lines.Count == 0) {
            MEvalContext.LogErrorStatic("Empty language bucket for [" + strLang + "]");
        }
        else {
            return bucket;
        }

        return null;
    }

    /// <summary>
    /// Scans the lines for the first one that starts with the word, case-sensitively, and has a ','
    /// right after it and at least one character after that. For example, for "cat", the line
    /// "cats,gatos" is skipped because 's' follows the word, "cat," is too short, and "cat,gato"
    /// gives "gato".
    /// </summary>
    static string StrXlat(string strLang, string strWord, MBucket bucket) {
        if (MEvalContext.GetBool("word_" + strLang + "_" + strWord, false, false)) {
            return strWord;
        }

        for (int iLine = 0; iLine < bucket.lines.Count; ++iLine) {
            string strLine = bucket.lines[iLine];
            if (strLine.Length > strWord.Length + 1) {
                if (strLine.StartsWith(strWord)) {
                    if (strLine[strWord.Length] == ',') {
                        return strLine.Substring(strWord.Length + 1);
                    }
                }
            }
        }

        MEvalContext.LogErrorStatic("Missing translation for [" + strWord + "] in language [" + strLang + "]");
        return "[MISSING WORD IN " + strLang + ":" + strWord + "]";
    }


	
}
