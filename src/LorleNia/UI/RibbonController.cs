/*
 * Builds the add-in's Excel ribbon tab and routes each ribbon callback into the fiscal and
 * accounting feature modules. Excel-DNA obtains the ribbon XML from GetCustomUI. Office then
 * resolves every onLoad, onAction, getImage, getScreentip, getSupertip, getText and onChange
 * attribute by name against this class's public methods, so the XML strings and the method
 * signatures must stay in step. Almost every action handler first asks LicenseManager.PodeExecutar
 * and returns when it refuses. It then either calls a static entry point, usually inside a
 * try/catch that logs and shows a message box, or queues the work through
 * ExcelAsyncUtil.QueueAsMacro so it runs later in Excel's macro context. The only instance state
 * is the IRibbonUI captured on load and the text behind the "Ir para Aba" edit box, which together
 * let that box be emptied after each entry.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using ExcelDna.Integration; // Necessário para ExcelAsyncUtil
using ExcelDna.Integration.CustomUI;
using LorleNia.ReprocessamentoSPED_Fiscal;
using LorleNia.PerDcomp;
using LorleNia.Auditorias;
using LorleNia.Relatorios;
using LorleNia.EditorSPED;
using LorleNia.Licenciamento;
using LorleNia.ImportadorXML;
using LorleNia.Utils;
using LorleNia.RessarcimentoIN22;

namespace LorleNia.UI
{
    /// <summary>
    /// Must stay visible to COM because Office invokes the ribbon callbacks through late-bound
    /// dispatch on this object. The attribute belongs together with the ExcelRibbon base class,
    /// which lets Excel-DNA register the instance as the ribbon provider for the add-in.
    /// </summary>
    [ComVisible(true)]
    public class RibbonController : ExcelRibbon
    {
        /// <summary>
        /// Null until Office calls OnRibbonLoad. Kept so individual controls can be invalidated
        /// later, as OnIrParaAbaChange does for the edit box. Every use goes through the
        /// null-conditional operator, so a missing load callback only means the box is not
        /// refreshed.
        /// </summary>
        private IRibbonUI? _ribbon;
        /// <summary>
        /// Named by the onLoad attribute of the customUI root. Office calls it once, when the
        /// ribbon is first built, and passes the handle used to invalidate controls.
        /// </summary>
        public void OnRibbonLoad(IRibbonUI ribbon)
        {
            _ribbon = ribbon;
        }

        /// <summary>
        /// Excel-DNA asks for the ribbon markup through this override. The RibbonID argument is
        /// ignored, so the same tab is returned whatever ribbon Excel requests.
        /// </summary>
        public override string GetCustomUI(string RibbonID)
        {
            // Every callback name in this markup must match a public method here with the matching
            // ribbon signature. A renamed method, or a typo in an attribute, makes Office fail to
            // bind that callback. The 2009/07 namespace is the one that accepts the titled
            // menuSeparator elements used throughout. The "Versão 1.0.1" label is a literal that
            // OnVersaoClick repeats in its own text, so both places carry the version separately.
            return @"
            <customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnRibbonLoad'>
              <ribbon>
                <tabs>
                  <tab id='tabLorleNia' label='LorleNia'>
                    
                    <group id='grpImportacao' label='Importação, Edição e Exportação'>
                      <menu id='menuSPED' label='1. SPED Fiscal' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepImpExpFiscal' title='1.1 Importação e Exportação' />
                        <button id='btnImportarSped' label='1.1.1 Importar SPED Fiscal' onAction='OnImportarSpedClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnExportarSped' label='1.1.2 Exportar SPED Fiscal' onAction='OnExportarSpedClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <menuSeparator id='sepSaneamentoFiscal' title='1.2 Edição e Saneamento' />
                        <button id='btnGerarApuracaoIpi' label='1.2.1 Apurar IPI pelo C190' onAction='OnGerarApuracaoIpiClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnRecalculaC100C190' label='1.2.2 Recalcular C100/C190 via C170' onAction='OnRecalculaC100C190Click' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnSincronizarC100C190' label='1.2.3 Sincronizar C100 pelo C190' onAction='OnSincronizarC100C190Click' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <menuSeparator id='sepNavFiscal' title='1.3 Navegação e Pré-Validação' />
                        <button id='btnIrParaC170' label='1.3.1 Navegar para Itens (C170)' onAction='OnIrParaC170Click' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnIrParaC190' label='1.3.2 Navegar para Resumo (C190)' onAction='OnIrParaC190Click' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnIrParaPai' label='1.3.3 Voltar para Registro Pai' onAction='OnIrParaPaiClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnNotasSemC170' label='1.3.4 Notas de Entrada sem C170' onAction='OnNotasSemC170Click' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnContasAusentes0500' label='1.3.5 Contas Analíticas Ausentes (0500)' onAction='OnContasAusentes0500Click' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                      <menu id='menuSPEDContrib' label='2. SPED Contribuições' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepImpExpContrib' title='2.1 Importação e Exportação' />
                        <button id='btnImportarSpedContrib' label='2.1.1 Importar SPED Contribuições' onAction='OnImportarSpedContribClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnExportarSpedContrib' label='2.1.2 Exportar SPED Contribuições' onAction='OnExportarSpedContribClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <menuSeparator id='sepSaneamentoContrib' title='2.2 Edição e Saneamento' />
                        <button id='btnSanearC100' label='2.2.1 Sanear e Injetar Auditoria (De/Para + Omissões)' onAction='OnSanearNotasClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnInjetarSped' label='2.2.2 Injetar Registros (C100 / A100 / D100 / F100)' onAction='OnInjetarSpedClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnRecalcularBlocoM' label='2.2.3 Recalcular Bloco M (PIS/COFINS)' onAction='OnRecalcularBlocoMClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnApurarBloco1' label='2.2.4 Controle de Créditos (Bloco 1)' onAction='OnApurarBloco1Click' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnImportarSaldosSpedAnterior' label='2.2.5 Importar Saldos do SPED Anterior (Bloco 1)' onAction='OnImportarSaldosSpedAnteriorClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                      <menu id='menuSPEDECF' label='3. SPED ECF' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepImpExpECF' title='3.1 Importação e Exportação' />
                        <button id='btnImportarSpedECF' label='3.1.1 Importar SPED ECF' onAction='OnImportarSpedECFClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnExportarSpedECF' label='3.1.2 Exportar SPED ECF' onAction='OnExportarSpedECFClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <menuSeparator id='sepAjustesECF' title='3.2 Edição e Saneamento' />
                        <button id='btnAjusteECF' label='3.2.1 Lançar Ajuste LALUR/LACS' onAction='OnAjusteECFClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                      <menu id='menuSPEDECD' label='4. SPED ECD' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepImpExpECD' title='4.1 Importação e Exportação' />
                        <button id='btnImportarSpedECD' label='4.1.1 Importar SPED ECD' onAction='OnImportarSpedECDClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnExportarSpedECD' label='4.1.2 Exportar SPED ECD' onAction='OnExportarSpedECDClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                      <menu id='menuXML' label='5. Arquivos XML' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepImpXml' title='5.1 Importação de Documentos' />
                        <button id='btnImportarNFe' label='5.1.1 Importar NFe/NFCe (XML)' onAction='OnImportarNFeClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnImportarCTe' label='5.1.2 Importar CTe (XML)' onAction='OnImportarCTeClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnImportarCFe' label='5.1.3 Importar CF-e SAT (XML)' onAction='OnImportarCFeClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnImportarNFCom' label='5.1.4 Importar NFCom (XML - D700)' onAction='OnImportarNFComClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnImportarNFSe' label='5.1.5 Importar NFS-e (XML - A100)' onAction='OnImportarNFSeClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <menuSeparator id='sepConfXml' title='5.2 Conferência e Injeção' />
                        <button id='btnQuebraSequenciaXml' label='5.2.1 Quebra de Sequência (XML)' onAction='OnQuebraSequenciaXmlClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnInjetarXmlSped' label='5.2.2 Injetar XMLs (NF-e/NFC-e) no SPED' onAction='OnInjetarXmlSpedClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                    </group>

                    <group id='grpAuditoria' label='Auditoria e Conciliação'>
                      <menu id='menuAuditoriaFiscal' label='6. SPED Fiscal' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepAuditFiscal' title='6.1 Cruzamentos e Auditoria' />
                        <button id='btnAuditC170Xml' label='6.1.1 Cruzamento C170 x XML (Entradas)' onAction='OnAuditC170XmlClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnAuditSaidas' label='6.1.2 Cruzamento C190 x XML (Saídas)' onAction='OnAuditSaidasClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnAuditXmlNaoEscriturado' label='6.1.3 Conciliação SPED x XML (Omitidas)' onAction='OnAuditXmlNaoEscrituradoClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnAuditTributacaoC170' label='6.1.4 Auditoria Tributação C170 - Depara (Entrada)' onAction='OnAuditTributacaoC170Click' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnQuebraSequenciaSped' label='6.1.5 Quebra de Sequência (SPED)' onAction='OnQuebraSequenciaSpedClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                      <menu id='menuCruzamentos' label='7. SPED Contribuição' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepAuditContrib' title='7.1 Cruzamentos e Auditoria' />
                        <button id='btnCruzamentoLoteSped' label='7.1.1 Cruzamento Fiscal x Contribuições (Lote SQLite)' onAction='OnCruzamentoLoteSpedClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnAuditoriaEntradasPisCofins' label='7.1.2 Painel Contribuições vs Fiscal' onAction='OnAuditoriaEntradasPisCofinsClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnRelatorioNotasContrib' label='7.1.3 Auditoria Tributação PIS/COFINS - Depara' onAction='OnRelatorioNotasSpedClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnCruzamentoContribXml' label='7.1.4 Cruzamento SPED Contrib. x XML' onAction='OnCruzamentoContribXmlClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnCruzamentoEcdEfd' label='7.1.5 Cruzamento ECD x EFD (PIS/COFINS)' onAction='OnCruzamentoEcdEfdClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                      <menu id='menuAuditoriaContabil' label='8. SPED Contábil' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepAuditECD' title='8.1 Livros e Demonstrativos' />
                        <button id='btnGerarBalanceteECD' label='8.1.1 Gerar Balancete ECD' onAction='OnGerarBalanceteECDClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnGerarRazaoECD' label='8.1.2 Gerar Razão ECD' onAction='OnGerarRazaoECDClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnExtrairPlanoContasECD' label='8.1.3 Extrair Plano de Contas ECD' onAction='OnExtrairPlanoContasECDClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnGerarBalanceteMensalECD' label='8.1.4 Gerar Balancete Mensal ECD' onAction='OnGerarBalanceteMensalECDClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnGerarDiarioECD' label='8.1.5 Gerar Livro Diário ECD' onAction='OnGerarDiarioECDClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                      <menu id='menuAuditoriaXml' label='9. Arquivos XML' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepAuditXml' title='9.1 Auditoria Tributária XML' />
                        <button id='btnAuditTributacaoXml' label='9.1.1 Auditoria de Tributação ICMS (XML)' onAction='OnAuditTributacaoXmlClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnAuditTributacaoXmlPisCofins' label='9.1.2 Auditoria Tributação PIS/COFINS - De/Para (XML)' onAction='OnAuditTributacaoXmlPisCofinsClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                    </group>

                    <group id='grpRelatorios' label='Relatórios e Apuração'>
                      <menu id='menuRelatoriosFiscal' label='10. SPED Fiscal' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepRelFiscal' title='10.1 Relatórios e Apuração' />
                        <button id='btnRelatorios' label='10.1.1 Resumo SPED Fiscal' onAction='OnResumoSpedFiscalClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnRelatorioNotasFiscal' label='10.1.2 Relatório Notas (Analítico)' onAction='OnRelatorioNotasFiscalClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnRelatorioNfCfop' label='10.1.3 Apuração ICMS (Resumo)' onAction='OnRelatorioNfCfopClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnDashboardIcms' label='10.1.4 Dashboard ICMS (Gráficos)' onAction='OnDashboardIcmsClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <menuSeparator id='sepRessarcFiscal' title='10.2 Ressarcimentos' />
                        <button id='btnGerarPerDcompIPI' label='10.2.1 Gerador Ressarcimento IPI' onAction='OnGerarPerDcompIPIClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnExportarPerDcompIPI' label='10.2.2 Exportar TXT Ressarcimento IPI' onAction='OnExportarPerDcompIPIClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnRessarcimentoIcmsStDf' label='10.2.3 Ressarcimento ICMS-ST DF (IN 22/2016)' onAction='OnRessarcimentoIcmsStDfClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                      <menu id='menuRelatoriosContrib' label='11. SPED Contribuições' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepRelContrib' title='11.1 Relatórios e Diagnóstico' />
                        <button id='btnRelatorioPisCofins' label='11.1.1 Resumo SPED Contribuição' onAction='OnRelatorioPisCofinsClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnResumoSpedContribTxt' label='11.1.2 Resumo Lote SPED Contribuição (TXT)' onAction='OnResumoSpedContribTxtClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnApuracaoAjustada' label='11.1.3 Apuração Ajustada PIS/COFINS' onAction='OnApuracaoAjustadaClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnDiagnosticoSpedContrib' label='11.1.4 Diagnóstico e Viabilidade (Lote TXT)' onAction='OnDiagnosticoSpedContribClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnExtratoEntradasSaidasContrib' label='11.1.5 Extrato Entradas e Saídas (A/C/D/F)' onAction='OnExtratoEntradasSaidasContribClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnComparativoTesesPisCofins' label='11.1.6 Painel de Teses (Original × Corrigido)' onAction='OnComparativoTesesPisCofinsClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                      <menu id='menuUtilitarios' label='12. Planilhas e Utilitários' size='large' getImage='GetRibbonImage' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                        <menuSeparator id='sepTemplatesUtil' title='12.1 Templates e Extratores' />
                        <button id='btnGerarTemplateTributacao' label='12.1.1 Baixar Template de Tributação' onAction='OnGerarTemplateTributacaoClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnLeitorDCTF' label='12.1.2 Extrator DCTF' onAction='OnLeitorDCTFClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <menu id='menuPlanilhaPadrao' label='12.1.3 Gerar Planilha Padrão' getScreentip='GetScreentip' getSupertip='GetSupertip'>
                          <button id='btnPlanilhaC100' label='12.1.3.1 Gerar C100/C170 (NFe)' onAction='OnGerarPlanilhaC100' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                          <button id='btnPlanilhaA100' label='12.1.3.2 Gerar A100 (Serviços)' onAction='OnGerarPlanilhaA100' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                          <button id='btnPlanilhaD100' label='12.1.3.3 Gerar D100 (CTe)' onAction='OnGerarPlanilhaD100' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                          <button id='btnPlanilhaF100' label='12.1.3.4 Gerar F100 (Financeiro)' onAction='OnGerarPlanilhaF100' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        </menu>
                        <menuSeparator id='sepHigieneExcel' title='12.2 Limpeza no Excel' />
                        <button id='btnLimparFiltrosAbas' label='12.2.1 Limpar Filtros (Todas as Abas)' onAction='OnLimparFiltrosAbasClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                        <button id='btnLimparAbasEditor' label='12.2.2 Limpar Abas do Editor (Reg_*)' onAction='OnLimparAbasEditorClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      </menu>
                    </group>

                    <group id='grpNavegacao' label='Navegação Rápida'>
                      <editBox id='edIrAba' label='Ir para Aba:' sizeString='Reg_C17000' getText='GetIrParaAbaText' onChange='OnIrParaAbaChange' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      <button id='btnNavegadorAbas' label='Listar e Buscar Abas' onAction='OnNavegadorAbasClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                    </group>

                    <group id='grpLicenciamento' label='Sistema'>
                      <button id='btnAtivarLicenca' label='Ativar Suplemento' onAction='OnAtivarLicencaClick' getImage='GetRibbonImage' size='large' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                      <button id='btnVersao' label='Versão 1.0.1' imageMso='Info' size='large' onAction='OnVersaoClick' getScreentip='GetScreentip' getSupertip='GetSupertip' />
                    </group>

                  </tab>
                </tabs>
              </ribbon>
            </customUI>";
        }

        /// <summary>
        /// Shared getScreentip callback for every control in the markup. It delegates the text
        /// lookup to RibbonTooltips, keyed only by the control id.
        /// </summary>
        public string GetScreentip(IRibbonControl control)
        {
            // A null control becomes an empty id, so RibbonTooltips always receives a non-null
            // string. Whatever it returns for an unknown or empty id is shown as the tip.
            return RibbonTooltips.GetScreentip(control?.Id ?? string.Empty);
        }

        /// <summary>
        /// Shared getSupertip callback; it mirrors GetScreentip and passes the same id rule, so
        /// both tips for one control come from the same key.
        /// </summary>
        public string GetSupertip(IRibbonControl control)
        {
            // Same null-to-empty rule as the screentip, so a control id that is missing from
            // RibbonTooltips gets its default for both tips.
            return RibbonTooltips.GetSupertip(control?.Id ?? string.Empty);
        }

        /// <summary>
        /// getImage callback for the large menus and the activation button. It maps the control id
        /// to a manifest resource name, loads that embedded PNG and returns a copy of it. Unlike
        /// the tooltip callbacks, it dereferences control.Id directly.
        /// </summary>
        public Bitmap GetRibbonImage(IRibbonControl control)
        {
            // Starting value for the lookup: any id that matches none of the branches below, for
            // example btnVersao if it ever requested an image, ends up with this SPED icon.
            string resourceName = "LorleNia.Icon.icon_Sped.png"; // Default fallback

            // The four SPED import menus share one icon, which is the same resource as the
            // default.
            if (control.Id == "menuSPED" || control.Id == "menuSPEDContrib" || control.Id == "menuSPEDECF" || control.Id == "menuSPEDECD")
            {
                resourceName = "LorleNia.Icon.icon_Sped.png";
            }
            else if (control.Id == "menuXML")
            {
                resourceName = "LorleNia.Icon.icon_Xml.png";
            }
            else if (control.Id == "menuAuditoriaFiscal")
            {
                resourceName = "LorleNia.Icon.icon_CruzamentoDados.png"; // Usando icone existente para Fiscal
            }
            else if (control.Id == "menuCruzamentos")
            {
                // Embedded resource names keep the spaces and dots of the file names, so this
                // literal must match the file name in the Icon folder exactly, including "7.SPED
                // Contri".
                resourceName = "LorleNia.Icon.icon_7.SPED Contri.png";
            }
            else if (control.Id == "menuAuditoriaContabil")
            {
                resourceName = "LorleNia.Icon.icon_8.SPED Contabil.png";
            }
            else if (control.Id == "menuAuditoriaXml")
            {
                resourceName = "LorleNia.Icon.icon_9.XML.png";
            }
            else if (control.Id == "menuRelatoriosFiscal")
            {
                resourceName = "LorleNia.Icon.icon_13.Fiscal.png";
            }
            else if (control.Id == "menuRelatoriosContrib")
            {
                resourceName = "LorleNia.Icon.icon_14.Contre.png";
            }
            else if (control.Id == "menuUtilitarios")
            {
                resourceName = "LorleNia.Icon.icon_15.plan.png";
            }
            else if (control.Id == "btnAtivarLicenca")
            {
                // The activation button is the only plain button that requests its image through
                // this callback, so it needs an explicit branch here.
                resourceName = "LorleNia.Icon.ativarSuplemento.png";
            }
            else if (control.Id == "btnRelatorios")
            {
                // btnRelatorios has no getImage attribute in the markup, so this branch only takes
                // effect if the button is later given one.
                resourceName = "LorleNia.Icon.icon_RelatorioSPED.png";
            }

            // Loading happens inside try/catch so that a corrupt or unreadable resource is logged
            // instead of propagating back into Office's image callback.
            try
            {
                // GetManifestResourceStream returns null when no resource has that exact name,
                // which is handled just below rather than by the catch.
                using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        // A Bitmap built from a stream depends on that stream for its lifetime
                        // under GDI+. The original is therefore wrapped in using, and only the
                        // copy below leaves this method.
                        using (Bitmap originalBitmap = new Bitmap(stream))
                        {
                            // The Bitmap(Image) constructor produces an independent bitmap, so the
                            // stream and the original can both be disposed when the using blocks
                            // end.
                            return new Bitmap((Image)originalBitmap);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The resource name is included so the log shows which icon failed. For example, a
                // misspelled "icon_9.XML.png" would appear in the message as written here.
                LorleNia.Utils.Logger.LogError(ex, "Erro ao carregar ícone " + resourceName);
            }
            // Reached when the resource is missing or an exception was caught, so the control
            // receives no image.
            return null;
        }

        /// <summary>
        /// Opens the activation form. Unlike the feature handlers it runs no license check, so it
        /// stays reachable when PodeExecutar would refuse.
        /// </summary>
        public void OnAtivarLicencaClick(IRibbonControl control)
        {
            try
            {
                // ShowDialog blocks this callback until the user closes the form; the using block
                // disposes the form afterwards.
                using (var form = new frmAtivacao())
                {
                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                LorleNia.Utils.Logger.LogError(ex, "Erro no Ribbon ao abrir ativação.");
                // Only this generic dialog is shown; the exception details go to the log through
                // the line above.
                MessageBox.Show("Erro ao abrir janela de ativação.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows the "Sobre" box. It needs no license check and no error handling, because it only
        /// displays a fixed message.
        /// </summary>
        public void OnVersaoClick(IRibbonControl control)
        {
            // The version text here is a separate literal from the btnVersao label in GetCustomUI.
            MessageBox.Show("LorleNia - Suplemento\nVersão 1.0.1\nAmbiente de Produção.", "Sobre", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Serves btnSanearC100 (2.2.1). It has no try/catch, so any exception from
        /// ExecutarSaneamento is not caught in this handler.
        /// </summary>
        public void OnSanearNotasClick(IRibbonControl control)
        {
            // A false result from the license check ends the click here, before the saneamento
            // routine starts.
            if (!LicenseManager.PodeExecutar()) return;
            Auditorias.SaneadorSpedNotas.ExecutarSaneamento();
        }

        /// <summary>
        /// Serves btnRecalcularBlocoM (2.2.3). This is the common handler shape: license gate, an
        /// info log, a direct synchronous call on the ribbon callback thread, then log plus error
        /// dialog on failure.
        /// </summary>
        public void OnRecalcularBlocoMClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Recalcular Bloco M' clicado.");
                // Runs synchronously, so Excel stays busy until ExecutarApuracao returns or
                // throws.
                Auditorias.ApuradorBlocoM.ExecutarApuracao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Recalcular Bloco M.");
                MessageBox.Show("Ocorreu um erro ao recalcular o Bloco M. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnApurarBloco1 (2.2.4) and forwards to the credit-control routine in
        /// ApuradorBloco1.
        /// </summary>
        public void OnApurarBloco1Click(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '11.6 Controle de Créditos (Bloco 1)' clicado.");
                Auditorias.ApuradorBloco1.ExecutarApuracaoBloco1();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Apurador Bloco 1.");
                MessageBox.Show("Ocorreu um erro ao apurar o Bloco 1. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnImportarSaldosSpedAnterior (2.2.5). It calls into the same ApuradorBloco1
        /// class as the Bloco 1 button above.
        /// </summary>
        public void OnImportarSaldosSpedAnteriorClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '11.7 Importar Saldos do SPED Anterior (Bloco 1)' clicado.");
                // Passes null as the single argument. What that value selects is decided inside
                // ApuradorBloco1, not in this handler.
                Auditorias.ApuradorBloco1.ImportarSaldosSpedAnterior(null);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao importar saldos do SPED anterior.");
                MessageBox.Show("Ocorreu um erro ao importar os saldos do SPED anterior. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnGerarApuracaoIpi (1.2.1). Like the saneamento handler, it calls ApuracaoIpi
        /// with no surrounding try/catch.
        /// </summary>
        public void OnGerarApuracaoIpiClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            Auditorias.ApuracaoIpi.GerarApuracaoIpiBaseadoNoC190();
        }

        /// <summary>
        /// Serves btnRelatorios (10.1.1). The summary is produced by
        /// rSpedFiscal.ExecutarImportacao, the report module's entry point.
        /// </summary>
        public void OnResumoSpedFiscalClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try 
            {
                Logger.LogInfo("Botão 'Resumo SPED Fiscal' clicado.");
                Relatorios.rSpedFiscal.ExecutarImportacao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Resumo SPED Fiscal.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnApuracaoAjustada (11.1.3), which is routed to the cross-check class
        /// CruzamentoEFDContribuicoes rather than to a report class.
        /// </summary>
        public void OnApuracaoAjustadaClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Apuração Ajustada' clicado.");
                Auditorias.CruzamentoEFDContribuicoes.ExecutarApuracaoAjustada();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Apuração Ajustada.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnRelatorioPisCofins (11.1.1) through rSpedContribuicoes, the same class that
        /// OnResumoSpedContribTxtClick uses for its TXT batch variant.
        /// </summary>
        public void OnRelatorioPisCofinsClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try 
            {
                LorleNia.Relatorios.rSpedContribuicoes.ExecutarImportacao();
            }
            catch (Exception ex)
            {
                // In this handler a failure is only logged; no message box follows, so the user
                // sees nothing when the call throws.
                LorleNia.Utils.Logger.LogError(ex, "Erro no clique Apuração PIS/COFINS");
            }
        }

        /// <summary>
        /// Serves btnResumoSpedContribTxt (11.1.2) through the TXT entry point of
        /// rSpedContribuicoes.
        /// </summary>
        public void OnResumoSpedContribTxtClick(IRibbonControl control)
        {
            // The license guard and the try share one line here, but the order is unchanged: a
            // refused license returns before the try block is entered.
            if (!LicenseManager.PodeExecutar()) return; try 
            {
                Logger.LogInfo("Botão 'Resumo Lote SPED Contribuição (TXT)' clicado.");
                Relatorios.rSpedContribuicoes.ExecutarImportacaoTxt();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Resumo SPED Contribuições TXT.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnExtratoEntradasSaidasContrib (11.1.5); the extract is built by
        /// ExtratoEntradasSaidasContrib.Executar.
        /// </summary>
        public void OnExtratoEntradasSaidasContribClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try 
            {
                Logger.LogInfo("Botão '14.6 Extrato Entradas e Saídas' clicado.");
                Relatorios.ExtratoEntradasSaidasContrib.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Extrato Entradas e Saídas.");
                MessageBox.Show("Ocorreu um erro. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnDiagnosticoSpedContrib (11.1.4); the diagnosis runs in
        /// DiagnosticoSpedContribuicoes, with the standard log plus dialog on error.
        /// </summary>
        public void OnDiagnosticoSpedContribClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try 
            {
                Logger.LogInfo("Botão '14.5 Diagnóstico e Viabilidade (Lote TXT)' clicado.");
                Relatorios.DiagnosticoSpedContribuicoes.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Diagnóstico e Viabilidade do SPED Contribuições.");
                MessageBox.Show("Ocorreu um erro ao gerar o diagnóstico. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnCruzamentoLoteSped (7.1.1) and starts the batch cross-check in
        /// CruzamentoLoteFiscalContrib.
        /// </summary>
        public void OnCruzamentoLoteSpedClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return; try 
            {
                Logger.LogInfo("Botão 'Cruzamento Fiscal x Contribuições (Lote SQLite)' clicado.");
                Auditorias.CruzamentoLoteFiscalContrib.ExecutarCruzamentoLote();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Cruzamento em Lote SQLite.");
                MessageBox.Show("Ocorreu um erro ao processar o lote. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnRelatorioNotasContrib (7.1.3). The method name differs from the button id, so
        /// the markup's onAction='OnRelatorioNotasSpedClick' is what binds the two.
        /// </summary>
        public void OnRelatorioNotasSpedClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return; try 
            {
                Logger.LogInfo("Botão 'Relatório Notas SPED Contribuições' clicado.");
                Relatorios.RelatorioNotasContribuicoes.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Relatório Notas SPED Contribuições.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnCruzamentoContribXml (7.1.4) through CruzamentoContribuicoesXml.Executar.
        /// </summary>
        public void OnCruzamentoContribXmlClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Cruzamento SPED Contribuições x XML' clicado.");
                Auditorias.CruzamentoContribuicoesXml.Executar();
            }
            catch (Exception ex)
            {
                // A failure here is written to the log only; no message box is shown to the user.
                Logger.LogError(ex, "Erro no botão Cruzamento SPED Contribuições x XML.");
            }
        }

        public void OnExportarDeParaCorrecoesClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Exportar De/Para Correções' clicado.");
                Relatorios.ExportadorDeParaCorrecoes.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao exportar De/Para Correções.");
                MessageBox.Show("Ocorreu um erro ao exportar. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnRelatorioNotasFiscal (10.1.2) and runs the analytic note report from
        /// RelatorioNotasFiscal.
        /// </summary>
        public void OnRelatorioNotasFiscalClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try 
            {
                Logger.LogInfo("Botão 'Relatório Notas SPED Fiscal' clicado.");
                Relatorios.RelatorioNotasFiscal.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Relatório Notas SPED Fiscal.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnRelatorioNfCfop (10.1.3), the ICMS summary, through RelatorioNfCfop.Executar.
        /// </summary>
        public void OnRelatorioNfCfopClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try 
            {
                Logger.LogInfo("Botão 'Relatório NF x CFOP' clicado.");
                Relatorios.RelatorioNfCfop.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Relatório NF x CFOP.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnDashboardIcms (10.1.4); the charts are produced by
        /// DashboardIcms.GerarDashboard.
        /// </summary>
        public void OnDashboardIcmsClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return; try 
            {
                Logger.LogInfo("Botão 'Dashboard ICMS' clicado.");
                Relatorios.DashboardIcms.GerarDashboard();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Dashboard ICMS.");
                MessageBox.Show("Ocorreu um erro ao gerar o Dashboard. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnGerarPerDcompIPI (10.2.1). It pairs with OnExportarPerDcompIPIClick, because
        /// both call into GeradorRessarcimentoIPI.
        /// </summary>
        public void OnGerarPerDcompIPIClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão Gerador PerDcomp IPI clicado.");
                PerDcomp.GeradorRessarcimentoIPI.ExecutarGeradorPerDcompIPI();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Gerador PerDcomp IPI.");
                MessageBox.Show("Ocorreu um erro ao gerar a planilha PerDcomp. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnExportarPerDcompIPI (10.2.2). It calls the TXT export of the same generator
        /// class used by the button above.
        /// </summary>
        public void OnExportarPerDcompIPIClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão Exportar TXT Ressarcimento IPI clicado.");
                PerDcomp.GeradorRessarcimentoIPI.ExecutarExportacaoTXT();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao exportar TXT PerDcomp IPI.");
                MessageBox.Show("Ocorreu um erro ao exportar TXT do PerDcomp. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnAuditTributacaoC170 (6.1.4) through AuditoriaTributacao.ExecutarAuditoria.
        /// That class also provides the template downloaded by OnGerarTemplateTributacaoClick.
        /// </summary>
        public void OnAuditTributacaoC170Click(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Auditar Tributação C170' clicado.");
                Auditorias.AuditoriaTributacao.ExecutarAuditoria();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Auditoria C170.");
                MessageBox.Show("Ocorreu um erro ao auditar a tributação. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnAuditTributacaoXml (9.1.1), the ICMS audit over XML files in
        /// AuditoriaTributacaoXml.
        /// </summary>
        public void OnAuditTributacaoXmlClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Auditar Tributação XML' clicado.");
                Auditorias.AuditoriaTributacaoXml.ExecutarAuditoriaXml();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Auditoria Tributação XML.");
                MessageBox.Show("Ocorreu um erro ao auditar os XMLs. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnAuditTributacaoXmlPisCofins (9.1.2) through the separate PIS/COFINS class,
        /// AuditoriaTributacaoXmlPisCofins.
        /// </summary>
        public void OnAuditTributacaoXmlPisCofinsClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '9.2 Auditoria Tributação PIS/COFINS - De/Para (XML)' clicado.");
                Auditorias.AuditoriaTributacaoXmlPisCofins.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Auditoria Tributação PIS/COFINS (XML).");
                MessageBox.Show("Ocorreu um erro ao auditar os XMLs para PIS/COFINS. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnGerarTemplateTributacao (12.1.1), although the work lives in the auditing
        /// namespace.
        /// </summary>
        public void OnGerarTemplateTributacaoClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Baixar Template de Tributação' clicado.");
                // This is the same AuditoriaTributacao class that runs the C170 audit, so the
                // template and that audit come from one place.
                Auditorias.AuditoriaTributacao.GerarTemplateMatriz();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao exportar template.");
                MessageBox.Show("Ocorreu um erro ao exportar o template de tributação.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnImportarSped (1.1.1). The editor classes used by the import/export buttons
        /// pair up as ExecutarImportacao/ExecutarExportacao: EditorSpedFiscal here,
        /// EditorSpedContribuicao, EditorSpedECF and EditorSpedECD below.
        /// </summary>
        public void OnImportarSpedClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Importar SPED Fiscal' clicado.");
                EditorSPED.EditorSpedFiscal.ExecutarImportacao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao importar SPED Fiscal.");
                MessageBox.Show("Ocorreu um erro ao importar o SPED Fiscal. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnExportarSped (1.1.2), the export half of EditorSpedFiscal.
        /// </summary>
        public void OnExportarSpedClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Exportar SPED Fiscal' clicado.");
                EditorSPED.EditorSpedFiscal.ExecutarExportacao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao exportar SPED Fiscal.");
                MessageBox.Show("Ocorreu um erro ao exportar o SPED Fiscal. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnImportarSpedContrib (2.1.1) through EditorSpedContribuicao.
        /// </summary>
        public void OnImportarSpedContribClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Importar SPED Contribuições' clicado.");
                EditorSPED.EditorSpedContribuicao.ExecutarImportacao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao importar SPED Contribuições.");
                MessageBox.Show("Ocorreu um erro ao importar o SPED Contribuições. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnExportarSpedContrib (2.1.2), the export half of EditorSpedContribuicao.
        /// </summary>
        public void OnExportarSpedContribClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Exportar SPED Contribuições' clicado.");
                EditorSPED.EditorSpedContribuicao.ExecutarExportacao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao exportar SPED Contribuições.");
                MessageBox.Show("Ocorreu um erro ao exportar o SPED Contribuições. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnImportarSpedECF (3.1.1) through EditorSpedECF.
        /// </summary>
        public void OnImportarSpedECFClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Importar SPED ECF' clicado.");
                EditorSPED.EditorSpedECF.ExecutarImportacao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao importar SPED ECF.");
                MessageBox.Show("Ocorreu um erro ao importar o SPED ECF. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnExportarSpedECF (3.1.2), the export half of EditorSpedECF.
        /// </summary>
        public void OnExportarSpedECFClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Exportar SPED ECF' clicado.");
                EditorSPED.EditorSpedECF.ExecutarExportacao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao exportar SPED ECF.");
                MessageBox.Show("Ocorreu um erro ao exportar o SPED ECF. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnAjusteECF (3.2.1). Instead of calling a static routine, it opens a form
        /// modally.
        /// </summary>
        public void OnAjusteECFClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Lançar Ajuste LALUR/LACS' clicado.");
                // The using block disposes the form once ShowDialog returns, whether the user
                // confirmed or cancelled it.
                using (var frm = new frmAjusteLalur())
                {
                    // The call blocks until the form closes. Any exception thrown while the form
                    // is open that escapes ShowDialog lands in the catch below.
                    frm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao abrir form Ajuste LALUR.");
                MessageBox.Show("Ocorreu um erro ao abrir a tela de ajuste. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnImportarSpedECD (4.1.1) through EditorSpedECD.
        /// </summary>
        public void OnImportarSpedECDClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Importar SPED ECD' clicado.");
                EditorSPED.EditorSpedECD.ExecutarImportacao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao importar SPED ECD.");
                MessageBox.Show("Ocorreu um erro ao importar o SPED ECD. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnExportarSpedECD (4.1.2), the export half of EditorSpedECD.
        /// </summary>
        public void OnExportarSpedECDClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Exportar SPED ECD' clicado.");
                EditorSPED.EditorSpedECD.ExecutarExportacao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao exportar SPED ECD.");
                MessageBox.Show("Ocorreu um erro ao exportar o SPED ECD. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnImportarNFe (5.1.1) through XmlNFe.ExecutarImportacaoNFe.
        /// </summary>
        public void OnImportarNFeClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Importar NFe' clicado.");
                ImportadorXML.XmlNFe.ExecutarImportacaoNFe();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao importar NFe.");
                MessageBox.Show("Ocorreu um erro ao importar NFe. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnQuebraSequenciaXml (5.2.1). VerificadorQuebraSequencia also has a SPED
        /// variant, called by OnQuebraSequenciaSpedClick.
        /// </summary>
        public void OnQuebraSequenciaXmlClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Quebra de Sequência (XML)' clicado.");
                Auditorias.VerificadorQuebraSequencia.ExecutarVerificacaoXML();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao verificar quebra de sequência XML.");
                MessageBox.Show("Ocorreu um erro ao verificar quebra de sequência. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnImportarCFe (5.1.3) through XmlCFe.
        /// </summary>
        public void OnImportarCFeClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Importar CF-e SAT' clicado.");
                ImportadorXML.XmlCFe.ExecutarImportacaoCFe();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao importar CF-e SAT.");
                MessageBox.Show("Ocorreu um erro ao importar CF-e SAT. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnInjetarXmlSped (5.2.2). The class is fully qualified here, but it lives in the
        /// same ImportadorXML namespace as the importers above.
        /// </summary>
        public void OnInjetarXmlSpedClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Injetar XMLs no SPED' clicado.");
                LorleNia.ImportadorXML.InjetorXmlSped.ExecutarInjecaoXml();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao injetar XMLs no SPED.");
                MessageBox.Show("Ocorreu um erro ao injetar XMLs no SPED. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnComparativoTesesPisCofins (11.1.6) through ComparativoTesesPisCofins.Executar.
        /// </summary>
        public void OnComparativoTesesPisCofinsClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Painel de Teses PIS/COFINS' clicado.");
                LorleNia.Auditorias.ComparativoTesesPisCofins.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao abrir Painel de Teses PIS/COFINS.");
                MessageBox.Show("Ocorreu um erro ao gerar Painel de Teses PIS/COFINS. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnSincronizarC100C190 (1.2.3). This handler and the navigation handlers below
        /// defer their work through QueueAsMacro instead of calling it directly.
        /// </summary>
        public void OnSincronizarC100C190Click(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            // QueueAsMacro returns at once and has Excel-DNA run the lambda later on Excel's main
            // thread, in a macro context where sheet changes are allowed. Exceptions thrown inside
            // the lambda therefore never reach this method, which is why it has no try/catch.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                EditorSPED.NavegadorSped.SincronizarC100PeloC190();
            });
        }
        /// <summary>
        /// Serves btnIrParaC170 (1.3.1) and queues the child-navigation routine of NavegadorSped.
        /// </summary>
        public void OnIrParaC170Click(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                // The literal is the sheet name of the child register; IrParaFilhos receives it as
                // its only argument. The C190 handler below differs only in this string.
                EditorSPED.NavegadorSped.IrParaFilhos("Reg_C170");
            });
        }

        /// <summary>
        /// Serves btnIrParaC190 (1.3.2) with the same queued call, but passes "Reg_C190".
        /// </summary>
        public void OnIrParaC190Click(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                EditorSPED.NavegadorSped.IrParaFilhos("Reg_C190");
            });
        }

        /// <summary>
        /// Serves btnIrParaPai (1.3.3). The queued IrParaPai takes no argument, so its target comes
        /// from NavegadorSped itself.
        /// </summary>
        public void OnIrParaPaiClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                EditorSPED.NavegadorSped.IrParaPai();
            });
        }

        /// <summary>
        /// Serves btnNotasSemC170 (1.3.4) and queues the listing of entry notes that have no C170
        /// items.
        /// </summary>
        public void OnNotasSemC170Click(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                EditorSPED.NavegadorSped.ListarNotasEntradaSemC170();
            });
        }

        /// <summary>
        /// Serves btnContasAusentes0500 (1.3.5) and queues ListarContasAusentes0500 in the same
        /// deferred way.
        /// </summary>
        public void OnContasAusentes0500Click(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                EditorSPED.NavegadorSped.ListarContasAusentes0500();
            });
        }

        /// <summary>
        /// Serves btnImportarNFCom (5.1.4). It calls XmlNFSeNFCom directly, without QueueAsMacro
        /// and without a try/catch.
        /// </summary>
        public void OnImportarNFComClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            // The same XmlNFSeNFCom class also handles NFS-e; only the entry method differs, as
            // the next handler shows.
            ImportadorXML.XmlNFSeNFCom.ExecutarImportacaoNFCom();
        }

        /// <summary>
        /// Serves btnImportarNFSe (5.1.5) through the second entry point of XmlNFSeNFCom, with the
        /// same direct call.
        /// </summary>
        public void OnImportarNFSeClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            ImportadorXML.XmlNFSeNFCom.ExecutarImportacaoNFSe();
        }

        /// <summary>
        /// Serves btnLimparFiltrosAbas (12.2.1) and queues the filter clearing across all sheets.
        /// </summary>
        public void OnLimparFiltrosAbasClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                // The unqualified name resolves through the using directive for
                // LorleNia.EditorSPED, so it is the same NavegadorSped class the other handlers
                // qualify.
                NavegadorSped.LimparFiltrosTodasAbas();
            });
        }

        /// <summary>
        /// Serves btnLimparAbasEditor (12.2.2) and queues the removal of the editor's sheets
        /// through NavegadorSped.
        /// </summary>
        public void OnLimparAbasEditorClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                NavegadorSped.LimparAbasEditorSped();
            });
        }

        /// <summary>
        /// Backing text for the edIrAba edit box. Office reads it through GetIrParaAbaText. It is
        /// never assigned anything but the empty string, so the box always shows empty after a
        /// refresh.
        /// </summary>
        string _irParaAbaText = "";
        /// <summary>
        /// getText callback for edIrAba. Office calls it when the ribbon loads and again each time
        /// the control is invalidated.
        /// </summary>
        public string GetIrParaAbaText(IRibbonControl control)
        {
            return _irParaAbaText;
        }

        /// <summary>
        /// onChange callback for edIrAba. Office passes the typed text once the user commits the
        /// entry, and this handler turns that text into a sheet jump.
        /// </summary>
        public void OnIrParaAbaChange(IRibbonControl control, string text)
        {
            // When the license check fails, the method returns before clearing, so the box keeps
            // showing what the user typed.
            if (!LicenseManager.PodeExecutar()) return;
            // Clearing the field alone changes nothing on screen. The box only empties after the
            // invalidation below makes Office call GetIrParaAbaText again.
            _irParaAbaText = ""; // Limpa o texto visível instantaneamente
            // Only the edit box is invalidated, so the rest of the ribbon is not re-queried. If
            // OnRibbonLoad never ran, _ribbon is null and the box simply keeps its text.
            _ribbon?.InvalidateControl("edIrAba"); // Atualiza a UI sem mexer no Excel
            
            // The queued lambda captures the text parameter, not the field, so clearing the field
            // above does not affect what IrParaAbaPorTexto receives. For example, typing "C170"
            // still navigates with "C170" even though the box now shows empty.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                // How a partial or unknown sheet name is matched is decided inside
                // IrParaAbaPorTexto; this handler passes the text through unchanged.
                EditorSPED.NavegadorSped.IrParaAbaPorTexto(text);
            });
        }

        /// <summary>
        /// Serves btnNavegadorAbas and queues the sheet browser of NavegadorSped for the macro
        /// context.
        /// </summary>
        public void OnNavegadorAbasClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                EditorSPED.NavegadorSped.AbrirNavegadorAbas();
            });
        }

        /// <summary>
        /// Serves btnQuebraSequenciaSped (6.1.5), the SPED-based variant of the sequence check, and
        /// calls it directly rather than through QueueAsMacro.
        /// </summary>
        public void OnQuebraSequenciaSpedClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Quebra de Sequência (SPED)' clicado.");
                Auditorias.VerificadorQuebraSequencia.ExecutarVerificacaoSPED();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao verificar quebra de sequência SPED.");
                MessageBox.Show("Ocorreu um erro ao verificar quebra de sequência. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnImportarCTe (5.1.2) through XmlCTe, using the standard guarded try/catch
        /// shape.
        /// </summary>
        public void OnImportarCTeClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Importar CTe' clicado.");
                ImportadorXML.XmlCTe.ExecutarImportacaoCTe();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao importar CTe.");
                MessageBox.Show("Ocorreu um erro ao importar CTe. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void OnGerarPlanilhaC100(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            // "C100" selects the layout inside GeradorPlanilhaPadrao. The A100, D100 and F100
            // handlers below pass their own codes to the same method.
            LorleNia.Auditorias.GeradorPlanilhaPadrao.ExecutarGeracao("C100");
        }

        public void OnGerarPlanilhaA100(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            LorleNia.Auditorias.GeradorPlanilhaPadrao.ExecutarGeracao("A100");
        }

        public void OnGerarPlanilhaD100(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            LorleNia.Auditorias.GeradorPlanilhaPadrao.ExecutarGeracao("D100");
        }

        public void OnGerarPlanilhaF100(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            LorleNia.Auditorias.GeradorPlanilhaPadrao.ExecutarGeracao("F100");
        }

        /// <summary>
        /// Serves btnInjetarSped (2.2.2). InjetorContribuicoes.ExecutarInjecao takes no register
        /// code, so choosing among C100, A100, D100 and F100 happens inside it.
        /// </summary>
        public void OnInjetarSpedClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Injetar Planilha Padrão no SPED' clicado.");
                LorleNia.Auditorias.InjetorContribuicoes.ExecutarInjecao();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao injetar no SPED.");
                MessageBox.Show("Ocorreu um erro ao injetar os dados. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void OnInjetarF100Click(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Adicionar Registro F100' clicado.");
                LorleNia.Auditorias.InjetorF100.ExecutarInjecaoF100();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao injetar F100 no SPED.");
                MessageBox.Show("Ocorreu um erro ao injetar os dados F100. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void OnInjetarA100Click(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Adicionar Registro A100' clicado.");
                LorleNia.Auditorias.InjetorA100.ExecutarInjecaoA100();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao injetar A100 no SPED.");
                MessageBox.Show("Ocorreu um erro ao injetar os dados A100. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnAuditC170Xml (6.1.1). CruzamentoSpedXml provides both this entry audit and the
        /// omitted-XML reconciliation handled next.
        /// </summary>
        public void OnAuditC170XmlClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '6.1 Cruzamento C170 x XML (Entradas)' clicado.");
                LorleNia.Auditorias.CruzamentoSpedXml.ExecutarAuditoriaC170Entradas();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao auditar C170 Entradas x XML.");
                MessageBox.Show("Ocorreu um erro ao auditar. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnAuditXmlNaoEscriturado (6.1.3), the second entry point of CruzamentoSpedXml.
        /// </summary>
        public void OnAuditXmlNaoEscrituradoClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Auditoria: XML Não Escriturado' clicado.");
                LorleNia.Auditorias.CruzamentoSpedXml.ExecutarAuditoriaXmlNaoEscriturado();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao auditar XML Não Escriturado.");
                MessageBox.Show("Ocorreu um erro ao auditar. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnAuditSaidas (6.1.2). Output divergences are handled by AuditoriaSaidas, not by
        /// CruzamentoSpedXml.
        /// </summary>
        public void OnAuditSaidasClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão 'Auditoria: Divergências em Saídas' clicado.");
                LorleNia.Auditorias.AuditoriaSaidas.ExecutarAuditoriaSaidas();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no botão Auditoria: Divergências em Saídas.");
                MessageBox.Show("Ocorreu um erro ao auditar saídas. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnAuditoriaEntradasPisCofins (7.1.2). The handler name differs from the panel
        /// class it runs, PainelSpedContribuicoesFiscal, so the binding comes only from the
        /// onAction attribute.
        /// </summary>
        public void OnAuditoriaEntradasPisCofinsClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '7.2 Painel Contribuições vs Fiscal' clicado.");
                LorleNia.Auditorias.PainelSpedContribuicoesFiscal.ExecutarPainel();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Painel Contribuições vs Fiscal.");
                MessageBox.Show("Ocorreu um erro ao auditar. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnLeitorDCTF (12.1.2), which lives in the EditorSPED namespace even though it
        /// sits under the utilities menu.
        /// </summary>
        public void OnLeitorDCTFClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return; try
            {
                Logger.LogInfo("Botão '15.2 Extrator DCTF' clicado.");
                LorleNia.EditorSPED.LeitorDCTF.LerDCTF();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Extrator DCTF.");
                MessageBox.Show("Ocorreu um erro ao extrair. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnRecalculaC100C190 (1.2.2). This is the only handler that is async void: Excel
        /// gets control back at the first await while the recalculation runs on a thread-pool
        /// thread.
        /// </summary>
        public async void OnRecalculaC100C190Click(IRibbonControl control)
        {
            // The license check still runs synchronously on the callback thread, before anything
            // is handed off.
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '10.2 Recalcular C100/C190 via C170' clicado.");
                // Task.Run with a lambda that returns a Task unwraps it, so the await completes
                // only when ExecutarRecalculoAsync has finished. It also rethrows that method's
                // exception here, where the catch can log it.
                await System.Threading.Tasks.Task.Run(() => SaneadorFiscalIcms.ExecutarRecalculoAsync());
            }
            catch (Exception ex)
            {
                // This message box is shown from whatever thread resumes after the await; no
                // context switch back to Excel's main thread is requested here.
                Logger.LogError(ex, "Erro no Ribbon ao executar Recálculo C100/C190.");
                MessageBox.Show("Ocorreu um erro ao tentar executar o recálculo. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnGerarBalanceteECD (8.1.1). The five ECD book handlers from here on each call
        /// an Executar method on their own class in the auditing namespace.
        /// </summary>
        public void OnGerarBalanceteECDClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '8.1 Gerar Balancete ECD' clicado.");
                LorleNia.Auditorias.BalanceteECD.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao gerar balancete ECD.");
                MessageBox.Show("Ocorreu um erro ao gerar o balancete ECD. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnGerarRazaoECD (8.1.2) through RazaoECD.Executar.
        /// </summary>
        public void OnGerarRazaoECDClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '8.2 Gerar Razão ECD' clicado.");
                LorleNia.Auditorias.RazaoECD.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao gerar Razão ECD.");
                MessageBox.Show("Ocorreu um erro ao gerar o Livro Razão da ECD. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnExtrairPlanoContasECD (8.1.3) through PlanoContasECD.Executar.
        /// </summary>
        public void OnExtrairPlanoContasECDClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '8.3 Extrair Plano de Contas ECD' clicado.");
                LorleNia.Auditorias.PlanoContasECD.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao extrair Plano de Contas ECD.");
                MessageBox.Show("Ocorreu um erro ao extrair o Plano de Contas da ECD. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnGerarBalanceteMensalECD (8.1.4). The monthly trial balance has its own class,
        /// separate from BalanceteECD.
        /// </summary>
        public void OnGerarBalanceteMensalECDClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '8.4 Gerar Balancete Mensal ECD' clicado.");
                LorleNia.Auditorias.BalanceteMensalECD.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao gerar Balancete Mensal ECD.");
                MessageBox.Show("Ocorreu um erro ao gerar o Balancete Mensal da ECD. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnGerarDiarioECD (8.1.5) through DiarioECD.Executar.
        /// </summary>
        public void OnGerarDiarioECDClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '8.5 Gerar Livro Diário ECD' clicado.");
                LorleNia.Auditorias.DiarioECD.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao gerar Livro Diário ECD.");
                MessageBox.Show("Ocorreu um erro ao gerar o Livro Diário da ECD. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnCruzamentoEcdEfd (7.1.5), which sits under the Contribuições audit menu but
        /// compares ECD data with EFD data.
        /// </summary>
        public void OnCruzamentoEcdEfdClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '7.5 Cruzamento ECD x EFD (PIS/COFINS)' clicado.");
                LorleNia.Auditorias.CruzamentoEcdEfd.Executar();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao executar Cruzamento ECD x EFD.");
                MessageBox.Show("Ocorreu um erro ao cruzar os arquivos. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves btnRessarcimentoIcmsStDf (10.2.3). Unlike OnAjusteECFClick, it does not create a
        /// form itself; it calls a static entry point on the form class.
        /// </summary>
        public void OnRessarcimentoIcmsStDfClick(IRibbonControl control)
        {
            if (!LicenseManager.PodeExecutar()) return;
            try
            {
                Logger.LogInfo("Botão '13.7 Ressarcimento ICMS-ST DF (IN 22/2016)' clicado.");
                // How the reimbursement screen is created and shown is left to
                // ExecutarRessarcimentoIcmsStDf. This handler only guards, logs and catches around
                // that call.
                LorleNia.RessarcimentoIN22.frmRessarcimentoIcmsStDf.ExecutarRessarcimentoIcmsStDf();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Ribbon ao abrir Ressarcimento ICMS-ST DF (IN 22/2016).");
                MessageBox.Show("Ocorreu um erro ao abrir o Ressarcimento ICMS-ST DF. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
