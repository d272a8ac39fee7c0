using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Relatorios
{
    public static partial class ExtratoEntradasSaidasContrib
    {
        // ── SANITIZAÇÃO DE NOMES DE ABA ──────────────────────────────
        // Excel: nomes de aba não podem conter : \ / ? * [ ]
        // Nomes podem ter no máximo 31 caracteres
        // Sufixo numérico para garantir unicidade
        private static string SanitizarNomeAba(string nome, HashSet<string> nomesUsados)
        {
            if (string.IsNullOrWhiteSpace(nome)) nome = "Aba";

            // Remove caracteres proibidos pelo Excel
            foreach (char c in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                nome = nome.Replace(c, '_');

            // Cut to 28 so suffixes up to "_99" still fit in 31 characters, e.g. 28 + 3 = 31.
            if (nome.Length > 28)
                nome = nome.Substring(0, 28);

            // Garante unicidade: adiciona sufixo numérico se necessário
            string candidato = nome;
            int sufixo = 1;
            while (nomesUsados.Contains(candidato))
            {
                var tentativa = $"_{sufixo++}";
                // From "_100" on, the base is shortened: 28 + 4 = 32 > 31, so only 27 characters
                // remain.
                candidato = (nome.Length + tentativa.Length > 31
                    ? nome.Substring(0, 31 - tentativa.Length)
                    : nome) + tentativa;
            }

            // Recording it makes later calls sharing this set skip the name.
            nomesUsados.Add(candidato);
            return candidato;
        }
    }
}
