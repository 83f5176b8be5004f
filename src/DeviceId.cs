using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GammaOverlayNative;

internal static class DeviceId
{
    /// <summary>
    /// Provider signature passed to GetSystemFirmwareTable to select the raw SMBIOS tables.
    /// </summary>
    private const uint RSMB = 0x52534D42;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, IntPtr buffer, uint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string raiz, System.Text.StringBuilder? volume,
        int tamVolume, out uint serial, out uint tamMax, out uint flags, System.Text.StringBuilder? sistema, int tamSistema);

    /// Mesma chave do overlay.js, para o aparelho contar uma vez so.
    public static string Atual()
    {
        var uuid = LerUuidFirmware();
        var mg = LerMachineGuid();
        var serial = LerSerialVolume();
        return Compute(uuid, mg, serial, out _);
    }

    /// Mesma chave, e tambem diz de que fonte veio.
    public static string Atual(out string origem)
    {
        var uuid = LerUuidFirmware();
        var mg = LerMachineGuid();
        var serial = LerSerialVolume();
        return Compute(uuid, mg, serial, out origem);
    }

    /// Logica pura, para os testes. Nao toca nada do Windows.
    public static string Compute(string? uuidFirmware, string? machineGuid, string? serialVolume, out string origem)
    {
        // A usable firmware UUID alone decides the key, so the registry and volume values are
        // ignored whenever it passes.
        if (UuidUtilizavel(uuidFirmware))
        {
            origem = "uuid";
            // The "uuid|" and "alt|" prefixes keep the two sources from hashing to the same key
            // when their normalized text matches.
            return "OVL-" + Hash12("uuid|" + Normaliza(uuidFirmware!));
        }

        origem = "alternativa";
        // When both fallback values are empty this becomes "alt||", so every such machine gets the
        // same key.
        var texto = "alt|" + Normaliza(machineGuid!) + "|" + Normaliza(serialVolume!);
        return "OVL-" + Hash12(texto);
    }

    /// <summary>
    /// O UUID do firmware so e confiavel quando o fabricante gravou um de verdade.
    /// Se vier vazio ou um valor padrao (placa virtual, placa m\u00e3e nova,
    /// drivers estranhos), a chave passa a ser montada com o MachineGuid e o
    /// serial do volume do sistema.
    /// </summary>
    public static bool UuidUtilizavel(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return false;
        var u = Normaliza(uuid!);
        // Normaliza already strips hyphens, so a 32-character floor here means at least 32 letters
        // or digits remain.
        if (u.Length < 32) return false;
        var soHex = u.Replace("-", "");
        if (soHex.Length < 32) return false;
        // so zeros
        if (soHex.Trim('0').Length == 0) return false;
        // so f
        if (soHex.Trim('f').Length == 0) return false;
        // valores padrao comuns quando a tabela nao tem o UUID
        string[] padroes =
        {
            "03000200040005000006000700080009",
            "00020003000400050006000700080009",
            "0123456789abcdef0123456789abcdef",
            "ffffffffffffffffffffffffffffff",
            "notsettnotsettnotsettnotsett",
        };
        // Normaliza already lowercases the value, so this lowercase copy changes nothing and the
        // comparison is plain equality.
        var ehPadrao = soHex.ToLowerInvariant();
        foreach (var p in padroes)
            if (ehPadrao == p) return false;
        // tem que ser hexadecimal de verdade
        foreach (var ch in soHex)
            if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return false;
        return true;
    }

    private static string Normaliza(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        var baixo = s.Trim().ToLowerInvariant();
        for (int i = 0; i < baixo.Length; i++)
        {
            char c = baixo[i];
            // Only ASCII letters and digits survive, so "ABC-12 34" becomes "abc1234"; hyphens,
            // spaces and accented letters are dropped.
            if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z')) sb.Append(c);
        }
        return sb.ToString();
    }

    private static string Hash12(string texto)
    {
        using var sha = SHA256.Create();
        var b = sha.ComputeHash(Encoding.UTF8.GetBytes(texto));
        var sb = new StringBuilder(12);
        // Only the first 6 bytes of the SHA-256 digest are kept, giving 12 uppercase hex
        // characters, so the full key is always "OVL-" plus 12.
        for (int i = 0; i < 6; i++) sb.Append(b[i].ToString("X2"));
        return sb.ToString();
    }

    /// Le o UUID da placa-mae nas tabelas SMBIOS do firmware (tipo 1, campo 8), com fallback no WMI.
    public static string? LerUuidFirmware()
    {
        IntPtr buf = IntPtr.Zero;
        try
        {
            // A first call with a null buffer returns the required size; zero means the table
            // could not be read.
            uint tamanho = GetSystemFirmwareTable(RSMB, 0, IntPtr.Zero, 0);
            if (tamanho > 0)
            {
                buf = Marshal.AllocHGlobal((int)tamanho);
                // The second call must return exactly the size from the first, otherwise the copy
                // is skipped and WMI is tried.
                if (GetSystemFirmwareTable(RSMB, 0, buf, tamanho) == tamanho)
                {
                    var tabela = new byte[tamanho];
                    Marshal.Copy(buf, tabela, 0, (int)tamanho);
                    // cabecalho da tabela SMBIOS: 8 bytes antes da lista de estruturas
                    int inicio = 8;
                    // Bytes 4..7 of the header give the length of the structure list; if missing
                    // or past the buffer end, the rest of the buffer is used.
                    int totalEsperado = tabela.Length >= 12 ? BitConverter.ToInt32(tabela, 4) : 0;
                    int tamLista = (totalEsperado > 0 && inicio + totalEsperado <= tabela.Length)
                        ? totalEsperado
                        : tabela.Length - inicio;
                    var u = UuidDaTabela(tabela, inicio, tamLista);
                    if (!string.IsNullOrEmpty(u)) return u;
                }
            }
        }
        catch { }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
        }

        return UuidPorWmi();
    }

    /// <summary>
    /// Percorre a lista de estruturas SMBIOS procurando a tipo 1 (System Information),
    /// campo "UUID do sistema" (16 bytes, no offset 8 da estrutura).
    /// Os tres primeiros campos do UUID vem invertidos (3..0, 5..4, 7..6).
    /// </summary>
    private static string? UuidDaTabela(byte[] t, int inicio, int tamanho)
    {
        int p = inicio;
        int lim = Math.Min(t.Length, inicio + tamanho);

        // Each structure needs at least its 4-byte header before type and length are read.
        while (p + 4 <= lim)
        {
            byte stype = t[p];
            byte slen = t[p + 1];
            if (slen < 4) break;                  // estrutura corrompida
            if (stype == 127) break;              // fim da lista

            // The UUID occupies bytes 8..23 of the structure, so a type 1 record cut short by the
            // limit is skipped.
            if (stype == 1 && p + 8 + 16 <= lim)
            {
                var u = new byte[16];
                Array.Copy(t, p + 8, u, 0, 16);
                // The first three groups are written byte-reversed, e.g. bytes 01 02 03 04 give
                // "04030201".
                return $"{u[3]:x2}{u[2]:x2}{u[1]:x2}{u[0]:x2}-{u[5]:x2}{u[4]:x2}-{u[7]:x2}{u[6]:x2}-{u[8]:x2}{u[9]:x2}-{u[10]:x2}{u[11]:x2}{u[12]:x2}{u[13]:x2}{u[14]:x2}{u[15]:x2}";
            }

            // pula as strings depois da parte formatada, ate achar dois zeros seguidos
            int fim = p + slen;
            while (fim + 1 < lim && !(t[fim] == 0 && t[fim + 1] == 0)) fim++;
            // Skips the two zero bytes that close the string set, landing on the next structure
            // header.
            p = fim + 2;
        }
        return null;
    }

    private static string? UuidPorWmi()
    {
        // Fallback: WMI via PowerShell
        try
        {
            const string ps = "(Get-CimInstance Win32_ComputerSystemProduct).UUID";
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -Command \"" + ps + "\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc != null)
            {
                string saida = proc.StandardOutput.ReadToEnd();
                // ReadToEnd blocks until the process closes its output, so the 3-second wait only
                // bounds the exit after that.
                if (proc.WaitForExit(3000) && proc.ExitCode == 0)
                {
                    saida = saida.Trim();
                    // Anything shorter than a UUID text is treated as no result.
                    if (saida.Length >= 32) return saida;
                }
            }
        }
        catch { }

        return null;
    }

    private static string LerMachineGuid()
    {
        try
        {
            // Reads the 64-bit registry view explicitly so a 32-bit process sees the same value.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or value yields an empty string, never null.
            if (k != null) return Convert.ToString(k.GetValue("MachineGuid")) ?? "";
        }
        catch { }
        return "";
    }

    private static string LerSerialVolume()
    {
        try
        {
            var raiz = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            if (GetVolumeInformation(raiz, null, 0, out uint serial, out _, out _, null, 0))
                return serial.ToString("X8");
        }
        catch { }
        return "";
    }
}
