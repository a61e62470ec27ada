/*
 * Loads the application's target configuration file once, at construction. The file is first
 * validated against its schema. Only a valid file is then read, one XDocument load per section,
 * into web links, targets, protocols, reset and slow-down settings, and the user manual path.
 * Targets and Protocols are public lists for other code, while Setting values go straight into the
 * shared AppComponents.RenrizaConfiguration. Failures end the application, with exit code 112
 * after a message box, or 200 after a console line when not in GUI mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Media.Effects;
using System.Xml;
using System.Xml.Schema;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.IO;
using GaldaTro.BootstrapLoader;
using System.Runtime.Remoting.Channels;

namespace GaldaTro.Settings
{
    public class XmlSettings
    {
        /// <summary>
        /// Relative path, so it and the schema path in VerifyXmlFile resolve against the current
        /// working directory.
        /// </summary>
        internal const string XmlPath                           = @"Settings\TargetConfiguration.xml";

        /// <summary>
        /// Records which load step is running so the error message can name it.
        /// </summary>
        private enum XmlLoadStatus
        {
            XmlLoadWebLinks = 0,
            XmlLoadTargets,
            XmlLoadProtocols,
            XmlLoadConfiguration,
            XmlLoadUserManual
        }

        internal class Setting
        {
            public static readonly string XmlResetDuration1 = "Reset_duration_1";
            public static readonly string XmlResetDuration2 = "Reset_duration_2";
            public static readonly string XmlResetVs = "Reset_VS";
            public static readonly string XmlSlowDown = "SlowDown";

            public string ID;
            public int Value;

            /// <summary>
            /// A missing attribute or non-integer Value gives ID "" and Value 0, which matches no
            /// known ID, so LoadConfiguration ignores such a Setting.
            /// </summary>
            public Setting(XElement setting) 
            {
                try
                {
                    ID = setting.Attribute("ID").Value;
                    Value = Int32.Parse(setting.Attribute("Value").Value);
                }
                catch (Exception)
                {
                    ID = "";
                    Value = 0;
                }
            }
        }

        internal class UserManual
        {
            private string _fullPath;
            private string id;
            public string Name { get; }
            public string FullPath { get { return _fullPath; } }

            public UserManual(XElement user_manual) 
            {
                id = user_manual.Attribute("ID").Value;
                Name = user_manual.Attribute("Name").Value;
                // Path.Combine returns Name unchanged when Name is already an absolute path.
                _fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Name);
            }
        }

        public List<WebLink> WebLinks { get; set; }
        public List<TargetConfig> Targets;
        public List<Protocol> Protocols;
        private string _umPath;
        public string UserManualPath { get { return _umPath; } }
        private List<string> ValidationMessages { get; set; }
        public bool GuiMode { get; set; }

        public XmlSettings(bool guiMode)
        {
            GuiMode = guiMode;
            try
            {
                // Exceptions from VerifyXmlFile, such as malformed XML or a missing file, land
                // here; errors in the later load steps are handled inside LoadXmlSettings.
                LoadXmlSettings(XmlPath);
            }
            catch(Exception e)
            {
                if (guiMode)
                {
                    MessageBox.Show("XML error: " + e.Message, "BriteVia - XML settings error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown(112);
                }
                else
                {
                    // Console mode prints the error and ends with exit code 200 instead of 112.
                    Console.WriteLine("XML error: " + e.Message, "RENRIZA_Cmd - XML settings error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(200);
                }
            }
        }

        private bool IsXmlValid()
        {
            // Also false before VerifyXmlFile has run, while the list is null. Warnings are
            // recorded too, so a file with only warnings counts as invalid.
            return ValidationMessages != null && ValidationMessages.Count == 0;
        }

        private void LoadWebLinks(string xmlPath)
        {
            IEnumerable<WebLink> weblinks = from lnk in XDocument.Load(xmlPath).Descendants("Link") select new WebLink(lnk);
            WebLinks = new List<WebLink>(weblinks);
        }

        private void LoadUserManual(string xmlPath)
        {
            // Built-in file name, used when the settings file has no UserManual element.
            _umPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uIO - STICK_UM_020_20141120.pdf");
            foreach (var ud in from lnk in XDocument.Load(xmlPath).Descendants("UserManual") select new UserManual(lnk))
            {
                // Only the first UserManual element is used.
                _umPath = ud.FullPath;
                break;
            }
        }

        /// <summary>
        /// Validation must run before loading. An invalid file shows its messages, shuts the
        /// application down with exit code 112 and returns without loading.
        /// </summary>
        private void LoadXmlSettings(string xmlPath)
        {
            VerifyXmlFile(xmlPath);
            if (!IsXmlValid())
            {
                DisplayValidationErrors(xmlPath);
                Application.Current.Shutdown(112);
                return;
            }

            // xls moves forward before each step, so the catch names the step that threw; a
            // failure in LoadProtocols reports "LIN protocols".
            XmlLoadStatus xls = XmlLoadStatus.XmlLoadWebLinks;
            try
            {
                LoadWebLinks(xmlPath);

                xls = XmlLoadStatus.XmlLoadTargets;
                LoadTargets(xmlPath);
                xls = XmlLoadStatus.XmlLoadProtocols;
                LoadProtocols(xmlPath);
                xls = XmlLoadStatus.XmlLoadConfiguration;
                LoadConfiguration(xmlPath);
                xls = XmlLoadStatus.XmlLoadUserManual;
                LoadUserManual(xmlPath);
            }
            catch(Exception e)
            {
                string msg = "ERROR: EXCEPTION" + e.Message + "\nThe exception occurred by loading the ";
                switch(xls)
                {
                    case XmlLoadStatus.XmlLoadConfiguration:
                        msg += "configuration";
                        break;
                    case XmlLoadStatus.XmlLoadProtocols:
                        msg += "LIN protocols";
                        break;
                    case XmlLoadStatus.XmlLoadTargets:
                        msg += "processor information";
                        break;
                    case XmlLoadStatus.XmlLoadUserManual:
                        msg += "User Manual";
                        break;
                    case XmlLoadStatus.XmlLoadWebLinks:
                        msg += "WEB links";
                        break;
                }
                msg += "\nMabye the XML file is corrupt!\nPlease reinstall the application!";
                MessageBox.Show(msg, "Fatal error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Steps after the failing one are not run.
                Application.Current.Shutdown(112);
            }
        }

        private void LoadConfiguration(string xmlPath) 
        {
            XDocument xdoc = XDocument.Load(xmlPath);
            // Written before the file is read, so a missing Reset_duration_1 or Reset_duration_2
            // leaves 200 or 47 ms in the shared configuration.
            AppComponents.RenrizaConfiguration.ResetDuration1 = 200;
            AppComponents.RenrizaConfiguration.ResetDuration2 = 47;

            // Later Settings with the same ID overwrite earlier ones; IDs other than the three
            // handled here are ignored.
            foreach (var setting in from elm in xdoc.Descendants("Setting") select new Setting(elm))
            {
                if (setting.ID == Setting.XmlResetDuration1)
                {
                    // A negative Value wraps when cast to uint, so -1 becomes 4294967295.
                    AppComponents.RenrizaConfiguration.ResetDuration1 = (uint)setting.Value;
                    Trace.WriteLine(setting.ID + " = " + AppComponents.RenrizaConfiguration.ResetDuration1 + "ms");
                }
                else if (setting.ID == Setting.XmlResetDuration2)
                {
                    AppComponents.RenrizaConfiguration.ResetDuration2 = (uint)setting.Value;
                    Trace.WriteLine(setting.ID + " = " + AppComponents.RenrizaConfiguration.ResetDuration2 + "ms");
                }
                else if (setting.ID == Setting.XmlSlowDown)
                {
                    AppComponents.RenrizaConfiguration.SlowDown = setting.Value;
                    Trace.WriteLine(setting.ID + " = " + AppComponents.RenrizaConfiguration.SlowDown + "%");
                }
            }
        }

        private void LoadProtocols(string xmlPath)
        {
            IEnumerable<Protocol> protocols = from lnk in XDocument.Load(xmlPath).Descendants("Protocol") select new Protocol(lnk);
            Protocols = new List<Protocol>(protocols);
        }

        private void LoadTargets(string xmlPath)
        {
            IEnumerable<TargetConfig> targets = from lnk in XDocument.Load(xmlPath).Descendants("Target") select new TargetConfig(lnk);
            Targets = new List<TargetConfig>(targets);
        }

        private void DisplayValidationErrors(string xmlPath)
        {
            // Each message goes on its own line after a dash, so messages a and b give "-a\r\n-b"
            // below the header.
            string message = string.Format("XML validation failed ({0}):\r\n\r\n-{1}", xmlPath, string.Join("\r\n-", ValidationMessages));
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                MessageBox.Show(Application.Current.MainWindow, message, "RENRIZA-Tool", MessageBoxButton.OK, MessageBoxImage.Information);
            }));
        }

        public void VerifyXmlFile(string path)
        {
            // A fresh list per call, so messages from an earlier validation never carry over.
            ValidationMessages = new List<string>();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            // Warnings reach the callback as well, and IsXmlValid treats any recorded entry as a
            // failure.
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;

            settings.ValidationEventHandler += new ValidationEventHandler(XmlValidationCallBack);
            // The schema is registered for the empty target namespace, matching a document with no
            // namespace.
            settings.Schemas.Add("", @"Settings\TargetConfiguration.xsd");
            using var validatingReader = XmlReader.Create(path, settings);
            // Reading to the end drives the validation. Schema problems go to the callback, but
            // malformed XML throws and is caught in the constructor. The reader is closed either
            // way.
            while (validatingReader.Read()) { }
        }

        private void XmlValidationCallBack(object sender, ValidationEventArgs vea)
        {
            if (vea.Exception != null)
            {
                // Schema exceptions carry a position, so their message is prefixed with the line
                // number.
                ValidationMessages.Add(string.Format("Line {0}: {1}", vea.Exception.LineNumber, vea.Exception.Message));
            }
            else
            {
                ValidationMessages.Add(vea.Message);
            }
        }
    }
}
