using System;
using System.Net;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Threading;

using SharpCompress.Common;
using SharpCompress.Readers.Zip;
using SharpCompress.Readers;

using Valleto.Net;
using Launchie.Exceptions;
using System.Runtime.InteropServices;


/// <summary>
/// Classe principal de atualização.
/// </summary>
namespace Launchie {
    public sealed partial class Launchie {
        /// <summary>
        /// Pasta temporária onde os arquivos serão descompactados.
        /// </summary>
        private const String tempDirectory = "__patch";

        /// <summary>
        /// Arquivo com os dados de depuração gerados pelo Launchie.
        /// </summary>
        private const String debugFile = "crafty_error.txt";

        /// <summary>
        /// SHA-1 do site utilizado para verificar se o usuário está online.
        /// </summary>
        private const string default_connector_sha1 = "07e0f85f1ff3af25a72524230e24dabddc55a5f4";
        /// <summary>
        /// Resultado da última verificação de atualização.
        /// </summary>
        private int res = -1;

        private int m_timeout = -1;

        /// <summary>
        /// URL do o repositório.
        /// </summary>
        private String url;

        /// <summary>
        /// Versão atual do aplicativo.
        /// </summary>
        private string m_current_version;

        /// <summary>
        /// Versão do patch disponível.
        /// </summary>
        private string available;

        /// <summary>
        /// Notas de lançamento da versão.
        /// </summary>
        private String releaseNotes;

        /// <summary>
        /// Separador de diretórios da plataforma.
        /// </summary>
        private String directorySeparator;

        /// <summary>
        /// Caminho até o executável do launchie.
        /// </summary>
        private String ownLocation;

        /// <summary>
        /// Endereço do pacote quando a atualização vem do config.json.
        /// </summary>
        private String config_url;

        private double m_progress;
        private bool downloaded = false;
        private bool extracted = false;

        private bool is_config_based_update = false;

        private double size = -1;

        /// <summary>
        /// Estado do teste de conexão (0 = não testado, 1 = usar Request, -1 = usar WebRequest).
        /// </summary>
        private int connector_state = 0;

        /// <summary>
        /// Situação da versão do java (-2 = ausente, -1 = insuficiente, 0 = suficiente).
        /// </summary>
        private int is_java_version_sufficient = -2;

        /// <summary>
        /// Resultado da verificação assíncrona.
        /// </summary>
        private CraftyResult checkResult = new CraftyResult();

        /// <summary>
        /// Headers http adicionados às requisições.
        /// </summary>
        private WebHeaderCollection headers;

        private static RemoteCertificateValidationCallback default_connector;


        /// <summary>
        /// Manipulador de evento em progresso.
        /// </summary>
        private OnProgress handler_onProgress;

        /// <summary>
        /// Manipulador de evento em conclusão.
        /// </summary>
        private OnDone handler_onDone;

        /// <summary>
        /// Manipulador de evento em timeout.
        /// </summary>
        private OnTimeout handler_onTimeout;

        /// <summary>
        /// Manipulador de eventos de erro.
        /// </summary>
        private OnError handler_onError;

        /// <summary>
        /// Manipulador de eventos em progresso.
        /// </summary>
        /// <param name="handler">O manipulador de eventos.</param>
        public void setOnProgress(OnProgress handler) { this.handler_onProgress = handler; }

        /// <summary>
        /// Manipulador de eventos em conclusão.
        /// </summary>
        /// <param name="handler">O manipulador de eventos.</param>
        public void setOnDone(OnDone handler) { this.handler_onDone = handler; }

        /// <summary>
        /// Manipulador de eventos em timeout.
        /// </summary>
        /// <param name="handler">O manipulador de eventos.</param>
        public void setOnTimeout(OnTimeout handler) { this.handler_onTimeout = handler; }

        /// <summary>
        /// Manipulador de eventos de erro.
        /// </summary>
        /// <param name="handler">O manipulador de eventos.</param>
        public void setOnError(OnError handler) {
            this.handler_onError = handler;

            // The Java check runs in the constructor, before any handler can exist. A missing or
            // too-old Java is therefore reported here, at the moment an error handler is
            // registered. State -2 also covers a probe that failed, see check_for_java_version.
            if (is_java_version_sufficient == -2) {
                this.handler_onError(new MissingJavaException());
            } else if (is_java_version_sufficient == -1) {
                this.handler_onError(new InsufficientJavaVersionException());
            }
        }

        /// <summary>
        /// Tempo máximo de requisição (em milisegundos). Valores menores
        /// que 0 indicam tempo máximo infinito (o padrão).
        /// </summary>
        /// <returns>O valor.</returns>
        public int Timeout { get { return this.m_timeout; } set { this.m_timeout = Math.Max(-1, value); } }

        /// <summary>
        /// Pega o progresso atual em porcentagem.
        /// </summary>
        /// <returns>O progresso.</returns>
        public double getProgress() { return this.m_progress; }

        /// <summary>
        /// Versão atual do aplicativo.
        /// </summary>
        /// <param name="current_version">Nova versão.</param>
        public void setCurrentVersion(String current_version) {
            this.m_current_version = current_version;
            // A new current version allows another extraction. The downloaded flag is kept.
            this.extracted = false;
        }

        /// <summary>
        /// Retorna o tamanho do patch em kilobytes.
        /// </summary>
        /// <returns>O tamanho do patch.</returns>
        public double getSize() {
            // -1 means the size has not been queried yet. A failed query leaves it at -1, so each
            // call retries.
            if (this.size == -1) {
                this.DownloadSize();
            }

            return this.size;
        }

        /// <summary>
        /// Retorna a última versão disponível para download.
        /// </summary>
        /// <returns>A versão disponível.</returns>
        public string getAvailableVersion() { return this.available; }

        /// <summary>
        /// Retorna as notas de lançamento da versão.
        /// </summary>
        /// <returns>As notas de lançamento.</returns>
        public string getReleaseNotes() { return this.releaseNotes; }

        private string game_name;

        /// <summary>
        /// Define o hostname do Backup Connector Test
        /// </summary>
        public void setBackupConnectorTest(string hostname) {
            this.backup_connector_hostname = hostname;
        }

        /// <summary>
        /// Gera o caminho para a pasta de arquivos temporários
        /// (que serão usados para samentos extras tais como
        /// baixar os upgrades e transformar eles em atualizações).
        /// </summary>
        /// <returns>Caminho para a pasta temporária.</returns>
        private string temp_directory() {
            // Windows uses %TEMP%, and other systems use /var/tmp/. For example, on Windows with
            // game "X" this gives "%TEMP%\Crafty\X\". The same folder holds __patch, the error log
            // and the updater binaries.
            return (IsWindows() ? Environment.GetEnvironmentVariable("TEMP") : "/var/tmp/")
                   + directorySeparator + "Crafty" + directorySeparator + game_name + directorySeparator;
        }

        /// <summary>
        /// Limpa o cache de patches do Crafty.
        /// </summary>
        private void clean_patch_cache() {
            try {
                if (IsUnix()) {
                    if (IsMac()) {
                        String tempDir = this.temp_directory();
                        try {
                            Directory.Delete(tempDir + tempDirectory, true);
                        } catch (Exception) {
                        }
                        try {
                            Directory.Delete(tempDir + "updater.app", true);
                        } catch (Exception) {
                        }
                    } else {
                        // On Linux a failure here is not swallowed. The outer catch logs it and
                        // rethrows, so the constructor throws. At that point no error handler can
                        // be registered yet, so only the log file records it.
                        DirectoryInfo d = new DirectoryInfo(this.temp_directory() + tempDirectory);

                        if (d.Exists) {
                            d.Delete(true);
                            // Waits until the recursive delete is visible. DirectoryInfo.Exists is
                            // cached, so it must be refreshed on each pass.
                            while (d.Exists) { d.Refresh(); }
                        }

                        // Relative path. The constructor's get_own_location has already moved the
                        // current directory to the executable's folder on Linux, which is where
                        // FinishAsync writes updater.jar.
                        File.Delete("updater.jar");
                    }
                } else {
                    // Diretório temporário válido em todos os lugares?
                    String prefix = this.temp_directory();
                    // On Windows each delete ignores its own failure, so a missing folder or a
                    // locked updater.exe does not stop construction.
                    try { Directory.Delete(prefix + tempDirectory, true); } catch (System.Exception) { }
                    try { File.Delete(prefix + "updater.exe"); } catch (System.Exception) { }
                }
            } catch (Exception e) {
                this.debug(e);
                throw;
            }
        }

