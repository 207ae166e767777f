/*
 * Loads per-culture string tables from text files in a Resources folder under the startup
 * directory and answers text lookups from them, with fallbacks. A single lazily built instance
 * does the loading once, in its constructor, and then sets the calling thread's culture. Lookups
 * use the static default culture name to pick a table, then fall back to the en-US table, then to
 * default texts that forms register from their controls. Message, Translate and Messages read the
 * same dictionaries; the addDefaultMessage overloads and GetDefaultMessages maintain the
 * default-text table.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Threading;

namespace Common_Globalization
{
    public class CommonGlobalization
    {
        /// <summary>
        /// Culture whose table Message and Messages consult first; the constructor replaces it only
        /// when given a name that CultureInfo accepts.
        /// </summary>
        private static string m_CultureDefault = "en-US";
        /// <summary>
        /// Read only when Instance first builds the object; setting it afterwards does not affect
        /// an existing instance.
        /// </summary>
        private static string m_CultureName = null;
        private static CommonGlobalization instance = null;
        private string m_ResourcesPath = Application.StartupPath + "\\Resources\\";
        /// <summary>
        /// Culture name to (message ID to text) tables, one per language file loaded.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_LocalizedStrings = new Dictionary<string, Dictionary<string, string>>();
        private Dictionary<string, string> m_CultureToLanguageName = new Dictionary<string, string>();
        private Dictionary<string, string> m_DefaultTextMessages = new Dictionary<string, string>();

        /// <summary>
        /// A name CultureInfo rejects throws, and the exception is swallowed, so m_CultureDefault
        /// keeps its previous value.
        /// </summary>
        private CommonGlobalization(string DefaultCulture)
        {
            try
            {
                new CultureInfo(DefaultCulture);
                m_CultureDefault = DefaultCulture;
            }
            catch (Exception)
            {
            }
            if (Directory.Exists(m_ResourcesPath))
            {
                DirectoryInfo DI = new DirectoryInfo(m_ResourcesPath);
                // For a file named like Local.de-DE.txt, splitting on '.' gives Local, de-DE and
                // txt, so parts[1] is the culture name.
                FileInfo[] files = DI.GetFiles("Local.*.txt");
                foreach (FileInfo fileInfo in files)
                {
                    string[] parts = fileInfo.Name.Split('.');
                    if (parts.Length > 2)
                    {
                        try
                        {
                            CultureInfo c = new CultureInfo(parts[1]);
                            // Keeps the text before any parenthesis, so a native name such as
                            // "English (United States)" becomes "English".
                            string LanguageName = c.NativeName.Split('(')[0].Trim();
                            string LanguageEnglish = c.DisplayName.Split('(')[0].Trim();
                            LanguageName = LanguageName + StringDecoder.Decode("#įȡ") + LanguageEnglish;
                            // Only the first file found for a culture is read; a second file such
                            // as Local.en-US.old.txt, which also matches the pattern, is skipped.
                            if (m_LocalizedStrings.ContainsKey(c.Name) == false)
                            {
                                if (m_CultureToLanguageName.ContainsKey(c.Name) == false)
                                {
                                    m_CultureToLanguageName.Add(c.Name, LanguageName);
                                }
                                if (m_LocalizedStrings.ContainsKey(c.Name) == false)
                                {
                                    m_LocalizedStrings.Add(c.Name, new Dictionary<string, string>());
                                }
                                using (TextReader reader = new StreamReader(fileInfo.FullName))
                                {
                                    string thisLine = reader.ReadLine();
                                    while (thisLine != null)
                                    {
                                        // Lines that start with this decoded string are skipped.
                                        if (!thisLine.StartsWith(StringDecoder.Decode("\"")))
                                        {
                                            // Each line is ID|text. The ID is trimmed, the text is
                                            // not, and anything after a second '|' is dropped.
                                            string[] lineParts = thisLine.Split('|');
                                            if (lineParts.Length > 1)
                                            {
                                                string ID = lineParts[0].Trim();
                                                // With a duplicate ID, the first occurrence in the
                                                // file wins.
                                                if(m_LocalizedStrings[c.Name].ContainsKey(ID) == false)
                                                {
                                                    m_LocalizedStrings[c.Name].Add(ID, lineParts[1]);
                                                }
                                            }
                                        }
                                        thisLine = reader.ReadLine();
                                    }
                                }
                            }
                        }
                        catch(Exception)
                        {
                        }
                    }
                }
            }
            // Once any language is loaded, an entry keyed by the empty culture name is added to
            // both maps, so it appears in AvailableLanguages.
            if (m_CultureToLanguageName.Count > 0)
            {
                if (m_CultureToLanguageName.ContainsKey("") == false)
                {
                    m_CultureToLanguageName.Add("", "");
                }
                if (m_LocalizedStrings.ContainsKey("") == false)
                {
                    m_LocalizedStrings.Add("", new Dictionary<string, string>());
                }
            }
            Globalize(m_CultureDefault);
        }
        public static string CultureName
        {
            get
            {
                return m_CultureName;
            }
            set
            {
                m_CultureName = value;
            }
        }
        /// <summary>
        /// Built on first access from CultureName, or from the default culture if CultureName is
        /// unset; later accesses return the same object.
        /// </summary>
        public static CommonGlobalization Instance
        {
            get
            {
                if (instance == null)
                {
                    if (CultureName == null)
                    {
                        CultureName = m_CultureDefault;
                    }
                    instance = new CommonGlobalization(CultureName);
                }
                return instance;
            }
        }
        /// <summary>
        /// Returns matches with their full keys; the decoded separator is appended to Prefix, so
        /// only keys registered under that exact prefix match.
        /// </summary>
        public Dictionary<string, string> GetDefaultMessages(string Prefix)
        {
            Dictionary<string, string> messages = new Dictionary<string, string>();
            Prefix = Prefix + StringDecoder.Decode("/");
            foreach (string Key in m_DefaultTextMessages.Keys)
            {
                if (Key.StartsWith(Prefix) == true)
                {
                    messages.Add(Key, m_DefaultTextMessages[Key]);
                }
            }
            return messages;
        }
        /// <summary>
        /// Keys combine the prefix, a decoded separator and the item name. Empty Text is not
        /// stored, and an existing key is never overwritten.
        /// </summary>
        public void addDefaultMessage(ToolStripItem ct, string Prefix)
        {
            string Key = Prefix + StringDecoder.Decode("/") + ct.Name;
            if (ct.Text != "")
            {
                if (m_DefaultTextMessages.ContainsKey(Key) == false)
                {
                    m_DefaultTextMessages.Add(Key, ct.Text);
                }
            }
            // A non-empty tooltip is stored only when no entry yet exists under the key built
            // above.
            if (string.IsNullOrEmpty(ct.ToolTipText) == false)
            {
                Key = Key + "";
                if (m_DefaultTextMessages.ContainsKey(Key) == false)
                {
                    m_DefaultTextMessages.Add(Key, ct.ToolTipText);
                }
            }
        }
        public void addDefaultMessage(string key, string Value)
        {
            if (m_DefaultTextMessages.ContainsKey(key) == false)
            {
                m_DefaultTextMessages.Add(key, Value);
            }
        }
        public void addDefaultMessage(Control ct, string Prefix)
        {
            if (ct.Text != "")
            {
                string Key = Prefix + StringDecoder.Decode("/") + ct.Name;
                if (m_DefaultTextMessages.ContainsKey(Key) == false)
                {
                    m_DefaultTextMessages.Add(Key, ct.Text);
                }
            }
        }
        public string Message(string Key, bool useEN_US_WhenMissing)
        {
            return Message(Key, useEN_US_WhenMissing, false);
        }
        /// <summary>
        /// Lookup order is the default-culture table, then (if the first flag is set) the en-US
        /// table and the registered defaults, then (if the second flag is set) the key itself;
        /// otherwise it returns null. A decoded character in the key is swapped for a decoded pair
        /// before lookup, and the results are swapped back.
        /// </summary>
        public string Message(string Key, bool useEN_US_WhenMissing, bool useNotTranslated)
        {
            Key = Key.Replace(StringDecoder.Decode("\u000B"), StringDecoder.Decode("^\u016f"));
            if (m_LocalizedStrings.ContainsKey(m_CultureDefault))
            {
                Dictionary<string, string> dd = m_LocalizedStrings[m_CultureDefault];
                if (dd.ContainsKey(Key))
                {
                    return m_LocalizedStrings[m_CultureDefault][Key].Replace(StringDecoder.Decode("^\u016f"), StringDecoder.Decode("\u000B"));
                }
            }
            if (useEN_US_WhenMissing == true)
            {
                if ((m_LocalizedStrings.ContainsKey("en-US")) && (m_LocalizedStrings["en-US"].ContainsKey(Key)))
                {
                    return m_LocalizedStrings["en-US"][Key].Replace(StringDecoder.Decode("^\u016f"), StringDecoder.Decode("\u000B"));
                }
                if (m_DefaultTextMessages.ContainsKey(Key))
                {
                    // if that failed, check my hard coded messages !?!
                    return m_DefaultTextMessages[Key].Replace(StringDecoder.Decode("^\u016f"), StringDecoder.Decode("\u000B"));
                }
            }
            if (useNotTranslated == true)
            {
                if (Key.StartsWith(StringDecoder.Decode("?\u0123\u022c")))
                {
                    // For keys that start with the decoded prefix, only the text after the last
                    // decoded three-character marker is kept; a marker at index 0 is ignored.
                    int iLoc = Key.LastIndexOf(StringDecoder.Decode(".\u012f\u023f"));
                    if (iLoc > 0)
                    {
                        Key = Key.Substring(iLoc + 3);
                    }
                }
                return Key.Replace(StringDecoder.Decode("^\u016f"), StringDecoder.Decode("\u000B"));
            }
            return null;
        }
        /// <summary>
        /// Prefix is stripped from the returned keys. Default-culture texts take precedence, and
        /// registered defaults fill only the keys still missing.
        /// </summary>
        public Dictionary<string, string> Messages(string Prefix)
        {
            Dictionary<string, string> messages = new Dictionary<string, string>();
            int L = Prefix.Length;
            if (m_LocalizedStrings.ContainsKey(m_CultureDefault))
            {
                foreach (string Key in m_LocalizedStrings[m_CultureDefault].Keys)
                {
                    if (Key.StartsWith(Prefix) == true)
                    {
                        messages.Add(Key.Substring(L), m_LocalizedStrings[m_CultureDefault][Key]);
                    }
                }
            }
            foreach (string Key in m_DefaultTextMessages.Keys)
            {
                if (Key.StartsWith(Prefix) == true)
                {
                    if(messages.ContainsKey(Key.Substring(L)) == false)
                    {
                        messages.Add(Key.Substring(L), m_DefaultTextMessages[Key]);
                    }
                }
            }
            return messages;
        }
        /// <summary>
        /// With both fallbacks on, a missing key yields the key text itself rather than null.
        /// </summary>
        public string Translate(string key)
        {
            return Message(key, true, true);
        }
        /// <summary>
        /// Falls back to en-US and the registered defaults, but returns null when the key is found
        /// in neither.
        /// </summary>
        public string Message(string Key)
        {
            return Message(Key, true);
        }
        public static string DefaultCulture
        {
            get
            {
                return m_CultureDefault;
            }
            set
            {
                m_CultureDefault = value;
            }
        }
        /// <summary>
        /// The live dictionary is returned, so changes made by callers alter this instance's
        /// language list.
        /// </summary>
        public Dictionary<string,string> AvailableLanguages
        {
            get
            {
                return m_CultureToLanguageName;
            }
        }
        private void Globalize(string strCulture)
        {
            SetCulture(strCulture);
        }

        /// <summary>
        /// Only the calling thread's formatting culture and UI culture change.
        /// </summary>
        private void SetCulture(string strCulture)
        {
            CultureInfo culture = new CultureInfo(strCulture);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }
}
