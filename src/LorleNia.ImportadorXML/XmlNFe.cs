using System.Xml.Linq;
using ExcelDna.Integration;

namespace LorleNia.ImportadorXML;

internal static partial class XmlNFe
{
    private static HashSet<string> ObterChavesCanceladas(dynamic workbook, string[] arquivos)
    {
        var canceladas = new HashSet<string>();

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
                    object[,] dados = usedRange.Value;
                    if (dados != null)
                    {
                        for (int r = 2; r <= dados.GetLength(0); r++)
                        {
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
            try
            {
                var doc = XDocument.Load(arq);
                var ns  = doc.Root?.GetDefaultNamespace();
                if (ns == null) continue;

                var infNFe = doc.Descendants(ns + "infNFe").FirstOrDefault();
                if (infNFe != null)
                {
                    var c = doc.Descendants(ns + "protNFe").FirstOrDefault()
                                 ?.Descendants(ns + "cStat").FirstOrDefault()?.Value ?? "";
                    if (c == "101")
                    {
                        string chave = infNFe.Attribute("Id")?.Value?.Replace("NFe", "") ?? "";
                        if (!string.IsNullOrEmpty(chave)) canceladas.Add(chave);
                    }
                }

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
}
