using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using LorleNia.Utils;

namespace LorleNia.Licenciamento
{
    /// <summary>
    /// Licença do suplemento: só libera as rotinas com uma chave confirmada pelo servidor de licenças.
    /// O endereço do servidor vem da configuração LORLENIA_LICENCA_URL.
    /// </summary>
    public static class LicenseManager
    {
        private static readonly string ArquivoChave = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorleNia", "licenca.key");

        private static bool _licencaConfirmada;

        public static string StatusAssinatura { get; private set; } = "Não ativada";

        /// <summary>Lê a chave já gravada neste equipamento e a confirma no servidor.</summary>
        public static void Inicializar()
        {
            _licencaConfirmada = false;
            StatusAssinatura = "Não ativada";
            if (!File.Exists(ArquivoChave)) return;
            string chave = File.ReadAllText(ArquivoChave).Trim();
            if (chave.Length > 0) Ativar(chave, out _);
        }

        /// <summary>Verdadeiro só com licença confirmada; sem ela avisa o usuário e devolve falso.</summary>
        public static bool PodeExecutar()
        {
            if (_licencaConfirmada) return true;
            MessageBox.Show("O LorleNia não está licenciado neste equipamento.\nUse o botão 'Ativar Suplemento' para informar sua chave de licença.",
                "LorleNia - Licença", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>Identificação deste equipamento enviada ao servidor junto com a chave.</summary>
        public static string ObterIdEquipamento()
        {
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.Platform));
            return BitConverter.ToString(hash, 0, 8).Replace("-", "");
        }

        /// <summary>Envia a chave ao servidor de licenças; grava a chave só quando o servidor a confirma.</summary>
        public static bool Ativar(string chave, out string mensagem)
        {
            _licencaConfirmada = false;
            StatusAssinatura = "Não ativada";
            string? url = Environment.GetEnvironmentVariable("LORLENIA_LICENCA_URL");
            if (string.IsNullOrWhiteSpace(url))
            {
                mensagem = "Servidor de licenças não configurado (LORLENIA_LICENCA_URL).";
                return false;
            }
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var corpo = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["chave"] = chave.Trim(),
                    ["equipamento"] = ObterIdEquipamento()
                });
                // Fora do contexto de sincronização da janela (que está esperando aqui).
                var resposta = Task.Run(() => http.PostAsync(url!.TrimEnd('/') + "/ativar", corpo)).GetAwaiter().GetResult();
                using var json = JsonDocument.Parse(Task.Run(() => resposta.Content.ReadAsStringAsync()).GetAwaiter().GetResult());
                bool valida = resposta.IsSuccessStatusCode && json.RootElement.TryGetProperty("valida", out var v) && v.GetBoolean();
                mensagem = json.RootElement.TryGetProperty("mensagem", out var m) ? m.GetString() ?? "" : "";
                if (!valida) return false;
                _licencaConfirmada = true;
                StatusAssinatura = json.RootElement.TryGetProperty("status", out var s) ? s.GetString() ?? "Ativa" : "Ativa";
                Directory.CreateDirectory(Path.GetDirectoryName(ArquivoChave)!);
                File.WriteAllText(ArquivoChave, chave.Trim());
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao consultar o servidor de licenças.");
                mensagem = "Não foi possível consultar o servidor de licenças: " + ex.Message;
                return false;
            }
        }
    }
}
