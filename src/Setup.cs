/*
 * Installs or updates the Conecta IFC desktop app from a zip embedded as a manifest resource in
 * this executable. Main picks the mode. With /atualizar it shows a progress window whose Shown
 * handler waits for ConectaIFC processes to end, runs Instalar on a worker thread, then relaunches
 * the installed exe. Without it, Main asks for confirmation and calls Instalar directly. Instalar
 * extracts the payload to a fresh temp folder, runs instalar.ps1 through PowerShell and returns
 * its exit code. The process exits with 0 on success, 1 on cancel, 2 on an exception in update
 * mode, or otherwise the script's code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Instalador/atualizador do Conecta IFC (build desktop).
/// Empacota o app (num .zip embutido) num único .exe,
/// extrai numa pasta temporária e roda o instalar.ps1 — que copia para
/// %LOCALAPPDATA%\Programs\Conecta IFC e cria os atalhos.
///
/// Uso:
///   (duplo-clique)        → pergunta confirmação, instala/atualiza.
///   /atualizar            → modo silencioso (usado pelo app): espera ele fechar,
///                           instala e reabre o app.
/// </summary>
internal static class Setup
{
    private const string Titulo = "Conecta IFC";

    [STAThread]
    static int Main(string[] args) {
        // Matching ignores case, and the switch may sit at any position among the arguments. Any
        // other argument is ignored.
        bool auto = args.Any(a => a.Equals("/atualizar", StringComparison.OrdinalIgnoreCase));
        Application.EnableVisualStyles();

        if (!auto) {
            var ok = MessageBox.Show(
                "Instalar (ou atualizar) o Conecta IFC neste computador?\n\n" +
                "O programa vai para a sua pasta de usuário (não precisa de administrador) e ganha " +
                "atalhos no Menu Iniciar e na Área de Trabalho.",
                "Instalar " + Titulo, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            // Returning 1 ends the program before anything is extracted.
            if (ok != DialogResult.OK) return 1;
        }

        // janela escura de progresso
        var f = new Form {
            Text = "Atualizando o " + Titulo,
            Width = 460, Height = 170, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen,
            BackColor = System.Drawing.Color.FromArgb(18, 26, 39),
            ForeColor = System.Drawing.Color.FromArgb(230, 235, 243),
            Font = new System.Drawing.Font("Segoe UI", 10f)
        };
        try { f.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        var lb = new Label { Left = 20, Top = 20, Width = 410, Height = 40,
                             Text = "Preparando…" };
        var pb = new ProgressBar { Left = 20, Top = 66, Width = 410, Height = 16, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        var bt = new Button { Left = 250, Top = 92, Width = 180, Height = 28, Text = "Continuar mesmo assim", Visible = false,
                              FlatStyle = FlatStyle.Flat };
        f.Controls.AddRange(new Control[] { lb, pb, bt });
        // The Shown handler writes this value, and Main reads it after Application.Run returns, so
        // update mode reports the installer's result as the process exit code.
        int codigo = 0;
        // The button sets this to stop waiting even while ConectaIFC processes remain. The loop
        // checks it every half second.
        bool forcar = false;
        bt.Click += (s, e) => { forcar = true; bt.Visible = false; };

        // Runs only when the form is displayed, which happens only in update mode through
        // Application.Run. Each branch closes the form, which ends Application.Run.
        f.Shown += async (s, e) => {
            try {
                // 1) esperar o app fechar (depois de ~4s libera com um botão)
                var inicio = DateTime.Now;
                // Process names are matched without the .exe extension, so any running ConectaIFC
                // instance keeps the loop polling.
                while (Process.GetProcessesByName("ConectaIFC").Length > 0 && !forcar) {
                    double t = (DateTime.Now - inicio).TotalSeconds;
                    lb.Text = t < 4 ? "Fechando o Conecta IFC…"
                                    : "Feche as outras janelas do Conecta IFC (salve o que estiver aberto) para continuar.";
                    // The button appears only after 4 seconds, so a quickly closing app never shows it.
                    bt.Visible = t > 4;
                    await System.Threading.Tasks.Task.Delay(500);
                }
                lb.Text = "Instalando a nova versão…";
                bt.Visible = false;
                // Instalar blocks until PowerShell exits, so it runs on the thread pool to keep
                // the marquee moving. The await resumes on the UI thread before the labels are
                // touched.
                codigo = await System.Threading.Tasks.Task.Run(() => Instalar(auto));
                if (codigo != 0) {
                    pb.Visible = false;
                    lb.Text = "A atualização falhou (código " + codigo + ").";
                    MessageBox.Show(f, "A atualização falhou (código " + codigo + "). Tente de novo ou instale pelo site.",
                                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    f.Close();
                    return;
                }
                lb.Text = "Pronto. Abrindo o Conecta IFC…";
                // A short pause keeps the ready message visible before the window closes.
                await System.Threading.Tasks.Task.Delay(600);
                var exe = Exe;
                // If the script left no exe at the expected path, nothing is launched, but the
                // result still counts as success.
                if (File.Exists(exe)) Process.Start(exe);
                f.Close();
            } catch (Exception ex) {
                codigo = 2;
                MessageBox.Show(f, "Erro na atualização: " + ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
                f.Close();
            }
        };

        if (auto) {
            Application.Run(f);
            return codigo;
        }
        // modo interativo: instala já
        codigo = Instalar(false);
        if (codigo != 0) {
            MessageBox.Show("A instalação falhou (código " + codigo + "). Rode de novo; se persistir, verifique se o " +
                            "Microsoft Edge WebView2 está instalado.", "Instalar " + Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return codigo;
        }
        var exeok = Exe;
        // The app opens only if the user answers Yes and the exe exists.
        if (MessageBox.Show("Conecta IFC instalado.\n\nAbrir agora?", "Instalar " + Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Information)
            == DialogResult.Yes && File.Exists(exeok))
            Process.Start(exeok);
        return 0;
    }

    private static string Exe {
        get {
            // Resolves under the current user's local application data, the same place the script
            // installs to, so both modes launch the same file.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Programs", Titulo, "ConectaIFC.exe");
        }
    }

    /// <summary>Extrai o payload e roda o instalar.ps1. Retorna o código de saída do PowerShell.</summary>
    private static int Instalar(bool oculto) {
        // The Ticks suffix gives each run its own folder, so files left from an earlier run are
        // not reused.
        string tmp = Path.Combine(Path.GetTempPath(), "ConectaIFC-Setup-" + DateTime.Now.Ticks);
        try {
            Directory.CreateDirectory(tmp);
            // 1) extrai o .zip embutido (recurso) numa pasta temporária
            string zip = Path.Combine(tmp, "payload.zip");
            // The resource must be embedded under the exact name payload.zip for this lookup to
            // find it.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (var o = File.Create(zip)) s.CopyTo(o);
            // ExtractToDirectory throws if a target file already exists, and the fresh folder
            // avoids that.
            ZipFile.ExtractToDirectory(zip, Path.Combine(tmp, "app"));
            // 2) roda o instalador
            string ps1 = Path.Combine(tmp, "app", "desktop", "instalar.ps1");
            // The script path is quoted because the temp folder can contain spaces. CreateNoWindow
            // hides the console only when oculto is true, which is update mode.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + ps1 + "\"") {
                UseShellExecute = false,
                CreateNoWindow = oculto
            };
            var proc = Process.Start(psi);
            proc.WaitForExit();
            // A non-zero code passes straight back to Main, which shows it in the failure message.
            return proc.ExitCode;
        } finally {
            // The folder is removed after the script exits, whether it succeeded or threw. A
            // failed delete is ignored so it cannot replace the real result or exception.
            try { Directory.Delete(tmp, true); } catch {}
        }
    }
}
