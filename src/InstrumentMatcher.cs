using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GammaOverlayNative
{
    // =================================================================
    // MATCHER DE ATIVO: texto do OCR -> codigo (NQ/ES/...)
    // =================================================================
    internal static class InstrumentMatcher
    {
        // ordem importa: o mais especifico antes (US TECH 100 antes de US 100/NQ)
        static readonly string[][] Table = new[]
        {
            new[] { "US TECH 100", "USTECH 100", "USTECH100", "USTEC", "USATEC", "NASDAX 100", "NASDAQ 100", "NASDAQ100",
                    "NAS100", "NDX100", "NDX", "US100", "USA100", "USA 100", "TECH 100", "QQQ", "MNQ1", "MNQ", "NQ1", "NQ100", "NQ" },
            new[] { "S P 500", "SP500", "SPX500", "SPX500USD", "US500", "USA500", "USA 500", "SPX", "INX", "SPY", "MES1", "MES", "ES1", "ES" },
            new[] { "RUSSELL 2000", "RUSSELL2000", "RUSSELL", "US2000", "USA2000", "USA 2000", "RUT", "IWM", "M2K1", "M2K", "RTY1", "RTY" },
            new[] { "XAUUSD", "XAU USD", "GOLDSPOT", "GOLD SPOT", "GOLD", "OURO", "GLD", "MGC1", "MGC", "GC1", "GC" },
            new[] { "BITCOIN", "BTCUSDT", "BTCUSD", "BTC USDT", "BTC USD", "XBTUSD", "MBT1", "MBT", "BTC1", "BTC" },
            new[] { "ETHEREUM", "ETHER", "ETHUSDT", "ETHUSD", "ETH USDT", "ETH USD", "MET1", "MET", "ETH1", "ETH" },
        };
        /// <summary>
        /// Codes[i] belongs to Table[i]; both arrays must stay in the same order and length.
        /// </summary>
        static readonly string[] Codes = { "NQ", "ES", "RTY", "GC", "BTC", "ETH" };
        static readonly Dictionary<string, List<string>> Extras = new Dictionary<string, List<string>>();

        /// <summary>Acrescenta um alias do USUARIO a um codigo, sem recompilar. Alias curto (<4 chars)
        /// e ignorado - substring de 2-3 letras ia casar fora do lugar. Retorna false se o codigo
        /// nao existe ou o alias e curto demais.</summary>
        public static bool AddAlias(string code, string alias)
        {
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(alias)) return false;
            string c = code.Trim().ToUpperInvariant();
            if (Array.IndexOf(Codes, c) < 0) return false;
            string a = alias.Trim().ToUpperInvariant();
            // Aliases are stored in uppercase without duplicates, so adding the same one twice
            // only keeps one copy and still returns true.
            if (a.Length < 4) return false;
            List<string> lst;
            if (!Extras.TryGetValue(c, out lst))
            {
                lst = new List<string>();
                Extras[c] = lst;
            }
            if (!lst.Contains(a)) lst.Add(a);
            return true;
        }

        /// <summary>Esvazia os aliases do usuario (antes de recarregar os da rodada). NAO toca na
        /// tabela embutida - so os do cliente.</summary>
        public static void LimparExtras()
        {
            Extras.Clear();
        }

        private static IEnumerable<string> AliasesDe(int i)
        {
            // Built-in aliases come before user aliases, so a built-in match always wins within a
            // code.
            foreach (string a in Table[i]) yield return a;
            List<string> lst;
            if (Extras.TryGetValue(Codes[i], out lst))
            {
                foreach (string a in lst) yield return a;
            }
        }

        /// <summary>Normaliza para matching: maiusculo, so [A-Z0-9], com espaco nas pontas e entre tokens.</summary>
        public static string Normalize(string s)
        {
            // Example: "nq1!,mar" becomes " NQ1 MAR ". The spaces at both ends let " NQ " match
            // whole tokens only.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length + 2);
            sb.Append(' ');
            foreach (char c in s.ToUpperInvariant())
            {
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
                else sb.Append(' ');
            }
            sb.Append(' ');
            // colapsa espacos duplos
            var sb2 = new System.Text.StringBuilder(sb.Length);
            bool prevSpace = false;
            foreach (char c in sb.ToString())
            {
                if (c == ' ')
                {
                    if (!prevSpace) sb2.Append(c);
                    prevSpace = true;
                }
                else { sb2.Append(c); prevSpace = false; }
            }
            return sb2.ToString();
        }

        private static bool HasToken(string norm, string alias)
        {
            string a = Normalize(alias);
            if (a.Length == 0) return false;
            // Both sides are normalized and padded with spaces, so "NQ" matches the token " NQ "
            // but not the "NQ" inside "NASDAQ".
            return norm.Contains(a);
        }

        /// <summary>Pista do MODO DA COTACAO pelo texto do OCR: "futures" (1!, codigo de contrato,
        /// mes + ano, FUT/FUTURES/FUTURO), "spot" (CASH/SPOT/INDEX/VISTA/INDICE) ou null quando
        /// nada no texto indica o modo.</summary>
        public static string CoordinateHint(string ocrText)
        {
            if (ocrText == null) return null;
            string raw = ocrText.ToUpperInvariant();
            // Text shorter than 3 characters after trimming says nothing about the mode.
            if (raw.Trim().Length < 3) return null;
            // contrato continuo de futuros ("ES1!")
            if (raw.Contains("1!")) return "futures";
            // This runs on the raw text, because Normalize would turn the "-" or "/" into a space;
            // for example "3/26" counts as month 3 and year 26, while "13/26" does not match.
            if (Regex.IsMatch(raw, @"(?<!\d)(0?[1-9]|1[0-2])[-/]([0-9]{2}|[0-9]{4})(?!\d)")) return "futures"; // "3-26"/"03-2026" (mes numerico + ano; pontuacao vira espaco na Normalize)
            string norm = Normalize(ocrText);
            if (Regex.IsMatch(norm, @" (JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)[0-9]{0,4} ")) return "futures";
            // palavra-atestado: equivale a "1!" para efeito de classificar futuros
            if (norm.Contains(" FUT ") || norm.Contains(" FUTURES ")) return "futures";
            // For example " ESZ5 " or " HGK26 " counts as futures: 1 to 3 letters, a month letter,
            // then 1 or 2 digits.
            if (Regex.IsMatch(norm, @" [A-Z]{1,3}[FGHJKMNQUVXZ][0-9]{1,2} ")) return "futures"; // codigo de contrato "HGK26" (1-3 letras-raiz do ativo + mes + ano)
            // Tokens marking futures are checked before spot ones, so text with both "FUT" and
            // "CASH" is classed as futures.
            if (norm.Contains(" CASH ") || norm.Contains(" SPOT ") || norm.Contains(" INDEX ")) return "spot";
            // mes + ano colados depois de tirar os espacos (FEB 2026 = FEB2026) = futuro
            string compact = norm.Replace(" ", "");
            // After the spaces are removed, a month name must be followed by 2 to 4 digits; for
            // example "FEB 2026" becomes "FEB2026" and counts as futures.
            if (Regex.IsMatch(compact, @"(JANUARY|FEBRUARY|MARCH|APRIL|JUNE|JULY|AUGUST|SEPTEMBER|OCTOBER|NOVEMBER|DECEMBER|JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)[0-9]{2,4}")) return "futures";
            if (compact.Contains("FUTURES") || compact.Contains("FUTURO")) return "futures";
            if (compact.Contains("CASH") || compact.Contains("SPOT") || compact.Contains("VISTA")) return "spot";
            if (compact.Contains("INDEX") || compact.Contains("INDICE")) return "spot";
            return null;
        }

        /// <summary>Retorna o codigo (NQ/ES/RTY/GC/BTC/ETH) ou null se nao casar.</summary>
        public static string Match(string ocrText)
        {
            string norm = Normalize(ocrText);
            // Normalize always adds the padding spaces, so only null or empty input ends up
            // shorter than 2.
            if (norm.Length < 2) return null;
            // 1) match por token exato normalizado (cobre "USTEC", "SP500", "BTCUSDT" com separadores)
            // compactado para casar tambem "BTC USDT" -> "BTCUSDT"
            string compact = norm.Replace(" ", "");
            // Codes are checked in table order and return on the first hit, so text naming two
            // instruments gives the earlier code (NQ comes before ES).
            for (int i = 0; i < Codes.Length; i++)
            {
                foreach (string a in AliasesDe(i))
                {
                    if (HasToken(norm, a)) return Codes[i];
                }
            }
            // 2) match compactado (alias curtos tipo "BTCUSD" dentro de "BTCUSDT")
            for (int i = 0; i < Codes.Length; i++)
            {
                foreach (string a in AliasesDe(i))
                {
                    string al = Normalize(a).Trim().Replace(" ", "");
                    // Only aliases of 5 or more characters are matched inside the compacted text;
                    // for example "BTCUSD" is found in "XBTCUSDT", while "ES" could be found in
                    // almost anything.
                    if (al.Length >= 5 && compact.Contains(al)) return Codes[i];
                }
            }
            // 3) contratos de futuros CME: RAIZ + letra de mes + 1-2 digitos de ano (NQM5 = NQ junho 2025, ESU6 = ES set 2026).
            //    so atinge raizes que JA estao nos aliases acima (NQ/ES/RTY/GC/MNQ/MES/...)
            foreach (string w in norm.Split(' '))
            {
                if (w.Length < 4) continue;
                int i = w.Length;
                // a partir do fim: ate 2 digitos de ano...
                for (int d = 0; d < 2 && i > 0 && char.IsDigit(w[i - 1]); d++, i--) { }
                // ...e a letra do mes; raiz com 2+ letras
                if (i <= 0 || i >= w.Length) continue;
                char c = w[i - 1];
                if ("FGHJKMNQUVXZ".IndexOf(c) < 0) continue;
                string root = w.Substring(0, i - 1);
                if (root.Length < 2) continue;
                for (int j = 0; j < Codes.Length; j++)
                {
                    foreach (string a in AliasesDe(j))
                    {
                        // The root must equal a compacted alias exactly, so "NQM5" gives NQ but an
                        // unlisted root gives nothing.
                        if (Normalize(a).Trim().Replace(" ", "") == root) return Codes[j];
                    }
                }
            }
            // 4) aliases do usuario: texto LIVRE, casa por token OU por substring compactado
            for (int i = 0; i < Codes.Length; i++)
            {
                List<string> lst;
                if (!Extras.TryGetValue(Codes[i], out lst)) continue;
                foreach (string a in lst)
                {
                    // User aliases are also checked here by substring with no length floor,
                    // because they did not match as tokens in step 1.
                    string al = Normalize(a).Trim();
                    if (al.Length < 2) continue;
                    if (HasToken(norm, a) || compact.Contains(al.Replace(" ", ""))) return Codes[i];
                }
            }
            return null;
        }

        public static bool CodigoValido(string code)
        {
            return !string.IsNullOrWhiteSpace(code) && Array.IndexOf(Codes, code.Trim().ToUpperInvariant()) >= 0;
        }

        /// <summary>Lista palavras do texto que casaram (para log/diagnostico).</summary>
        public static List<string> Matches(string ocrText)
        {
            var achados = new List<string>();
            string norm = Normalize(ocrText);
            for (int i = 0; i < Codes.Length; i++)
            {
                foreach (string a in AliasesDe(i))
                {
                    if (HasToken(norm, a)) achados.Add(Codes[i] + " <- '" + a + "'");
                }
            }
            return achados;
        }
    }
}
