using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace GammaOverlayNative
{
    public partial class OverlayForm : Form
    {
        // Handlers do painel principal (botoes, timer de status e fechamento da janela).
        private sealed partial class HandlersDoPainel
        {
            internal OverlayForm overlay;                   // o overlay
            internal Form f;                                // o painel
            internal Button bOcultar;                       // botao Ocultar/Mostrar
            internal System.Windows.Forms.Timer stat;       // timer de status do painel

            /// <summary>Calibra a zona selecionada; minimiza o painel so se ele cobrir a zona na tela.</summary>
            internal void CalibrarZonaSelecionada(object s, EventArgs e)
            {
                // A negative id means no zone is selected; the user is told and nothing is
                // calibrated.
                int id = overlay.ZonaSelecionada();
                if (id < 0)
                {
                    MessageBox.Show(I18n.T("m.selecione_zona"), I18n.T("t.zonas"));
                    return;
                }
                // The config is saved before calibrating, so calibration reads what the panel
                // shows; a failed save aborts the whole step.
                if (!overlay.SalvarConfig()) return;
                Zone zona = overlay.ZoneById(id);
                if (zona == null) return;
                overlay.activeZone = zona.Id;
                // Zone rectangles are relative to the virtual screen, so vsBounds is added to get
                // desktop coordinates that can be compared with the panel's Bounds.
                var alvo = new Rectangle(zona.Rect.X + overlay.vsBounds.Left, zona.Rect.Y + overlay.vsBounds.Top,
                    zona.Rect.Width, zona.Rect.Height);
                // A hidden panel cannot cover the chart, so it is minimized only when it is
                // visible and overlaps the zone that OCR will capture.
                bool sobrepoe = f.Visible && f.Bounds.IntersectsWith(alvo);
                Program.Log(string.Format(Inv, "calibrar zona {0}: painel={1} visivel={2} alvoNaTela={3} sobrepoe={4} -> {5}",
                    zona.Id, f.Bounds, f.Visible, alvo, sobrepoe, sobrepoe ? "minimiza" : "nao mexe na janela"));
                // The finally block brings the panel back even if the OCR calibration throws, so
                // the window is never left minimized by a failed capture.
                try
                {
                    if (sobrepoe) f.WindowState = FormWindowState.Minimized;
                    overlay.AutoCalibrateByOcrZone(zona, false);
                }
                finally
                {
                    if (sobrepoe) overlay.RestaurarPainel();
                }
            }

            internal void Salvar(object s, EventArgs e)
            {
                overlay.SalvarConfig();
            }

            /// <summary>Aplica o escopo da configuracao em todas as zonas.</summary>
            internal void AplicarEmTodasAsZonas(object s, EventArgs e)
            {
                // With no zones there is nothing to apply to, and the status line would report
                // zero zones.
                if (overlay.zones.Count == 0)
                {
                    MessageBox.Show(I18n.T("m.sem_zonas"), I18n.T("t.zonas"));
                    return;
                }
                foreach (Zone zona in overlay.zones)
                {
                    // An empty scope list means there is no scope to copy, so the loop stops
                    // instead of applying an empty one to each zone.
                    if (overlay.cfgEscopo.Items.Count == 0) break;
                    overlay.AplicarEscopoEm(zona);
                }
                // The calibration is saved once after the loop rather than once per zone.
                overlay.SaveCalib();
                overlay.ultimoSave = DateTime.Now;
                overlay.ultimoEscopo = "todas as " + overlay.zones.Count + " zonas";
                // The scope is reloaded after applying, so the panel shows the stored values
                // instead of the edited ones.
                overlay.CarregarEscopo();
                overlay.AtualizarStatusJanela();
                overlay.Redraw();
                Program.Log("config: aplicado em todas as " + overlay.zones.Count + " zonas");
            }

            internal void Diagnostico(object s, EventArgs e)
            {
                overlay.WriteDiagnostics();
                MessageBox.Show(I18n.T("m.diag_ok"), I18n.T("t.diagnostico"));
            }

            internal void OcultarOuMostrar(object s, EventArgs e)
            {
                // The button label shows the action the next click will take, so it is the
                // opposite of the current state.
                overlay.hideForCapture = !overlay.hideForCapture;
                bOcultar.Text = overlay.hideForCapture ? I18n.T("bar.mostrar") : I18n.T("bar.ocultar");
                overlay.Redraw();
            }

            internal void Minimizar(object s, EventArgs e)
            {
                // Only the panel is minimized; the overlay keeps drawing, and the log names the
                // hotkey that reopens it.
                f.WindowState = FormWindowState.Minimized;
                Program.Log("janela minimizada: overlay continua (Ctrl+Alt+P reabre)");
            }

            internal void Sair(object s, EventArgs e)
            {
                // The program exits only on an explicit Yes; No or closing the box keeps it
                // running.
                if (MessageBox.Show(I18n.T("m.encerrar_titulo"), I18n.T("t.sair"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    overlay.SairDoPrograma(true);
            }

            internal void AtualizarStatus(object s, EventArgs e)
            {
                overlay.AtualizarStatusJanela();
                overlay.AtualizarPainelJanela();
            }

            internal void AoFecharPainel(object s, FormClosingEventArgs e)
            {
                // During a shutdown already under way the form closes as part of the exit, so
                // starting the exit again is skipped.
                if (Program.Encerrando) return;
                Program.Log("painel: janela fechada pelo X");
                overlay.SairDoPrograma(true);
            }

            internal void AoPainelFechado(object s, FormClosedEventArgs e)
            {
                // The status timer is stopped before it is disposed, so no tick runs on a closed
                // form.
                stat.Stop();
                stat.Dispose();
                // The mail timer may already be null; it is cleared after disposal so a later
                // close cannot dispose it twice.
                if (overlay.timerEmail != null)
                {
                    overlay.timerEmail.Stop();
                    overlay.timerEmail.Dispose();
                    overlay.timerEmail = null;
                }
                // The reference is dropped so other code does not touch a disposed form.
                overlay.janelaPrincipal = null;
            }
        }

        private sealed class ComandoDoBotao
        {
            public int id;
            public bool minimizar;
            public HandlersDoPainel handlers;

            /// <summary>
            /// Holds the zone id and minimize flag captured for one command button, so each button
            /// sends its own values.
            /// </summary>
            internal void Executar(object s, EventArgs e)
            {
                handlers.overlay.Comando(id, minimizar);
            }
        }

        private sealed class ComandoDoMenu
        {
            public int id;
            public bool minimizar;
            public HandlersDoPainel handlers;

            internal void Executar(object s, EventArgs e)
            {
                handlers.overlay.Comando(id, minimizar);
            }
        }

        // Seletor de cor: abre o ColorDialog e devolve a cor escolhida como "#RRGGBB".
        private sealed class SeletorDeCor
        {
            public Panel amostra;
            public Action<string> aplicar;
            public HandlersDoPainel handlers;

            internal void Escolher(object s2, EventArgs e2)
            {
                using (var dlg = new ColorDialog())
                {
                    // The dialog opens on the swatch's current color, so canceling leaves
                    // everything as it was.
                    dlg.Color = amostra.BackColor;
                    dlg.FullOpen = true;
                    if (dlg.ShowDialog(handlers.f) == DialogResult.OK)
                    {
                        amostra.BackColor = dlg.Color;
                        // The color reaches the callback as "#RRGGBB" with two uppercase hex
                        // digits per channel; alpha is dropped, e.g. RGB(255,128,0) becomes
                        // "#FF8000".
                        aplicar(string.Format("#{0:X2}{1:X2}{2:X2}", dlg.Color.R, dlg.Color.G, dlg.Color.B));
                    }
                }
            }
        }

        /// <summary>
        /// Pack = 1 keeps the four bytes with no padding, so the struct is 4 bytes long, matching
        /// the native layout it is passed to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

    /// <summary>Dialogo de preco generico (usado na entrada manual de COB/OI).</summary>
    class PriceDialog : Form
    {
        readonly TextBox box;
        public double Value;
        public PriceDialog(string titulo, double sugestao)
        {
            Text = I18n.T("t.calib_titulo");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(360, 150);
            var lab = new Label { Text = titulo, Left = 12, Top = 10, Width = 336, Height = 34 };
            box = new TextBox
            {
                Left = 12,
                Top = 48,
                Width = 336,
                Font = new Font("Consolas", 12f),
                Text = sugestao > 0 ? sugestao.ToString("0.####", CultureInfo.InvariantCulture) : ""
            };
            var ok = new Button { Text = I18n.T("btn.ok"), Left = 186, Top = 90, Width = 76, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = I18n.T("btn.cancelar"), Left = 272, Top = 90, Width = 76, DialogResult = DialogResult.Cancel };
            ok.Click += (_, __) =>
            {
                double v;
                // A comma is turned into a dot and the text is parsed with the invariant culture,
                // so "1234,5" and "1234.5" both give 1234.5 on any Windows locale.
                if (double.TryParse(box.Text.Replace(',', '.').Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v) && v > 0)
                    Value = v;
                else
                {
                    // Setting DialogResult to None keeps the dialog open, so an invalid or
                    // non-positive entry never closes it with OK and Value keeps its last good
                    // value.
                    DialogResult = DialogResult.None;
                    MessageBox.Show(I18n.T("m.preco_invalido"), I18n.T("t.calibracao"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            Controls.Add(lab);
            Controls.Add(box);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
    // LINGUAGEM (i18n): a INTERFACE inteira (botoes, rotulos, caixas, dicas, mensagens) vem do
    // arquivo i18n.json ao lado do programa. Os TEXTOS TECNICOS (logs, diagnosticos, mensagens de
    // erro do OCR/API/rede, caminhos, contagens) ficam em PORTUGUES de proposito - sao a linguagem
    // que quem da suporte e os logs falam; traduzir isso so esconderia o que esta acontecendo.
    //
    // Funil de idioma: config "idioma" / painel > cultura do Windows > ingles.
    // Se o arquivo sumir, invalidar ou faltar uma chave, o texto cai no ingles (ou, em ultima
    // instancia, a propria chave aparece) - mudanca de texto NUNCA atrapalha a analise nem exige
    // recompilar. 3 idiomas: ingles (padrao), portugues e espanhol.
    internal static class I18n
    {
        public const string Arquivo = "i18n.json";
        public const string Padrao = "en";

        /// <summary>Idiomas na ORDEM dos botoes do segmented do painel.</summary>
        public static readonly string[] Idiomas = new[] { "en", "pt", "es" };

        static readonly Dictionary<string, Dictionary<string, string>> tabela =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Idioma efetivo ja resolvido (en/pt/es). Os controles leem daqui na hora de construir.</summary>
        public static string Lang = "en";

        /// <summary>Quantas chaves um idioma tem carregadas (para o resumo do log).</summary>
        public static int ChavesEm(string idioma)
        {
            Dictionary<string, string> d;
            return tabela.TryGetValue(idioma, out d) ? d.Count : 0;
        }

        /// <summary>Le o i18n.json ao lado do programa e resolve o idioma efetivo.
        /// Falhou? log e segue - a interface vai mostrar as chaves.</summary>
        public static void Carregar(string baseDir, string pedido)
        {
            // The table is cleared first, so a reload with a missing or broken file leaves no old
            // translations behind.
            tabela.Clear();
            string caminho = Path.Combine(string.IsNullOrEmpty(baseDir) ? "." : baseDir, Arquivo);
            try
            {
                if (File.Exists(caminho))
                {
                    using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(caminho, Encoding.UTF8)))
                    {
                        foreach (JsonProperty idioma in doc.RootElement.EnumerateObject())
                        {
                            var traducoes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            // A language whose value is not an object still gets an empty
                            // dictionary, so it counts as present and T falls through to English.
                            if (idioma.Value.ValueKind == JsonValueKind.Object)
                            {
                                foreach (JsonProperty t in idioma.Value.EnumerateObject())
                                {
                                    // Only string values are kept; numbers, arrays and nulls are
                                    // skipped without an error.
                                    if (t.Value.ValueKind == JsonValueKind.String)
                                        traducoes[t.Name] = t.Value.GetString();
                                }
                            }
                            tabela[idioma.Name] = traducoes;
                        }
                    }
                    Program.Log("i18n: " + tabela.Count + " idioma(s) de " + caminho + " (" + Resumo() + ")");
                }
                else
                    Program.Log("i18n: ATENCAO - " + caminho + " nao existe; a interface vai mostrar as chaves");
            }
            catch (Exception ex)
            {
                Program.Log("i18n: arquivo invalido (" + ex.Message + "); a interface vai mostrar as chaves");
            }
            // The language is resolved even when loading failed; in that case it falls back to the
            // culture and then to "en".
            Lang = Resolver(pedido);
            Program.Log("i18n: idioma = " + Lang + (string.IsNullOrEmpty(pedido) || pedido == "auto"
                ? " (auto pela lingua do Windows)" : " (config.json / painel)"));
        }

        static string Resumo()
        {
            var partes = new List<string>();
            foreach (string l in Idiomas)
            {
                if (tabela.ContainsKey(l)) partes.Add(l + " " + ChavesEm(l));
            }
            return partes.Count > 0 ? string.Join(", ", partes.ToArray()) : "vazio";
        }

        /// <summary>"en" | "pt" | "es" | "auto" -> idioma que esta instalacao de fato vai usar. Um
        /// codigo que o arquivo nao traz cai no idioma da cultura.</summary>
        static string Resolver(string pedido)
        {
            string p = (pedido ?? "").Trim().ToLowerInvariant();
            if (p.Length > 0 && p != "auto")
            {
                if (tabela.ContainsKey(p)) return p;
                Program.Log("i18n: idioma '" + p + "' desconhecido no arquivo; usando auto");
            }
            return PorCultura();
        }

        /// <summary>Idioma pela cultura do Windows: pt e es quando o arquivo os traz; qualquer outra
        /// cultura (inclusive en-US e en-GB) vira ingles.</summary>
        public static string PorCultura()
        {
            string raw = "";
            // Each culture source is wrapped in a catch, so a lookup failure only moves on to the
            // next source.
            try { raw = (Program.CulturaWindows ?? "").ToLowerInvariant(); } catch { }
            if (raw.Length == 0)
            {
                try { raw = (CultureInfo.CurrentUICulture.Name ?? "").ToLowerInvariant(); } catch { }
            }
            if (raw.StartsWith("pt")) return TemIdioma("pt") ? "pt" : Padrao;
            if (raw.StartsWith("es")) return TemIdioma("es") ? "es" : Padrao;
            // English is chosen even when the file does not contain it, and T then shows the keys.
            return Padrao;
        }

        public static bool TemIdioma(string idioma)
        {
            return !string.IsNullOrEmpty(idioma) && tabela.ContainsKey(idioma);
        }

        /// <summary>Traduz uma chave no idioma atual; cai no ingles e, por fim, na propria chave.</summary>
        public static string T(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return "";
            Dictionary<string, string> dic;
            string texto;
            // An empty translation counts as missing, so a blank entry falls back to English and
            // then to the key itself.
            if (tabela.TryGetValue(Lang, out dic) && dic.TryGetValue(chave, out texto) && texto.Length > 0) return texto;
            if (!string.Equals(Lang, Padrao, StringComparison.OrdinalIgnoreCase)
                && tabela.TryGetValue(Padrao, out dic) && dic.TryGetValue(chave, out texto) && texto.Length > 0) return texto;
            return chave;
        }

        /// <summary>Indice do idioma atual no segmented do painel (mesma ordem de <see cref="Idiomas"/>).</summary>
        public static int IndiceAtual()
        {
            for (int i = 0; i < Idiomas.Length; i++)
            {
                if (string.Equals(Idiomas[i], Lang, StringComparison.OrdinalIgnoreCase)) return i;
            }
            // An unknown Lang selects the first button, which is English.
            return 0;
        }

        /// <summary>Nome do idioma ESCRITO NO PROPRIO IDIOMA (nunca traduzido) para os botoes do segmented:
        /// quem nao entende a lingua atual ainda acha o proprio botao.</summary>
        public static string NomeDoIdioma(string codigo)
        {
            switch ((codigo ?? "").ToLowerInvariant())
            {
                case "pt": return "Português";
                case "es": return "Español";
                case Padrao: return "English";
            }
            // An unknown code is shown as given; null becomes an empty string.
            return codigo ?? "";
        }

        /// <summary>Codigo do idioma na posicao <paramref name="indice"/> do combo (ordem de <see cref="Idiomas"/>).</summary>
        public static string CodigoDoIndice(int indice)
        {
            return indice >= 0 && indice < Idiomas.Length ? Idiomas[indice] : Padrao;
        }

        /// <summary>Idioma em uso (o mesmo que <see cref="Lang"/>).</summary>
        public static string TagAtual => Lang;

        /// <summary>Traduz e troca cada {nome} pelo valor da propriedade de mesmo nome do objeto.
        /// Ex.: Tf("st.off", new { m = "rede" }) troca {m} por "rede".</summary>
        public static string Tf(string chave, object valores)
        {
            string texto = T(chave);
            if (valores == null) return texto;
            foreach (var prop in valores.GetType().GetProperties())
                texto = texto.Replace("{" + prop.Name + "}", Convert.ToString(prop.GetValue(valores, null), CultureInfo.InvariantCulture));
            return texto;
        }

        /// <summary>Os 3 nomes na ordem de <see cref="Idiomas"/>, prontos para o SetOptions do painel.</summary>
        public static string[] NomesDosIdiomas()
        {
            var r = new string[Idiomas.Length];
            for (int i = 0; i < Idiomas.Length; i++) r[i] = NomeDoIdioma(Idiomas[i]);
            return r;
        }
    }

}
