/*
 * Keeps two lists of earlier entered strings and saves or loads them as XML in a Setting.xml file
 * beside the running assembly. Loading replaces the caller's reference with a newly deserialized
 * instance, whose file path comes from its own constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;


namespace VSS2VCS
{
    public class Setting
    {
        /// <summary>
        /// Private, so XmlSerializer neither writes nor reads it; every instance sets it again in
        /// the constructor.
        /// </summary>
        readonly string XmlFileName;
        public List<string> RepositoryHistory { get; set; }
        public List<string> OutputHistory { get; set; }

        public bool SaveSetting(Setting inins_setting)
        {
            var serializer =
              new System.Xml.Serialization.XmlSerializer(typeof(Setting));

            // FileMode.Create empties an existing file, so a failed Serialize can leave
            // Setting.xml incomplete.
            var fileStream = new System.IO.FileStream(XmlFileName, System.IO.FileMode.Create);
            try
            {

                serializer.Serialize(fileStream, inins_setting);
            }
            catch (Exception )
            {
                fileStream.Close();
                return false;
            }
            fileStream.Close();
            return true;
        }

        /// <summary>
        /// Returns false when the file is missing or cannot be deserialized; refins_setting is only
        /// assigned after Deserialize succeeds.
        /// </summary>
        public bool LoadSetting(ref Setting refins_setting)
        {
            var serializer =
              new System.Xml.Serialization.XmlSerializer(typeof(Setting));

            if (!System.IO.File.Exists(XmlFileName))
            {
                return false;
            }

            var fileStream = new System.IO.FileStream(XmlFileName, System.IO.FileMode.Open);

            try
            {
                refins_setting = (Setting)serializer.Deserialize(fileStream);
            }
            catch (Exception)
            {
                fileStream.Close();
                return false;
            }
            fileStream.Close();
            return true;
        }

        public Setting()
        {
            // The path is built with a backslash, so the file always sits in the folder of the
            // executing assembly.
            XmlFileName = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) +
                "\\Setting.xml";
            RepositoryHistory = new List<string>();
            OutputHistory = new List<string>();
        }
    }
}
