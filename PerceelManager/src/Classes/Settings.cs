using System;
using System.IO;
using System.Xml;
using Mivatix.Common;

namespace PerceelManager2009.Classes
{
    public class Settings
    {
        private readonly XmlDocument doc; //a single instance of XMLDocument class to work with settings XML outside constructor
        private readonly string settingsFile; //The filename for the XML file

        public SortMode Sort { get; set; }
        public ExportMode Export { get; set; }
        public ImportMode Import { get; set; }

        /// <summary>
        /// Defaults are assigned before the file is read. A missing user node, unknown elements or
        /// unparsable values therefore leave the defaults in place.
        /// </summary>
        public Settings(string file)
        {
            settingsFile = file;
            if (!File.Exists(settingsFile))
            {
                Create(settingsFile);
            }
            //First setup defaults
            Sort = SortMode.Name;
            Export = ExportMode.SBGuidanceKml;
            Import = ImportMode.SBGuidanceKml;
            doc = new XmlDocument();
            doc.Load(settingsFile);
            XmlNode UserSettings = doc.SelectSingleNode("settings/user");

            if (UserSettings != null)
                //loading record
                for (int i = 0; i < UserSettings.ChildNodes.Count; i++)
                {
                    // Element names are lower-cased, so "sortMethod", "SortMethod" and
                    // "SORTMETHOD" are all read.
                    string name = UserSettings.ChildNodes[i].Name.ToLower();
                    string value = UserSettings.ChildNodes[i].InnerText;
                    try
                    {
                        switch (name)
                        {
                            case "sortmethod":
                                // The cast does not check the enum range. Any integer is accepted
                                // as a mode.
                                Sort = (SortMode)int.Parse(value);
                                break;
                            case "exportmethod":
                                Export = (ExportMode)int.Parse(value);
                                break;
                            case "importmethod":
                                Import = (ImportMode)int.Parse(value);
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }//End of for-loop
        }

        /// <summary>
        /// Only called when the file does not exist. It first writes a bare settings root, then
        /// reloads it and adds a user node with the same defaults the constructor uses.
        /// </summary>
        private static void Create(string fileName)
        {
            //create a emty xml file here
            FileStream fs;
            fs = File.Create(fileName);
            XmlDocument settingsDocument = new XmlDocument();
            //create doc and xml-declaration	
            settingsDocument.AppendChild(settingsDocument.CreateXmlDeclaration("1.0", "utf-8", null));

            //create root element here
            settingsDocument.AppendChild(settingsDocument.CreateElement("settings"));
            settingsDocument.Save(fs);
            fs.Close();
            //save created XML-file before continuing for now.

            XmlTextReader xtr = new XmlTextReader(fileName);
            xtr.WhitespaceHandling = WhitespaceHandling.None;
            settingsDocument.Load(xtr);
            xtr.Close();

            //get root element (you can use XmlDocument.DocumentElement or XmlDocument.FirstChild)
            XmlElement root = settingsDocument.DocumentElement;
            if (root != null)
            {
                //create new element <user> and save it as XmlElement object
                XmlElement child = settingsDocument.CreateElement("user");

                XmlElement elem = settingsDocument.CreateElement("language");
                elem.InnerText = "EN";
                child.AppendChild(elem);

                elem = settingsDocument.CreateElement("sortMethod");
                elem.InnerText = ((int)SortMode.Name).ToString("D");
                child.AppendChild(elem);

                elem = settingsDocument.CreateElement("exportMethod");
                elem.InnerText = ((int)ExportMode.SBGuidanceKml).ToString("D");
                child.AppendChild(elem);

                elem = settingsDocument.CreateElement("importMethod");
                elem.InnerText = ((int)ImportMode.SBGuidanceKml).ToString("D");
                child.AppendChild(elem);

                elem = settingsDocument.CreateElement("includeRegistrationFiles");
                // bool.ToString gives "False", not "false".
                elem.InnerText = false.ToString();
                child.AppendChild(elem);
                root.AppendChild(child);
            }
            //let's save what we have now into xml file
            settingsDocument.Save(fileName);
        } //End of Settings.Create

        /// <summary>
        /// Store your settings in a xml file, overwriting existing settings
        /// </summary>
        public void Save()
        {
            //get the single root element called "settings" using the prototype of the XMlNode class 
            XmlNode nilOldSettingsNode = doc.SelectSingleNode("settings");
            //create a new node called "settings" using the prototype of the XmlElement class
            XmlElement xelNewSettingsNode = doc.CreateElement("settings");
            XmlElement xel_record = doc.CreateElement("user");

            XmlElement xel_temp = doc.CreateElement("sortMethod");
            xel_temp.InnerText = ((int)Sort).ToString("D");
            xel_record.AppendChild(xel_temp);
            xel_temp = doc.CreateElement("exportMethod");
            xel_temp.InnerText = ((int)Export).ToString("D");
            xel_record.AppendChild(xel_temp);
            xel_temp = doc.CreateElement("importMethod");
            xel_temp.InnerText = ((int)Import).ToString("D");
            xel_record.AppendChild(xel_temp);
            //Keep the other entries of the user node (language, includeRegistrationFiles)
            foreach (XmlNode xel_old in nilOldSettingsNode.SelectNodes("user/*"))
                if (xel_record[xel_old.Name] == null) xel_record.AppendChild(xel_old.CloneNode(true));

            //Place the instance xel_record created above in the settings XML node
            xelNewSettingsNode.AppendChild(xel_record);
            //Replace the settings node in the XmlDocument (doc) object with the newly created settings node
            doc.ReplaceChild(xelNewSettingsNode, nilOldSettingsNode);
            //Physically save it to disk
            doc.Save(settingsFile);
        } //End of Settings.Save
    } //End of class Settings
} //End of namespace PerceelManager2009.Classes
