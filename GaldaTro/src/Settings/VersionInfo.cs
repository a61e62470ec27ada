/*
 * Turns an XML text of Parameter elements into an array of VersionEntry records, one per element
 * in document order. Load first rejects text without an XML declaration or with an html tag. It
 * then reads each Parameter's ID, Name, Version and Date attributes and splits the version into
 * four numbers. Problems are shown in a message box owned by the given window and reported by
 * returning false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace GaldaTro.Settings
{
    public class VersionEntry
    {
        public string id;
        public string name;
        public int v_major;
        public int v_minor;
        public int v_sub1;
        public int v_sub2;
        public DateTime date;
        /// <summary>
        /// Unlike the number fields, vtext and vtextBuild are not set by the constructor and stay
        /// null until Load fills them.
        /// </summary>
        public string vtext;
        public string vtextBuild;

        public VersionEntry()
        {
            id = "";
            name = "";
            date = DateTime.MinValue;
            v_major = 0;
            v_minor = 0;
            v_sub1 = 0;
            v_sub2 = 0;
        }
    }

    public class VersionInfo
    {
        public VersionEntry[] Versions { get; private set; }

        //---------------------------------------------------------------------------------------------
        private class Parameter
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Version { get; set; }
            public string Date { get; set; }

            public Parameter(XElement p)
            {
                // All four attributes must be present; a missing one throws when Value is read,
                // and Load's catch turns that into a message and false.
                Id = p.Attribute("ID").Value.ToString();
                Name = p.Attribute("Name").Value.ToString();
                Version = p.Attribute("Version").Value.ToString();
                Date = p.Attribute("Date").Value.ToString();
            }
        }
        //---------------------------------------------------------------------------------------------

        //---------------------------------------------------------
        public VersionInfo()
        {
            Versions = null;
        }
        public bool Load(String xmlContent, Window parent)
        {
            // Plain substring tests: the text must contain "<?xml" somewhere and must not contain
            // "<html" anywhere.
            if (!xmlContent.Contains("<?xml") || xmlContent.Contains("<html"))
            {
                // Dispatcher.Invoke shows the box on the window's thread and waits for it, so Load
                // may run on another thread.
                parent.Dispatcher.Invoke(new Action(() =>
                        MessageBox.Show(parent, "The XML file contains no valid version information.\n", "XML error")
                ));
                return false;
            }
            try
            {
                // extract parameters
                var parameters = from lnk in XDocument.Parse(xmlContent).Descendants("Parameter") select new Parameter(lnk);
                // Building the list runs the query and every Parameter constructor, so a bad
                // element throws here, before Versions is replaced, and the previous array stays.
                var loadParam = new System.Collections.Generic.List<Parameter>(parameters);
                Versions = new VersionEntry[loadParam.Count()];
                int index = 0;
                foreach (Parameter prm in loadParam)
                {
                    Versions[index] = new VersionEntry();
                    Versions[index].id = prm.Id;
                    Versions[index].name = prm.Name;
                    // DateTime.TryParse uses the current culture; unreadable text gives MinValue.
                    if (!DateTime.TryParse(prm.Date, out Versions[index].date))
                    {
                        Versions[index].date = DateTime.MinValue;
                    }
                    Versions[index].vtext = prm.Version;
                    // " build " becomes a dot so both separators split alike, so "2.05 build 17.3"
                    // gives 2, 5, 17 and 3. Parts after the fourth are ignored and an unreadable
                    // part counts as 0.
                    string[] numbers = prm.Version.Replace(" build ", ".").Split('.');

                    Versions[index].v_major = 0;
                    Versions[index].v_minor = 0;
                    Versions[index].v_sub1 = 0;
                    Versions[index].v_sub2 = 0;
                    for (int n = 0; n < numbers.Length; n++)
                    {
                        switch (n)
                        {
                            case 0:
                                if (!Int32.TryParse(numbers[n], out Versions[index].v_major))
                                {
                                    Versions[index].v_major = 0;
                                }
                                break;
                            case 1:
                                if (!Int32.TryParse(numbers[n], out Versions[index].v_minor))
                                {
                                    Versions[index].v_minor = 0;
                                }
                                break;
                            case 2:
                                if (!Int32.TryParse(numbers[n], out Versions[index].v_sub1))
                                {
                                    Versions[index].v_sub1 = 0;
                                }
                                break;
                            case 3:
                                if (!Int32.TryParse(numbers[n], out Versions[index].v_sub2))
                                {
                                    Versions[index].v_sub2 = 0;
                                }
                                break;
                        }
                    }
                    // Minor is padded to two digits, and the fourth number is appended only when
                    // non-zero. The example above becomes "2.05 build 17.03", and "1.2" becomes
                    // "1.02 build 0".
                    Versions[index].vtextBuild = Versions[index].v_major.ToString() + "." + Versions[index].v_minor.ToString("D2") + " build " + Versions[index].v_sub1.ToString();
                    if (Versions[index].v_sub2 != 0) Versions[index].vtextBuild += "." + Versions[index].v_sub2.ToString("D2");
                    index++;
                }
            }
            catch (Exception ex)
            {
                // The message repeats the whole input text before the exception message.
                parent.Dispatcher.Invoke(new Action(() =>
                        MessageBox.Show(parent, "An error occurred during parsing the version information:\n" + xmlContent + "...\n" + ex.Message, "XML error")
                ));
                return false;
            }
            return true;
        }
    }
}
