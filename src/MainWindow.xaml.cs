/*
 * A WPF window that keeps its settings (UDP port, TQSL folder, station location and certificate
 * password) in tqsl.xml, receives ADIF records as UDP datagrams, and uploads them by running
 * tqsl.exe. The constructor loads the settings into static fields and the Settings tab, and Save
 * writes them back before reloading them. Start runs a background receive loop that appends each
 * datagram to tmp.adi in the working directory. Upload copies tmp.adi to a timestamped file, signs
 * it with tqsl.exe, and deletes the files on success. The started and error flags are shared by
 * the Start button, the receive loop and the upload, and together decide what the next Start click
 * does.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Security.Cryptography;

namespace LoTWUpload
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        Brush grayblueBrush = System.Windows.Application.Current.Resources["GrayBlueGradientBrush"] as Brush;
        Brush graygreenBrush = System.Windows.Application.Current.Resources["GrayGreenGradientBrush"] as Brush;
        Brush grayredBrush = System.Windows.Application.Current.Resources["GrayRedGradientBrush"] as Brush;

        /// <summary>
        /// Shown as the window title in the constructor.
        /// </summary>
        static string version = "LoTWUpload V.1.2 © by NORVAREN";
        static string listenPort;      // Port number UDP_Datenstream
        static string tqslPath;        // TQSL directory
        static string stationLocation; // Stationlocation Callsign
        static string passWord;        // TQSL certificate password
        /// <summary>
        /// Base64 text of the DES-encrypted password as stored in tqsl.xml, while passWord holds
        /// the decrypted plain text used for the tqsl.exe call.
        /// </summary>
        static string encPassword;     //encoded
        static string adifPath;        // path ADI-file
        /// <summary>
        /// Rebuilt for each datagram by the receive task and read inside the synchronous
        /// Dispatcher.Invoke, so it is not replaced before the UI has used it.
        /// </summary>
        static string adifData;
        /// <summary>
        /// The receive task stores its client here so the Stop branch of Btn_Start_Click can close
        /// it, which ends the pending ReceiveAsync.
        /// </summary>
        static UdpClient udpReceiver;  // UDP-Empfang, wird bei Stop geschlossen

        /// <summary>
        /// started is true while listening; error is set by a receive fault, a failed upload check
        /// or a password mismatch, and makes the next Start click reset the window instead of
        /// starting.
        /// </summary>
        static bool started = false;
        static bool error = false;

        public MainWindow()
        {
            // beim Start wird eine tqsl.xml mit Platzhaltern angelegt,
            // wenn die Datei tqsl.xml fehlt
            InitializeComponent();
            // XmlRead must run first, because the empty-value checks below read the statics it
            // fills in. When tqsl.xml is missing, it creates a file with empty elements but does
            // not read it again, so the statics stay null and the first check reports them.
            XmlRead();
            CheckAdifData();
            Main_Window.Title = version;
            if (string.IsNullOrEmpty(listenPort) || string.IsNullOrEmpty(tqslPath) || string.IsNullOrEmpty(stationLocation) || string.IsNullOrEmpty(passWord))
            {
                MessageBox.Show(Path.GetFullPath("tqsl.xml") + "\none or more Settings data are empty !\npress OK and update Settings", "Error!");
            }
            // A value of a single space passes IsNullOrEmpty, so it is caught separately here.
            if (listenPort == " " || tqslPath == " " || stationLocation == " " || passWord == " ")
            {
                MessageBox.Show(Path.GetFullPath("tqsl.xml") + "\none or more Settings data are empty !\npress OK and update Settings", "Error!");
            }

            // Password Anzeige
            // icons
            var icon = new Image
            {
                Source = new BitmapImage(new Uri("auge_hide.png", UriKind.RelativeOrAbsolute)),
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Fill,
                Height = 23,
                Width = 40
            };
            // The startup icon matches the hidden-password state set by HidePasswordFunction.
            ShowPassword.Content = icon;
        }

        // XML-Datei einlesen
        private void XmlRead()
        {
            XmlTextReader Reader = null;
            try
            {
                Reader = new XmlTextReader("tqsl.xml");
                Reader.DtdProcessing = DtdProcessing.Ignore;
                while (Reader.Read())
                {
                    //Read the start of each element.
                    if (Reader.IsStartElement())
                    {
                        // The first self-closing element stops the whole read, so settings that
                        // follow it in the file stay unset. A file just written by CreateXml stops
                        // at listenPort.
                        if (Reader.IsEmptyElement)
                        {
                            MessageBox.Show(Path.GetFullPath("tqsl.xml") + "\none or more Settings data are empty !\npress OK and update Settings", "Error!");
                            return;
                        }
                        // Unknown elements, including the TqslStructure root, fall to the default
                        // case and are skipped.
                        switch (Reader.Name)
                        {
                            case "listenPort":
                                listenPort = Reader.ReadString();
                                Tbox_UdpPort.Text = listenPort;
                                break;
                            case "tqslPath":
                                tqslPath = Reader.ReadString();
                                Tbox_Tqsl.Text = tqslPath;
                                break;
                            case "stationLocation":
                                stationLocation = Reader.ReadString();
                                Tbox_StationLocation.Text = stationLocation;
                                break;
                            case "passWord":
                                encPassword = Reader.ReadString();
                                // ReadString returns element text, so a stored value goes through
                                // Decrypt. If decryption fails, the password becomes empty and a
                                // message is shown.
                                if (encPassword == null)
                                {
                                    passWord = "";
                                }
                                else
                                { 
                                    passWord = Decrypt(encPassword); 
                                }
                                Pwd_Password.Password = passWord;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                MessageBox.Show(Path.GetFullPath("tqsl.xml") + "\nParameter file not found !\nWill be created ... press OK", "Error!");
                CreateXml();
            }
            finally
            {
                // Runs on the early return for an empty element as well, so the file handle is
                // released in every exit path shown.
                Reader?.Close();
            }
        }

        // Verzeichnis der ADIF-Datei festlegen
        private static void CheckAdifData()
        {
            // tmp.adi and the upload copies are resolved against the working directory captured
            // here at startup.
            adifPath = Directory.GetCurrentDirectory();
        }

        // XML-Datei neu anlegen
        private static void CreateXml()
        {
            // Writes a TqslStructure root with the four setting elements and no content, so
            // XmlWriter emits them self-closing. That is the form XmlRead rejects until Save fills
            // them.
            XmlWriter writer = XmlWriter.Create(Path.GetFullPath("tqsl.xml"));

            writer.WriteStartDocument();
            writer.WriteStartElement("TqslStructure");
            writer.WriteStartElement("listenPort");
            writer.WriteEndElement();
            writer.WriteStartElement("tqslPath");
            writer.WriteEndElement();
            writer.WriteStartElement("stationLocation");
            writer.WriteEndElement();
            writer.WriteStartElement("passWord");
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
        }

        // tqsl.xml überschreiben
        private void Btn_Save_Click(object sender, RoutedEventArgs e)
        {
            Lbl_Pwd.Content = "";
            string settingsFile = "tqsl.xml";
            XmlDocument doc = new XmlDocument();
            // Edits the existing file rather than recreating it. Elements missing from the file
            // are simply not written, because SelectNodes returns no nodes for them.
            doc.Load(settingsFile);

            XmlElement root = doc.DocumentElement;
            foreach (XmlNode node in root.SelectNodes("listenPort"))
            {
                node.InnerText = Tbox_UdpPort.Text;
                // The file is saved after each setting, so the port, path and location are already
                // stored if the password check below returns early.
                doc.Save(settingsFile);
                listenPort = Tbox_UdpPort.Text;
            }
            foreach (XmlNode node in root.SelectNodes("tqslPath"))
            {
                node.InnerText = Tbox_Tqsl.Text;
                doc.Save(settingsFile);
                tqslPath = Tbox_Tqsl.Text;
            }
            foreach (XmlNode node in root.SelectNodes("stationLocation"))
            {
                node.InnerText = Tbox_StationLocation.Text;
                doc.Save(settingsFile);
                stationLocation = Tbox_StationLocation.Text;
            }
            // Passwortänderung erkannt ...
            if (Pwd_Password.Password != passWord)
            {
                // beide Felder überprüfen
                if (Pwd_Password_Again.Password != Pwd_Password.Password)
                {
                    Lbl_Pwd.Foreground = Brushes.Red;
                    Lbl_Pwd.Content = "Verify New Password !";
                    error = true;
                    started = false;
                    return;
                }
            }
            foreach (XmlNode node in root.SelectNodes("passWord"))
            {
                // Stores the Base64 ciphertext. If encryption fails, Encrypt returns an empty
                // string and that is what gets saved.
                node.InnerText = Encrypt(Pwd_Password.Password);
                doc.Save(settingsFile);
                passWord = Pwd_Password.Password;
            }
            Lbl_Pwd.Foreground = Brushes.Black;
            Lbl_Pwd.Content = "Settings successful saved";
            Pwd_Password_Again.Password = "";
            // Reading the file back refreshes the statics and text boxes from what was actually
            // stored, including a decrypted round trip of the password.
            XmlRead();
        }

        // Programm beenden aktives Fenster schliessen
        private void Btn_Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Daten Empfang ein/ausschalten
        private void Btn_Start_Click(object sender, RoutedEventArgs e)
        {
            // This is a three-way toggle. Example: after an upload error sets error, the next
            // click goes to the reset branch, and only a further click starts listening.
            if (!started && !error)
            {
                started = true;
                error = false;
                Btn_Start.Content = "Stop";
                Btn_Start.Foreground = Brushes.Red;
                // UDPListener returns at once because the receive loop runs on a pool thread, so
                // the status text is set right after it starts.
                UDPListener();
                Tbox_Info.Text = "Waiting for UDP-Port : " + listenPort;
                Tbox_Info.Foreground = Brushes.Black;
            }
            else if (error == true)
            {
                started = false;
                error = false;
                // Closing the client makes the pending receive throw ObjectDisposedException,
                // which the listener's continuation ignores.
                udpReceiver?.Close();
                Btn_Start.Content = "Start";
                Btn_Start.Foreground = Brushes.Black;
                Tbox_Info.Text = "Ready to Start";
                Tbox_Info.Foreground = Brushes.Black;
                Tbox_Adif.Text = "";
            }
            else if (started)
            {
                started = false;
                udpReceiver?.Close();
                Btn_Start.Content = "Start";
                Btn_Start.Foreground = Brushes.Black;
                Tbox_Info.Text = "Ready to Start";
                Tbox_Info.Foreground = Brushes.Black;
                Tbox_Adif.Text = "";
            }
        }

        /// <summary>
        /// Int32.Parse throws on a non-numeric port, and so does binding to a port that is in use.
        /// Either one faults the task, and the continuation then shows the message in Tbox_Info.
        /// </summary>
        private void UDPListener()
        {
            Task.Run(async () =>
            {
                // The chained assignment publishes the client in udpReceiver for Stop, while using
                // disposes it when the loop ends.
                using (UdpClient udpClient = udpReceiver = new UdpClient(Int32.Parse(listenPort)))
                {
                    while (!error)
                    {
                        adifData = "";
                        // Each datagram becomes one record. ASCII decoding turns bytes above 127
                        // into '?'.
                        UdpReceiveResult result = await udpClient.ReceiveAsync();
                        adifData += Encoding.ASCII.GetString(result.Buffer);
                        // Invoke blocks the receive task until the file append and text update
                        // finish on the UI thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            File.AppendAllText(Path.Combine(adifPath, "tmp.adi"), adifData + "\n");
                            Tbox_Adif.Foreground = Brushes.Black;
                            // Drops leading lines while more than 100 remain; GetLineLength
                            // includes the line break. Example: with 101 lines the first is
                            // removed, then the new record is appended.
                            while (Tbox_Adif.LineCount > 100)
                                Tbox_Adif.Text = Tbox_Adif.Text.Remove(0, Tbox_Adif.GetLineLength(0));
                            Tbox_Adif.Text += adifData;
                            Tbox_Adif.Text += Environment.NewLine;
                            Tbox_Adif.ScrollToEnd();
                        });
                        // The five-second pause runs on the receive thread, so datagrams arriving
                        // meanwhile are read only after it ends.
                        PauseOnSuccess();
                    }
                }
            }).ContinueWith(task =>
            {
                // Stop schliesst den Empfang (ObjectDisposedException), andere Fehler anzeigen
                if (task.Exception.InnerException is ObjectDisposedException)
                    return;
                // The continuation is OnlyOnFaulted and scheduled on the UI context captured when
                // UDPListener was called from the click handler, so it can touch controls
                // directly. Setting error makes the next Start click reset the window.
                Tbox_Info.Text = "UDP-Port " + listenPort + " : " + task.Exception.InnerException.Message;
                Tbox_Info.Foreground = Brushes.Red;
                error = true;
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Pause nach Empfang, danach Anzeige zurücksetzen
        public void PauseOnSuccess()
        {
            // Pause
            System.Threading.Thread.Sleep(5000);
            // Anzeige im UI-Thread zurücksetzen
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Skips the reset when listening was stopped during the pause. SystemIdle priority
                // lets pending UI work run first.
                if (!started)
                    return;
                Tbox_Info.Foreground = Brushes.Black;
                Tbox_Info.Text = "Waiting for UDP-Port : " + listenPort;
                Tbox_Adif.Foreground = Brushes.Gray;
            }),
        System.Windows.Threading.DispatcherPriority.SystemIdle);
        }

        // Wechsel Upload/Settings
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tab index 1 is the Settings tab, where an old save or mismatch message is cleared.
            if (TabControl.SelectedIndex == 1)
            {
                Lbl_Pwd.Content = "";
            }
        }

        // Password Anzeige ein
        private void ShowPassword_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Holding the mouse button shows the password and releasing it hides it again.
            ShowPasswordFunction();
        }

        // Password Anzeige wieder aus
        private void ShowPassword_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            HidePasswordFunction();
        }

        // Password-Button: Password lesen
        private void ShowPasswordFunction()
        {
            // Swaps each PasswordBox for a visible text box holding a copy of its value.
            // HidePasswordFunction only switches visibility back and does not copy the text boxes
            // into the PasswordBoxes.
            ShowPassword.Effect = new DropShadowEffect
            {
                BlurRadius = 5,
                ShadowDepth = 0,
                Color = Colors.LightPink
            };
            var icon = new Image
            {
                Source = new BitmapImage(new Uri("auge.png", UriKind.RelativeOrAbsolute)),
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Fill,
                Height = 18,
                Width = 35
            };
            ShowPassword.Content = icon;

            Pwd_Password_Again_vis.Visibility = Visibility.Visible;
            Pwd_Password_Again.Visibility = Visibility.Hidden;
            Pwd_Password_Again_vis.Text = Pwd_Password_Again.Password;
            Pwd_Password_vis.Visibility = Visibility.Visible;
            Pwd_Password.Visibility = Visibility.Hidden;
            Pwd_Password_vis.Text = Pwd_Password.Password;
        }

        // Password-Button wieder aus
        private void HidePasswordFunction()
        {
            ShowPassword.Effect = new DropShadowEffect
            {
                BlurRadius = 10,
                ShadowDepth = 5,
                Color = Colors.DarkBlue
            };
            var icon = new Image
            {
                Source = new BitmapImage(new Uri("auge_hide.png", UriKind.RelativeOrAbsolute)),
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Fill,
                Height = 23,
                Width = 40
            };
            ShowPassword.Content = icon;

            Pwd_Password_Again_vis.Visibility = Visibility.Hidden;
            Pwd_Password_Again.Visibility = Visibility.Visible;
            Pwd_Password_vis.Visibility = Visibility.Hidden;
            Pwd_Password.Visibility = Visibility.Visible;
        }

        // ADIF-File uploaden
        private void Btn_Upload_Click(object sender, RoutedEventArgs e)
        {
            // Without tmp.adi there are no received records. Setting error makes the next Start
            // click a reset.
            if (!File.Exists(Path.Combine(adifPath, "tmp.adi")))
            {
                Tbox_Info.Text = "No ADIF-Data";
                Tbox_Info.Foreground = Brushes.Red;
                error = true;
                return;
            }

            // ADIF-File auf LoTW uploaden
            // Datei kopieren
            string adifFile = "lotw_upload_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".adi";
            // The relative "tmp.adi" is the same file as in adifPath because adifPath is the
            // working directory. Overwrite covers two uploads within the same second, which get
            // the same yyyyMMddHHmmss name.
            File.Copy("tmp.adi", adifFile, true);

            // TQSL-Aufruf vorbereiten
            string parms = " " + "/x" + " " + "/q" + " " + "/d" + " " + "/u" + " " +
                        "/a compliant" + " " +
                        // suppresses password input
                        "/p " + QuoteArgument(passWord) + " " +
                        // sign los mit Stationlocation
                        "/l " + QuoteArgument(stationLocation) + " " +
                        // inputfile
                        QuoteArgument(Path.Combine(adifPath, adifFile));
            // tqsl wird mit obiger Option aufgerufen

            // tqsl installiert ?
            if (File.Exists(tqslPath + "tqsl.exe") != true)
            {
                Tbox_Info.Text = "Wrong Drive and Path of TQSL.EXE";
                Tbox_Info.Foreground = Brushes.Red;
                error = true;
                File.Delete(Path.Combine(adifPath, adifFile));
                return;
            }

            // tqsl.exe aufrufen
            Process proc = Process.Start(tqslPath + "tqsl.exe", parms);
            // Blocks the UI thread, polling once a second, until tqsl.exe exits.
            while (!proc.WaitForExit(1000))
            {
            }
            // A non-zero exit deletes only the copy, so tmp.adi stays for a later retry.
            if (proc.ExitCode != 0)
            {
                Tbox_Info.Text = string.Format("TQSL-Process exit code : {0}", proc.ExitCode);
                Tbox_Info.Foreground = Brushes.Red;
                System.Media.SystemSounds.Beep.Play();
                Tbox_Adif.Text += "<<< E R R O R >>> " + Tbox_Info.Text;
                Tbox_Adif.Text += Environment.NewLine;
                File.Delete(Path.Combine(adifPath, adifFile));
                return;
            }
            // tqsl erfolgreich
            Tbox_Info.Text = "*** Upload successful ***";
            Tbox_Info.Foreground = Brushes.Black;
            Tbox_Adif.Text += "*** Upload successful ***";
            Tbox_Adif.Text += Environment.NewLine;
            // On success tmp.adi is removed, so the next received record starts a new file.
            File.Delete(Path.Combine(adifPath, "tmp.adi"));
            File.Delete(Path.Combine(adifPath, adifFile));
        }

        // Wert als einzelnes Kommandozeilen-Argument in Anführungszeichen setzen
        private static string QuoteArgument(string value)
        {
            // Applies Windows command-line quoting so each value arrives as one argument.
            // Backslashes are counted because they are special only before a quote or at the end.
            string text = value ?? "";
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in text)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // A quote needs its preceding backslashes doubled plus one escaping backslash.
                // Example: a\"b becomes "a\\\"b".
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped. Example:
            // C:\dir\ becomes "C:\dir\\". A null value yields "".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // password-Encrypt
        private static string Encrypt(string textToEncrypt)
        {
            try
            {
                // DES needs an 8-byte key and IV, and each literal is eight ASCII characters. The
                // same values must appear in Decrypt, or stored passwords can no longer be read.
                byte[] keyBytes = Encoding.UTF8.GetBytes("KEYPLCH1");
                byte[] ivBytes = Encoding.UTF8.GetBytes("IVPLCH01");
                byte[] inputbyteArray = Encoding.UTF8.GetBytes(textToEncrypt);
                using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
                {
                    MemoryStream ms = new MemoryStream();
                    CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(keyBytes, ivBytes), CryptoStreamMode.Write);
                    cs.Write(inputbyteArray, 0, inputbyteArray.Length);
                    // Writes the final padded block before the buffer is read. Without it the
                    // ciphertext would be cut short and fail to decrypt.
                    cs.FlushFinalBlock();
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                // On failure an empty string is returned, which Save stores as the password
                // element.
                MessageBox.Show(ex.Message + "\nERROR encrypting password !", "ERROR");
                return "";
            }
        }

        // password-Decrypt
        private static string Decrypt(string textToDecrypt)
        {
            try
            {
                byte[] keyBytes = Encoding.UTF8.GetBytes("KEYPLCH1");
                byte[] ivBytes = Encoding.UTF8.GetBytes("IVPLCH01");
                // Turns spaces back into '+' before Base64 decoding, because '+' is a valid Base64
                // character.
                byte[] inputbyteArray = Convert.FromBase64String(textToDecrypt.Replace(" ", "+"));
                using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
                {
                    MemoryStream ms = new MemoryStream();
                    CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(keyBytes, ivBytes), CryptoStreamMode.Write);
                    cs.Write(inputbyteArray, 0, inputbyteArray.Length);
                    cs.FlushFinalBlock();
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                // A bad Base64 string or a wrong key surfaces here. The empty result leaves the
                // password blank until it is entered again in the Settings.
                MessageBox.Show(ex.Message+"\nWrong password phrase in tqsl.xml\nPlease re-enter your password in Settings !", "ERROR");
                return "";
            }
        }
    }
}
