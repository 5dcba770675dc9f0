/*
 * Writes the document and the substation catalog as XML into the local replica folder, or the
 * offline folder in offline test mode, and copies them to the TMS server when not offline. It also
 * builds an update package for the server. The package combines lines generated from the
 * document's model items with command lines copied from a substation data file, but only for
 * substations whose version in that file matches the catalog. Any mismatch is reported and stops
 * the upload. UpgradeFiles converts older-format catalog and data files into the newer tag names
 * that SendDataToServer and the catalog writer use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Globalization;
using System.Security;
using System.Text;
using System.Windows.Forms;
using TallaNix.Model;
using TallaNix.Model.Canvas;
using Northwoods.Go;

namespace TallaNix.Io
{
	public class Saver : IDisposable
	{
	    private readonly AppInfrastructure _infr;
	    /// <summary>
	    /// Set only through the constructor; no method shown here reads it.
	    /// </summary>
	    private bool _isSendDataToServer;

        public Saver(bool isSendDataToServer)
        {
            _infr = AppInfrastructure.Instance;
	        IsSendDataToServer = isSendDataToServer;
        }

	    public bool IsSendDataToServer
	    {
	        get { return _isSendDataToServer; }
	        private set { _isSendDataToServer = value; }
	    }

        public void Dispose()
        {
        }

        public void SaveDoc()
        {
            var doc = _infr.GetDoc();
            // Both SaveDoc and SaveDocForCheckpoint let the document prepare itself with this
            // saver before it is serialized.
            doc.ProceedBeforeSave(this);

            // Путь к локальным копиям файлов на клиенте TMS.
            var replicaPath = !Program.IsOfflineTest
                ? _infr.GetReplicaTmsPath()
                : _infr.GetOfflinePath();

            // Имя файла с позициями подстанций на общей схеме Европы.
            var filePathName = Utils.GetGeneralSchemeFileName();

            // Абсолютный путь к файлу на клиенте TMS.
            var filePath = Path.Combine(replicaPath, filePathName);

            // The local file is written first and the server copy is made from it, so the server
            // receives exactly what was written locally.
            WriteFile(doc, filePath);

            if (Program.IsOfflineTest)
                return;

            // Копируем на сервер TMS.
            _infr.WriteServerFile(_infr.GetServerRelativeTmsPath(filePathName), filePath, true);
        }

	    /// <summary>
	    /// Unlike SaveDoc, the checkpoint file stays local and is never copied to the server; its
	    /// name comes from the checkpoint passed in.
	    /// </summary>
	    public void SaveDocForCheckpoint(CheckpointInfo checkpoint)
	    {
	        var doc = _infr.GetDoc();
	        doc.ProceedBeforeSave(this);

	        // Путь к локальным копиям файлов на клиенте TMS.
	        var replicaPath = !Program.IsOfflineTest
	            ? _infr.GetReplicaTmsPath()
	            : _infr.GetOfflinePath();

	        // Имя файла
	        var filePathName = Utils.GetCheckpointFileName(checkpoint);

	        // Абсолютный путь к файлу на клиенте TMS.
	        var filePath = Path.Combine(replicaPath, filePathName);

	        WriteFile(doc, filePath);
	    }

	    /// <summary>
	    /// If XmlWriter.Create throws, xw stays null and nothing is closed; otherwise Close in
	    /// finally flushes and releases the file even when serialization fails.
	    /// </summary>
	    private void WriteFile(Doc doc, string filePath)
	    {
	        XmlWriter xw = null;
	        try
	        {
	            var xmlsettings = new XmlWriterSettings();
	            xmlsettings.Indent = true;
                xw = XmlWriter.Create(filePath, xmlsettings);
	            DocXmlWriter.WriteFile(doc, xw);
	        }
	        finally
	        {
	            if (xw != null)
	                xw.Close();
	        }
	    }

        public void SaveSubstationCatalog(ICollection<Substation> subCollection)
	    {
            // Имя файла с общим каталогом подстанций.
            var filePathName = Utils.GetSubstationCatalogFileName();

	        // Абсолютный путь к файлу на клиенте TMS.
            string filePath;
            // Online, the replica path overload takes the file name itself; offline, the name is
            // joined to the offline folder.
            if (!Program.IsOfflineTest)
            {
                // Абсолютный путь к файлу на клиенте TMS.
                filePath = _infr.GetReplicaTmsPath(filePathName);
            }
            else
            {
                filePath = Path.Combine(_infr.GetOfflinePath(), filePathName);
            }

            WriteFile(subCollection, filePath);

	        if (Program.IsOfflineTest)
	            return;

            // Копируем на сервер TMS.
            _infr.WriteServerFile(_infr.GetServerRelativeTmsPath(filePathName), filePath, true);
        }

	    /// <summary>
	    /// Writes root/subs/sub elements, with v children per voltage level and p children per
	    /// point. Create sits outside the try because a failed Create leaves no writer to close.
	    /// </summary>
	    private void WriteFile(ICollection<Substation> subCollection, string filePath)
	    {
            var xmlsettings = new XmlWriterSettings { Indent = true, IndentChars = " " };
            XmlWriter xw = XmlWriter.Create(filePath, xmlsettings);
	        try
	        {
	            xw.WriteStartElement("root"); // root
                xw.WriteStartElement("subs");
	            foreach (var sub in subCollection)
	            {
	                WriteSubstation(xw, sub);
	            }
                xw.WriteEndElement(); // subs
                xw.WriteEndElement(); // root
	        }
	        finally
	        {
	            xw.Close();
	        }
        }

	    private static void WriteSubstation(XmlWriter writer, Substation sub)
	    {
	        writer.WriteStartElement("sub");
	        // Invariant culture keeps numbers free of locale separators; ver holds the Timestamp
	        // that SendDataToServer compares with the data file version.
	        writer.WriteAttributeString("gid", sub.GlobalId.ToString(CultureInfo.InvariantCulture));
	        writer.WriteAttributeString("ver", sub.Timestamp.ToString(CultureInfo.InvariantCulture));
	        writer.WriteAttributeString("name", sub.Name);
            // NeedSend is stored as "1" or "0".
            writer.WriteAttributeString("needSend", sub.NeedSend ? "1" : "0");
	        // A null collection simply gives an element with no children.
	        if (sub.VoltageLevels != null)
	            foreach (var voltage in sub.VoltageLevels)
                    WriteVoltageLevel(writer, voltage);
            writer.WriteEndElement();
        }

	    private static void WriteVoltageLevel(XmlWriter writer, VoltageLevel voltage)
	    {
            writer.WriteStartElement("v");
            writer.WriteAttributeString("volt", voltage.VoltageInVolts.ToString(CultureInfo.InvariantCulture));
	        if (voltage.Points != null)
	            foreach (var point in voltage.Points)
                    WritePoint(writer, point);
            writer.WriteEndElement();
        }

	    private static void WritePoint(XmlWriter writer, SubstationPoint point)
	    {
            writer.WriteStartElement("p");
            writer.WriteAttributeString("gid", point.GlobalId.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("bay", point.BayName);
            writer.WriteAttributeString("name", point.Name);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Builds the update package from the scheme data file read as code page 1251, whose header
        /// lines look like the scheme tag in the comment below, then clears NeedSend, saves the
        /// catalog and uploads.
        /// </summary>
        public void SendDataToServerOld(bool allData)
        {
            // Временно
	        allData = true;

            // Имя файла
            var updateFileName = Utils.GetServerUpdateFileName();

            // Имя файла схем
            var dataFileName = Utils.GetSchemeDataFileNameOld();

            // Абсолютный путь к файлам на клиенте TMS.
            string updateFilePath;
            string dataFilePath;
            if (!Program.IsOfflineTest)
            {
                updateFilePath = _infr.GetReplicaTmsPath(updateFileName);
                dataFilePath = _infr.GetReplicaTmsPath(dataFileName);

                // Копируем локальную версию файла с сервера TMS.
                bool fileNotFound;
                _infr.EnsureReplicaFile(_infr.GetServerRelativeTmsPath(dataFileName),
                   dataFilePath,
                   out fileNotFound);
            }
            else
            {
                updateFilePath = Path.Combine(_infr.GetOfflinePath(), updateFileName);
                dataFilePath = Path.Combine(_infr.GetOfflinePath(), dataFileName);
            }

            var doc = _infr.GetDoc();
            var subCollection = _infr.GetSubstationCollection(false, false, true);

            string allUnionIds = null;
            if (!allData)
            {
                var unionIds = new List<int>();
                unionIds.AddRange(subCollection.Where(sub => sub.NeedSend).Select(sub => sub.GlobalId));

                allUnionIds = string.Join(",", unionIds);
            }

            var errorSchemes = new List<Substation>();
            var okSchemes = new List<Substation>();
            Substation currScheme = null;

            // Source is read as Windows-1251 and the package is written as UTF-8, matching the XML
            // declaration written next.
            using (var reader = new StreamReader(dataFilePath, Encoding.GetEncoding(1251)))
            using (var writer = new StreamWriter(updateFilePath, false, Encoding.UTF8))
            {
                // The package is assembled as raw text. Property values are joined into the
                // attribute escaped as XML text.
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                writer.WriteLine("<InterfaceQUANOVANConfig>");
                // 65535:65000:1 - ITEM_UNION_CHANGE_WHERE
                // allchanged=1 - флаг автоматического перенаправления всех полей в кластерах OPC
                writer.WriteLine("<cmd v=\"" + "[65535:65000:1]`allchanged=1" + "\" />");
                // Each valid model item with at least one property becomes one line: for
                // properties a=1 and b=2 it is [GeneralSchemeId:ItemType:ItemId]`a=1`b=2.
                // SecurityElement.Escape turns the characters < > & " ' into entities so the line
                // stays inside the v attribute.
                foreach (GoObject goItem in doc)
                {
                    var item = goItem as IServerModelItem;
                    if (item == null) 
                        continue;
                    if (!item.IsValid())
                        continue;

                    var props = item.GetProperties();
                    if (props == null || props.Length == 0)
                        continue;
                    var line = String.Join("`", props);
                    line = String.Format("[{0}:{1}:{2}]`{3}", Utils.GeneralSchemeId, item.ItemType, item.ItemId, line);
                    writer.WriteLine("<cmd v=\"" + SecurityElement.Escape(line) + "\" />");
                }

                // Items of UnitedLinkCollection are emitted in the same format as the document
                // objects above.
                foreach (var item in doc.UnitedLinkCollection)
                {
                    var serverItem = item as IServerModelItem;
                    if (serverItem == null)
                        continue;
                    if (!serverItem.IsValid())
                        continue;

                    var props = serverItem.GetProperties();
                    if (props == null || props.Length == 0)
                        continue;
                    var line = String.Join("`", props);
                    line = String.Format("[{0}:{1}:{2}]`{3}", Utils.GeneralSchemeId, serverItem.ItemType, serverItem.ItemId, line);
                    writer.WriteLine("<cmd v=\"" + SecurityElement.Escape(line) + "\" />");
                }

                // Only cmd lines are copied, and only while the most recent header matched a known
                // substation with an equal version; every other line, including closing tags, is
                // dropped. No trimming is done, so an indented cmd line does not match StartsWith.
                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    if (line.StartsWith("<cmd"))
                    {
                        // Пропускаем строку, если она не относится к текущей копируемой схеме.
                        if (currScheme != null)
                        {
                            writer.WriteLine(line);
                        }
                    }
                    else if (line.StartsWith("<scheme "))
                    {
                        currScheme = null;
                        // <scheme id="465414" timestamp="1478593566">

                        line = line.Substring(8, line.Length - 9);

                        var tokens = line.Split(new[] { '=', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length < 4)
                            continue;
                        if (!tokens[0].Equals("id", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!tokens[2].Equals("timestamp", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var strId = tokens[1];
                        strId = strId.Substring(1, strId.Length - 2);
                        // The quotes are stripped before parsing; a non-numeric id or version
                        // throws out of the method with the writer closed by the using block.
                        var unionId = int.Parse(strId);

                        // An unknown id leaves currScheme null, so that header's cmd lines are
                        // skipped.
                        var sub = subCollection.Find(unionId);
                        if (sub == null)
                            continue;
                        if (!allData && !sub.NeedSend)
                            continue;

                        var strTs = tokens[3];
                        strTs = strTs.Substring(1, strTs.Length - 2);
                        var ts = uint.Parse(strTs);

                        // A version differing from the catalog Timestamp marks the substation and
                        // lists it; an equal one makes it current so its commands are copied.
                        if (sub.Timestamp != ts)
                        {
                            sub.IsDataError = true;
                            errorSchemes.Add(sub);
                        }
                        else
                        {
                            sub.IsDataError = false;
                            currScheme = sub;
                            okSchemes.Add(sub);
                        }
                    }
                }

                writer.WriteLine("</InterfaceQUANOVANConfig>");
            }

            // On any mismatch the update file has already been written locally, but NeedSend is
            // kept, the catalog is not saved and nothing is uploaded.
            if (errorSchemes.Count > 0)
            {
                MessageBoxUtils.ShowList(errorSchemes, "Разные версии данных для следующих схем / подстанций:");
                return;
            }

            // NeedSend is cleared before the catalog is saved so that needSend="0" is persisted.
            foreach (var sub in okSchemes)
            {
                sub.NeedSend = false;
            }

            SaveSubstationCatalog(subCollection);

            if (Program.IsOfflineTest)
                return;

            // The package goes to the server only after the catalog has been written and copied.
            _infr.WriteServerFile(_infr.GetServerRelativeTmsPath(updateFileName), updateFilePath, true);
        }

        /// <summary>
        /// Same flow as SendDataToServerOld, but reads the substation union file as UTF-8, the
        /// encoding UpgradeSchemeData writes it in, with headers of the form sub id ver.
        /// </summary>
        public void SendDataToServer(bool allData)
        {
            // Временно
	        allData = true;

            // Имя файла
            var updateFileName = Utils.GetServerUpdateFileName();

            // Имя файла схем
            var dataFileName = Utils.GetSubstationUnionFileName();

            // Абсолютный путь к файлам на клиенте TMS.
            string updateFilePath;
            string dataFilePath;
            if (!Program.IsOfflineTest)
            {
                updateFilePath = _infr.GetReplicaTmsPath(updateFileName);
                dataFilePath = _infr.GetReplicaTmsPath(dataFileName);

                // Копируем локальную версию файла с сервера TMS.
                bool fileNotFound;
                _infr.EnsureReplicaFile(_infr.GetServerRelativeTmsPath(dataFileName),
                   dataFilePath,
                   out fileNotFound);
            }
            else
            {
                updateFilePath = Path.Combine(_infr.GetOfflinePath(), updateFileName);
                dataFilePath = Path.Combine(_infr.GetOfflinePath(), dataFileName);
            }

            var doc = _infr.GetDoc();
            var subCollection = _infr.GetSubstationCollection(false, false, true);

            string allUnionIds = null;
            if (!allData)
            {
                var unionIds = new List<int>();
                unionIds.AddRange(subCollection.Where(sub => sub.NeedSend).Select(sub => sub.GlobalId));

                allUnionIds = string.Join(",", unionIds);
            }

            var errorSchemes = new List<Substation>();
            var okSchemes = new List<Substation>();
            Substation currScheme = null;

            using (var reader = new StreamReader(dataFilePath, Encoding.UTF8))
            using (var writer = new StreamWriter(updateFilePath, false, Encoding.UTF8))
            {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                writer.WriteLine("<InterfaceQUANOVANConfig>");
                // 65535:65000:1 - ITEM_UNION_CHANGE_WHERE
                // allchanged=1 - флаг автоматического перенаправления всех полей в кластерах OPC
                writer.WriteLine("<cmd v=\"" + "[65535:65000:1]`allchanged=1" + "\" />");
                foreach (GoObject goItem in doc)
                {
                    var item = goItem as IServerModelItem;
                    if (item == null) 
                        continue;
                    if (!item.IsValid())
                        continue;

                    var props = item.GetProperties();
                    if (props == null || props.Length == 0)
                        continue;
                    var line = String.Join("`", props);
                    line = String.Format("[{0}:{1}:{2}]`{3}", Utils.GeneralSchemeId, item.ItemType, item.ItemId, line);
                    writer.WriteLine("<cmd v=\"" + SecurityElement.Escape(line) + "\" />");
                }

                foreach (var item in doc.UnitedLinkCollection)
                {
                    var serverItem = item as IServerModelItem;
                    if (serverItem == null)
                        continue;
                    if (!serverItem.IsValid())
                        continue;

                    var props = serverItem.GetProperties();
                    if (props == null || props.Length == 0)
                        continue;
                    var line = String.Join("`", props);
                    line = String.Format("[{0}:{1}:{2}]`{3}", Utils.GeneralSchemeId, serverItem.ItemType, serverItem.ItemId, line);
                    writer.WriteLine("<cmd v=\"" + SecurityElement.Escape(line) + "\" />");
                }

                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    if (line.StartsWith("<cmd"))
                    {
                        // Пропускаем строку, если она не относится к текущей копируемой схеме.
                        if (currScheme != null)
                        {
                            writer.WriteLine(line);
                        }
                    }
                    else if (line.StartsWith("<sub "))
                    {
                        currScheme = null;
                        // <sub id="465414" ver="1478593566">

                        line = line.Substring(5, line.Length - 6);

                        var tokens = line.Split(new[] { '=', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length < 4)
                            continue;
                        if (!tokens[0].Equals("id", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!tokens[2].Equals("ver", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var strId = tokens[1];
                        strId = strId.Substring(1, strId.Length - 2);
                        var unionId = int.Parse(strId);

                        var sub = subCollection.Find(unionId);
                        if (sub == null)
                            continue;
                        if (!allData && !sub.NeedSend)
                            continue;

                        var strTs = tokens[3];
                        strTs = strTs.Substring(1, strTs.Length - 2);
                        var ts = uint.Parse(strTs);

                        if (sub.Timestamp != ts)
                        {
                            sub.IsDataError = true;
                            errorSchemes.Add(sub);
                        }
                        else
                        {
                            sub.IsDataError = false;
                            currScheme = sub;
                            okSchemes.Add(sub);
                        }
                    }
                }

                writer.WriteLine("</InterfaceQUANOVANConfig>");
            }

            if (errorSchemes.Count > 0)
            {
                MessageBoxUtils.ShowList(errorSchemes, "Разные версии данных для следующих схем / подстанций:");
                return;
            }

            foreach (var sub in okSchemes)
            {
                sub.NeedSend = false;
            }

            SaveSubstationCatalog(subCollection);

            if (Program.IsOfflineTest)
                return;

            _infr.WriteServerFile(_infr.GetServerRelativeTmsPath(updateFileName), updateFilePath, true);
        }

        /// <summary>
        /// The catalog is converted before the data file; each step does nothing once its
        /// new-format file exists.
        /// </summary>
        public void UpgradeFiles()
	    {
	        UpgradeSchemeCatalog();
	        UpgradeSchemeData();
	    }

        private void UpgradeSchemeCatalog()
        {
            // Имя файла с общим каталогом подстанций (ранее схем).
	        var oldFilePathName = Utils.GetSchemeCatalogFileNameOld();
	        // Теперь имя файла с общим каталогом подстанций.
	        var newFileName = Utils.GetSubstationCatalogFileName();

	        // Абсолютный путь к файлам на клиенте TMS.
	        string oldFilePath;
	        string newFilePath;
	        if (!Program.IsOfflineTest)
	        {
	            oldFilePath = _infr.GetReplicaTmsPath(oldFilePathName);
	            newFilePath = _infr.GetReplicaTmsPath(newFileName);

                // Копируем локальную версию файла с сервера TMS.
	            bool fileNotFound;
                _infr.EnsureReplicaFile(_infr.GetServerRelativeTmsPath(oldFilePathName), oldFilePath, out fileNotFound);
	            // The fileNotFound result is not checked here; the File.Exists test below decides
	            // whether conversion runs.
	            _infr.EnsureReplicaFile(_infr.GetServerRelativeTmsPath(newFileName), newFilePath, out fileNotFound);
            }
	        else
	        {
                oldFilePath = Path.Combine(_infr.GetOfflinePath(), oldFilePathName);
                // Новый абсолютный путь к файлу.
                newFilePath = Path.Combine(_infr.GetOfflinePath(), newFileName);
	        }

	        // Once the new-format file is present after the replica refresh, conversion is
	        // skipped, so it runs only while that file is missing.
	        if (File.Exists(newFilePath))
                return;

            using (var reader = new StreamReader(oldFilePath, Encoding.UTF8))
            using (var writer = new StreamWriter(newFilePath, false, Encoding.UTF8))
            {
                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    // Lines are trimmed and blank lines dropped, so the converted file loses its
                    // indentation.
                    line = line.Trim();
                    if (line == "")
                        continue;

                    // Any line starting with <schemes becomes a bare <subs>, dropping attributes
                    // the opening tag had.
                    if (line.StartsWith("<schemes"))
                    {
                        writer.WriteLine("<subs>");
                    }
                    else if (line.StartsWith("</schemes>"))
                    {
                        writer.WriteLine("</subs>");
                    }
                    else if (line.StartsWith("<sch "))
                    {
                        // Renames sch elements to sub while keeping their attributes and children
                        // lines as they are.
                        line = line.Replace("<sch ", "<sub ");
                        writer.WriteLine(line);
                    }
                    else if (line.StartsWith("</sch>"))
                    {
                        writer.WriteLine("</sub>");
                    }
                    else
                        writer.WriteLine(line);
                }
            }

            if (Program.IsOfflineTest)
                return;

            _infr.WriteServerFile(_infr.GetServerRelativeTmsPath(newFileName), newFilePath, true);
        }

        private void UpgradeSchemeData()
        {
            // Имя файла
            var oldFilePathName = Utils.GetSchemeDataFileNameOld();
            var newFileName = Utils.GetSubstationUnionFileName();

            // Абсолютный путь к файлам на клиенте TMS.
            string oldFilePath;
            string newFilePath;
            if (!Program.IsOfflineTest)
            {
                oldFilePath = _infr.GetReplicaTmsPath(oldFilePathName);
                newFilePath = _infr.GetReplicaTmsPath(newFileName);

                // Копируем локальную версию файла с сервера TMS.
                bool fileNotFound;
                _infr.EnsureReplicaFile(_infr.GetServerRelativeTmsPath(oldFilePathName),
                   oldFilePath,
                   out fileNotFound);
                _infr.EnsureReplicaFile(_infr.GetServerRelativeTmsPath(newFileName),
                   newFilePath,
                   out fileNotFound);
            }
            else
            {
                oldFilePath = Path.Combine(_infr.GetOfflinePath(), oldFilePathName);
                newFilePath = Path.Combine(_infr.GetOfflinePath(), newFileName);
            }

            if (File.Exists(newFilePath))
                return;


            // The old data file is read as code page 1251 and rewritten as UTF-8, so its XML
            // declaration is replaced to state utf-8.
            using (var reader = new StreamReader(oldFilePath, Encoding.GetEncoding(1251)))
            using (var writer = new StreamWriter(newFilePath, false, Encoding.UTF8))
            {
                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    line = line.Trim();
                    if (line == "")
                        continue;

                    if (line.StartsWith("<?xml"))
                    {
                        writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    }
                    else if (line.StartsWith("<schemes"))
                    {
                        // Unlike the catalog, the data file's schemes element becomes root.
                        writer.WriteLine("<root>");
                    }
                    else if (line.StartsWith("</schemes>"))
                    {
                        writer.WriteLine("</root>");
                    }
                    else if (line.StartsWith("<scheme "))
                    {
                        // Replaces every occurrence in the line, attribute values included:
                        // <scheme id="465414" timestamp="1478593566"> becomes <sub id="465414"
                        // ver="1478593566">, the header SendDataToServer parses.
                        line = line.Replace("scheme", "sub").Replace("timestamp", "ver");
                        writer.WriteLine(line);
                    }
                    else if (line.StartsWith("</scheme>"))
                    {
                        writer.WriteLine("</sub>");
                    }
                    else
                        writer.WriteLine(line);
                }
            }

            // The converted file is uploaded to the server except in offline test mode.
            if (Program.IsOfflineTest)
                return;

            _infr.WriteServerFile(_infr.GetServerRelativeTmsPath(newFileName), newFilePath, true);
        }
	}
}
