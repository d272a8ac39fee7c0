/*
 * Returns the first non-null value found under any of the given keys, tried in order and matched
 * ignoring case, trimmed and stripped of one leading apostrophe, or an empty string if none is
 * found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;
using FileDialog = System.Windows.Forms.FileDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MessageBox = System.Windows.Forms.MessageBox;
using DialogResult = System.Windows.Forms.DialogResult;

namespace LorleNia.Auditorias
{
    public partial class CruzamentoSpedXml
    {
        public static string GetVal(Dictionary<string, string> dict, params string[] keys)
        {
            if (dict == null) return "";
            foreach (var key in keys)
            {
                var kLower = key.ToLower();
                // This is a linear scan, so if several dictionary keys differ only by case, the
                // first one enumerated wins.
                var actualKey = dict.Keys.FirstOrDefault(dk => dk.ToLower() == kLower);
                if (actualKey != null)
                {
                    var val = dict[actualKey];
                    // A key that holds null does not end the search; the next key is tried.
                    if (val != null)
                    {
                        val = val.Trim();
                        // Trimming runs first, so " '12" becomes "12", but "' 12" keeps its inner
                        // space and becomes " 12".
                        if (val.StartsWith("'")) val = val.Substring(1);
                        return val;
                    }
                }
            }
            return "";
        }
    }
}