        /// <summary>
        /// Retorna o caminho completo para o comando de envocação
        /// da versão 7 do Java em caso de sistemas baseados em UNIX.
        /// Isto não é necessário no Windows pois só aceitamos Java 7
        /// quando usado a partir do próprio Crafty (o updater que sobe o jogo
        /// vem com um Java estático)
        /// </summary>
        /// <returns>Comando para versão 7 do java</returns>
        private string correct_posix_java_command() {
            // Vamos confiar apenas no caminho do java check
            FileInfo file_info = new FileInfo("/usr/bin/java");

            if (!file_info.Exists) {
                return "";
            }

            return file_info.FullName;
        }

        /// <summary>
        /// Verifica se a versão 7 do java está sendo utilizada
        /// para executar o jogo.
        /// </summary>
        private void check_for_java_version() {
            // Only non-Mac Unix systems probe Java. Windows and macOS are always marked
            // sufficient.
            if (!IsUnix() || IsMac()) {
                this.is_java_version_sufficient = 0;
                return;
            }

            // If the quoted version is not found, result stays 0 and the version counts as
            // sufficient.
            int result = 0;

            try {
                // Comando java
                string java_command = this.correct_posix_java_command();

                // Um Crafty não virou corno e misteriosamente agora
                // a gente tem outro executável do java, né?
                if (java_command.Length == 0) {
                    throw new System.Exception();
                }

                ProcessStartInfo ps_start_info = new ProcessStartInfo(java_command, "-version");

                // Configura o processo para poder capturar output
                ps_start_info.RedirectStandardOutput = true;
                ps_start_info.RedirectStandardError = true;

                ps_start_info.UseShellExecute = false;
                ps_start_info.CreateNoWindow = true;

                Process proc = new Process();

                proc.StartInfo = ps_start_info;
                proc.Start();

                // Informações relativas a versão são escritas no STDERR.
                // Sim, é isso mesmo que você leu
                // ["java -version sent output to stderr"](http://stackoverflow.com/questions/426091/why-do-the-interpreters-for-ruby-java-and-python-print-to-stderr)
                string line = proc.StandardError.ReadLine();

                proc.WaitForExit();

                // Filtra apenas o que for a versão do Java (conta aspas)
                Match m = Regex.Match(line, "\"(.*?)\"");

                // "Esse match deu certinho?"
                if (m.Success) {
                    // Pega o pattern
                    string java_version = m.Groups[1].ToString();

                    // Compares as strings, not as numbers. "1.8.0_45" sorts after "1.7" and
                    // "1.6.0_30" before it. A result of -1 marks the version as insufficient.
                    result = java_version.CompareTo("1.7") == -1 ? -1 : 1;
                }

                if (result == -1) {
                    this.is_java_version_sufficient = -1;
                } else {
                    this.is_java_version_sufficient = 0;
                }
            } catch {
                // Any failure leaves is_java_version_sufficient at its initial -2. This includes a
                // missing /usr/bin/java, a failed process start and a null first line, and
                // setOnError then reports it as missing Java.
                return;
            }
        }

        /// <summary>
        /// Retorna true se o jogo estiver sendo rodado no Windows
        /// (qualquer plataforma que não seja Unix, MacOSX ou Xbox).
        /// </summary>
        /// <returns>
        /// Se estiver sendo rodado no Windows, retorna true.
        /// </returns>
        private bool IsWindows() {
            // Any platform other than Unix, MacOSX or one named "Xbox" counts as Windows. The last
            // one is compared by name.
            return (Environment.OSVersion.Platform != PlatformID.Unix) && (Environment.OSVersion.Platform != PlatformID.MacOSX) &&
                (Environment.OSVersion.Platform.ToString() != "Xbox");
        }

        /// <summary>
        /// Acusa se o jogo foi executado em alguma plataforma POSIX.
        /// </summary>
        /// <returns></returns>
        private bool IsUnix() {
            // True on macOS as well under Mono. Callers that need Linux-only behaviour also check
            // IsMac.
            return Environment.OSVersion.Platform == PlatformID.Unix;
        }

