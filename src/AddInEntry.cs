using System;
using ExcelDna.Integration;
using LorleNia.Licenciamento;
using LorleNia.Utils;

namespace LorleNia
{
    /// <summary>
    /// Ponto de entrada principal do suplemento.
    /// Responsável por inicializar o licenciamento e registrar no log a abertura e o encerramento.
    /// </summary>
    public class AddInEntry : IExcelAddIn
    {
        #region Inicialização do Suplemento

        public void AutoOpen()
        {
            // If Inicializar throws, the success message is skipped and the error is only logged;
            // nothing propagates out of AutoOpen.
            try
            {
                // Inicializa o sistema de licenciamento
                LicenseManager.Inicializar();

                // Log inicial
                Logger.LogInfo("Suplemento LorleNia iniciado com sucesso.");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao iniciar o suplemento.");
            }
        }

        #endregion

        #region Finalização do Suplemento

        /// <summary>
        /// Excel-DNA calls this when the add-in is unloaded. Only logging runs here, and licensing
        /// is not torn down.
        /// </summary>
        public void AutoClose()
        {
            try
            {
                Logger.LogInfo("Suplemento LorleNia encerrado.");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao encerrar o suplemento.");
            }
        }

        #endregion
    }
}
