/*
 * Opens the local app at AppUrl in the default browser, first starting the bundled Node runtime if
 * nothing answers there. Main probes the URL and, when it responds, only opens the browser.
 * Otherwise a named mutex lets just one launcher run the startup; later launchers exit silently.
 * The winner checks the bundled files, runs the optional validation script and waits for it,
 * starts the server hidden, then polls readiness before opening the browser or warning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    private const string AppUrl = "http://127.0.0.1:3020";
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current user's session, so separate sessions do
    /// not block each other.
    /// </summary>
    private const string MutexName = @"Local\MimeriaLauncher_3_7_0";

    [STAThread]
    private static void Main()
    {
        if (IsReady())
        {
            OpenBrowser(AppUrl);
            return;
        }

        bool createdNew;
        // The mutex is owned from creation until this using block ends, covering the whole startup
        // and polling.
        using (var mutex = new Mutex(true, MutexName, out createdNew))
        {
            if (!createdNew) return;

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string node = Path.Combine(baseDir, "runtime", "node.exe");
            string app = Path.Combine(baseDir, "app");
            string validateScript = Path.Combine(app, "scripts", "validate-environment.mjs");
            string main = Path.Combine(app, "src", "app-local.js");

            if (!File.Exists(node))
            {
                MessageBox.Show("O runtime interno da Mimeria não foi encontrado.", "Mimeria", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!File.Exists(main))
            {
                MessageBox.Show("Os ficheiros da Mimeria estão incompletos.", "Mimeria", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                if (File.Exists(validateScript))
                {
                    // Quoting keeps an install path with spaces as one argument; any nonzero exit
                    // stops the launch before the server starts.
                    int validationExit = RunHiddenAndWait(node, "\"" + validateScript + "\"", app);
                    if (validationExit != 0)
                    {
                        MessageBox.Show("A validação do ambiente da Mimeria falhou.\r\n\r\nA instalação pode estar incompleta ou existir um requisito em falta.", "Mimeria", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = node;
                psi.Arguments = "\"" + main + "\"";
                psi.WorkingDirectory = app;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The server process is neither awaited nor disposed, so it keeps running after
                // the launcher returns.
                Process.Start(psi);

                // 180 tries with 500 ms sleeps is 90 s of waiting; with the 1.5 s probe timeout
                // the worst case is about 360 s.
                for (int i = 0; i < 180; i++)
                {
                    if (IsReady())
                    {
                        OpenBrowser(AppUrl);
                        return;
                    }
                    Thread.Sleep(500);
                }

                MessageBox.Show("A Mimeria foi iniciada, mas o runtime local não respondeu a tempo em " + AppUrl + ".", "Mimeria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível iniciar a Mimeria.\r\n\r\n" + ex.Message, "Mimeria", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    private static int RunHiddenAndWait(string exe, string args, string workingDir)
    {
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = exe;
        psi.Arguments = args;
        psi.WorkingDirectory = workingDir;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;

        using (Process proc = Process.Start(psi))
        {
            // Blocks without a timeout until the script exits.
            proc.WaitForExit();
            return proc.ExitCode;
        }
    }

    private static bool IsReady()
    {
        try
        {
            using (HttpClient client = new HttpClient())
            {
                // Short timeout keeps each readiness probe bounded.
                client.Timeout = TimeSpan.FromSeconds(1.5);
                using (HttpResponseMessage response = client.GetAsync(AppUrl).GetAwaiter().GetResult())
                {
                    int code = (int)response.StatusCode;
                    // Any 2xx to 4xx reply means the server is answering, so a 404 still counts;
                    // 5xx or an exception such as a refused connection or timeout counts as not
                    // ready.
                    return code >= 200 && code < 500;
                }
            }
        }
        catch
        {
            return false;
        }
    }

    private static void OpenBrowser(string url)
    {
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = url;
        // Shell execution hands the URL to the system's default browser.
        psi.UseShellExecute = true;
        Process.Start(psi);
    }
}
