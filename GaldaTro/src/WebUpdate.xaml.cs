using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using GaldaTro.Settings;

namespace GaldaTro
{
    /// <summary>
    /// Window for checking the web for updates
    /// </summary>
    public partial class WebUpdate : Window
    {
        /// <summary>
        /// thread class
        /// </summary>
        private Thread _workerThread;

        /// <summary>
        /// the web version
        /// </summary>
        private VersionInfo _webVersion;

        /// <summary>
        /// the local version
        /// </summary>
        private VersionInfo _localVersion;

        /// <summary>
        /// constructor
        /// </summary>
        public WebUpdate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// goto the update site
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">routed event argument (sender & handled status & event data of the event)</param>
        private void GotoUpdateSite(object sender, RoutedEventArgs e)
        {
            // The first entry with the id "updateURL" wins. The link is passed to Process.Start.
            foreach (var wl in AppComponents.XmlSettings.WebLinks)
            {
                if (wl.id == "updateURL")
                {
                    Process.Start(wl.link);
                    e.Handled = true;

                    // close window
                    Close();
                    return;
                }
            }

            e.Handled = true;
            // Shown when no link has the id "updateURL". The window stays open.
            AddMessage("Missing update URL!", AppComponents.MessageColorError);
        }
        
        /// <summary>
        /// handle event loaded of the window
        /// start new thread for checking the web
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">routed event argument (sender & handled status & event data of the event)</param>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Stays hidden unless CompareVersions finds at least one newer part.
            buttonGoto.Visibility = Visibility.Hidden;

            _workerThread = new Thread(WorkerThread) {Name = "Web Update thread"};
            _workerThread.Start();
        }

        /// <summary>
        /// get folder path for temp file
        /// </summary>
        /// <returns>path or null on fault</returns>
        private string GetTemp()
        {
            // Fallback order is TEMP, TMP, TMPDIR, then USERPROFILE. The first non-empty value is
            // used.
            string path = Environment.GetEnvironmentVariable("TEMP");
            if (string.IsNullOrEmpty(path))
            {
                path = Environment.GetEnvironmentVariable("TMP");
            }

            if (string.IsNullOrEmpty(path))
            {
                path = Environment.GetEnvironmentVariable("TMPDIR");
            }

            if (string.IsNullOrEmpty(path))
            {
                path = Environment.GetEnvironmentVariable("USERPROFILE");
            }

            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }

