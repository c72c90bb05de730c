/*
 * Drives a copied build of the tray program with xdotool mouse clicks and key presses, then checks
 * the effects through the service script's exit code, HTTP requests to the configured port, the
 * contents of httpd.conf and the program's logged output. SetUp gives every test its own temporary
 * copy with an httpd.conf that listens on a free port, and TearDown kills the program, stops the
 * service and deletes the copy. Launch starts the program and collects its output into the shared
 * buffer that ConsoleOpened searches. Menu, EnterPort, Answer and WaitWindow chain xdotool
 * commands, and Until polls each awaited condition for up to 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NUnit.Framework;

namespace LASWebServer.Tests
{
    /// <summary>
    /// Drives a copy of the built program as a user would, on an X display with a system tray (see
    /// README), through xdotool, against the web server that its service script runs.
    /// </summary>
    [TestFixture]
    public class TrayTests
    {
        // Where the menu items stand once a right click on the tray icon at (13,14) opens the menu.
        const int ShowUserLogin = 22, StartOrStop = 51, PortSettings = 73, Exit = 102;
        /// <summary>
        /// Both are regular expressions for xdotool's name search; the anchors keep windows whose
        /// names merely contain these words from matching.
        /// </summary>
        const string Box = "^BriveRel Suite$", Dialog = "^HTTP Port Settings$";

        string folder;
        int port;
        Process program;
        /// <summary>
        /// Filled on reader threads by the output and error handlers, so every access locks on this
        /// object.
        /// </summary>
        StringBuilder output = new StringBuilder();

        string Conf
        {
            get { return Path.Combine(folder, "httpd.conf"); }
        }

        string Service
        {
            get { return Path.Combine(folder, "services", "lepideapache"); }
        }

        [SetUp]
        public void CopyProgram()
        {
            string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "src", "bin");
            // The "N" format gives 32 hex digits without hyphens, so each test gets a folder name
            // no other test uses.
            folder = Path.Combine(Path.GetTempPath(), "laswebserver-" + Guid.NewGuid().ToString("N"));
            // The target does not exist yet, so cp -r creates it as a copy of bin itself rather
            // than nesting bin inside it.
            Run("cp", "-r \"" + built + "\" \"" + folder + "\"");
            port = FreePort();
            // Replaces the copied httpd.conf so the server listens on a port just found free.
            File.WriteAllText(Conf, "Listen " + port + "\nServerName localhost\n");
        }

        [TearDown]
        public void StopAll()
        {
            // program stays null when a test fails before Launch runs.
            if (program != null && !program.HasExited)
            {
                program.Kill();
            }
            // One test deletes the script, so stopping is attempted only while it exists.
            if (File.Exists(Service))
            {
                // Stopping here keeps a server from outliving the test and holding its port.
                Run(Service, "stop");
            }
            Directory.Delete(folder, true);
        }

        [Test]
        public void LaunchStartsTheStoppedServiceAndOpensTheConsole()
        {
            Assert.IsFalse(Running());
            Launch("");
            // Running checks the script's exit code and Answers checks that HTTP really reaches
            // the server; both must hold.
            Assert.IsTrue(Running() && Answers(port));
            Assert.IsTrue(Until(ConsoleOpened));
        }

        [Test]
        public void ShowUserLoginOpensTheConsoleThatLaunchWithZeroDidNot()
        {
            // With "0" the service is still started (other tests rely on it running) but no
            // console is opened.
            Launch("0");
            // The pause gives a console that opens late time to show up in the output before the
            // check.
            Thread.Sleep(1000);
            Assert.IsFalse(ConsoleOpened());
            Menu(ShowUserLogin);
            Assert.IsTrue(Until(ConsoleOpened));
        }

        [Test]
        public void DoubleClickOnTheIconOpensTheConsole()
        {
            Launch("0");
            // click --repeat 2 1 clicks the left button twice.
            Xdo("mousemove 13 14 click --repeat 2 1");
            Assert.IsTrue(Until(ConsoleOpened));
        }

        [Test]
        public void ShowUserLoginWithoutHttpdConfGivesAMessage()
        {
            File.Delete(Conf);
            Launch("0");
            Menu(ShowUserLogin);
            Answer("Return");
        }

        [Test]
        public void MenuStopsTheRunningServiceAndStartsTheStoppedOne()
        {
            Launch("0");
            Menu(StartOrStop);
            Answer("Return");
            // Stopped means both a nonzero status and no HTTP response at all.
            Assert.IsFalse(Running() || Answers(port));
            Menu(StartOrStop);
            Answer("Return");
            Assert.IsTrue(Running() && Answers(port));
        }

        [Test]
        public void StartingAMissingServiceGivesOnlyItsMessage()
        {
            File.Delete(Service);
            Launch("0");
            Menu(StartOrStop);
            Answer("Return");
            Thread.Sleep(1000);
            // Find returns "" when no window matches, so no second box may follow the one
            // answered.
            Assert.AreEqual("", Find(Box));
        }

        [Test]
        public void MenuOnlyFocusesTheOpenPortDialog()
        {
            Launch("0");
            Menu(PortSettings);
            WaitWindow(Dialog);
            Menu(StartOrStop);
            Thread.Sleep(1000);
            // With the dialog open, the Start/Stop item must neither toggle the service nor raise
            // a box.
            Assert.AreEqual("", Find(Box));
            Assert.IsTrue(Running());
        }

        [Test]
        public void PortSettingsRewritesListenAndRestartsTheServerOnTheNewPort()
        {
            Launch("0");
            int newPort = FreePort();
            Menu(PortSettings);
            EnterPort("type " + newPort);
            Answer("Return");
            Assert.IsTrue(Until(() => Find(Dialog) == ""));
            // The whole file is compared, so only the Listen line may change and the rest must
            // stay byte for byte.
            Assert.AreEqual("Listen " + newPort + "\nServerName localhost\n", File.ReadAllText(Conf));
            Assert.IsTrue(Answers(newPort));
            Assert.IsFalse(Answers(port));
        }

        [Test]
        public void PortSettingsRefusesEmptyPastedOutOfRangeAndBusyPorts()
        {
            TcpListener busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            // Puts the non-numeric text 12a4 on the clipboard so the ctrl+v entry pastes it.
            Run("sh", "-c \"printf 12a4 | xclip -selection clipboard\"");
            Launch("0");
            Menu(PortSettings);
            string conf = File.ReadAllText(Conf);
            // The entries are an empty field, the pasted text, 70000 (above 65535) and the port
            // busy holds; after each refusal httpd.conf must be unchanged, and the entry names the
            // failing case.
            foreach (string entry in new[] { "", "key ctrl+v", "type 70000", "type " + ((IPEndPoint)busy.LocalEndpoint).Port })
            {
                EnterPort(entry);
                Answer("Return");
                Assert.AreEqual(conf, File.ReadAllText(Conf), entry);
            }
            busy.Stop();
        }

        [Test]
        public void PortSettingsThatCannotWriteHttpdConfSaysSoAndRestartsNothing()
        {
            // httpd.conf belongs to root, so nobody may read it but not write it.
            Launch("0", true);
            Menu(PortSettings);
            EnterPort("type " + FreePort());
            AnswerUntitled();
            // Five seconds give a restart or a success box time to appear before asserting neither
            // did.
            Thread.Sleep(5000);
            Assert.AreEqual("", Find(Box));
            Assert.AreNotEqual("", Find(Dialog));
        }

        [Test]
        public void PortSettingsThatCannotRestartTheServiceDoesNotSayItWasUpdated()
        {
            // apache refuses a directive that it does not know, so the service does not start.
            File.AppendAllText(Conf, "Unknown directive\n");
            Launch("0");
            Menu(PortSettings);
            EnterPort("type " + FreePort());
            // The failure shows in a box without a caption, not in the titled Box.
            AnswerUntitled();
            Assert.IsTrue(Until(() => Find(Dialog) == ""));
            Assert.AreEqual("", Find(Box));
        }

        [Test]
        public void ExitWithNoKeepsTheTrayAndWithYesStopsTheServiceAndEnds()
        {
            Launch("0");
            Menu(Exit);
            // Tab Return picks the second button, No, so the program must still run a second
            // later.
            Answer("Tab Return");
            Assert.IsFalse(program.WaitForExit(1000));
            Menu(Exit);
            Answer("Return");
            // Yes stops the service before the program ends, which can take longer, hence 20
            // seconds.
            Assert.IsTrue(program.WaitForExit(20000));
            Assert.IsFalse(Running() || Answers(port));
        }

        /// <summary>
        /// Starts the copy; setpriv without options only runs mono, with them it runs it as nobody,
        /// for whom the copy's httpd.conf is read-only (to root, the tests' user, every file is
        /// writable).
        /// </summary>
        void Launch(string args, bool asNobody = false)
        {
            // Without options setpriv only runs mono as the current user.
            string setpriv = asNobody ? "--reuid=nobody --regid=nogroup --clear-groups " : "";
            ProcessStartInfo info = new ProcessStartInfo("setpriv", setpriv + "mono \"BriveRel Suite Web Console.exe\" " + args)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Mono logs the address that Process.Start could not open (README).
            info.EnvironmentVariables["MONO_LOG_LEVEL"] = "debug";
            // The mask limits the debug logging to io-layer-process messages, which carry the
            // address the program tried to open.
            info.EnvironmentVariables["MONO_LOG_MASK"] = "io-layer-process";
            program = Process.Start(info);
            // One handler serves both streams; it runs on reader threads, hence the lock.
            DataReceivedEventHandler keep = (sender, e) => { lock (output) output.AppendLine(e.Data); };
            program.OutputDataReceived += keep;
            program.ErrorDataReceived += keep;
            program.BeginOutputReadLine();
            program.BeginErrorReadLine();
            // The balloon tip shows once the tray icon is up.
            WaitWindow("^BriveRel Suite Web Console$");
            Thread.Sleep(500);
        }

        bool ConsoleOpened()
        {
            lock (output)
            {
                // The console counts as opened once its URL, with this test's port, appears in the
                // logged output.
                return output.ToString().Contains("http://localhost:" + port);
            }
        }

        bool Running()
        {
            return Run(Service, "status") == 0;
        }

        void Menu(int item)
        {
            // Coordinates are on the screen: a right click on the icon, one second for the menu to
            // open, then a left click at x 100 and the item's y.
            Xdo("mousemove 13 14 click 3 sleep 1 mousemove 100 " + item + " click 1");
        }

        /// <summary>
        /// Empties the dialog's port field, enters text with the given xdotool command and clicks OK.
        /// </summary>
        void EnterPort(string command)
        {
            string dialog = WaitWindow(Dialog);
            // Coordinates are inside the dialog; End then five BackSpaces clear a port of up to
            // five digits before the command enters the new text.
            Xdo("mousemove --window " + dialog + " 223 55 click 1 key End BackSpace BackSpace BackSpace BackSpace BackSpace " + command);
            // Clicks the dialog's OK button.
            Xdo("mousemove --window " + dialog + " 149 116 click 1");
        }

        /// <summary>
        /// Answers the message box with keys: Return for its first button, Tab Return for the next.
        /// </summary>
        void Answer(string keys)
        {
            Xdo("windowfocus " + WaitWindow(Box) + " key " + keys);
            // Waiting for the box to vanish proves the keys were taken.
            Assert.IsTrue(Until(() => Find(Box) == ""));
        }

        /// <summary>
        /// Answers with Return the message box without a caption that shows an exception's message.
        /// </summary>
        void AnswerUntitled()
        {
            string box = "";
            // The assignment inside the condition keeps the window id that was found.
            Assert.IsTrue(Until(() => (box = Untitled()) != ""));
            Xdo("windowfocus " + box + " key Return");
            Assert.IsTrue(Until(() => Untitled() == ""));
        }

        /// <summary>
        /// The newest top-level window without a name, or "" when only the root window has none.
        /// </summary>
        static string Untitled()
        {
            string[] found = Xdo("search --onlyvisible --maxdepth 1 --name \"^$\"").Split('\n');
            // A single line, or the empty result that Split turns into one empty string, means
            // only the root window matched; otherwise the last id is returned.
            return found.Length > 1 ? found[found.Length - 1] : "";
        }

        string WaitWindow(string name)
        {
            string found = "";
            // The name becomes the assertion message, so a timeout says which window never
            // appeared.
            Assert.IsTrue(Until(() => (found = Find(name)) != ""), name);
            // Several matches come back one id per line; the first is used.
            return found.Split('\n')[0];
        }

        static string Find(string name)
        {
            return Xdo("search --onlyvisible --name \"" + name + "\"");
        }

        static bool Until(Func<bool> condition)
        {
            // Example: a condition still false after 30 seconds of 200 ms sleeps yields false
            // instead of throwing.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        static bool Answers(int port)
        {
            try
            {
                WebRequest.Create("http://localhost:" + port + "/").GetResponse().Close();
                return true;
            }
            catch (WebException e)
            {
                // An HTTP error status still carries a response, so the server answered; a refused
                // connection has none and gives false.
                return e.Response != null;
            }
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port, and Stop releases it for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        static string Xdo(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process xdotool = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps xdotool from blocking on a full
                // pipe; Trim turns no matches into "".
                string text = xdotool.StandardOutput.ReadToEnd().Trim();
                xdotool.WaitForExit();
                return text;
            }
        }

        static int Run(string file, string args)
        {
            // Output is not redirected, so the command's text goes to the test run's console.
            using (Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
