/*
 * Builds sets of canceled access keys and of 14-digit numeric values from an Excel workbook and
 * NF-e XML files, and shows a simple text prompt dialog. Canceled keys come from two sources, an
 * "ImpEventos" sheet and the given files, merged into one HashSet so duplicates collapse.
 */
using System.Xml.Linq;
using ExcelDna.Integration;

namespace LorleNia.ImportadorXML;

internal static partial class XmlNFe
{
    private static HashSet<string> ObterChavesCanceladas(dynamic workbook, string[] arquivos)
    {
        var canceladas = new HashSet<string>();

        // Any failure reading the sheet is swallowed, so the file scan below still runs.
        try
        {
            dynamic? aba = null;
            foreach (dynamic ws in workbook.Worksheets)
                if (ws.Name == "ImpEventos") { aba = ws; break; }

            if (aba != null)
            {
                dynamic usedRange = aba.UsedRange;
                if (usedRange != null)
                {
                    // A multi-cell range value is a 1-based two-dimensional array, so starting at
                    // row 2 skips the header row.
                    object[,] dados = usedRange.Value;
                    if (dados != null)
                    {
                        for (int r = 2; r <= dados.GetLength(0); r++)
                        {
                            // Column 1 holds the key and column 3 the event type; only types
                            // 110111 and 110112 add the key.
                            string chave = dados[r, 1]?.ToString() ?? "";
                            string tipo  = dados[r, 3]?.ToString() ?? "";
                            if (tipo == "110111" || tipo == "110112") canceladas.Add(chave);
                        }
                    }
                }
            }
        }
        catch { }

        foreach (var arq in arquivos)
        {
            // Each file is parsed on its own; an unreadable or malformed file is skipped without
            // stopping the others.
            try
            {
                var doc = XDocument.Load(arq);
                // ns is null only when there is no root; without a default namespace it is the
                // empty namespace and plain names match.
                var ns  = doc.Root?.GetDefaultNamespace();
                if (ns == null) continue;

                var infNFe = doc.Descendants(ns + "infNFe").FirstOrDefault();
                if (infNFe != null)
                {
                    // Uses the first cStat under the first protNFe; a value of 101 marks the note
                    // as canceled.
                    var c = doc.Descendants(ns + "protNFe").FirstOrDefault()
                                 ?.Descendants(ns + "cStat").FirstOrDefault()?.Value ?? "";
                    if (c == "101")
                    {
                        // All "NFe" text is removed from Id, e.g. "NFe3519..." becomes "3519...".
                        string chave = infNFe.Attribute("Id")?.Value?.Replace("NFe", "") ?? "";
                        if (!string.IsNullOrEmpty(chave)) canceladas.Add(chave);
                    }
                }

                // One file can add keys through both the note branch and this event branch.
                var infEvento = doc.Descendants(ns + "infEvento").FirstOrDefault();
                if (infEvento != null)
                {
                    string tp = infEvento.Element(ns + "tpEvento")?.Value ?? "";
                    if (tp == "110111" || tp == "110112")
                    {
                        string chave = infEvento.Element(ns + "chNFe")?.Value ?? "";
                        if (!string.IsNullOrEmpty(chave)) canceladas.Add(chave);
                    }
                }
            }
            catch { }
        }

        return canceladas;
    }

    private static HashSet<string> ObterCnpjsEmpresa(dynamic workbook)
    {
        var cnpjs = new HashSet<string>();
        foreach (string nomeAba in new[] { "Reg_0000", "Reg_0140" })
        {
            object[,] dados = ObterDadosAba(workbook, nomeAba);
            if (dados == null) continue;
            // Every cell below the header counts when it is exactly 14 digits, so "12345678000190"
            // is kept and "12.345.678/0001-90" is not.
            for (int r = 2; r <= dados.GetLength(0); r++)
                for (int c = 1; c <= dados.GetLength(1); c++)
                {
                    string val = dados[r, c]?.ToString() ?? "";
                    if (val.Length == 14 && val.All(char.IsDigit)) cnpjs.Add(val);
                }
        }
        return cnpjs;
    }

    private static string ShowInputDialog(string prompt, string titulo)
    {
        using var form = new Form { Text = titulo, Width = 440, Height = 200, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false };
        var lblPrompt = new Label { Text = prompt, Left = 18, Top = 12, Width = 390, Height = 52 };
        var txtInput = new TextBox { Name = "txtInput", Left = 18, Top = 70, Width = 390 };
        var btnOk = new Button { Text = "OK", Left = 236, Top = 112, Width = 85, DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancelar", Left = 326, Top = 112, Width = 85, DialogResult = DialogResult.Cancel };
        form.Controls.AddRange(new Control[] { lblPrompt, txtInput, btnOk, btnCancel });
        form.AcceptButton = btnOk; form.CancelButton = btnCancel;
        // Cancel or closing the window returns an empty string, the same result as OK with an
        // empty box.
        return form.ShowDialog() == DialogResult.OK ? txtInput.Text : "";
    }
}
