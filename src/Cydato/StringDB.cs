using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace Cydato {
    class StringDB {
        private Dictionary<string, string> thisDic = new Dictionary<string,string>();

        private static Dictionary<string, string> globalDic = new Dictionary<string,string>();

        private const int textCodePage = 1252;

        public StringDB() {}

        public bool ReadBinaryFile(string fileName) {
            return ReadBinaryFile(fileName, thisDic);
        }

        public string Get(string tag) {
            string s = null;
            thisDic.TryGetValue(tag, out s);
            return s;
        }

        public static bool ReadGlobalBinaryFile(string fileName) {
            return ReadBinaryFile(fileName, globalDic);
        }

        public static string GetGlobal(string tag) {
            string s = null;
            globalDic.TryGetValue(tag, out s);
            return s;
        }

        /// <summary>
        /// Filled by ReadLOC and indexed by tag number, so tag NNNN's string is found at LOC[NNNN].
        /// </summary>
        public static String[] LOC; // Global array of LOC messages

        // LOC numbers by name, for code that indexes LOC with (int)StringDB.Section.Name. Each is
        // the number of the same text where other code indexes LOC directly.

        /// <summary>
        /// The load failure notice, as LoadSaveGamePanel shows it (LOC[915] and LOC[916]).
        /// </summary>
        public enum Menus
        {
            LoadFailed = 915,
            LoadFailedBody = 916,
        }

        /// <summary>
        /// The "Turn" label put before a turn number, as on the end turn panel (LOC[387]).
        /// </summary>
        public enum LAN
        {
            Turn = 387,
        }

        public enum Common
        {
            Turn = 387,
        }

        /// <summary>
        /// The texts of the multiplayer load dialog. No other code shows them, so they have no
        /// known number in the table; they are numbered on from its last known entry
        /// (LOC[2092]), in the order the dialog first uses them.
        /// </summary>
        public enum Load
        {
            PBEM = 2093,
            PBEMHosted,
            CheckMail,
            CheckingMail,
            DownloadedMessages,
            NoMessages,
            BadLogin,
            SecurityError,
            MailCheckError,
            NoOutboxMessages,
            NumOutboxMessages,
            HostAvailable,
            HostPending,
            Latest5Message,
        }

        /// <summary>
        /// Each record is an Int16 length and tag chars, then an Int16 length and value chars, in
        /// code page 1252. Tags must number 0, 1, 2 and so on in order.
        /// </summary>
        public static bool ReadLOC(string fileName)
        {
            BinaryReader br = null;
            int tagI = -1; // First ever tag should be 0000

            List<string> tmp = new List<string>();
            try
            {
                br = new BinaryReader(File.OpenRead(fileName.Replace('\\', Path.DirectorySeparatorChar)), Encoding.GetEncoding(textCodePage));
                while (br.PeekChar() != -1)
                {
                    //Read everything in :) by spec order

                    // Tag
                    short length = br.ReadInt16();
                    string tag = new string(br.ReadChars(length));

                    // Value
                    short textlength = br.ReadInt16();
                    string stringvalue = new string(br.ReadChars(textlength));

                    // Check for sequential tags
                    int newTagI;
                    // Characters after the first four of the tag are parsed as the number. A tag
                    // of four characters or fewer fails before parsing, in Substring, and lands in
                    // the catch.
                    bool NewTagIIsNum = Int32.TryParse(tag.Substring(4, tag.Length - 4), out newTagI);
                    if (!NewTagIIsNum) {
                        string msg = string.Format("Invalid tag {0} in file {1}", tag, fileName);
                        Trace.Assert(false, msg);
                        throw new System.IO.InvalidDataException(msg);
                    }
                    if (newTagI != tagI + 1) {
                        string msg = string.Format("Tag {0} out of sequence in file {1}",
                                                  tag, fileName);
                        Trace.Assert(false, msg);
                        throw new System.IO.InvalidDataException(msg);
                    }
                    
                    //Make the replacements
                    stringvalue = stringvalue.Replace("\\n", "\n");
                    stringvalue = stringvalue.Replace("\\t", "\t");
                    // \n is replaced first, so the literal \r\n becomes \r followed by a newline
                    // rather than CRLF.
                    stringvalue = stringvalue.Replace("\\r\\n", "\r\n");

                    tmp.Add(stringvalue);

                    tagI = newTagI;
                }
            }
            catch (Exception excp)
            {
                // Errors are only asserted. LOC keeps every string read before the failure, and
                // the method still returns true.
                Trace.Assert(false, "Exception reading binary strings file " + excp);
            }
            finally
            {
                //Cleanup
                if (br != null) br.Close();
            }
            LOC = tmp.ToArray();
            return true;
        }

        /// <summary>
        /// When all text data is not required use this function.<br></br>
        /// It only loads Tags and TextData, which requires 1/3 of the time.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="dic"></param>
        /// <returns></returns>
        protected static bool ReadBinaryFile(string fileName, Dictionary<string,string> dic) {
            BinaryReader br = null;

            try {
                br = new BinaryReader(File.OpenRead(fileName.Replace('\\', Path.DirectorySeparatorChar)), Encoding.GetEncoding(textCodePage));
                while (br.PeekChar() != -1) {
                    string tag, textValue;
                    //Read everything in :) by spec order

                    // Tag
                    short length = br.ReadInt16();
                    tag = new string(br.ReadChars(length));

                    // Value
                    short textlength = br.ReadInt16();
                    textValue = new string(br.ReadChars(textlength));

                    // Add throws on a duplicate tag. The catch then stops loading, and entries
                    // read so far remain.
                    dic.Add(tag, textValue);
                }
            } catch (Exception excp) {
                Trace.Assert(false, "Exception reading binary strings file " + excp);
            } finally {
                //Cleanup
                if (br != null) br.Close();
            }
            return true;
        }
    }

    /// <summary>
    /// LOC numbers of the advice window's button tool tips. The help and advice texts are
    /// numbered file by file (LOC[191] to LOC[227]); these three fill the only gap, LOC[212] to
    /// LOC[214], in the order AdviceWindow uses them.
    /// </summary>
    enum TchKeys
    {
        Advisor_tooltip_make_it_so = 212,
        Advisor_tooltip_zoom_to = 213,
        Advisor_tooltip_block_speaking = 214,
    }
}