            // Reached only when all four variables are unset or empty.
            return null;
        }

        /// <summary>
        /// thread for checking the web
        /// we use the updateXML XML-tag of the settings
        /// </summary>
        private void WorkerThread()
        {
            AddMessage("start web check...", AppComponents.MessageColorText);

            // get update URL
            AddMessage("get update URL...", AppComponents.MessageColorText);
            string updateURL=null;
            // There is no break, so if several entries have the id "updateXML", the last one wins.
            foreach (var wl in AppComponents.XmlSettings.WebLinks)
            {
                if (wl.id == "updateXML")
                {
                    updateURL = wl.link;
                }
            }
            if (string.IsNullOrEmpty(updateURL))
            {
                AddMessage("The update URL is not defined!", AppComponents.MessageColorError, true);
                // Every exit from the worker calls WorkerThreadClosing so the window stops
                // treating the thread as active.
                WorkerThreadClosing();
                return;
            }
            
            // get temp folder
            string filename = GetTemp();
            if (string.IsNullOrEmpty(filename))
            {
                AddMessage("Missing folder for temporary files!", AppComponents.MessageColorError, true);
                WorkerThreadClosing();
                return;
            }
            // The file is always named revision.xml, so each run overwrites the previous download.
            filename = filename + "\\revision.xml";

            if (File.Exists(filename))
            {
                // Delete the old copy so that the File.Exists check after the download only sees a
                // file from this run.
                File.Delete(filename);
            }

            using var wc = new WebClient();
            
            AddMessage("Try to connect to update URL...", AppComponents.MessageColorText);
            string webContent=null;
            
            // try to download
            ServicePointManager.Expect100Continue = true;
            // This setting is process-wide and applies to every later connection made through
            // ServicePointManager, not just this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                wc.DownloadFile(updateURL, filename);
                if (File.Exists(filename))
                {
                    // load file without lock
                    var sr = new StreamReader(filename);
                    webContent = sr.ReadToEnd();
                    sr.Close();
                }
            }
            catch (WebException we)
            {

                // A WebException does not return: webContent stays null and the HttpWebRequest
                // fallback below gets a second try.
                AddMessage("URL: " + updateURL, AppComponents.MessageColorText);
                AddMessage(we.Message, AppComponents.MessageColorError, true);
            }
            catch (Exception ex)
            {
                // Any other failure ends the check with no fallback.
                AddMessage("Cannot connect to the update site!\n" + ex.Message, AppComponents.MessageColorError, true);
                WorkerThreadClosing();
                return;
            }

            // The fallback reads the response straight into memory and sends the default
            // credentials to both the server and the proxy.
            if (string.IsNullOrEmpty(webContent))
            {
                // use alternative (non script coding)
                try
                {
                    HttpWebRequest req = (HttpWebRequest) WebRequest.Create(updateURL);
                    req.Credentials = CredentialCache.DefaultCredentials;

                    req.Proxy.Credentials = CredentialCache.DefaultCredentials;

                    using HttpWebResponse response = (HttpWebResponse) req.GetResponse();
                    Console.WriteLine(response.StatusDescription);

                    Stream dataStream = response.GetResponseStream();
                    if (dataStream != null)
                    {
                        StreamReader reader = new StreamReader(dataStream);

                        webContent = reader.ReadToEnd();

                        reader.Close();
                        dataStream.Close();
                    }

                    response.Close();
                }
                catch (Exception ex)
                {
                    AddMessage("Cannot connect to the update site!", AppComponents.MessageColorError, true);
                    AddMessage("> " + ex.Message, AppComponents.MessageColorText);
                    AddMessage("Please check your proxy/firewall configuration!", AppComponents.MessageColorError,
                        true);

                    WorkerThreadClosing();
                    return;
                }
            }

            if (string.IsNullOrEmpty(webContent))
            {
                AddMessage("The update version information is not available!", AppComponents.MessageColorError, true);
                WorkerThreadClosing();
                return;
            }
            AddMessage("The content of the update site is read!", AppComponents.MessageColorText);

            _webVersion = new VersionInfo();
            if (!_webVersion.Load(webContent, this))
            {
                AddMessage("The update version information is erroneous!", AppComponents.MessageColorError, true);
                WorkerThreadClosing();
                return;
            }
            
            AddMessage("The update version information is loaded.", AppComponents.MessageColorText, true);

            // read the local version

            filename = AppDomain.CurrentDomain.BaseDirectory + @"Settings\revision.xml";
            if (!File.Exists(filename))
            {
                AddMessage("The local version information is not available!", AppComponents.MessageColorError, true);
                WorkerThreadClosing();
                return;
            }

            if (File.Exists(filename))
            {
                // load file without lock
                var sr = new StreamReader(filename);
                // webContent is reused here to hold the local file's text.
                webContent = sr.ReadToEnd();
                sr.Close();
            }
            
            _localVersion = new VersionInfo();
            if (!_localVersion.Load(webContent, this))
            {
                AddMessage("The local version information is erroneous!", AppComponents.MessageColorError, true);
                WorkerThreadClosing();
                return;
            }

            AddMessage("The local version information is loaded.", AppComponents.MessageColorText);

            // final compare
            if (CompareVersions())
            {
                AddMessage("Please open the update site and download the newer version!", AppComponents.MessageColorInfo,
                    true);
            }
            else
            {
                AddMessage("No update available!", Colors.Green, true);
            }

            WorkerThreadClosing();
        }

        /// <summary>
        /// thread closing
        /// </summary>
        private void WorkerThreadClosing()
        {
            // Runs on the UI thread, so WindowClosing sees null once the check has ended and skips
            // joining. Invoke blocks the worker until the UI thread has run it.
            Dispatcher.Invoke(() => { _workerThread = null; });
        }

        /// <summary>
        /// add a message to the listbox
        /// </summary>
        /// <param name="text">message text</param>
        /// <param name="col">message text color</param>
        /// <param name="bold">is the message bold?</param>
        private void AddMessage(string text, Color col, bool bold = false)
        {
            // listBox belongs to the UI thread, so the worker must marshal every message. Invoke
            // is synchronous, so messages appear in the order they were added.
            Dispatcher.Invoke(() =>
            {
                var tb = new TextBox {Text = text, Foreground = new SolidColorBrush(col), Background = null,BorderBrush  = null,IsReadOnly =  true};
                if (bold)
                {
                    tb.FontWeight = FontWeights.Bold;
                }


                listBox.Items.Add(tb);
            });
        }

        /// <summary>
        /// Window is closing
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">cancel event argument (sender & cancel)</param>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // thread still active ?
            if ((_workerThread != null) && (_workerThread != Thread.CurrentThread))
            {
                // Give the worker up to 200 ms to finish before aborting it. The thread is a
                // foreground thread, so a live worker would otherwise keep the process running
                // after the window is gone. A worker blocked in a download takes the abort only
                // when the call returns, so the second wait is bounded as well.
                _workerThread.Join(200);
                if (_workerThread.IsAlive)
                {
                    _workerThread.Abort();
                    _workerThread.Join(200);
                }
            }
        }

        /// <summary>
        /// compare the local version information with the web versions
        /// </summary>
        /// <returns>true if a version is newer</returns>
        private bool CompareVersions()
        {
            bool updateFound = false;

            // step throught the local versions
            foreach (var localEntry in _localVersion.Versions)
            {
                // Placeholder kept when no web entry has the same id; the id check below then
                // compares against its default id.
                VersionEntry webEntry = new VersionEntry();

                // search version in web
                foreach (var ve in _webVersion.Versions)
                {
                    if (localEntry.id == ve.id)
                    {
                        webEntry = ve;
                        break;
                    }
                }

                // compare web to local
                if (localEntry.id == webEntry.id)
                {
                    // newer version found?
                    var isNewer = false;
                    if (localEntry.v_major < webEntry.v_major)
                    {
                        isNewer = true;
                    }
                    else if (localEntry.v_major == webEntry.v_major)
                    {
                        if (localEntry.v_minor < webEntry.v_minor)
                        {
                            isNewer = true;
                        }
                        else if (localEntry.v_minor == webEntry.v_minor)
                        {
                            if (localEntry.v_sub1 < webEntry.v_sub1)
                            {
                                isNewer = true;
                            }
                            else if ((localEntry.v_sub1 == webEntry.v_sub1) && (localEntry.v_sub2 < webEntry.v_sub2))
                            {
                                isNewer = true;
                            }
                        }
                    }

                    if (isNewer)
                    {
                        AddMessage(localEntry.name + ": a new version is available on the update site!",
                            AppComponents.MessageColorInfo, true);
                        AddMessage("--------> local v" + localEntry.vtext + " --> WEB v" + webEntry.vtext,
                            AppComponents.MessageColorInfo);
                        updateFound = true;
                    }
                    else
                    {
                        AddMessage(localEntry.name + ": your version is up to date", Colors.Green);
                    }
                }
            }

            if (updateFound)
            {
                // CompareVersions runs on the worker thread, so the button must be shown through
                // the Dispatcher.
                Dispatcher.Invoke(() => { buttonGoto.Visibility = Visibility.Visible; });

            }
            return updateFound;
        }
    }
}
