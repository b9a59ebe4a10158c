/*
 * French is the source language: every UI string is written in French and passed through T.
 * Load reads one plain text table beside the executable, SunQuest.lang: a header line naming the
 * language codes, then one line per French string with its translations, separated by tabs (a line
 * break inside a string is written \n). T returns the string unchanged in French, or when the
 * table has no translation for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SunQuest
{
    internal static class Lang
    {
        public static readonly string[] Codes = { "fr", "en", "zh", "ja" };
        // Chaque langue dans sa propre langue : affichées telles quelles dans les Paramètres.
        public static readonly string[] Names = { "Français", "English", "中文", "日本語" };
        public static string Code = "fr";
        private static Dictionary<string, string> table = new Dictionary<string, string>();

        public static void Load(string code)
        {
            // Un code inconnu charge le français.
            Code = Array.IndexOf(Codes, code) > 0 ? code : "fr";
            var t = new Dictionary<string, string>();
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SunQuest.lang");
            if (Code != "fr" && File.Exists(file))
            {
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                int col = lines.Length > 0 ? Array.IndexOf(lines[0].Split('\t'), Code) : -1;
                for (int i = 1; i < lines.Length && col > 0; i++)
                {
                    string[] cells = lines[i].Split('\t');
                    if (cells.Length > col && cells[0] != "" && cells[col] != "")
                        t[cells[0].Replace("\\n", "\n")] = cells[col].Replace("\\n", "\n");
                }
            }
            table = t;
        }

        public static string T(string text)
        {
            string s;
            if (string.IsNullOrEmpty(text) || !table.TryGetValue(text, out s)) return text;
            return s;
        }
    }
}
