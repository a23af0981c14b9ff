using System;
using System.Xml;

namespace NetAppUtils
{
    /// <summary>
    /// Saves the parameters of a singular critical sensor counter in an xml file
    /// </summary>
    public class SensorSetting
    {
        private readonly string fileName;
        private readonly XmlDocument localFile;
        private readonly string path;

        public SensorSetting(string path, string name)
        {
            localFile = new XmlDocument();
            localFile.XmlResolver = null;
            fileName = name;
            // The stored path is the full file path; the name is concatenated directly, so the
            // directory argument needs a trailing separator.
            this.path = path + fileName + ".xml";
        }

        /// <summary>
        /// Add a counter with the specified key and value 
        /// </summary>
        public void AddCounter(string key, string value)
        {
            try
            {
                // Each operation reloads from disk, so changes made since the last call are picked
                // up and the in-memory document is always replaced.
                localFile.Load(path);

                var newCounter = localFile.CreateElement("Counter");
                // The key becomes an attribute name, so it must be a valid XML name or
                // CreateAttribute throws.
                var newAttribute = localFile.CreateAttribute(key);
                newAttribute.Value = value;
                newCounter.Attributes.Append(newAttribute);

                //Add it after the last Counter of the document
                localFile.DocumentElement.InsertAfter(newCounter, localFile.DocumentElement.LastChild);

                localFile.Save(path);
            }
            catch (Exception ex)
            {
                throw new Exception("Error adding a Counter", ex);
            }
        }


        /// <summary>
        /// Set the value of an existing counter defined by a key
        /// </summary>
        public void SetCounter(string key, string value)
        {
            try
            {
                localFile.Load(path);

                // check if the counter is there
                foreach (XmlElement counter in localFile.DocumentElement.ChildNodes)
                {
                    // Only the first element that has the key is updated, and a missing key leaves
                    // the file unchanged except for being saved again.
                    if (counter.HasAttribute(key))
                    {
                        counter.SetAttribute(key, value);
                        break;
                    }
                }
                localFile.Save(path);
            }
            catch (XmlException ex)
            {
                throw new Exception("Error in SetCounter", ex);
            }
        }

        /// <summary>
        /// Retrieves the value of the counter defined by the key in the counter-file of the path
        /// </summary>
        public T GetCounter<T>(string key)
        {
            localFile.Load(path);

            XmlElement counter = null;
            foreach (XmlElement child in localFile.DocumentElement.ChildNodes)
            {
                counter = child;
                // If no element has the key, counter ends as the last child, whose GetAttribute
                // returns "", and the conversion then fails; an empty root leaves counter null.
                if (counter.HasAttribute(key)) break;
            }
            return Utils.Convert<T>(counter.GetAttribute(key), "convert " + key);
        }

        /// <summary>
        /// Create a new history-file with the given path
        /// </summary>
        public void CreateFile()
        {
            try
            {
                //Create the xmldeclaration, first child of the document
                var declarationNode = localFile.CreateXmlDeclaration("1.0", "UTF-8", null);
                // The declaration must come before the root, because an XML document allows only
                // one root element after it.
                localFile.AppendChild(declarationNode);

                //Create the root element "Counters"
                XmlElement root = localFile.CreateElement("Counters");
                localFile.AppendChild(root);

                localFile.Save(path);
            }
            catch (Exception ex)
            {
                throw new Exception("Could not create Counter-File", ex);
            }
        }

        /// <summary>
        /// Checks if the given key already exists in the counter-file
        /// </summary>
        public bool CounterExists(string key)
        {
            try
            {
                // Any load failure, including a missing file, is reported with the file path.
                localFile.Load(path);

                //Cycle through the list of childs to check if the key exists already
                foreach (XmlElement child in localFile.DocumentElement.ChildNodes)
                {
                    if (child.HasAttribute(key))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed loading Counter from File in path " + path, ex);
            }
        }
    }
}