        /// <summary>
        /// Acusa se o jogo foi executado no MacOSX (o Mono informa a plataforma como Unix,
        /// então o nome do sistema vem do uname).
        /// </summary>
        /// <returns>Se estiver sendo rodado no MacOSX, retorna true.</returns>
        private bool IsMac() {
            if (!IsUnix()) { return false; }

            IntPtr buf = Marshal.AllocHGlobal(8192);

            try {
                // The first field of the utsname struct is sysname, a NUL-terminated string at
                // offset 0. The 8192-byte buffer is larger than the struct.
                return uname(buf) == 0 && Marshal.PtrToStringAnsi(buf) == "Darwin";
            } catch (Exception) {
                // A missing libc or uname entry point counts as "not Mac" instead of failing.
                return false;
            } finally {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Copia o stream do zip para gerenciar o patch.
        /// </summary>
        /// <param name="source">Patch</param>
        /// <param name="destination">Patch compactado</param>
        private void CopyStream(Stream source, Stream destination) {
            // 16 KB chunks, copied until Read returns 0. The destination is neither flushed nor
            // closed here.
            Byte[] buffer = new Byte[0x4000];

            int n;

            while ((n = source.Read(buffer, 0, buffer.Length)) > 0) {
                destination.Write(buffer, 0, n);
            }
        }

        /// <summary>
        /// Faz o debug dos erros mostrados.
        /// </summary>
        /// <param name="e"></param>
        private void debug(Exception e) {
            // Tempo esgotado na requisição
            if (e is WebException && ((WebException)e).Status == WebExceptionStatus.Timeout && this.handler_onTimeout != null) {
                this.handler_onTimeout();
                return;
            }

            // Destino do lançamento do debug
            String debug_file = this.temp_directory() + debugFile;

            // Determina o diretório para posterior inserção do arquivo
            Directory.CreateDirectory(new FileInfo(debug_file).DirectoryName);

            // Uses local time, formatted by the current culture. Each entry is appended with a
            // blank line after it.
            String content = "[" + DateTime.Now + "] " + e.ToString() + "\n\n";

            File.AppendAllText(debug_file, content);

            if (this.handler_onError != null) {
                this.handler_onError(e);
            }
        }

        /// <summary>
        /// Cria uma nova instância do Launchie.
        /// </summary>
        /// <param name="url">URL base do repositório.</param>
        /// <param name="currentVersion">Versão do aplicativo que está sendo executado.</param>
        /// <param name="game_name">Nome do jogo que está sendo atualizado.</param>
        public Launchie(String url, String currentVersion, String game_name) :
            this(url, currentVersion, false, false, game_name) { }

        /// <summary>
        /// Cria uma nova instância do Launchie.
        /// </summary>
        /// <param name="url">URL base do repositório.</param>
        /// <param name="currentVersion">Versão do aplicativo que está sendo executado.</param>
        /// <param name="debug">Se desejar realizar o debug dos erros na aplicação, informe como true (escreve no arquivo crafty_error.txt na pasta TEMP).</param>
        /// <param name="game_name">Nome do jogo que está sendo atualizado.</param>
        public Launchie(String url, String currentVersion, Boolean debug, String game_name) :
            this(url, currentVersion, debug, false, game_name) { }

        /// <summary>
        /// Cria uma nova instância do Launchie, forçando executar como administrador quando necessário.
        /// </summary>
        /// <param name="url">URL base do repositório.</param>
        /// <param name="currentVersion">Versão do aplicativo que está sendo executado.</param>
        /// <param name="debug">Se desejar realizar o debug dos erros na aplicação, informe como true (escreve no arquivo crafty_error.txt na pasta TEMP).</param>
        /// <param name="forceAdmin">Se desejar que o Crafty execute o atualizador como administrador, informe como true.</param>
        /// <param name="game_name">Nome do jogo que está sendo atualizado.</param>
        public Launchie(String url, String currentVersion, Boolean debug, Boolean forceAdmin, String game_name) {
            this.forceAdmin = forceAdmin;

            // Must be set before clean_patch_cache, because temp_directory concatenates this
            // separator.
            this.directorySeparator = IsUnix() ? "/" : @"\";
            this.res                = -1;

            this.m_current_version  = currentVersion;
            this.game_name = game_name;
            // Computed before the cache is cleaned. On Linux this call also changes the current
            // directory, which the relative updater.jar delete depends on.
            this.ownLocation        = this.get_own_location();
            this.url                = url;
            this.headers            = new WebHeaderCollection();
            // Default probe target. setBackupConnectorTest replaces it and applies from the next
            // probe onward, unless the probe has already run.
            this.backup_connector_hostname = "http://google.com";

            // Limpa o cache de pacotes do Crafty
            this.clean_patch_cache();

            // Verifica se a versão do java é minimamente aceitável
            this.check_for_java_version();

            // The callback is static and assigned once. ServicePointManager is process-wide, so
            // every instance, and any other HTTP code in the process, uses this certificate check.
            if (Launchie.default_connector == null) {
                Launchie.default_connector = ValidateServerCertificate;
            }

            // Registra a função que valida os certificados dos servidores.
            ServicePointManager.ServerCertificateValidationCallback = Launchie.default_connector;
        }
        private bool forceAdmin = false;
        private string backup_connector_hostname;

        /// <summary>
        /// Resolve o IP de um host.
        /// </summary>
        /// <param name="host">Host a ser resolvido</param>
        /// <returns>null se nenhum DNS resolveu o host ou o IP (string) do host.</returns>
        private string resolve_ip(string host) {
            // GetHostEntry throws when the name cannot be resolved. The null return below covers
            // only an empty address list.
            IPHostEntry hostEntry = Dns.GetHostEntry(host);

            if ((hostEntry != null) && (hostEntry.AddressList != null) && (hostEntry.AddressList.Length > 0)) {
                // With a single address it is returned whatever its family. With several, the
                // first IPv4 address is returned, and null if there is none.
                if (hostEntry.AddressList.Length == 1) {
                    return hostEntry.AddressList[0].ToString();
                }

                foreach (IPAddress address in hostEntry.AddressList) {
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                        return address.ToString();
                    }
                }
            }

            return null;
        }

        // Cuida do teste pra ver se o cara está online ou não.
        private void backup_connector() {
            // Runs the connectivity probe once per instance. The state is set to 1 before the
            // request, so an exception other than NotSupportedException leaves it at 1 and every
            // later request goes through Request. A probe that reads successfully switches to
            // WebRequest (-1). A scheme WebRequest cannot handle raises NotSupportedException and
            // keeps Request (1).
            if (connector_state == 0) {
                connector_state = 1;
                try {
                    // The probe sends none of the custom headers and sets no timeout, so it uses
                    // WebRequest's default timeout.
                    WebRequest connector_request = WebRequest.Create(new Uri(backup_connector_hostname));

                    // The body is read to the end only to prove the host answered. The content is
                    // discarded.
                    using (StreamReader headers_reader = new StreamReader(connector_request.GetResponse().GetResponseStream())) {
                        while (!headers_reader.EndOfStream) {
                            headers_reader.ReadLine();
                        }

                        headers_reader.Close();
                    }

                    connector_state = -1;
                } catch (NotSupportedException) {
                    connector_state = 1;

                    // sabe o que acontece quando eu pergunto se um FTP tá online?
                    //
                    // Eu brinco kkkk
                }
            }
        }

        /// <summary>
        /// Descobre o nome do executável do software.
        /// </summary>
        /// <returns>O nome do executável que está sendo executado.</returns>
        private String get_own_location() {
            String location = "";
            if (IsUnix() && IsMac()) {
                Process p = Process.GetCurrentProcess();
                // Asks ps for the command path of this process. Its first output line is a column
                // header, which is skipped.
                ProcessStartInfo ps = new ProcessStartInfo("/bin/ps", "-o comm -p " + p.Id);
                ps.RedirectStandardOutput = true;
                ps.RedirectStandardError = true;
                ps.UseShellExecute = false;
                ps.CreateNoWindow = true;

                Process proc = new Process();
                proc.StartInfo = ps;
                proc.Start();

                // Não me pergunte por que cargas d'água esse CommLine tem
                // o valor "COMM"
                proc.StandardOutput.ReadLine();

                location = proc.StandardOutput.ReadLine();
                proc.WaitForExit();
            } else {
                // argv[0] is the path the program was started with.
                location = Environment.GetCommandLineArgs()[0];

                // Only on Linux does the current directory move to the executable's folder. The
                // relative updater.jar paths and the updater's working directory depend on this.
                if (IsUnix()) {
                    // Arruma o ownLocation para pegar apenas o executável,
                    // no Windows ou Mac não tem necessidade de mudar
                    // o diretório atual.
                    Environment.CurrentDirectory = new FileInfo(location).DirectoryName;
                    location = (new FileInfo(location)).Name;
                }
            }

            return location;
        }

        /// <summary>
        /// Verifica se há uma nova atualização disponível.
        /// </summary>
        /// <param name="callback">Delegate para executar em caso de tarefa assíncrona.</param>
        public void Check(CraftyDelegate callback) { Check(callback, false, false); }

        /// <summary>
        /// Verifica se há uma nova atualização disponível.
        /// </summary>
        /// <param name="callback">Delegate para executar em caso de tarefa assíncrona.</param>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public void Check(CraftyDelegate callback, Boolean async) { Check(callback, async, false); }

        /// <summary>
        /// Verifica se há uma nova atualização disponível.
        /// </summary>
        /// <param name="callback">Delegate para executar em caso de tarefa assíncrona.</param>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        /// <param name="background">Informa se a thread que está sendo criada será um plano de fundo ou não.</param>
        public void Check(CraftyDelegate callback, Boolean async, Boolean background) {
            if (async) {
                // When async, the callback runs on the new thread, not on the caller's thread.
                Thread thread = new Thread(new ParameterizedThreadStart(CheckAsync));

                thread.IsBackground = background;
                thread.Start(callback);
            } else { CheckAsync(callback); }
        }

        /// <summary>
        /// Verifica se há uma nova atualização disponível.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.<br />
        /// <br />
        /// Retorna 0 em caso de já atualizado; 1 em caso de atualização disponível e -1 em caso de erro na requisição.
        /// Para melhor interação, use no segundo parâmetro do método, um CraftyDelegate.
        /// </summary>
        public int Check() { return Check(false, false); }

        /// <summary>
        /// Verifica se há uma nova atualização disponível.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.<br />
        /// <br />
        /// Retorna 0 em caso de já atualizado; 1 em caso de atualização disponível e -1 em caso de erro na requisição.
        /// Para melhor interação, use no segundo parâmetro do método, um CraftyDelegate.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        /// <param name="background">Informa se a thread que está sendo criada será um plano de fundo ou não.</param>
        public int Check(Boolean async, Boolean background) {
            if (async) {
                Thread thread = new Thread(() => CheckAsync());
                thread.IsBackground = background;
                thread.Start();
                // The async path returns 0 at once, before any result exists. The real outcome
                // lands in res later.
                return 0;
            } else { CheckAsync(); return res; }
        }

        private void CheckAsync() {
            // Check() fetches only when there has been no successful check yet (res == -1).
            // Otherwise it returns the cached result.
            if (res == -1) { CheckAsyncForce(); }
        }

        private void CheckAsync(object callback) {
            // The callback variant caches through checkResult instead. It fetches again only after
            // an unknown or error result, and otherwise replays the cached result to the callback.
            if (checkResult.Code == CraftyResult.UNKNOWN || checkResult.Code == CraftyResult.ERROR) { CheckAsyncForce(callback); } else if (callback != null) { ((CraftyDelegate)callback)(this.checkResult); }
        }

        /// <summary>
        /// Verifica qual é a next-version disponível independente se ele tem uma versão instalada atualmente.<br />
        /// <b>Atenção:</b> Tarefa assíncrona. Executa o delegate ao fim da tarefa com o argumento CraftyResult.<br />
        /// O CraftyDelegate é opcional, informe null caso não deseje receber notificação.<br />
        /// <br />
        /// Retorna o valor 1 se uma nova versão está disponível, 0 se a versão atual instalada está atualizada ou -1 em caso de problema na requisição.
        /// </summary>
        public void ForceCheck(CraftyDelegate callback) { ForceCheck(callback, false, false); }

        /// <summary>
        /// Verifica qual é a next-version disponível independente se ele tem uma versão instalada atualmente.<br />
        /// <b>Atenção:</b> Tarefa assíncrona. Executa o delegate ao fim da tarefa com o argumento CraftyResult.<br />
        /// O CraftyDelegate é opcional, informe null caso não deseje receber notificação.<br />
        /// <br />
        /// Retorna o valor 1 se uma nova versão está disponível, 0 se a versão atual instalada está atualizada ou -1 em caso de problema na requisição.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public void ForceCheck(CraftyDelegate callback, Boolean async, Boolean background) {
            if (async) {
                Thread thread = new Thread(new ParameterizedThreadStart(this.CheckAsyncForce));
                thread.IsBackground = background;
                thread.Start(callback);
            } else { this.CheckAsyncForce(callback); }
        }

