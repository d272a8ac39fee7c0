/*
 * Maps each ribbon control identifier to a pair of Portuguese help texts, a short title and a
 * longer description, held in a single static dictionary that is filled once when the class is
 * first used. Two lookup methods read that dictionary, and each returns one half of the pair for a
 * given identifier. Neither method changes the dictionary, so it stays as built by its
 * initializer. Both methods return an empty string instead of null whenever the identifier is
 * null, empty or not among the keys, so callers can pass the result straight to a text property.
 */
using System;
using System.Collections.Generic;

namespace LorleNia.UI
{
    /// <summary>
    /// Dicionário centralizado de descrições amigáveis e dicas detalhadas (SuperTips)
    /// para todos os botões e funcionalidades da faixa de opções (Ribbon) do LorleNia.
    /// </summary>
    internal static class RibbonTooltips
    {
        /// <summary>
        /// Keys are compared with StringComparer.Ordinal, so lookups are exact and case-sensitive.
        /// For example, "btnVersao" finds its entry, but "btnversao" or "BTNVERSAO" falls through
        /// to the empty-string result of the getters below. The initializer uses index syntax
        /// (["key"] = value), which calls the indexer setter for each entry. A duplicate key
        /// therefore replaces the earlier entry without throwing, and the last occurrence wins.
        /// Each value is a named tuple, so the getters read the fields as .Screentip and .Supertip.
        /// Some Supertip texts contain "\n" to split the description over more than one line. The
        /// "1." to "12." prefixes on the menu titles are part of the displayed text.
        /// </summary>
        private static readonly Dictionary<string, (string Screentip, string Supertip)> _tooltips = new(StringComparer.Ordinal)
        {
            // ─── Menus Principais ──────────────────────────────────
            ["menuSPED"] = (
                "1. SPED Fiscal (EFD ICMS/IPI)",
                "Importe arquivos TXT da EFD ICMS/IPI para análise e edição no Excel, execute rotinas de saneamento/apuração ou exporte um novo arquivo validado com o Bloco 9 recalculado."
            ),

            ["menuSPEDContrib"] = (
                "2. SPED Contribuições (EFD PIS/COFINS)",
                "Importe arquivos TXT da EFD Contribuições, saneie notas, injete registros, recalcule o Bloco M / Bloco 1 ou exporte o arquivo retificador com o Bloco 9 atualizado."
            ),

            ["menuSPEDECF"] = (
                "3. SPED ECF (IRPJ / CSLL)",
                "Importe, lance ajustes no LALUR/LACS e exporte arquivos da Escrituração Contábil Fiscal (ECF) diretamente no Excel."
            ),

            ["menuSPEDECD"] = (
                "4. SPED ECD (Contábil Digital)",
                "Importe e exporte livros contábeis da Escrituração Contábil Digital (ECD) diretamente no Excel."
            ),

            ["menuXML"] = (
                "5. Arquivos XML (NF-e / NFC-e / CT-e)",
                "Leia milhares de documentos fiscais eletrônicos (XML) em lote diretamente para planilhas analíticas no Excel."
            ),

            ["menuAuditoriaFiscal"] = (
                "6. Auditoria SPED Fiscal",
                "Rotinas de cruzamento entre a EFD ICMS/IPI, arquivos XML e regras de tributação para identificar divergências, omissões e créditos."
            ),

            ["menuCruzamentos"] = (
                "7. Auditoria SPED Contribuições",
                "Cruzamentos avançados de PIS/COFINS entre SPED Contribuições, SPED Fiscal, XMLs e ECD para recuperação de créditos e conformidade."
            ),

            ["menuAuditoriaContabil"] = (
                "8. Auditoria SPED Contábil (ECD)",
                "Gere demonstrações e relatórios contábeis completos diretamente a partir do arquivo da ECD no Excel."
            ),

            ["menuAuditoriaXml"] = (
                "9. Auditoria em Arquivos XML",
                "Audite a tributação de ICMS e PIS/COFINS diretamente sobre uma pasta de arquivos XML, mesmo sem o arquivo SPED."
            ),

            ["menuRelatoriosFiscal"] = (
                "10. Relatórios e Apuração - SPED Fiscal",
                "Gere resumos gerenciais, relatórios analíticos, dashboards de ICMS e arquivos de ressarcimento (IPI e ICMS-ST)."
            ),

            ["menuRelatoriosContrib"] = (
                "11. Relatórios e Apuração - SPED Contribuições",
                "Relatórios executivos, extratos de operações, diagnósticos em lote e apuração ajustada de PIS/COFINS."
            ),

            ["menuUtilitarios"] = (
                "12. Planilhas e Utilitários",
                "Templates de tributação, extrator de guias/declarações DCTF e geradores de planilhas padrão para importação."
            ),

            // ─── Botões: SPED Fiscal ──────────────────────────────
            ["btnImportarSped"] = (
                "Importar SPED Fiscal (.txt)",
                "Carrega o arquivo texto da EFD ICMS/IPI para abas estruturadas por registro (0000, 0150, 0200, C100, C170, C190, Bloco E, H e 9900).\nIdeal para auditoria e edição em lote com alta performance."
            ),

            ["btnExportarSped"] = (
                "Exportar SPED Fiscal (.txt)",
                "Reconstrói e grava o arquivo TXT da EFD ICMS/IPI a partir das abas editadas no Excel.\nOrdena os blocos hierarquicamente e recalcula o Bloco 9 (9900/9999) em codificação ANSI para importação no PVA."
            ),

            ["btnGerarApuracaoIpi"] = (
                "Apurar IPI pelo C190",
                "Gera e consolida a apuração de IPI (Bloco E500/E510/E520) automaticamente a partir dos registros analíticos C190."
            ),

            ["btnRecalculaC100C190"] = (
                "Recalcular C100 e C190 via C170",
                "Após editar valores, CST, CFOP ou excluir itens no C170, recalcula os totais dos cabeçalhos C100 e reconstrói os agrupamentos analíticos C190 com precisão."
            ),

            // ─── Botões: SPED Contribuições ────────────────────────
            ["btnImportarSpedContrib"] = (
                "Importar SPED Contribuições (.txt)",
                "Desmembra os blocos da EFD PIS/COFINS (0, A, C, D, F, M, 1 e 9) em abas organizadas no Excel para auditoria de receitas, créditos e apuração."
            ),

            ["btnExportarSpedContrib"] = (
                "Exportar SPED Contribuições (.txt)",
                "Gera o arquivo TXT da EFD Contribuições após saneamento ou ajustes no Excel, mantendo o layout posicional oficial e recalculando os totalizadores do Bloco 9."
            ),

            ["btnSanearC100"] = (
                "Sanear e Injetar Auditoria (De/Para + Omissões)",
                "Lê diretamente a planilha gerada pela rotina 7.3 (suportando múltiplos períodos por ID_SPED + ID_Registro), corrige as notas divergentes, injeta automaticamente omissões (Faltam_*) e recalcula o Bloco M."
            ),

            ["btnInjetarSped"] = (
                "Injetar Registros (C100 / A100 / D100 / F100)",
                "Detecta automaticamente o tipo de planilha padrão (C100, A100, D100 ou F100/ECD) e injeta os documentos e cadastros faltantes na estrutura do SPED Contribuições."
            ),

            ["btnRecalcularBlocoM"] = (
                "Recalcular Bloco M (PIS/COFINS)",
                "Consolida automaticamente os créditos e débitos dos blocos A, C, D e F e recalcula toda a apuração do Bloco M (M100/M200/M500/M600)."
            ),

            ["btnApurarBloco1"] = (
                "Controle de Créditos (Bloco 1)",
                "Atualiza e apura os saldos de créditos extemporâneos e remanescentes nos registros 1100 (PIS) e 1500 (COFINS) do Bloco 1."
            ),

            ["btnImportarSaldosSpedAnterior"] = (
                "Importar Saldos do SPED Anterior (Bloco 1)",
                "Lê o arquivo TXT da EFD Contribuições do mês anterior e importa os saldos finais de créditos do Bloco 1 para a competência atual."
            ),

            // ─── Botões: SPED ECF ──────────────────────────────────
            ["btnImportarSpedECF"] = (
                "Importar SPED ECF (.txt)",
                "Carrega os registros da ECF (incluindo blocos de apuração L, M - LALUR/LACS, N, P, X e Y) em abas estruturadas no Excel."
            ),

            ["btnExportarSpedECF"] = (
                "Exportar SPED ECF (.txt)",
                "Exporta os dados editados no Excel de volta para o formato TXT oficial da ECF, preservando a hierarquia e os contadores do Bloco 9."
            ),

            ["btnAjusteECF"] = (
                "Lançar Ajuste LALUR / LACS (ECF)",
                "Abre o assistente para lançamento estruturado de adições, exclusões e compensações no LALUR/LACS (Bloco M da ECF)."
            ),

            // ─── Botões: SPED ECD ──────────────────────────────────
            ["btnImportarSpedECD"] = (
                "Importar SPED ECD (.txt)",
                "Carrega o plano de contas (I050), saldos periódicos (I150/I155) e lançamentos contábeis (I200/I250) para análise no Excel."
            ),

            ["btnExportarSpedECD"] = (
                "Exportar SPED ECD (.txt)",
                "Gera o arquivo TXT da ECD a partir das abas do Excel com recontagem automática dos registros do Bloco 9."
            ),

            // ─── Botões: XML ───────────────────────────────────────
            ["btnImportarNFe"] = (
                "Importar NF-e / NFC-e (XML)",
                "Extrai em alta velocidade dados de cabeçalho, itens, NCM, CFOP, CST e tributos (ICMS, IPI, PIS e COFINS) de uma pasta de XMLs para o Excel."
            ),

            ["btnQuebraSequenciaXml"] = (
                "Quebra de Sequência Numérica (XML)",
                "Analisa uma pasta de XMLs de NF-e/NFC-e e identifica faixas de numeração faltantes por CNPJ, modelo e série."
            ),

            ["btnImportarCFe"] = (
                "Importar CF-e SAT (XML)",
                "Extrai cupons fiscais eletrônicos (CF-e SAT - modelo 59) de uma pasta de XMLs para a aba ImpCFeSAT no Excel."
            ),

            ["btnInjetarXmlSped"] = (
                "Injetar XMLs (NF-e / NFC-e) no SPED",
                "Injeta notas fiscais eletrônicas de uma pasta de XMLs diretamente nas abas Reg_0150, Reg_0190, Reg_0200, Reg_C100 e Reg_C170 do SPED aberto."
            ),

            ["btnComparativoTesesPisCofins"] = (
                "Painel de Teses e Comparativo PIS/COFINS",
                "Compara SPEDs Originais x Corrigidos em lote (M200/M600/M100/M500) ou simula a economia das teses de exclusão de ICMS Normal, ICMS-ST e DIFAL."
            ),

            ["btnSincronizarC100C190"] = (
                "Sincronizar C100 pelo C190",
                "Atualiza os valores totais (VL_DOC, BC_ICMS, VL_ICMS, ST e IPI) no Reg_C100 a partir da soma dos registros filhos no Reg_C190."
            ),

            ["btnIrParaC170"] = (
                "Navegar para Itens (C170)",
                "Filtra automaticamente na aba Reg_C170 apenas os itens pertencentes à nota selecionada na aba atual."
            ),

            ["btnIrParaC190"] = (
                "Navegar para Resumo (C190)",
                "Filtra automaticamente na aba Reg_C190 apenas os resumos analíticos pertencentes à nota selecionada."
            ),

            ["btnIrParaPai"] = (
                "Voltar para Registro Pai",
                "Localiza e seleciona na aba pai (ex: Reg_C100) o documento correspondente ao item ou resumo selecionado."
            ),

            ["btnNotasSemC170"] = (
                "Notas de Entrada sem C170",
                "Lista notas de entrada de terceiros (IND_EMIT=1) no Reg_C100 que estão sem itens filhos cadastrados no Reg_C170."
            ),

            ["btnContasAusentes0500"] = (
                "Contas Analíticas Ausentes (0500)",
                "Verifica códigos COD_CTA usados nos registros (C170, A170, D100, F100) que não estão cadastrados na aba Reg_0500."
            ),

            ["btnImportarNFCom"] = (
                "Importar NFCom (XML - Modelo 62)",
                "Lê arquivos XML de NFCom (D700) de uma pasta e gera a aba ImpNFCom com totais, ICMS, PIS e COFINS."
            ),

            ["btnImportarNFSe"] = (
                "Importar NFS-e (XML - A100)",
                "Lê arquivos XML de NFS-e (ABRASF e Padrão Nacional) de uma pasta e gera a aba ImpNFSe."
            ),

            ["btnLimparFiltrosAbas"] = (
                "Limpar Filtros (Todas as Abas)",
                "Remove filtros ativos (AutoFilter) de todas as abas da pasta de trabalho sem apagar dados."
            ),

            ["btnLimparAbasEditor"] = (
                "Limpar Abas do Editor (Reg_*)",
                "Remove todas as abas de registros SPED (Reg_*) da pasta de trabalho atual após confirmação."
            ),

            ["edIrAba"] = (
                "Ir para Aba / Registro",
                "Digite o nome da aba ou código do registro (ex: C170, 0200, NFe_Entradas) e pressione Enter para ir direto para a aba."
            ),

            ["btnNavegadorAbas"] = (
                "Listar e Buscar Abas",
                "Abre uma caixa de busca rápida com todas as abas da pasta de trabalho para navegar instantaneamente entre dezenas de registros."
            ),

            ["btnQuebraSequenciaSped"] = (
                "Quebra de Sequência Numérica (SPED)",
                "Analisa o Registro C100 (emissão própria) importado no Excel e aponta faixas de numeração faltantes por ID_SPED, modelo e série."
            ),

            ["btnImportarCTe"] = (
                "Importar CT-e (XML)",
                "Lê em lote os arquivos XML de Conhecimento de Transporte Eletrônico (CT-e), extraindo chaves, tomadores, valores, CFOP e ICMS."
            ),

            ["btnAuditC170Xml"] = (
                "Cruzamento C170 x XML (Entradas)",
                "Compara item a item os registros C170 escriturados no SPED Fiscal com os XMLs originais dos fornecedores.\nDestaca divergências de NCM, CFOP, CST, alíquota, base de cálculo e valor do ICMS."
            ),

            ["btnAuditSaidas"] = (
                "Cruzamento C190 x XML (Saídas)",
                "Valida se os totais analíticos de saídas no registro C190 do SPED Fiscal conferem exatamente com os XMLs emitidos (NF-e/NFC-e)."
            ),

            ["btnAuditXmlNaoEscriturado"] = (
                "Conciliação SPED x XML (Notas Omitidas)",
                "Identifica notas fiscais presentes na pasta de XMLs que não foram escrituradas no SPED, bem como documentos lançados no SPED sem XML correspondente."
            ),

            ["btnAuditTributacaoC170"] = (
                "Auditoria de Tributação C170 - De/Para (Entrada)",
                "Cruza os itens de entrada (C170) com uma tabela De/Para de tributação para apontar créditos de ICMS não aproveitados ou aproveitados indevidamente."
            ),

            ["btnCruzamentoLoteSped"] = (
                "Cruzamento Fiscal x Contribuições (Lote SQLite)",
                "Processa múltiplos períodos (lotes de arquivos SPED) em banco SQLite local para comparar operações de entrada e saída entre EFD ICMS/IPI e EFD Contribuições."
            ),

            ["btnAuditoriaEntradasPisCofins"] = (
                "Painel Contribuições vs Fiscal",
                "Gera um painel comparativo entre os documentos escriturados na EFD Contribuições e na EFD Fiscal, evidenciando divergências de base e aproveitamento de crédito."
            ),

            ["btnRelatorioNotasContrib"] = (
                "Auditoria Tributação PIS/COFINS - De/Para",
                "Analisa os itens do SPED Contribuições frente às regras de tributação (monofásicos, alíquota zero, ST e suspensão) para identificar oportunidades de recuperação ou riscos."
            ),

            ["btnCruzamentoContribXml"] = (
                "Cruzamento SPED Contribuições x XML",
                "Confronta os documentos e itens declarados na EFD Contribuições diretamente com os arquivos XML das notas fiscais."
            ),

            ["btnCruzamentoEcdEfd"] = (
                "Cruzamento ECD x EFD (PIS/COFINS)",
                "Concilia os saldos e lançamentos contábeis da ECD (receitas e despesas/custos) com as bases declaradas na EFD Contribuições."
            ),

            ["btnGerarBalanceteECD"] = (
                "Gerar Balancete ECD",
                "Constrói o balancete de verificação consolidado do período com saldo inicial, débitos, créditos e saldo final por conta contábil."
            ),

            ["btnGerarRazaoECD"] = (
                "Gerar Razão ECD",
                "Gera o livro Razão analítico para uma ou mais contas selecionadas, listando partidas, contrapartidas, históricos e saldos acumulados."
            ),

            ["btnExtrairPlanoContasECD"] = (
                "Extrair Plano de Contas ECD",
                "Extrai a estrutura completa do plano de contas (I050) e respectivos vínculos referenciais (I051) para análise e mapeamento."
            ),

            ["btnGerarBalanceteMensalECD"] = (
                "Gerar Balancete Mensal ECD",
                "Apresenta a evolução mensal de débitos, créditos e saldos de cada conta contábil lado a lado ao longo do exercício."
            ),

            ["btnGerarDiarioECD"] = (
                "Gerar Livro Diário ECD",
                "Lista cronologicamente todos os lançamentos contábeis (I200/I250) com número do lançamento, data, contas, valores e histórico."
            ),

            ["btnAuditTributacaoXml"] = (
                "Auditoria de Tributação ICMS (XML)",
                "Verifica os itens dos XMLs quanto à correta aplicação de NCM, CFOP, CST e alíquotas de ICMS, destacando inconsistências tributárias."
            ),

            ["btnAuditTributacaoXmlPisCofins"] = (
                "Auditoria Tributação PIS/COFINS - De/Para (XML)",
                "Aplica a tabela De/Para de PIS/COFINS diretamente sobre os itens dos XMLs para identificar produtos monofásicos, alíquota zero ou tributação indevida."
            ),

            ["btnRelatorios"] = (
                "Resumo SPED Fiscal",
                "Gera um panorama executivo do arquivo da EFD ICMS/IPI com dados do contribuinte, totais de operações por bloco e apuração resumida."
            ),

            ["btnRelatorioNotasFiscal"] = (
                "Relatório de Notas (Analítico)",
                "Lista detalhadamente os documentos fiscais (C100) e itens (C170) em formato amigável para conferência e filtros no Excel."
            ),

            ["btnRelatorioNfCfop"] = (
                "Apuração ICMS (Resumo por CFOP)",
                "Consolida entradas e saídas agrupadas por CFOP e CST, apresentando base de cálculo, ICMS creditado/debitado e saldo da apuração."
            ),

            ["btnDashboardIcms"] = (
                "Dashboard ICMS (Gráficos)",
                "Cria uma aba executiva com indicadores (KPIs) e gráficos interativos de faturamento, compras, carga tributária e saldo de ICMS."
            ),

            ["btnGerarPerDcompIPI"] = (
                "Gerador Ressarcimento IPI (PER/DCOMP)",
                "Extrai e estrutura os dados do SPED Fiscal necessários para composição do pedido de ressarcimento de crédito de IPI."
            ),

            ["btnExportarPerDcompIPI"] = (
                "Exportar TXT Ressarcimento IPI",
                "Gera o arquivo texto formatado para importação direta no programa PER/DCOMP da Receita Federal."
            ),

            ["btnRessarcimentoIcmsStDf"] = (
                "Ressarcimento ICMS-ST DF (IN 22/2016)",
                "Apura o pedido de ressarcimento de ICMS-ST do Distrito Federal (IN 22/2016), cruzando entradas, saídas, XMLs e gerando a planilha oficial."
            ),

            ["btnRelatorioPisCofins"] = (
                "Resumo SPED Contribuição",
                "Apresenta o resumo executivo da EFD Contribuições aberta no Excel, com receitas, créditos por CST e valores a recolher."
            ),

            ["btnResumoSpedContribTxt"] = (
                "Resumo Lote SPED Contribuição (TXT)",
                "Processa uma pasta com vários arquivos TXT da EFD Contribuições de uma só vez e gera um consolidado comparativo entre competências."
            ),

            ["btnApuracaoAjustada"] = (
                "Apuração Ajustada PIS/COFINS",
                "Compara a apuração original declarada com a apuração recalculada após o saneamento, demonstrando a economia ou diferença apurada."
            ),

            ["btnDiagnosticoSpedContrib"] = (
                "Diagnóstico e Viabilidade (Lote TXT)",
                "Analisa múltiplos arquivos TXT da EFD Contribuições para estimar rapidamente oportunidades de recuperação de créditos e riscos fiscais."
            ),

            ["btnExtratoEntradasSaidasContrib"] = (
                "Extrato Entradas e Saídas (Blocos A/C/D/F)",
                "Consolida documentos e itens dos blocos A, C, D e F em abas analíticas estilizadas com KPIs de receitas e créditos, com particionamento automático para grandes volumes."
            ),

            ["btnGerarTemplateTributacao"] = (
                "Baixar Template de Tributação (De/Para)",
                "Cria na pasta escolhida a planilha modelo De/Para de NCM, CST e alíquotas utilizada nas rotinas de auditoria tributária."
            ),

            ["btnLeitorDCTF"] = (
                "Extrator DCTF",
                "Lê arquivos da DCTF e extrai automaticamente os débitos declarados, créditos vinculados e saldos a pagar para conferência no Excel."
            ),

            ["menuPlanilhaPadrao"] = (
                "Gerar Planilha Padrão",
                "Cria planilhas modelo pré-formatadas para preenchimento e posterior injeção de registros no SPED Contribuições."
            ),

            ["btnPlanilhaC100"] = (
                "Planilha Padrão C100 / C170 (NF-e)",
                "Gera o modelo estruturado para inclusão em lote de notas fiscais de mercadorias (C100/C170) no SPED."
            ),

            ["btnPlanilhaA100"] = (
                "Planilha Padrão A100 (Serviços)",
                "Gera o modelo estruturado para inclusão em lote de notas fiscais de serviços (A100/A170) no SPED Contribuições."
            ),

            ["btnPlanilhaD100"] = (
                "Planilha Padrão D100 (CT-e)",
                "Gera o modelo estruturado para inclusão em lote de conhecimentos de transporte (D100/D101/D105) no SPED."
            ),

            ["btnPlanilhaF100"] = (
                "Planilha Padrão F100 (Financeiro / Outros)",
                "Gera o modelo estruturado para inclusão em lote de demais documentos e operações geradoras de crédito ou receita (F100)."
            ),

            ["btnAtivarLicenca"] = (
                "Ativar ou Gerenciar Licença",
                "Abre a janela de ativação do LorleNia para inserir sua chave de licença, consultar o status da assinatura ou identificar o ID do equipamento."
            ),

            ["btnVersao"] = (
                "Informações da Versão",
                "Exibe os detalhes da versão instalada do suplemento LorleNia, notas de atualização e canais de suporte."
            ),
        };

