using System;
using System.IO.Compression;
using System.Linq;
using System.Data.Common;
using System.Windows.Forms;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace LorleNia.Auditorias
{
    public partial class PainelSpedContribuicoesFiscal
    {
        public class NotaItem
        {
            public string Tipo { get; set; } = "";
            public string ID { get; set; } = "";
            public string EntradaSaida { get; set; } = "";
            public string Data { get; set; } = "";
            public string NF { get; set; } = "";
            public string ChaveAcesso { get; set; } = "";
            public string CNPJ_Matriz { get; set; } = "";
            public string CNPJ { get; set; } = "";
            public string Nome { get; set; } = "";
            public string CodigoProduto { get; set; } = "";
            public string DescricaoProduto { get; set; } = "";
            public string NCM { get; set; } = "";
            public string CodigoServico { get; set; } = "";
            public string EXTIPI { get; set; } = "";
            public string CodigoBarra { get; set; } = "";
            public string CFOP { get; set; } = "";
            public string Valor { get; set; } = "";
            public string ValorICMS { get; set; } = "";
            public string ValorICMS_ST { get; set; } = "";
            public string ValorIPI { get; set; } = "";
            public string CST_PIS { get; set; } = "";
            public string CST_COFINS { get; set; } = "";
            public string Base_PIS { get; set; } = "";
            public string Base_COFINS { get; set; } = "";
            public string Aliquota_PIS { get; set; } = "";
            public string Valor_PIS { get; set; } = "";
            public string Aliquota_COFINS { get; set; } = "";
            public string Valor_COFINS { get; set; } = "";
            public string ContaContabil { get; set; } = "";
            public string DescricaoConta { get; set; } = "";
            public string OrigemDado { get; set; } = "SPED Contribuições";
        }

        public class Participante
        {
            public string CNPJ { get; set; } = "";
            public string Nome { get; set; } = "";
        }

        public class Produto
        {
            public string Descricao { get; set; } = "";
            public string NCM { get; set; } = "";
            public string CodigoServico { get; set; } = "";
            public string EXTIPI { get; set; } = "";
            public string CodigoBarra { get; set; } = "";
        }

        private static string ObterLetraColuna(int colIndex)
        {
            string result = "";
            while (colIndex > 0)
            {
                int rem = (colIndex - 1) % 26;
                char letter = Convert.ToChar(65 + rem);
                result = letter + result;
                colIndex = (colIndex - rem) / 26;
            }
            return result;
        }








    }
}