        /// <summary>
        /// Verifica qual é a next-version disponível independente se ele tem uma versão instalada atualmente.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.<br />
        /// <br />
        /// Retorna 1 em caso de atualização disponível; 0 se uma nova versão NÃO está disponível e -1 em caso de erro na requisição.<br />
        /// Para melhor interação, use no segundo parâmetro do método, um CraftyDelegate.
        /// </summary>
        public int ForceCheck() { return this.ForceCheck(false, false); }

        /// <summary>
        /// Verifica qual é a next-version disponível independente se ele tem uma versão instalada atualmente.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.<br />
        /// <br />
        /// Retorna 1 em caso de atualização disponível; 0 se uma nova versão NÃO está disponível e -1 em caso de erro na requisição.<br />
        /// Para melhor interação, use no segundo parâmetro do método, um CraftyDelegate.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public int ForceCheck(bool async, bool background) {
            if (async) {
                Thread thread = new Thread(() => this.CheckAsyncForce());
                thread.IsBackground = background;
                thread.Start();
                // Returns 0 immediately when async, which cannot be told apart from "no update".
                return 0;
            }

            this.CheckAsyncForce();

            return this.res;
        }

        private void CheckAsyncForce() {
            // res is 0 while the check runs, so a concurrent Check() treats it as already done and
            // returns 0.
            this.res = 0;

            try {
                try {
                    string data;

                    this.backup_connector();

                    if (this.connector_state == 1) {
                        Request connector = new Request(this.url + "/versions.txt");

                        String[] connector_headers = this.headers.AllKeys;

                        foreach (String header in connector_headers) {
                            connector.SetRequestHeader(header, this.headers[header]);
                        }

                        connector.Timeout = this.m_timeout;
                        connector.FetchResponse();

                        using (StreamReader reader = new StreamReader(connector.GetResponseStream())) {
                            data = reader.ReadToEnd();
                            reader.Close();
                        }

                        connector.Dispose();
                    } else {
                        var create = WebRequest.Create(new Uri(this.url + "/versions.txt"));

                        create.Headers = headers;
                        create.Timeout = this.m_timeout;

                        using (StreamReader reader = new StreamReader(create.GetResponse().GetResponseStream())) {
                            data = reader.ReadToEnd();
                            reader.Close();
                        }
                    }

                    // Splits on both '\n' and '\r', so CRLF produces empty strings that the Length
                    // check skips. For example, "1.0 1.1\r\n1.1 1.2" gives three pieces, and
                    // current "1.0" yields available "1.1".
                    string[] linhas = data.Split(new char[] { '\n', '\r' });

                    foreach (string l in linhas) {
                        string[] elementos;

                        // A line needs exactly two fields separated by a single space or tab. A
                        // trailing space makes three fields and the line is ignored. If several
                        // lines match, the last one wins.
                        if (l.Length > 0 && (elementos = l.Split(new char[] { ' ', '\t' })).Length == 2 && elementos[0] == m_current_version) {
                            this.available = elementos[1];
                            this.res = 1;
                            this.is_config_based_update = false;
                        }
                    }
                } catch (WebException e) {
                    // Only a 404 on versions.txt falls back to config.json. Any other web error is
                    // rethrown and ends as an error result.
                    HttpWebResponse response = (HttpWebResponse)e.Response;

                    if (response != null && response.StatusCode == HttpStatusCode.NotFound) {
                        String config = "";

                        backup_connector();

                        if (this.connector_state == 1) {
                            Request connector = new Request(this.url + "/config.json");
                            String[] connector_headers = this.headers.AllKeys;

                            foreach (String header in connector_headers) {
                                connector.SetRequestHeader(header, this.headers[header]);
                            }

                            connector.Timeout = this.m_timeout;
                            connector.FetchResponse();

                            using (StreamReader reader = new StreamReader(connector.GetResponseStream())) {
                                config = reader.ReadToEnd();
                                reader.Close();
                            }

                            connector.Dispose();
                        } else {
                            var create = WebRequest.Create(new Uri(this.url + "/config.json"));

                            create.Headers = headers;
                            create.Timeout = this.m_timeout;

                            using (StreamReader reader = new StreamReader(create.GetResponse().GetResponseStream())) {
                                config = reader.ReadToEnd();
                                reader.Close();
                            }
                        }

                        // The repository url is passed along for ConfigReader to use when building
                        // package locations.
                        ConfigReader config_reader = new ConfigReader(config, url);
                        string[] availableVersion = config_reader.from(m_current_version);

                        if (availableVersion != null) {
                            this.res = 1;
                            this.available = availableVersion[2];

                            // When the second element is null, the first element is used as the
                            // full package URL instead of the versioned patch.zip path. Otherwise
                            // is_config_based_update keeps its previous value.
                            if (availableVersion[1] == null) {
                                this.is_config_based_update = true;
                                this.config_url = availableVersion[0];
                            }
                        }
                    } else { throw; }
                }

                // OnDone is one-shot. It is copied and cleared before the call, so one
                // registration fires for whichever of check, release notes, download, extract or
                // finish completes first. The handler may also register a new OnDone from inside
                // itself.
                if (this.handler_onDone != null) {
                    OnDone checkCompleteRef = this.handler_onDone;
                    this.handler_onDone = null;

                    checkCompleteRef();
                }
            } catch (ThreadAbortException) {
            } catch (Exception e) {
                this.debug(e);
                this.res = -1;
            }
        }

