/*
 * Wraps the Windows Forms open-file, save-file and folder dialogs. Each method shows its dialog
 * modally, disposes it on return, and gives back the chosen path or paths, or an empty result when
 * the user does not confirm with OK.
 */
using ExcelDna.Integration;
using System;
using System.Windows.Forms;

namespace LorleNia.FuncUteis
{
    public static class Dialogos
    {
        public static string[] SelecionarArquivos(string titulo, string filtro = "Arquivos de Texto (*.txt)|*.txt|Todos os Arquivos (*.*)|*.*")
        {
            using var dialog = new OpenFileDialog
            {
                Filter = filtro,
                Multiselect = true,
                Title = titulo
            };

            // Multiselect lets FileNames hold several paths, and cancelling returns a zero-length
            // array rather than null, so callers can simply test Length.
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : Array.Empty<string>();
        }

        public static string SalvarArquivo(string titulo, string filtro = "Arquivos de Texto (*.txt)|*.txt", string nomePadrao = "")
        {
            using var dialog = new SaveFileDialog
            {
                Filter = filtro,
                Title = titulo,
                FileName = nomePadrao
            };

            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : string.Empty;
        }

        public static string SelecionarPasta(string descricao = "Selecione uma pasta")
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = descricao,
            };

            return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : string.Empty;
        }
    }
}