        /// <summary>
        /// Retorna o texto curto (Screentip) para o id do controle.
        /// </summary>
        public static string GetScreentip(string? controlId)
        {
            // This guard is needed because Dictionary.TryGetValue throws ArgumentNullException for
            // a null key. Checking IsNullOrEmpty also returns early for "" without a lookup, and
            // no entry above uses an empty key. As a result, a call with a null identifier gives
            // string.Empty instead of an exception.
            if (string.IsNullOrEmpty(controlId)) return string.Empty;
            // TryGetValue sets tt to the stored tuple when the key exists. Only the Screentip
            // field is returned: GetScreentip("btnVersao") yields "Informações da Versão". An
            // unknown identifier, such as a control added to the ribbon without a matching entry
            // above, returns string.Empty. The control then shows no short text instead of
            // failing, so a missing entry produces no error anywhere.
            return _tooltips.TryGetValue(controlId, out var tt) ? tt.Screentip : string.Empty;
        }

        /// <summary>
        /// Retorna o texto longo (Supertip) para o id do controle.
        /// </summary>
        public static string GetSupertip(string? controlId)
        {
            // Applies the same null and empty guard as GetScreentip, for the same reason:
            // TryGetValue throws on a null key. The two getters are written as a matched pair over
            // one dictionary. If the lookup rules change, for example by switching to a
            // case-insensitive comparer or adding a fallback text, both methods need the same
            // change. Otherwise a control could show a short title without its description, or the
            // reverse.
            if (string.IsNullOrEmpty(controlId)) return string.Empty;
            // Returns the Supertip field of the stored tuple, including any embedded "\n" line
            // breaks exactly as written. For example, GetSupertip("btnImportarSped") returns the
            // two-line description that begins "Carrega o arquivo texto da EFD ICMS/IPI". An
            // identifier with no entry returns string.Empty, which matches the result of
            // GetScreentip for the same identifier.
            return _tooltips.TryGetValue(controlId, out var tt) ? tt.Supertip : string.Empty;
        }
    }
}