        private void CheckAsyncForce(object callback) {
            CraftyDelegate cb = (CraftyDelegate)callback;
            // A fresh result object for each forced check. Callers holding the previous instance
            // keep the old code.
            this.checkResult = new CraftyResult();

            try {
                try {
                    string data;

                    this.backup_connector();

                    if (this.connector_state == 1) {
                        Request connector = new Request(this.url + "/versions.txt");

                        String[] connector_headers = this.headers.AllKeys;

                        foreach (String header in connector_headers) {
                            connector.SetRequestHeader(header, this.headers[header]);
                        }

                        connector.Timeout = this.m_timeout;
                        connector.FetchResponse();

                        using (StreamReader reader = new StreamReader(connector.GetResponseStream())) {
                            data = reader.ReadToEnd();
                            reader.Close();
                        }

                        connector.Dispose();
                    } else {
                        var create = WebRequest.Create(new Uri(this.url + "/versions.txt"));

                        create.Headers = headers;
                        create.Timeout = this.m_timeout;

                        using (StreamReader reader = new StreamReader(create.GetResponse().GetResponseStream())) {
                            data = reader.ReadToEnd();
                            reader.Close();
                        }
                    }

                    // Set only after versions.txt was read. A failure before this point goes
                    // straight to the ERROR code below.
                    checkResult.Code = CraftyResult.CHECK_NO_PATCH;

                    string[] linhas = data.Split(new char[] { '\n', '\r' });

                    foreach (string l in linhas) {
                        string[] elementos;

                        if (l.Length > 0 && (elementos = l.Split(new char[] { ' ', '\t' })).Length == 2 && elementos[0] == m_current_version) {
                            this.available = elementos[1];
                            this.checkResult.Code = CraftyResult.CHECK_PATCH_EXISTS;
                            this.is_config_based_update = false;
                        }
                    }
                } catch (WebException e) {
                    HttpWebResponse response = (HttpWebResponse)e.Response;

                    if (response != null && response.StatusCode == HttpStatusCode.NotFound) {
                        String config = "";

                        backup_connector();

                        if (this.connector_state == 1) {
                            Request connector = new Request(this.url + "/config.json");
                            String[] connector_headers = this.headers.AllKeys;

                            foreach (String header in connector_headers) {
                                connector.SetRequestHeader(header, this.headers[header]);
                            }

                            connector.Timeout = this.m_timeout;
                            connector.FetchResponse();

                            using (StreamReader reader = new StreamReader(connector.GetResponseStream())) {
                                config = reader.ReadToEnd();
                                reader.Close();
                            }

                            connector.Dispose();
                        } else {
                            var create = WebRequest.Create(new Uri(this.url + "/config.json"));

                            create.Headers = headers;
                            create.Timeout = this.m_timeout;

                            using (StreamReader reader = new StreamReader(create.GetResponse().GetResponseStream())) {
                                config = reader.ReadToEnd();
                                reader.Close();
                            }
                        }

                        ConfigReader config_reader = new ConfigReader(config, url);
                        string[] availableVersion = config_reader.from(m_current_version);

                        if (availableVersion != null) {
                            checkResult.Code = CraftyResult.CHECK_PATCH_EXISTS;
                            this.available = availableVersion[2];

                            if (availableVersion[1] == null) {
                                this.is_config_based_update = true;
                                this.config_url = availableVersion[0];
                            }
                        } else { checkResult.Code = CraftyResult.CHECK_NO_PATCH; }
                    } else { throw; }
                }

                if (cb != null) { cb(this.checkResult); }
            } catch (ThreadAbortException) {
            } catch (Exception e) {
                this.debug(e);
                this.checkResult.Code = CraftyResult.ERROR;
                this.checkResult.Exception = e;

                // If cb itself throws at the success call above, it lands in this catch. cb is
                // then called a second time, with ERROR.
                if (cb != null) { cb(this.checkResult); }
            }
        }

        /// <summary>
        /// Faz o download das notas de lançamento da versão disponível.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.
        /// </summary>
        /// <returns>Conteúdo do arquivo txt (texto puro)</returns>
        public string DownloadReleaseNotes() {
            this.DownloadReleaseNotes(false, false);
            return this.releaseNotes;
        }

        /// <summary>
        /// Faz o download das notas de lançamento da versão disponível.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public string DownloadReleaseNotes(bool async, bool background) {
            if (async) {
                Thread thread = new Thread(() => this.DownloadReleaseNotesAsync());

                thread.IsBackground = background;
                thread.Start();

                // Async returns an empty string. The notes arrive in releaseNotes, which
                // getReleaseNotes returns.
                return "";
            }

            this.DownloadReleaseNotesAsync();

