/*
 * Builds the About dialog: it binds to the shared view model, sends hyperlink clicks through one
 * handler that opens a configured link or the link's own URI, and fills the GUI and firmware
 * version labels from a revision file beside the executable. It also fills two list boxes with
 * fixed text lines, making the first line of each bold. The firmware label shows the version held
 * by the device interface, not the version in the file, and says "not yet connected" until that
 * interface has a version date.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Documents;
using System.IO;
using System.Diagnostics;
using GaldaTro.Settings;

namespace GaldaTro {
    /// <summary>
    /// Displays information about the tool.
    /// </summary>
    public partial class AboutWindow : Window {
        static readonly String[] BriraraText = {
            "Example Devices AG", 
            "Musterweg 1", 
            "12345 Musterstadt",
            "Deutschland"
        };

        static readonly String[] AlnetraText = {
            "Example Tools GmbH",
            "Beispielstr. 2",
            "54321 Beispielstadt",
            "Deutschland"
        };

        public AboutWindow() {
            InitializeComponent();
            DataContext = AppComponents.CommonDataViewModel;

            //add event handlers for navigating in web browser
            briraraURL.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(Hyperlink_RequestNavigateEvent));
            evtelorURL.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(Hyperlink_RequestNavigateEvent));

            // The path is built from the executable's base directory; if the file is missing, both
            // version labels keep whatever text the XAML gives them.
            String revFile = AppDomain.CurrentDomain.BaseDirectory + "Settings\\revision.xml";
            if (File.Exists(revFile)) {
                StreamReader sr = new StreamReader(revFile);
                String xmlData = sr.ReadToEnd();
                sr.Close();

                VersionInfo versions = new VersionInfo();
                // If Load returns false, neither label is set.
                if (versions.Load(xmlData, this)) {
                    foreach (VersionEntry entry in versions.Versions) {
                        // Ids are compared exactly, and entries with any other id are skipped.
                        if (entry.id == "GUI") {
                            labelGUI.Content = "v" + entry.vtextBuild + ", creation date " + entry.date.ToShortDateString() + " " + entry.date.ToShortTimeString();
                        } else
                        if (entry.id == "Firmware") {
                            // A default DateTime means the interface has no firmware version yet.
                            // Otherwise the text is built like this: major 1, minor 5, sub1 3
                            // gives "v1.05 build 3, ...", because D2 pads the minor number to two
                            // digits.
                            if (AppComponents.RenrizaInterface.FwVersion.date != default(DateTime)) {
                                labelFirmware.Content = "v" + AppComponents.RenrizaInterface.FwVersion.v_major + "." + AppComponents.RenrizaInterface.FwVersion.v_minor.ToString("D2") + " build " +
                                    AppComponents.RenrizaInterface.FwVersion.v_sub1 + ", creation date " + AppComponents.RenrizaInterface.FwVersion.date.ToShortDateString() +
                                    " " + AppComponents.RenrizaInterface.FwVersion.date.ToShortTimeString();
                            } else {
                                labelFirmware.Content = "not yet connected";
                            }
                        }
                    }
                }
            }

            AddText(lbBrirara, BriraraText);
            AddText(lbEvtelor, AlnetraText);
        }
        /// <summary>
        /// The style depends on how many items the list box already holds, not on the position in
        /// txt. So the bold first line only appears when the list box starts empty, and every later
        /// line gets a -4 top and bottom margin to pack the lines tightly. Case 1 and default give
        /// the same result.
        /// </summary>
        private void AddText(ListBox lb, IEnumerable<String> txt) {
            foreach (String s in txt) {
                Label l = new Label() { Content = s };
                switch (lb.Items.Count) {
                    case 0:
                        l.FontWeight = FontWeights.Bold;
                        break;
                    case 1:
                        l.FontWeight = FontWeights.Normal;
                        l.Margin = new Thickness(0.0, -4.0, 0.0, -4.0);
                        break;
                    default:
                        l.FontWeight = FontWeights.Normal;
                        l.Margin = new Thickness(0.0, -4.0, 0.0, -4.0);
                        break;
                }
                lb.Items.Add(l);
            }
        }

        /// <summary>
        /// When the sender is a TextBlock, its Name is looked up among the configured web link ids
        /// and the first match is started instead of the hyperlink's own target. If there is no
        /// match, or the sender is anything else, the event's URI is opened.
        /// </summary>
        private static void Hyperlink_RequestNavigateEvent(Object sender, RequestNavigateEventArgs e) {
            if (sender is TextBlock) {
                TextBlock t = sender as TextBlock;
                foreach (WebLink lk in AppComponents.XmlSettings.WebLinks) {
                    if (lk.id == t.Name) {
                        Process.Start(lk.link);
                        e.Handled = true;
                        return;
                    }
                }
            }
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void CloseDialog(object sender, RoutedEventArgs e) {
            Close();
        }

        private void CheckUpdate(object sender, RoutedEventArgs e) {
            // Opens the update window modally, 80 right and 60 down from this window's top-left
            // corner.
            WebUpdate wu = new WebUpdate() { Left = Left + 80, Top = Top + 60 };
            wu.ShowDialog();
        }
    }
}
