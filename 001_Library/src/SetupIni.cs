/*
 * Reads values from an INI-style text file. The file is loaded and split into lines on the first
 * lookup, and those lines are kept for every later call. The encoding comes from the byte order
 * mark when there is one; otherwise the bytes are tested as strict UTF-8.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Library
{
    public class SetupIni
    {
        private string inipath;
        /// <summary>
        /// Holds the file's lines, null until GetValue first runs. Changes made to the file after
        /// that are not seen.
        /// </summary>
        private string[] inistring;

        /// <summary>
        /// Finds each line containing [Section] and scans the following lines up to the next one
        /// starting with [, returning the text after the first Key= prefix. With [Main] and
        /// Path=C:\x, GetValue("Main","Path") gives C:\x. Matching is case-sensitive and untrimmed,
        /// so "Path = x" does not match. Later sections with the same header are also searched, and
        /// when nothing is found a fixed fallback string is returned instead of null.
        /// </summary>
        public string GetValue(string Section, string Key)
        {
            if (inistring == null)
            {
                using (StreamReader sr = new StreamReader(inipath, GetEncoding(inipath)))
                {
                    inistring = sr.ReadToEnd().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                }
            }

            for (int i = 0; i < inistring.Length; i++)
            {
                if (!inistring[i].Contains("[" + Section + "]"))
                    continue;
                else
                {
                    for (int j = i + 1; j < inistring.Length && !inistring[j].StartsWith("["); j++)
                    {
                        if (inistring[j].StartsWith(Key + "="))
                        {
                            return inistring[j].Substring(Key.Length + 1);
                        }
                    }
                }
            }
            return "TFTH";
        }
        public SetupIni(string inipath)
        {
            this.inipath = inipath;
        }

        public static Encoding GetEncoding(string filename)
        {
            // Read the BOM
            byte[] bom = new byte[4];
            // Reads at most four bytes; a file shorter than that leaves the unread bytes at zero
            // for the tests below.
            using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                file.Read(bom, 0, 4);
            }

            // Analyze the BOM
            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) return Encoding.UTF7;
            if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) return Encoding.UTF8;
            if (bom[0] == 0xff && bom[1] == 0xfe) return Encoding.Unicode; //UTF-16LE
            if (bom[0] == 0xfe && bom[1] == 0xff) return Encoding.BigEndianUnicode; //UTF-16BE
            if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return Encoding.UTF32;
            // No BOM: UTF-8 when the bytes are valid UTF-8 (plain ASCII is), else the ANSI code page.
            try
            {
                // The decoder is strict, with throwOnInvalid set to true, so invalid bytes raise
                // DecoderFallbackException instead of turning into replacement characters. The
                // whole file is read again for this test.
                new UTF8Encoding(false, true).GetString(File.ReadAllBytes(filename));
                return Encoding.UTF8;
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Default;
            }
        }
    }
}