            return this.releaseNotes;
        }

        private void DownloadReleaseNotesAsync() {
            try {
                this.backup_connector();

                if (this.connector_state == 1) {
                    // Builds "<url>/<current>_<available>/release_notes.txt", for example
                    // "<url>/1.0_1.1/release_notes.txt". It relies on a prior check having set
                    // available.
                    Request connector = new Request(this.url + "/" + this.m_current_version + "_" + this.available + "/release_notes.txt");

                    String[] connector_headers = this.headers.AllKeys;

                    foreach (String header in connector_headers) {
                        connector.SetRequestHeader(header, this.headers[header]);
                    }

                    connector.Timeout = this.m_timeout;
                    connector.FetchResponse();

                    using (StreamReader reader = new StreamReader(connector.GetResponseStream())) {
                        this.releaseNotes = reader.ReadToEnd();
                        reader.Close();
                    }

                    connector.Dispose();
                } else {
                    var create = WebRequest.Create(new Uri(this.url + "/" + this.m_current_version + "_" + this.available + "/release_notes.txt"));

                    create.Headers = headers;
                    create.Timeout = this.m_timeout;

                    using (StreamReader reader = new StreamReader(create.GetResponse().GetResponseStream())) {
                        this.releaseNotes = reader.ReadToEnd();
                        reader.Close();
                    }
                }

                if (this.handler_onDone != null) {
                    OnDone downloadCompleteRef = this.handler_onDone;
                    this.handler_onDone = null;

                    downloadCompleteRef();
                }
            } catch (ThreadAbortException) {
            } catch (Exception e) { this.debug(e); }
        }

        /// <summary>
        /// Faz o download do software.
        /// </summary>
        /// <param name="callback">Delegate para executar em caso de tarefa assíncrona.</param>
        public void Download(CraftyDelegate callback) { this.Download(callback, null, false, false); }

        /// <summary>
        /// Faz o download do software.
        /// </summary>
        /// <param name="callback">Delegate para executar em caso de tarefa assíncrona.</param>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public void Download(CraftyDelegate callback, Boolean async) { this.Download(callback, null, async, false); }

        /// <summary>
        /// Faz o download do software.
        /// </summary>
        /// <param name="callback">Delegate para executar em caso de tarefa assíncrona.</param>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        /// <param name="background">Informa se a thread que está sendo criada será um plano de fundo ou não.</param>
        public void Download(CraftyDelegate callback, Boolean async, Boolean background) { this.Download(callback, null, async, background); }

        /// <summary>
        /// Faz o download do software.<br />
        /// <b>Atenção:</b> Tarefa assíncrona. Digite null caso você não deseje que a função de callback seja chamada constantemente para saber o andamento do download.
        /// </summary>
        /// <param name="callback">Delegate para executar em caso de tarefa assíncrona.</param>
        /// <param name="progressCallback">Delegate para executar durante o download do patch.</param>
        public void Download(CraftyDelegate callback, CraftyDelegate progressCallback) { Download(callback, progressCallback, false, false); }

        /// <summary>
        /// Faz o download do software.
        /// </summary>
        /// <param name="callback">Delegate para executar em caso de tarefa assíncrona.</param>
        /// <param name="progressCallback">Delegate para executar durante o download do patch.</param>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public void Download(CraftyDelegate callback, CraftyDelegate progressCallback, Boolean async) { Download(callback, progressCallback, async, false); }

        /// <summary>
        /// Faz o download do software.
        /// </summary>
        /// <param name="callback">Delegate para executar em caso de tarefa assíncrona.</param>
        /// <param name="progressCallback">Delegate para executar durante o download do patch.</param>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        /// <param name="background">Informa se a thread que está sendo criada será um plano de fundo ou não.</param>
        public void Download(CraftyDelegate callback, CraftyDelegate progressCallback, Boolean async, Boolean background) {
            // The order [callback, progressCallback] must match the unpacking in
            // DownloadAsync(object).
            object[] args = new object[] { callback, progressCallback };

            if (async == false) {
                this.DownloadAsync(args);
            } else {
                Thread thread = new Thread(new ParameterizedThreadStart(this.DownloadAsync));
                thread.IsBackground = background;
                thread.Start(args);
            }
        }

        /// <summary>
        /// Faz o download do software.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.
        /// </summary>
        public void Download() { Download(false, false); }

        /// <summary>
        /// Faz o download do software.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public void Download(bool async, bool background) {
            if (async) {
                Thread thread = new Thread(new ThreadStart(this.DownloadAsync));
                thread.IsBackground = background;
                thread.Start();
            } else {
                this.DownloadAsync();
            }
        }

        private void DownloadAsync() {
            try {
                // The size is fetched first, because progress can only be computed against a known
                // size.
                if (size == -1) { DownloadSize(); }

                String packageLocation = "";

                // Remote repo
                if (this.is_config_based_update) {
                    packageLocation = config_url;
                } else {
                    // Same versioned layout as the release notes, for example
                    // "<url>/1.0_1.1/patch.zip".
                    packageLocation = url + "/" + m_current_version + "_" + available + "/patch.zip";
                }

                Stream connector = null;

                this.backup_connector();

                if (connector_state == 1) {
                    Request request = new Request(packageLocation);

                    String[] connector_headers = this.headers.AllKeys;

                    foreach (String header in connector_headers) {
                        request.SetRequestHeader(header, this.headers[header]);
                    }

                    request.Timeout = m_timeout;
                    request.FetchResponse();
                    connector = request.GetResponseStream();
                } else {
                    var create = WebRequest.Create(new Uri(packageLocation));

                    create.Headers = headers;
                    create.Timeout = m_timeout;
                    connector = create.GetResponse().GetResponseStream();
                }

                Int64 bytes = 0;

                DirectoryInfo tempdir = new DirectoryInfo(this.temp_directory() + tempDirectory);

                tempdir.Create();
                tempdir.Attributes |= FileAttributes.Hidden;

                // DirectoryInfo caches its state, so Refresh is polled until the new folder shows
                // up before files are written into it.
                while (!tempdir.Exists) {
                    tempdir.Refresh();
                }

                // Each download gets a fresh numbered folder under __patch: 0, 1, 2 and so on. If
                // "0" and "1" exist, "2" is used. This keeps an older, not yet extracted patch
                // from being overwritten.
                int counter = 0;
                DirectoryInfo pastadowndiferente;
                do {
                    pastadowndiferente = new DirectoryInfo(tempdir.FullName + directorySeparator + counter);

                    counter++;
                } while (pastadowndiferente.Exists);
                pastadowndiferente.Create();
                while (!pastadowndiferente.Exists) {
                    pastadowndiferente.Refresh();
                }
                String destDir = pastadowndiferente.FullName;

                // Lugar temporário a ser extraído o pacote de atualização
                using (Stream local = File.Open(destDir + directorySeparator + "patch.zip", FileMode.Create, FileAccess.Write, FileShare.None)) {
                    int blockSize = 0;

                    Byte[] downloadBuffer = new Byte[0x4000];

                    // Reads 16 KB blocks until the response ends. The file and the response are
                    // closed only on success.
                    while ((blockSize = connector.Read(downloadBuffer, 0, downloadBuffer.Length)) > 0) {
                        // Faz o download e salva no HD ao mesmo tempo.
                        local.Write(downloadBuffer, 0, blockSize);

                        // Calcula o progresso com o que está em memória + o que foi baixado.
                        if (size > 0) {
                            // Bytes are only counted when the size is known. Without a size, no
                            // progress is reported until the end, and none at the end either.
                            bytes += blockSize;
                            // Percentage of bytes received against the size in KB. For example,
                            // with size 2048 KB, 1,048,576 bytes gives 104,857,600 / 2,097,152 =
                            // 50.
                            m_progress = Convert.ToDouble(bytes * 100);
                            m_progress = m_progress / (size * 1024);
                            if (handler_onProgress != null) {
                                handler_onProgress(m_progress);
                            }
                        }
                    }

                    local.Close();
                }
                // The response stream is closed only after the whole file is written.
                connector.Close();

                if (size > 0) {
                    m_progress = 100;
                    if (handler_onProgress != null) {
                        handler_onProgress(m_progress);
                    }
                }

                this.downloaded = true;
                // Progress resets to 0 after the final 100, so getProgress reads 0 once the
                // download is done.
                m_progress = 0;

                if (this.handler_onDone != null) {
                    OnDone downloadedRef = this.handler_onDone;
                    this.handler_onDone = null;

                    downloadedRef();
                }
            } catch (ThreadAbortException) {
            } catch (Exception e) { this.debug(e); }
        }

        private void DownloadAsync(object args) {
            CraftyDelegate onDone = (CraftyDelegate)((object[])args)[0];
            CraftyDelegate onProgress = (CraftyDelegate)((object[])args)[1];

            try {
                if (size == -1) { DownloadSize(); }

                string packageLocation = "";

                // Remote repo
                if (this.is_config_based_update) {
                    packageLocation = config_url;
                } else {
                    packageLocation = url + "/" + m_current_version + "_" + available + "/patch.zip";
                }

                Stream connector = null;

                this.backup_connector();

                if (connector_state == 1) {
                    Request request = new Request(packageLocation);

                    String[] connector_headers = this.headers.AllKeys;

                    foreach (String header in connector_headers) {
                        request.SetRequestHeader(header, this.headers[header]);
                    }

                    request.Timeout = m_timeout;
                    request.FetchResponse();
                    connector = request.GetResponseStream();
                } else {
                    var create = WebRequest.Create(new Uri(packageLocation));

                    create.Headers = headers;
                    create.Timeout = m_timeout;
                    connector = create.GetResponse().GetResponseStream();
                }

                Int64 bytes = 0;

                DirectoryInfo tempdir = new DirectoryInfo(this.temp_directory() + tempDirectory);

                // This variant creates and hides __patch only when it is missing. The other
                // variant calls Create and sets Hidden on every download.
                if (!tempdir.Exists) {
                    tempdir.Create();
                    tempdir.Attributes |= FileAttributes.Hidden;

                    while (!tempdir.Exists) {
                        tempdir.Refresh();
                    }
                }

                int counter = 0;
                DirectoryInfo pastadowndiferente;
                do {
                    pastadowndiferente = new DirectoryInfo(tempdir.FullName + directorySeparator + counter);

                    counter++;
                } while (pastadowndiferente.Exists);
                pastadowndiferente.Create();
                while (!pastadowndiferente.Exists) {
                    pastadowndiferente.Refresh();
                }
                String destDir = pastadowndiferente.FullName;

                using (Stream local = File.Open(destDir + directorySeparator + "patch.zip", FileMode.Create, FileAccess.Write, FileShare.None)) {
                    int blockSize = 0;

                    Byte[] downloadBuffer = new Byte[0x4000];

                    while ((blockSize = connector.Read(downloadBuffer, 0, downloadBuffer.Length)) > 0) {
                        // Faz o download e salva no HD ao mesmo tempo.
                        local.Write(downloadBuffer, 0, blockSize);

                        // Calcula o progresso com o que está em memória + o que foi baixado.
                        if (size > 0) {
                            bytes += blockSize;
                            m_progress = Convert.ToDouble(bytes * 100);
                            m_progress = m_progress / (size * 1024);

                            if (onProgress != null) {
                                // The callback receives OK, not the percentage. The value is in
                                // m_progress, which getProgress returns.
                                onProgress(new CraftyResult(CraftyResult.OK));
                            }
                        }
                    }

                    local.Close();
                }
                connector.Close();

                if (size > 0) {
                    m_progress = 100;
                    if (onProgress != null) {
                        onProgress(new CraftyResult(CraftyResult.OK));
                    }
                }

                this.downloaded = true;
                m_progress = 0;

                if (onDone != null) {
                    onDone(new CraftyResult(CraftyResult.OK));
                }
            } catch (ThreadAbortException) {
            } catch (Exception e) {
                this.debug(e);

                if (onDone != null) {
                    // As with the check, an exception thrown by onDone after success brings it
                    // back here with ERROR.
                    onDone(new CraftyResult(CraftyResult.ERROR));
                }
            }
        }

        /// <summary>
        /// Faz o download do software e verifica o tamanho do pacote.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.<br />
        /// <br />
        /// Retorna o tamanho do download do pacote de atualização.
        /// </summary>
        public double DownloadSize() {
            this.DownloadSize(false, false);

            return this.size;
        }

        /// <summary>
        /// Faz o download do software e verifica o tamanho do pacote.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public double DownloadSize(bool async, bool background) {
            if (async) {
                Thread thread = new Thread(this.DownloadSizeAsync);

                thread.IsBackground = background;
                thread.Start();

                // Async returns 0 right away. The size is filled in later on the worker thread.
                return 0;
            }

            this.DownloadSizeAsync();

            return this.size; // KB
        }

        private void DownloadSizeAsync() {
            try {
                // A config-based update downloads from config_url. Otherwise the versioned path is
                // used, so a prior check is needed to set available.
                String packageLocation = this.is_config_based_update ? config_url : url + "/" + m_current_version + "_" + available + "/patch.zip";

                this.backup_connector();

                if (connector_state == 1) {
                    Request connector = new Request(packageLocation, "HEAD");

                    String[] connector_headers = this.headers.AllKeys;

                    foreach (String header in connector_headers) {
                        connector.SetRequestHeader(header, this.headers[header]);
                    }

                    connector.Timeout = m_timeout;
                    connector.FetchResponse();
                    // Converts the byte length to KB. For example, 3,145,728 bytes becomes 3072.
                    this.size = Convert.ToInt64(connector.GetResponseHeader("Content-Length")) / 1024d;
                    connector.Dispose();
                } else {
                    var create = WebRequest.Create(new Uri(packageLocation));

                    create.Method = "HEAD";
                    create.Headers = headers;
                    create.Timeout = m_timeout;

                    using (WebResponse response = create.GetResponse()) {
                        // ContentLength is -1 when the server sends no length, which makes size
                        // about -0.001 rather than -1. getSize then does not query again, and the
                        // size > 0 checks skip progress reporting.
                        this.size = response.ContentLength / 1024d;
                    }
                }
            } catch (ThreadAbortException) {
            } catch (Exception e) { this.debug(e); }
        }

        /// <summary>
        /// Instala a versão mais recente disponível.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.
        /// </summary>
        public void Extract(CraftyDelegate callback) { Extract(callback, null, false, false); }

        /// <summary>
        /// Instala a versão mais recente disponível.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public void Extract(CraftyDelegate callback, Boolean async) { Extract(callback, null, async, false); }

        /// <summary>
        /// Instala a versão mais recente disponível.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        /// <param name="background">Informa se a thread que está sendo criada será um plano de fundo ou não.</param>
        public void Extract(CraftyDelegate callback, Boolean async, Boolean background) { Extract(callback, null, async, background); }

        /// <summary>
        /// Instala a versão mais recente disponível.<br />
        /// <b>Atenção:</b> Tarefa assíncrona. Executa o delegate ao fim da tarefa.<br />
        /// O CraftyDelegate (primeiro argumento) é opcional, informe null caso não deseje receber notificação.<br />
        /// Digite null caso você não deseje que a função de callback seja chamada constantemente para saber o andamento da instalação.
        /// </summary>
        public void Extract(CraftyDelegate callback, CraftyDelegate progressCallback) { Extract(callback, progressCallback, false, false); }

        /// <summary>
        /// Instala a versão mais recente disponível.<br />
        /// O CraftyDelegate (primeiro argumento) é opcional, informe null caso não deseje receber notificação.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public void Extract(CraftyDelegate callback, CraftyDelegate progressCallback, Boolean async) { Extract(callback, progressCallback, async, false); }

        /// <summary>
        /// Instala a versão mais recente disponível.<br />
        /// O CraftyDelegate (primeiro argumento) é opcional, informe null caso não deseje receber notificação.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        /// <param name="background">Informa se a thread que está sendo criada será um plano de fundo ou não.</param>
        public void Extract(CraftyDelegate callback, CraftyDelegate progressCallback, Boolean async, Boolean background) {
            // Same packing order as Download, unpacked in ExtractAsync(object).
            object[] args = new object[] { callback, progressCallback };

            if (async == false) {
                this.ExtractAsync(args);
                return;
            }

            Thread thread = new Thread(new ParameterizedThreadStart(this.ExtractAsync));
            thread.IsBackground = background;
            thread.Start(args);
        }

        /// <summary>
        /// Instala a versão mais recente disponível.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.
        /// </summary>
        public void Extract() { Extract(false, false); }

        /// <summary>
        /// Instala a versão mais recente disponível.<br />
        /// <b>Atenção:</b> Tarefa sincronizada. Em caso de lentidão da rede, seu jogo fica congelado durante a tarefa.
        /// </summary>
        /// <param name="async">Se informado como true, executa a tarefa em uma thread separada.</param>
        public void Extract(bool async, bool background) {
            if (async) {
                Thread thread = new Thread(new ThreadStart(this.ExtractAsync));

                thread.IsBackground = background;
                thread.Start();
                return;
            }

            this.ExtractAsync();
        }

        private void ExtractAsync() {
            // Extraction needs a completed download and runs at most once. extracted is set before
            // the work starts, so a failed extraction is not retried until setCurrentVersion
            // clears the flag.
            if (!this.downloaded || extracted) { return; }

            extracted = true;

            try {
                this.ExtractPatch(this.handler_onProgress);

                if (this.handler_onDone != null) {
                    OnDone copyFinished = this.handler_onDone;
                    this.handler_onDone = null;

                    copyFinished();
                }
            } catch (ThreadAbortException) {
            } catch (Exception e) { this.debug(e); }
        }

        private void ExtractAsync(object args) {
            CraftyDelegate onDone = (CraftyDelegate)((object[])args)[0];
            CraftyDelegate onProgress = (CraftyDelegate)((object[])args)[1];

            if (!this.downloaded || extracted) { return; }

            extracted = true;

            try {
                // The caller's progress delegate gets only an OK result. The percentage is read
                // through getProgress.
                this.ExtractPatch(onProgress == null ? null : new OnProgress(progress => onProgress(new CraftyResult(CraftyResult.OK))));

                if (onDone != null) {
                    onDone(new CraftyResult(CraftyResult.OK));
                }
            } catch (ThreadAbortException) {
            } catch (Exception e) {
                this.debug(e);

                if (onDone != null) {
                    // An exception thrown by onDone after a successful extraction leads to a
                    // second call with ERROR.
                    onDone(new CraftyResult(CraftyResult.ERROR));
                }
            }
        }

        /// <summary>
        /// Descompacta o patch.zip baixado na sua pasta e apaga o zip.
        /// </summary>
        /// <param name="onProgress">Recebe o progresso da descompactação (opcional).</param>
        private void ExtractPatch(OnProgress onProgress) {
            int total = 0;
            int progress = 0;

            DirectoryInfo tempdirectory = new DirectoryInfo(this.temp_directory() + tempDirectory);

            DirectoryInfo downloaddir = null;
            // Picks the first numbered download folder whose only file, at any depth, is
            // patch.zip. That is a folder that was downloaded and not yet extracted, since
            // extraction adds files and then deletes the zip. If no folder matches, downloaddir
            // stays null and the open below throws, which the callers send to debug.
            foreach (DirectoryInfo dir in tempdirectory.GetDirectories()) {
                if (new FileInfo(dir.FullName + directorySeparator + "patch.zip").Exists && dir.GetFiles("*", SearchOption.AllDirectories).LongLength == 1) {
                    downloaddir = dir;
                    break;
                }
            }

            // This patch.zip is deleted after extraction, which is what excludes the folder from
            // later searches.
            using (Stream zip = File.OpenRead(downloaddir.FullName + directorySeparator + "patch.zip")) {
                using (ZipReader reader = ZipReader.Open(zip)) {
                    while (reader.MoveToNextEntry()) {
                        if (!reader.Entry.IsDirectory) {
                            total += 1;
                        }
                    }
                }
                // ZipReader only reads forward, so the entries are walked twice on the same file
                // stream. The first pass counts files and the second extracts them. This rewind
                // needs a seekable stream, which the FileStream from OpenRead is.
                zip.Position = 0;
                using (ZipReader reader = ZipReader.Open(zip)) {
                    while (reader.MoveToNextEntry()) {
                        String relativePath = reader.Entry.Key;
                        // Rewrites the other platform's separator to the native one before
                        // resolving, so "data\maps\a.bin" becomes "data/maps/a.bin" on Unix and
                        // "data/maps/a.bin" becomes "data\maps\a.bin" on Windows. GetFullPath then
                        // collapses any ".." so the prefix check below sees the real target. Both
                        // sides of that check get a trailing separator, so a sibling such as
                        // "__patch/01" cannot pass as a child of "__patch/0", while an entry that
                        // resolves to the folder itself still passes.
                        String destPath = Path.GetFullPath(downloaddir.FullName + directorySeparator + relativePath.Replace(directorySeparator == "/" ? "\\" : "/", directorySeparator != "/" ? "\\" : "/"));

                        // Nenhuma entrada (com "..", por exemplo) pode escrever fora da pasta do patch.
                        if (!(destPath + directorySeparator).StartsWith(downloaddir.FullName + directorySeparator, StringComparison.Ordinal)) {
                            throw new IOException("Entrada fora da pasta do patch: " + relativePath);
                        }

                        if (!reader.Entry.IsDirectory) {
                            FileInfo destFile = new FileInfo(destPath);

                            // The parent folder is created for each file, since archives may list
                            // files without separate directory entries.
                            Directory.CreateDirectory(destFile.Directory.FullName);

                            reader.WriteEntryToFile(destFile.FullName);

                            progress += 1;

                            // Percentage by file count, not bytes. Only non-directory entries are
                            // counted, so the last file gives exactly 100. For example, file 3 of
                            // 12 gives 25.
                            m_progress = (progress * 100d) / total;

                            if (onProgress != null) {
                                onProgress(m_progress);
                            }
                        } else {
                            Directory.CreateDirectory(destPath);
                        }
                    }
                }
            }

            (new FileInfo(downloaddir.FullName + directorySeparator + "patch.zip")).Delete();

            // A final 100 is always reported, even for an archive with no files. After that the
            // progress is reset to 0.
            m_progress = 100;

            if (onProgress != null) {
                onProgress(m_progress);
            }

            m_progress = 0;
        }

        /// <summary>
        /// Instala a atualização com a nova versão.
        /// </summary>
        public void Finish() { Finish(false, false); }

        /// <summary>
        /// Instala a atualização com a nova versão.
        /// </summary>
        public void Finish(bool async, bool background) {
            if (async) {
                Thread thread = new Thread(this.FinishAsync);

                thread.IsBackground = background;
                thread.Start();
                return;
            }

            this.FinishAsync();
        }

        private void FinishAsync() {
            try {
                // Common updater arguments: tag, executable name, pid, a fixed 1, and 1/0 for
                // forceAdmin.
                object[] args = new object[] {
                    "CraftY",
                    ownLocation,
                    Process.GetCurrentProcess().Id,
                    1,
                    this.forceAdmin ? 1 : 0,
                };

                // macOS also reports as Unix, so the Mac branch has to be tested inside the Unix
                // one.
                if (IsUnix()) {
                    if (IsMac()) {
                        // reference to his own library
                        args = new object[] {
                            "CraftY",
                            null,
                            Process.GetCurrentProcess().Id,
                            "\"" + Environment.CurrentDirectory + "\"",
                            "\"" + game_name + "\"",
                        };
                        // Keeps the path up to and including ".app" and passes only the bundle
                        // name. For example, "/Applications/Game.app/Contents/MacOS/Game" becomes
                        // "Game.app". Without ".app", IndexOf gives -1 and only the first three
                        // characters are kept.
                        args[1] = Path.GetFileName(ownLocation.Substring(0, ownLocation.IndexOf(".app") + 4));

                        // updater application library
                        Stream updater_stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater_mac");

                        ZipReader reader = ZipReader.Open(updater_stream);
                        reader.WriteAllToDirectory(temp_directory(), new ExtractionOptions() { ExtractFullPath = true });
                        reader.Dispose();

                        // close updater library
                        updater_stream.Close();

                        // give execute permission
                        String execLocation = temp_directory() + "updater.app/Contents/MacOS/updater";
                        File.SetAttributes(execLocation, (FileAttributes)((int)File.GetAttributes(execLocation) | unchecked((int)0x80000000)));

                        // execute the updater
                        ProcessStartInfo start = new ProcessStartInfo();
                        // The Mac updater gets five arguments: tag, bundle name, pid, quoted
                        // working directory and quoted game name.
                        start.Arguments = String.Format("{0} {1} {2} {3} {4}", args);
                        start.WorkingDirectory = Environment.CurrentDirectory;
                        start.FileName = temp_directory() + "updater.app/Contents/MacOS/updater";
                        Process.Start(start);
                    } else {
                        // This format uses only the first four arguments, so the forceAdmin flag
                        // is not passed. The game name is appended quoted.
                        string targument = String.Format("-jar updater.jar {0} {1} {2} {3}", args) + " \"" + game_name + "\"";
                        // Written into the current directory, which get_own_location moved to the
                        // executable's folder on Linux. clean_patch_cache removes it on the next
                        // construction.
                        FileStream fs = File.Create("updater.jar");

                        FileInfo fileInfo = new FileInfo("updater.jar");
                        fileInfo.Attributes = fileInfo.Attributes | FileAttributes.Hidden;

                        Stream updater_stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater");

                        CopyStream(updater_stream, fs);
                        fs.Close();
                        updater_stream.Close();

                        ProcessStartInfo start = new ProcessStartInfo();
                        start.Arguments = targument;
                        start.WindowStyle = ProcessWindowStyle.Hidden;
                        start.WorkingDirectory = Environment.CurrentDirectory;
                        // Runs with /usr/bin/java. If that file is missing the command is empty
                        // and Process.Start throws, which ends in debug.
                        start.FileName = correct_posix_java_command();

                        Process.Start(start);
                    }
                } else {
                    // Extends the five common arguments to the seven placeholders below. For
                    // example: CraftY "Game.exe" 4242 1 0 "C:\Games\X" "X".
                    List<object> win_args = new List<object>(args);
                    win_args.Add(Environment.CurrentDirectory);
                    win_args.Add(game_name);

                    string winargument = String.Format("{0} \"{1}\" {2} {3} {4} \"{5}\" \"{6}\"",
                        win_args.ToArray());

                    string winexecutable = this.temp_directory();
                    String winexecutableFull = winexecutable + "updater.exe";
                    // Written into the temp folder. The next clean_patch_cache deletes it there.
                    FileStream fs2 = File.Create(winexecutableFull);

                    Stream WinupdaterStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater_win");
                    CopyStream(WinupdaterStream, fs2);
                    fs2.Close();
                    WinupdaterStream.Close();

                    ProcessStartInfo win32start = new ProcessStartInfo();
                    win32start.Arguments = winargument;
                    win32start.WindowStyle = ProcessWindowStyle.Hidden;
                    win32start.WorkingDirectory = Environment.CurrentDirectory;
                    win32start.FileName = winexecutableFull;

                    // "runas" requests elevation. The "Program Files" match is a case-sensitive
                    // substring test on the working directory.
                    if (this.forceAdmin || Environment.CurrentDirectory.Contains("Program Files")) {
                        win32start.Verb = "runas";
                    }

                    Process.Start(win32start);
                }

                // Fires as soon as the updater process is started. It does not wait for the
                // updater to finish.
                if (this.handler_onDone != null) {
                    OnDone copyFinished = this.handler_onDone;
                    this.handler_onDone = null;

                    copyFinished();
                }
            } catch (Exception e) { this.debug(e); }
        }

        /// <summary>
        /// Adiciona header http em conexões manuais.
        /// </summary>
        /// <param name="name">Header http</param>
        /// <param name="value">Valor HTTP</param>
        /// <returns></returns>
        public void AddHttpHeader(string name, string value) {
            // Applies to every later repository request, but not to the connectivity probe. Adding
            // an existing name appends the value to that header instead of replacing it.
            headers.Add(name, value);
        }

        /// <summary>
        /// Remove um header http em conexões manuais.
        /// </summary>
        /// <param name="name">Header http</param>
        /// <returns></returns>
        public void RemoveHttpHeader(string name) {
            // Removes every value stored under the name.
            headers.Remove(name);
        }

        /// <summary>
        /// Remove todos os headers http em conexões manuais.
        /// </summary>
        /// <returns></returns>
        public void CleanHttpHeaders() {
            headers.Clear();
        }

        #region SSL stuff

        /// <summary>
        /// Verificador de certificados: aceita apenas os que a plataforma valida sem erros de cadeia ou de nome.
        /// </summary>
        private static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors) {
            // Accepts a certificate only when the platform reports no chain or name error. A
            // self-signed or mismatched repository certificate makes every HTTPS request fail.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        #endregion

        [DllImport("libc")]
        static extern int uname(IntPtr buf);
    }
}
