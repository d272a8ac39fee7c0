/*
 * Builds a new Excel workbook from one or more named row sets, through the Excel-DNA host
 * application accessed late-bound. Excel's screen updating, calculation mode, events and alerts
 * are read first, switched off while sheets are written, and put back in the finally block even if
 * writing fails. The row sets are first expanded into a list of sheets, skipping null or empty
 * sets and splitting any over 500,000 rows. Each entry is then written in order, by position,
 * through PreencherAba. Unused sheets are then deleted from the end and the first sheet is
 * activated.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace LorleNia.Relatorios
{
    public static partial class ExtratoEntradasSaidasContrib
    {
        private static void GerarExcel(params (string NomeAba, List<Dictionary<string, string>> Dados)[] abas)
        {
            dynamic app = ExcelDna.Integration.ExcelDnaUtil.Application;
            // Fallback values, kept if reading the current settings fails, so the finally block
            // still has something to restore.
            bool screenUpdating = true;
            int calculation = -4105;
            bool events = true;
            bool alerts = true;

            try
            {
                // Read before anything is changed; a failure here is ignored and leaves the
                // fallbacks in place.
                screenUpdating = app.ScreenUpdating;
                calculation = app.Calculation;
                events = app.EnableEvents;
                alerts = app.DisplayAlerts;
            }
            catch { }

            try
            {
                // Otimiza performance do Excel durante a injeção
                try 
                {
                    app.ScreenUpdating = false;
                    app.Calculation = -4135; // xlCalculationManual
                    app.EnableEvents = false;
                    app.DisplayAlerts = false;
                } 
                catch {}

                dynamic workbook = app.Workbooks.Add();

                // Separa abas gigantescas (>500k linhas) em múltiplas abas.
                var abasOtimizadas = new List<(string NomeAba, List<Dictionary<string, string>> Dados)>();
                // Shared by every SanitizarNomeAba call for this workbook and compared without
                // case, so each call sees the names produced so far.
                var nomesGerados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var (nomeAba, dados) in abas)
                {
                    if (dados == null || dados.Count == 0) continue;

                    if (dados.Count <= 500_000)
                    {
                        string nomeSanitizado = SanitizarNomeAba(nomeAba, nomesGerados);
                        abasOtimizadas.Add((nomeSanitizado, dados));
                    }
                    else
                    {
                        // For example, 1,200,000 rows gives Ceiling(2.4) = 3 parts, named with
                        // suffixes _Pt1 to _Pt3.
                        int partes = (int)Math.Ceiling(dados.Count / 500_000.0);
                        for (int p = 0; p < partes; p++)
                        {
                            // Part p starts at p * 500,000 and takes at most 500,000 rows, so in
                            // the example above the third part holds the remaining 200,000.
                            var subDados = dados.GetRange(p * 500_000, Math.Min(500_000, dados.Count - (p * 500_000)));
                            string nomeParte = SanitizarNomeAba($"{nomeAba}_Pt{p + 1}", nomesGerados);
                            abasOtimizadas.Add((nomeParte, subDados));
                        }
                    }
                }

                int totalAbas = abasOtimizadas.Count;
                int indexAba = 0;
                // The 1-based position of the next sheet to fill. Sheets the new workbook already
                // has are reused before any is added after the last one.
                int offsetAba = 1;

                foreach (var (nomeAba, dados) in abasOtimizadas)
                {
                    indexAba++;
                    try
                    {
                        app.StatusBar = $"LorleNia: Gerando aba '{nomeAba}' ({indexAba}/{totalAbas}) com {dados.Count:N0} linhas...";
                    }
                    catch {}
                    
                    // Lets Windows Forms handle pending messages between sheets.
                    Application.DoEvents(); // Libera UI minimalista

                    if (workbook.Worksheets.Count < offsetAba)
                    {
                        workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]);
                    }

                    dynamic sheet = workbook.Worksheets[offsetAba];
                    
                    PreencherAba(sheet, nomeAba, dados);
                    offsetAba++;

                    if (dados.Count > 100_000)
                    {
                        GC.Collect(2, GCCollectionMode.Optimized, false);
                    }
                }

                // Remove as abas em branco que sobrarem
                while (workbook.Worksheets.Count > offsetAba - 1 && workbook.Worksheets.Count > 1)
                {
                    try 
                    {
                        // Trailing sheets past offsetAba - 1 are removed, but one is always kept.
                        // If no rows were given, a single blank sheet remains. The first failed
                        // deletion ends the loop.
                        workbook.Worksheets[workbook.Worksheets.Count].Delete();
                    } 
                    catch
                    {
                        break;
                    }
                }

                if (workbook.Worksheets.Count > 0)
                {
                    try { workbook.Worksheets[1].Activate(); } catch { }
                }
            }
            finally
            {
                try 
                {
                    // Setting StatusBar to false hands the status bar back to Excel, then the
                    // saved settings are restored. Errors are swallowed so they cannot replace an
                    // exception thrown by the try block.
                    app.StatusBar = false;
                    app.Calculation = calculation;
                    app.EnableEvents = events;
                    app.DisplayAlerts = alerts;
                    app.ScreenUpdating = screenUpdating;
                } 
                catch {}
            }
        }
    }
}
