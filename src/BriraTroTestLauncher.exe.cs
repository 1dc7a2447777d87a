/*
 * Extracts the client archive embedded in this assembly into a fresh temporary folder, checks that
 * the main executable and its library are present, and writes the embedded organization token
 * beside them. When none of the listed installed agent config files exists, it writes a portable
 * config holding the registry machine GUID and passes its path to the client through an
 * environment variable. The client is then started and awaited, and an exit within eight seconds
 * shows its exit code. Any exception ends in an error box and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

internal static class Launcher
{
    [STAThread]
    private static int Main(string[] args)
    {
        // A new GUID in "N" format for each run keeps concurrent launches from sharing or
        // overwriting one folder.
        string directory = Path.Combine(Path.GetTempPath(), "BriraTro-Remote-Teste-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(directory);
            // Because the folder was just created, no extracted entry collides with an existing
            // file.
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("BriraTro.Client.zip")) using (var archive = new ZipArchive(input, ZipArchiveMode.Read)) archive.ExtractToDirectory(directory);
            string executable = Path.Combine(directory, "BriraTro Remote.exe");
            if (!File.Exists(executable) || !File.Exists(Path.Combine(directory, "librustdesk.dll"))) throw new InvalidDataException("Arquivos do aplicativo ausentes.");
            string token;
            // Trim drops surrounding whitespace and newlines, so a resource holding only
            // whitespace counts as empty on the next line.
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("BriraTro.Organization")) using (var reader = new StreamReader(input)) token = reader.ReadToEnd().Trim();
            if (token.Length == 0) throw new InvalidDataException("Token da organizacao ausente.");
            string tokenFile = Path.Combine(directory, "org_token");
            // UTF8Encoding(false) writes no byte-order mark, so the file contains exactly the
            // token text.
            File.WriteAllText(tokenFile, token, new UTF8Encoding(false));
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string[] configs = {
                Path.Combine(common, "TechVisitMonitor", "TechVisitMonitor", "AgenteBriratro", "config.json"),
                Path.Combine(common, "TechVisitMonitor", "TechVisitMonitor", "AgenteBriratro2", "config.json"),
                Path.Combine(common, "TechVisitMonitor", "TechVisitMonitor", "AgenteBriratroAgent", "config.json"),
                Path.Combine(common, "BriraTro", "Agente", "config.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Agente Briratro", "config.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AgenteBriratro", "config.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Agente Briratro", "config.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "AgenteBriratro", "config.json")
            };
            // A single existing file among the candidates is enough to skip the portable config.
            bool hasInstalledConfig = Array.Exists(configs, File.Exists);
            string portableConfig = null;
            if (!hasInstalledConfig)
            {
                string machine = Convert.ToString(Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", ""));
                Guid machineId;
                // An absent or malformed registry value fails TryParse and aborts the launch.
                if (!Guid.TryParse(machine, out machineId)) throw new InvalidDataException("Nao foi possivel identificar esta maquina.");
                portableConfig = Path.Combine(directory, "portable-agent.json");
                // The "D" format, upper-cased, writes the hyphenated 36-character form of the
                // GUID.
                File.WriteAllText(portableConfig, "{\"machine_id\":\"" + machineId.ToString("D").ToUpperInvariant() + "\"}", new UTF8Encoding(false));
            }
            // Verification runs every check above, then removes the whole folder and returns 0
            // without starting the client.
            if (args.Length == 1 && args[0] == "--verificar") { Directory.Delete(directory, true); return 0; }
            var info = new ProcessStartInfo(executable, "--noinstall");
            // UseShellExecute must be false for the EnvironmentVariables set below to reach the
            // child process.
            info.WorkingDirectory = directory; info.UseShellExecute = false;
            info.EnvironmentVariables["BRIRATRO_API_BASE"] = "https://briratro.example/functions/v1";
            if (portableConfig != null) info.EnvironmentVariables["BRIRATRO_AGENT_CONFIG"] = portableConfig;
            using (var process = Process.Start(info))
            {
                if (process == null) throw new InvalidOperationException("O aplicativo nao iniciou.");
                Stopwatch timer = Stopwatch.StartNew();
                process.WaitForExit();
                // The exit code is shown both as a decimal and as eight hex digits of its unsigned
                // value, so -1 appears as "-1 (0xFFFFFFFF)".
                if (timer.Elapsed < TimeSpan.FromSeconds(8))
                    MessageBox.Show("O cliente fechou logo apos iniciar. Codigo: " + process.ExitCode +
                        " (0x" + ((uint)process.ExitCode).ToString("X8") + "). Informe este codigo ao suporte.",
                        "BriraTro Remote - diagnostico", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Only the token file is removed after a normal run. An IOException here is ignored,
            // so a failed delete still returns 0.
            try { File.Delete(tokenFile); } catch (IOException) { }
            return 0;
        }
        catch (Exception ex)
        {
            // For the checks above, ex.Message is the text given to the thrown exception.
            MessageBox.Show("Nao foi possivel abrir o BriraTro Remote: " + ex.Message,
                "BriraTro Remote - teste", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
