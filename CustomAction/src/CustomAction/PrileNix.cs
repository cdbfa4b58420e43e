/*
 * Runs as a Windows Installer custom action that checks whether the product's vault still holds
 * items before uninstall and, if so, shows a borderless, localized notice and hands over to the
 * product's executable. CustomActionByp reads the mode from CustomActionData into the static
 * InputArguments, which the PrileNix constructor later reads to choose its texts, so that field
 * must be set before the form is built. In "FilesManager" mode it counts quarantined files; in
 * "PasswordManager" mode it opens the password database and counts records. A zero count returns
 * Success. Otherwise, once the form closes, the executable is started with "decrypt" or
 * "exportuninstall" and the action returns UserExit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Alvolia.Manager;
using Process = System.Diagnostics.Process;
using Util;
using Util.QuarantineFiles;
using ApiSup.Models;
using Setup;

namespace CustomAction
{
    public partial class PrileNix : Form
    {
        /// <summary>
        /// Builds the form, then replaces the designer's English texts based on
        /// CustomActions.InputArguments and the two-letter culture. If InputArguments matches
        /// neither mode, no case runs and the designer's English password wording stays. The procId
        /// argument is not read here.
        /// </summary>
        public PrileNix(int procId)
        {
            InitializeComponent();

            // The culture string is read once and used both for Translation.Strings.Culture and
            // for the switches below. If the string is not a valid culture name, the CultureInfo
            // constructor throws, the form is never shown, and CustomActionByp's catch returns
            // Success.
            var culture = Setup.Helper.MyCultureInfo();

            Icon = Properties.Resources.icon;
            Translation.Strings.Culture = new System.Globalization.CultureInfo(culture);

            Logger.Write("Culture: " + Translation.Strings.Culture, false);
            Logger.Write("MyCultureInfo: " + Setup.Helper.MyCultureInfo(), false);

            // The mode picks the wording. "FilesManager" asks the user to decrypt documents and
            // "PasswordManager" asks them to export passwords, which matches the "decrypt" and
            // "exportuninstall" arguments CustomActionByp later passes to the executable.
            switch (CustomActions.InputArguments)
            {
                case "FilesManager":
                    // Cultures are matched as exact two-letter language names. Any other
                    // culture gets English.
                    switch (culture)
                    {
                        case "fr":
                            lbWeWere.Text = "Nous n'avons pas pu lancer la désinstallation.";
                            lbYouStill.Text = "(Vous avez encore des documents sécurisés dans le coffre-fort)";
                            lbPleaseGo.Text = "Veuillez accéder au coffre-fort pour déchiffrer vos fichiers sécurisés. Une fois ceci fait, vous pourrez lancer la procédure de désinstallation.";
                            btnViewVault.Text = "Voir Coffre";
                            break;
                        case "es":
                            lbWeWere.Text = "No hemos podido iniciar la desinstalación.";
                            lbYouStill.Text = "(Todavía tiene documentos protegidos en la cámara de seguridad)";
                            lbPleaseGo.Text = "Por favor, vaya a la cámara de seguridad para descifrar sus archivos protegidos, después de lo cual podrá iniciar el proceso de desinstalación.";
                            btnViewVault.Text = "Ver Bóveda";
                            break;
                        case "de":
                            lbWeWere.Text = "Wir konnten die Deinstallation nicht starten. ";
                            lbYouStill.Text = "(Sie haben noch gesicherte Dokumente im Tresor) ";
                            lbPleaseGo.Text = "Bitte gehen Sie zum Tresor, um Ihre gesicherten Dateien zu entschlüsseln. Danach können Sie den Deinstallationsvorgang einleiten.";
                            btnViewVault.Text = "Ansicht Vault";
                            break;
                        case "no":
                            lbWeWere.Text = "Vi kunne ikke starte avinstalleringen.";
                            lbYouStill.Text = "(Du har fortsatt sikrede dokmenter i hvelvet)";
                            lbPleaseGo.Text = "Gå til hvelvet for å dekryptere de sikrede filene. Deretter kan du starte avinstalleringen.";
                            btnViewVault.Text = "Vis Hvelv";
                            break;
                        case "da":
                            lbWeWere.Text = "Vi var ikke i stand til at begynde at afinstallere.";
                            lbYouStill.Text = "(Du har stadig sikrede dokumenter i hvælvingen)";
                            lbPleaseGo.Text = "Gå til hvælvingen for at dekryptere dine sikre filer, hvorefter du kan starte processen med at afinstallere.";
                            btnViewVault.Text = "Se Vault";
                            break;
                        case "nl":
                            lbWeWere.Text = "We kunnen de verwijdering niet starten.";
                            lbYouStill.Text = "(Er bevinden zich nog steeds beveiligde documenten in de kluis)";
                            lbPleaseGo.Text = "Ga naar de kluis om uw beveiligde bestanden te decoderen. Daarna kunt u het verwijderingsproces starten.";
                            btnViewVault.Text = "Bekijk Kluis";
                            break;
                        case "fi":
                            lbWeWere.Text = "Emme pystyneet aloittamaan asennuksen poistoa.";
                            lbYouStill.Text = "(Sinulla on edelleen suojattuja asiakirjoja Holvissa)";
                            lbPleaseGo.Text = "Mene Holviin purkamaan suojatut tiedostosi, minkä jälkeen voit aloittaa asennuksen poistamisen.";
                            btnViewVault.Text = "Näytä holvi";
                            break;
                        case "sv":
                            lbWeWere.Text = "Vi kunde inte starta avinstallationen.";
                            lbYouStill.Text = "(Du har fortfarande dokument kvar som är skyddade i valvet)";
                            lbPleaseGo.Text = "Vänligen gå till valvet för att avkryptera dina säkrade filer, efter det kan du starta avinstallationsprocessen.";
                            btnViewVault.Text = "Visa Valvet";
                            break;
                        case "it":
                            lbWeWere.Text = "Non siamo riusciti ad avviare la disinstallazione.";
                            lbYouStill.Text = "(Hai ancora dei documenti protetti nella Cassaforte)";
                            lbPleaseGo.Text = "Per decriptare i tuoi file protetti, vai nella Cassaforte, dopodiché potrai avviare il processo di disinstallazione.";
                            btnViewVault.Text = "Mostra il Caveau";
                            break;
                        case "pt":
                            lbWeWere.Text = "Não conseguimos iniciar a desinstalação.";
                            lbYouStill.Text = "(Ainda tem documentos seguros no Cofre)";
                            lbPleaseGo.Text = "Por favor, vá ao Cofre para desencriptar os seus ficheiros seguros, sendo que após isto poderá iniciar o processo de desinstalação.";
                            btnViewVault.Text = "Ver Cofre";
                            break;
                        case "pl":
                            lbWeWere.Text = "Nie udało się uruchomić dezinstalacji.";
                            lbYouStill.Text = "(Nadal masz zabezpieczone dokumenty w Sejfie)";
                            lbPleaseGo.Text = "Przejdź do Sejfu, aby odszyfrować zabezpieczone pliki, po czym możesz rozpocząć proces dezinstalacji.";
                            btnViewVault.Text = "Sprawdź Schowek";
                            break;
                        default:
                            lbWeWere.Text = "We were unable to initiate the uninstallation.";
                            lbYouStill.Text = "(You still have secured documents in the Vault)";
                            lbPleaseGo.Text = "Please go to the Vault to decrypt your secured files, after which you can initiate the uninstallation process.";
                            btnViewVault.Text = "View Vault";
                            break;
                    }
                    break;
                case "PasswordManager":
                    // This switch has the same culture list as the files branch. Each case sets
                    // all four controls, so no control keeps text in a different language from the
                    // others.
                    switch (culture)
                    {
                        case "fr":
                            lbWeWere.Text = "Nous n'avons pas pu lancer la désinstallation.";
                            lbYouStill.Text = "(Vous avez encore des mots de passe sécurisés dans le coffre-fort)";
                            lbPleaseGo.Text = "Veuillez accéder au coffre-fort pour exporter vos identifiants de connexion. Une fois ceci fait, vous pourrez poursuivre la procédure de désinstallation.";
                            btnViewVault.Text = "Voir Coffre";
                            break;
                        case "es":
                            lbWeWere.Text = "No hemos podido iniciar la desinstalación.";
                            lbYouStill.Text = "(Todavía tiene contraseñas protegidas en la cámara de seguridad)";
                            lbPleaseGo.Text = "Por favor, vaya a la cámara de seguridad para exportar sus credenciales de inicio de sesión, después de lo cual podrá continuar con el proceso de desinstalación.";
                            btnViewVault.Text = "Ver Bóveda";
                            break;
                        case "de":
                            lbWeWere.Text = "Wir konnten die Deinstallation nicht starten. ";
                            lbYouStill.Text = "(Sie haben noch gesicherte Passwörter im Tresor)";
                            lbPleaseGo.Text = "Bitte gehen Sie zum Tresor, um Ihre Anmeldedaten zu exportieren. Danach können Sie mit dem Deinstallationsvorgang fortfahren.";
                            btnViewVault.Text = "Ansicht Vault";
                            break;
                        case "no":
                            lbWeWere.Text = "Vi kunne ikke starte avinstalleringen.";
                            lbYouStill.Text = "(Du har fortsatt sikrede passord i hvelvet)";
                            lbPleaseGo.Text = "Gå til hvelvet for å eksportere påloggingsopplysningene dine. Deretter kan du fortsette avinstalleringen.";
                            btnViewVault.Text = "Vis Hvelv";
                            break;
                        case "da":
                            lbWeWere.Text = "Vi var ikke i stand til at begynde at afinstallere.";
                            lbYouStill.Text = "(Du har stadig sikrede adgangskoder i hvælvingen)";
                            lbPleaseGo.Text = "Gå til hvælvingen for at eksportere dine loginoplysninger, hvorefter du kan fortsætte processen med at afinstallere.";
                            btnViewVault.Text = "Se Vault";
                            break;
                        case "nl":
                            lbWeWere.Text = "We kunnen de verwijdering niet starten.";
                            lbYouStill.Text = "(Er bevinden zich nog steeds beveiligde wachtwoorden in de kluis)";
                            lbPleaseGo.Text = "Ga naar de kluis om uw inloggegevens te exporteren. Daarna kunt u doorgaan met het verwijderingsproces.";
                            btnViewVault.Text = "Bekijk Kluis";
                            break;
                        case "fi":
                            lbWeWere.Text = "Emme pystyneet aloittamaan asennuksen poistoa.";
                            lbYouStill.Text = "(Sinulla on edelleen suojattuja salasanoja Holvissa)";
                            lbPleaseGo.Text = "Mene Holviin viedäksesi kirjautumistunnuksesi, minkä jälkeen voit jatkaa asennuksen poistamista.";
                            btnViewVault.Text = "Näytä holvi";
                            break;
                        case "sv":
                            lbWeWere.Text = "Vi kunde inte starta avinstallationen.";
                            lbYouStill.Text = "(Du har fortfarande lösenord som skyddas i valvet)";
                            lbPleaseGo.Text = "Vänligen gå till valvet för att exportera din inloggningsinformation, efter det kan du fortsätta med avinstallationsprocessen.";
                            btnViewVault.Text = "Visa Valvet";
                            break;
                        case "it":
                            lbWeWere.Text = "Non siamo riusciti ad avviare la disinstallazione.";
                            lbYouStill.Text = "(Hai ancora delle password protette nella Cassaforte)";
                            lbPleaseGo.Text = "Per esportare le tue credenziali, vai nella Cassaforte, dopodiché potrai procedere con il processo di disinstallazione.";
                            btnViewVault.Text = "Mostra il Caveau";
                            break;
                        case "pt":
                            lbWeWere.Text = "Não conseguimos iniciar a desinstalação.";
                            lbYouStill.Text = "(Ainda tem palavras-passe seguras no Cofre)";
                            lbPleaseGo.Text = "Por favor, vá ao Cofre para exportar as suas credenciais de início de sessão, sendo que após isto poderá proceder com o processo de desinstalação.";
                            btnViewVault.Text = "Ver Cofre";
                            break;
                        case "pl":
                            lbWeWere.Text = "Nie udało się uruchomić dezinstalacji.";
                            lbYouStill.Text = "(Nadal masz zabezpieczone hasła w Sejfie)";
                            lbPleaseGo.Text = "Przejdź do Sejfu, aby wyeksportować swoje dane logowania, po czym możesz kontynuować proces dezinstalacji.";
                            btnViewVault.Text = "Sprawdź Schowek";
                            break;
                        default:
                            lbWeWere.Text = "We were unable to initiate the uninstallation.";
                            lbYouStill.Text = "(You still have secured passwords in the Vault)";
                            lbPleaseGo.Text = "Please go to the Vault to export your login credentials, after which you can proceed with the uninstallation process.";
                            btnViewVault.Text = "View Vault";
                            break;
                    }
                    break;
            }

            // With FormBorderStyle.None the form has no title bar, so dragging is handled here.
            // Only the form, lbWeWere, lbPleaseGo and pbLogo are wired, so mouse moves over
            // lbYouStill, lbLineTop or the button do not reach this handler.
            MouseMove += PrileNix_Move;
            lbWeWere.MouseMove += PrileNix_Move;
            lbPleaseGo.MouseMove += PrileNix_Move;
            pbLogo.MouseMove += PrileNix_Move;

            // Runs after the designer and text setup, so the skin's colors replace the ForeColor
            // and BackColor values set in InitializeComponent.
            SetSkin();
        }


        /// <summary>
        /// Passes the window handle and the cursor position to Window.Move on every mouse move.
        /// MouseEventArgs coordinates are relative to the control that raised the event, so over a
        /// label they are in that label's space, not the form's.
        /// </summary>
        private void PrileNix_Move(object sender, MouseEventArgs e)
        {
            Window.Move(Handle, e.X, e.Y);
        }

        private void SetSkin()
        {
            // The heading and sub-heading share one skin color, and the divider line uses the same
            // color as its background.
            lbWeWere.ForeColor = lbYouStill.ForeColor = IDTP.UI.Skin.GlobalGreenTextColor;
            lbPleaseGo.ForeColor = IDTP.UI.Skin.GlobalWhiteColor;

            lbLineTop.BackColor = IDTP.UI.Skin.GlobalGreenTextColor;
        }

        /// <summary>
        /// The designer wires this handler to btnViewVault's Click. Closing the form ends
        /// Application.Run in CustomActionByp, which then starts the executable.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// Holds the installer entry point and its helpers. All of its state is static, because the
    /// installer calls the entry point as a static method.
    /// </summary>
    public class CustomActions
    {
        /// <summary>
        /// Written by CustomActionByp and read by the PrileNix constructor. It stays null if every
        /// CustomActionData key is blank, and the last non-blank key wins.
        /// </summary>
        public static string InputArguments;
        /// <summary>
        /// Set only in the "PasswordManager" branch, where it is opened and closed within the same
        /// call.
        /// </summary>
        private static DatabaseDriver _passwordSession;

        /// <summary>
        /// This is the Win32 MoveFileEx. With a null new name and the delay-until-reboot flag, it
        /// schedules the existing file for deletion at the next restart instead of moving it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "MoveFileEx", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        /// <summary>
        /// This is MOVEFILE_DELAY_UNTIL_REBOOT from the Win32 API, used by OpenLogger.
        /// </summary>
        private const int MovefileDelayUntilReboot = 0x4;

        /// <summary>
        /// Returns Success to let the uninstall go on when the vault is empty, when no executable
        /// folder is found, or on any exception. It returns UserExit after showing the notice and
        /// starting the executable.
        /// </summary>
        [CustomAction]
        public static ActionResult CustomActionByp(Session session)
        {
            try
            {
                // Both calls must come before any window is created.
                // SetCompatibleTextRenderingDefault throws InvalidOperationException once a window
                // exists in the process.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var procId = ProcessId();
                session.Log("CUSTOMACTIONBYP --- Start Custom Action: " + procId);

                // Ends a running instance named LabelSetup.LabelNameNoSpace before the vault is
                // read. The same name is used later to build the path of the executable that is
                // started.
                KillProcess();
                // Only the keys are used, not the values. For example, keys "", "PasswordManager"
                // leave InputArguments as "PasswordManager".
                foreach (var a in session.CustomActionData)
                {
                    session.Log("CUSTOMACTIONBYP --- Custom Action Parametars: " + a.Key);
                    if (!string.IsNullOrWhiteSpace(a.Key))
                        InputArguments = a.Key;
                }
                var isFilesManagerArgs = false;
                var isPasswManagerArgs = false;
                // Only one case can run, so at most one of the two flags becomes true. Any other
                // mode, including null, skips both checks: the form is shown and the executable is
                // started with empty arguments.
                switch (InputArguments)
                {
                    case "FilesManager":
                        isFilesManagerArgs = true;
                        // Any item in the quarantine folder blocks the uninstall. With zero items
                        // the action returns at once and no form appears.
                        var vaultsMgr = new QuarantineFiles(Setup.Helper.QuarantineFolder, null, null, null);
                        session.Log("CUSTOMACTIONBYP --- Custom Action FilesManager Items.Count: " + vaultsMgr.Items.Count);
                        if (vaultsMgr.Items.Count == 0)
                        {
                            session.Log("CUSTOMACTIONBYP --- Custom Action FilesManager ActionResult: " + ActionResult.Success);
                            return ActionResult.Success;
                        }
                        session.Log("CUSTOMACTIONBYP --- Custom Action FilesManager continue: ");
                        break;
                    case "PasswordManager":
                        isPasswManagerArgs = true;
                        // The database is opened with the current Windows user's shared secret. If
                        // Open fails, passCount stays 0 and the uninstall proceeds as if the vault
                        // were empty.
                        _passwordSession = new DatabaseDriver(new[] { "All" }, string.Empty, string.Empty, true);
                        var user = new WindowsLogonUser();
                        var openPass = _passwordSession.Open(user.SharedSecret, false);
                        session.Log("CUSTOMACTIONBYP --- Custom Action PasswordManager open?: " + openPass);
                        var passCount = 0;
                        if (openPass)
                            passCount = _passwordSession.GetTotalRecordCount();
                        session.Log("CUSTOMACTIONBYP --- Custom Action PasswordManager count: " + passCount);
                        // Close runs whether or not Open succeeded, and before the count is
                        // checked. It writes back the rescue trailer that Open took off the file.
                        var closed = _passwordSession.Close(false, true);
                        session.Log("CUSTOMACTIONBYP --- Custom Action PasswordManager Closed?: " + closed);
                        // This check comes after Close on purpose, so the database is closed on
                        // both the success path and the continue path.
                        if (passCount == 0)
                        {
                            session.Log("CUSTOMACTIONBYP --- Custom Action PasswordManager ActionResult: " + ActionResult.Success);
                            return ActionResult.Success;
                        }
                        session.Log("CUSTOMACTIONBYP --- Custom Action PasswordManager continue: ");
                        break;
                }

                // TopMost keeps the notice above the installer's own window. Application.Run
                // blocks until the form is closed, normally through the button.
                var mainForm = new PrileNix(procId) { TopMost = true };
                mainForm.BringToFront();
                Application.Run(mainForm);

                // A null directory here returns Success without starting anything, so the
                // uninstall continues even though the vault is not empty.
                var cPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (cPath == null)
                    return ActionResult.Success;

                // The executable is looked for one folder above this assembly. For example, an
                // assembly in <root>\sub gives <root>\<LabelNameNoSpace>.exe.
                var exe = Path.Combine(Directory.GetParent(cPath).FullName, string.Format("{0}.exe", LabelSetup.LabelNameNoSpace));
                var args = string.Empty;
                if (isFilesManagerArgs)
                {
                    session.Log("CUSTOMACTIONBYP --- Custom Action isFilesManagerArgs: decrypt");
                    args = "decrypt";
                }
                // The two flags cannot both be true, so this never overrides the "decrypt" set
                // above; args holds exactly one of the two values, or stays empty.
                if (isPasswManagerArgs)
                {
                    session.Log("Custom Action isPasswManagerArgs: exportuninstall");
                    args = "exportuninstall";
                }
                session.Log("CUSTOMACTIONBYP --- Custom Action Process args: " + args);

                // With UseShellExecute false, FileName must point to an executable file. The call
                // does not wait for the process, so the action returns while the executable is
                // still running.
                Process.Start(new ProcessStartInfo { FileName = exe, Arguments = args, UseShellExecute = false });

                session.Log("CUSTOMACTIONBYP --- Custom Action ActionResult: " + ActionResult.UserExit);
                // UserExit ends the uninstall as a user cancellation. The user can uninstall again
                // after emptying the vault, when the counts above are zero.
                return ActionResult.UserExit;
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the message. Returning Success means any
                // failure, including one from the form's constructor, lets the uninstall go ahead.
                session.Log(string.Format("CUSTOMACTIONBYP --- CustomActions: Master catch: {0}", ex.StackTrace));
                return ActionResult.Success;
            }
        }

        /// <summary>
        /// Recursively deletes the Backup folder under Setup.Helper.DocumentsFolder. Any exception,
        /// such as a missing folder or a file in use, returns false instead of propagating.
        /// </summary>
        private static bool DeleteBackupFile()
        {
            try
            {
                var files = Path.Combine(Setup.Helper.DocumentsFolder, "Backup");
                Directory.Delete(files, true);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the debug log in the temp folder, then schedules that file for deletion at the
        /// next reboot so it does not outlive the machine's session. The MoveFileEx result is
        /// ignored and every exception is swallowed, so logging problems never stop the action.
        /// </summary>
        private static void OpenLogger()
        {
            try
            {
                var path = Path.Combine(Path.GetTempPath(), "debugCa.log");
                Logger.Open(path, false);
                MoveFileEx(path, null, MovefileDelayUntilReboot);
            }
            catch(Exception)
            {}
        }

        /// <summary>
        /// Returns the current process's id, or 0 if getting it throws. The exception message is
        /// sent to Logger.Write.
        /// </summary>
        private static int ProcessId()
        {
            try
            {
                var process = Process.GetCurrentProcess();
                return process.Id;
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("ProcessId: {0}", ex.Message), false);
            }
            return 0;
        }

        /// <summary>
        /// Kills only the first process that matches the product name; any further instances keep
        /// running. The short sleep and DoEvents give pending messages a chance to run before the
        /// caller continues. Exceptions, for example when the process exits between the lookup and
        /// Kill, are written to the console and not rethrown.
        /// </summary>
        private static void KillProcess()
        {
            try
            {
                var process = Process.GetProcessesByName(LabelSetup.LabelNameNoSpace);
                if (process.Length != 0)
                {
                    process[0].Kill();
                }
                System.Threading.Thread.Sleep(10);
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
