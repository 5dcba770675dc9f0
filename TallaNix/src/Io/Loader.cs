/*
 * Loads the document model and the substation catalog from XML files and merges incoming mail
 * substation files into that catalog. Each file is read either from a local replica of a server
 * file or from an offline folder, depending on Program.IsOfflineTest. The catalog and mail readers
 * walk the XML with nested XmlReader loops (substation, then voltage level, then point), each loop
 * ending at the end tag found at its start depth. Element names are matched by reference against
 * atoms interned in a NameTable, which the public caller builds before the reader exists.
 * SwallowMailFiles updates the in-memory SubstationCollection, rebuilds the union file, swaps it
 * in and uploads it unless offline, and DocXmlWriter writes a Doc back to XML through the
 * GoXmlWriter base.
 */
namespace TallaNix.Io {
  using System;
  using System.IO;
  using System.Xml;
  using System.Collections.Generic;

  using TallaNix.Model;
  using TallaNix.Model.Canvas;
  using QUANOVAN.Soldario.Util.Xml;

  /// <summary>
  /// Выполняет загрузку модели из файла.
  /// </summary>
  public class Loader: IDisposable {
    /// <summary>
    /// Конструктор.
    /// </summary>
    public Loader() {
      // The infrastructure singleton is kept for every later path lookup, replica refresh and
      // server upload.
      _infr = AppInfrastructure.Instance;
    }

    #region IDisposable members

    /// <summary>
    /// Освобождение ресурсов
    /// </summary>
    public void Dispose() {}

    #endregion // IDisposable members

    /// <summary>
    /// Загружает модель документа с сервера.
    /// </summary>
    public Doc LoadDoc() {
      string schemeFileName = Utils.GetGeneralSchemeFileName();
      string replicaPath;
      // Online, the replica is refreshed from the server-relative path first; the out flag is not
      // used here, so an absent file shows up only as the null result of ReadFile.
      if(!Program.IsOfflineTest) {
        replicaPath = _infr.GetReplicaTmsPath(schemeFileName);
        bool fileNotFound;
        _infr.EnsureReplicaFile(_infr.GetServerRelativeTmsPath(schemeFileName), replicaPath, out fileNotFound);
      } else {
        replicaPath = Path.Combine(_infr.GetOfflinePath(), schemeFileName);
      }

      return ReadFile(replicaPath);
    }

    /// <summary>
    /// Unlike LoadDoc, no EnsureReplicaFile call is made, so only a checkpoint file already present
    /// in the replica or offline directory can be read.
    /// </summary>
    public Doc LoadDocForCheckpoint(CheckpointInfo checkpoint) {
      string replicaDir;
      if(!Program.IsOfflineTest) {
        replicaDir = _infr.GetReplicaTmsPath();
      } else {
        replicaDir = _infr.GetOfflinePath();
      }

      string fileName = Utils.GetCheckpointFileName(checkpoint);
      string filePath = Path.Combine(replicaDir, fileName);

      return ReadFile(filePath);

    }

    /// <summary>
    /// Returns null when the path does not exist; otherwise the whole parse is delegated to
    /// DocXmlReader.ReadFile, bracketed by two console trace lines.
    /// </summary>
    public Doc ReadFile(string filePath) {
      Doc loadedDoc = null;
      if(File.Exists(filePath)) {
        using (FileStream inputStream = File.OpenRead(filePath)) {
          using (XmlReader xReader = XmlReader.Create(inputStream)) {

            Utils.ConsoleWriteLine("DocXmlReader.ReadFile beg", true, 0);

            loadedDoc = DocXmlReader.ReadFile(xReader);

            Utils.ConsoleWriteLine("DocXmlReader.ReadFile end", true, 0);
          }

          inputStream.Close();
        }
      }

      return loadedDoc;
    }

    public List<Substation> QuerySubstationList() {
      string substationListFileName = Utils.GetSubstationCatalogFileName();
      string replicaPath;
      if(!Program.IsOfflineTest) {
        replicaPath = _infr.GetReplicaTmsPath(substationListFileName);
        bool fileNotFound;
        _infr.EnsureReplicaFile(_infr.GetServerRelativeTmsPath(substationListFileName), replicaPath, out fileNotFound);
      } else {
        replicaPath = Path.Combine(_infr.GetOfflinePath(), substationListFileName);
      }

      var substationList = new List<Substation>();
      if(File.Exists(replicaPath)) {
        using (FileStream inputStream = File.OpenRead(replicaPath)) {
          // The atoms must be interned before the reader is created with these settings, because
          // names reported by that reader are then the same string instances, and the loaders
          // compare them with == on object, which is reference equality.
          var nameTable = new NameTable();
          _schemeAtom = nameTable.Add("sub");
          _voltageLevelAtom = nameTable.Add("v");
          _pointAtom = nameTable.Add("p");
          var xReaderSettings = new XmlReaderSettings() { NameTable = nameTable };
          using (XmlReader xReader = XmlReader.Create(inputStream, xReaderSettings)) {
            LoadSubstations(substationList, xReader);
          }

          inputStream.Close();
        }
      }

      return substationList;
    }

    private void LoadSubstations(List<Substation> subList, XmlReader reader) {
      // After the declaration is read, IsStartElement moves to content, i.e. the root element; the
      // next Read and IsStartElement land on the root's first child element, which must be "subs",
      // so the expected nesting is root > subs > sub > v > p.
      if(!reader.Read()) // XmlDeclaration
        return;

      if(!reader.IsStartElement())
        return;

      if(!reader.Read()) // Первый узел с данными
        return;
      if(!reader.IsStartElement())
        return;

      if(!reader.Name.Equals("subs"))
        return;

      if(reader.IsEmptyElement)
        return;
      // Depth of the subs element; its end tag is the only one that ends this loop, because end
      // tags of nested elements have greater depth.
      int depth = reader.Depth;

      while(reader.Read()) {
        if(reader.NodeType==XmlNodeType.Element) {
          object nodeName = reader.Name;
          if(nodeName==_schemeAtom) {
            var sub = new Substation();
            // A sub without a positive gid is dropped; its v and p children are then passed over
            // by this loop, since only sub elements match _schemeAtom.
            if(!ReadAttributes(reader, sub))
              continue;

            var voltageList = new List<VoltageLevel>();
            LoadVoltageLevels(voltageList, reader);
            sub.VoltageLevels = voltageList.ToArray();

            subList.Add(sub);
          }
        } else if(reader.NodeType==XmlNodeType.EndElement) {
          if(reader.Depth==depth)
            return;
        }
      }
    }

    /// <summary>
    /// Called with the reader on the sub element (ReadAttributes moved it back there), so a
    /// self-closing sub yields an empty voltage array.
    /// </summary>
    private void LoadVoltageLevels(List<VoltageLevel> voltageList, XmlReader reader) {
      if(reader.IsEmptyElement)
        return;
      int depth = reader.Depth;

      while(reader.Read()) {
        if(reader.NodeType==XmlNodeType.Element) {
          object nodeName = reader.Name;
          if(nodeName==_voltageLevelAtom) {
            var volt = new VoltageLevel();
            if(!ReadAttributes(reader, volt)) {
              continue;
            }

            var pointList = new List<SubstationPoint>();
            LoadPoints(pointList, reader);
            volt.Points = pointList.ToArray();

            voltageList.Add(volt);
          }
        } else if(reader.NodeType==XmlNodeType.EndElement) {
          if(reader.Depth==depth)
            return;
        }
      }
    }

    private void LoadPoints(List<SubstationPoint> pointList, XmlReader reader) {
      if(reader.IsEmptyElement)
        return;
      int depth = reader.Depth;

      while(reader.Read()) {
        if(reader.NodeType==XmlNodeType.Element) {
          object nodeName = reader.Name;
          if(nodeName==_pointAtom) {
            var point = new SubstationPoint();
            if(!ReadAttributes(reader, point)) {
              continue;
            }

            pointList.Add(point);
          }
        } else if(reader.NodeType==XmlNodeType.EndElement) {
          if(reader.Depth==depth)
            return;
        }
      }
    }

    /// <summary>
    /// Attribute names are matched case-insensitively through ToLower, and unknown attributes are
    /// ignored. An unparsable gid gets the -1 fallback passed to XmlFns.ToInt, and only a positive
    /// GlobalId makes the substation accepted.
    /// </summary>
    private static bool ReadAttributes(XmlReader reader, Substation target) {
      if(!reader.HasAttributes)
        return false;

      while(reader.MoveToNextAttribute()) {
        string attribName = reader.Name;
        switch(attribName.ToLower()) {
          case "gid":
            target.GlobalId = XmlFns.ToInt(reader.Value, -1);
            break;
          case "name":
            target.Name = reader.Value;
            break;
          case "ver":
            target.Timestamp = XmlFns.Parse(reader.Value, 0u);
            break;
          case "needsend":
            target.NeedSend = XmlFns.DigitToBool(reader.Value, false);
            break;
        }
      }
      // Returning from the attributes to the element is required so that the caller's
      // IsEmptyElement and Depth checks refer to the element itself.
      reader.MoveToElement();

      return target.GlobalId>0;
    }

    private static bool ReadAttributes(XmlReader reader, VoltageLevel target) {
      // A voltage level is always accepted, even without attributes, in which case VoltageInVolts
      // keeps its default.
      if(!reader.HasAttributes)
        return true;

      while(reader.MoveToNextAttribute()) {
        string attribName = reader.Name;
        switch(attribName.ToLower()) {
          case "volt":
            target.VoltageInVolts = XmlFns.ToInt(reader.Value, 0);
            break;
        }
      }
      reader.MoveToElement();

      return true;
    }

    private static bool ReadAttributes(XmlReader reader, SubstationPoint target) {
      // A point with no attributes at all is rejected, but one with attributes is accepted even if
      // gid is missing or unparsable.
      if(!reader.HasAttributes)
        return false;

      while(reader.MoveToNextAttribute()) {
        string attribName = reader.Name;
        switch(attribName.ToLower()) {
          case "gid":
            target.GlobalId = XmlFns.ToInt(reader.Value, -1);
            break;
          case "bay":
            target.BayName = reader.Value;
            break;
          case "name":
            target.Name = reader.Value;
            break;
        }
      }
      reader.MoveToElement();

      return true;
    }

    /// <summary>
    /// isDocModified becomes true only when at least one accepted substation is bound to a diagram
    /// node. Files whose header does not parse are skipped without error.
    /// </summary>
    public void SwallowMailFiles(string[] substationFiles, SubstationCollection subCollection, out bool isDocModified) {
      isDocModified = false;

      // Only the v and p atoms are needed, since the mail root, substation and head elements are
      // checked by string comparison.
      var nameTable = new NameTable();
      _voltageLevelAtom = nameTable.Add("v");
      _pointAtom = nameTable.Add("p");
      var xReaderSettings = new XmlReaderSettings() { NameTable = nameTable };

      var mailSubList = new List<SchemeInterface>();
      foreach(string substationFile in substationFiles) {
        using(FileStream inputStream = File.OpenRead(substationFile)) {
          using(XmlReader xReader = XmlReader.Create(inputStream, xReaderSettings)) {
            SchemeInterface mailSub = ReadMailSubstation(xReader);
            if(mailSub==null)
              continue;

            mailSub.TempPath = substationFile;
            // A later file of the same substation replaces the earlier one in the union file.
            mailSubList.RemoveAll(it=>it.GlobalId==mailSub.GlobalId);
            mailSubList.Add(mailSub);

            // The second CopyTo argument is true only for a substation created here, false when an
            // existing one is updated.
            var docSub = subCollection.Find(mailSub.GlobalId);
            if(docSub==null) {
              docSub = new Substation();
              mailSub.CopyTo(docSub, true);
              subCollection.AddSubstation(docSub);
            } else {
              mailSub.CopyTo(docSub, false);
            }

            // Every accepted mail substation is marked for sending, whether it is new or existing.
            docSub.NeedSend = true;
            // Обновляю ноды
            if(docSub.DocNode!=null) {
              docSub.DocNode.RefreshData(docSub);
              isDocModified = true;
            }
          }
          inputStream.Close();
        }
      }

      // When no mail file was accepted, the union file is neither touched nor uploaded.
      if(0==mailSubList.Count)
        return;

      // Формирую union_subs_file.xml
      string fileName = Utils.GetSubstationUnionFileName();
      string curFilePath, tmpFilePath;
      if(!Program.IsOfflineTest) {
        curFilePath = _infr.GetReplicaTmsPath(fileName);
        // The new union file is written to a separate tmp file and swapped in afterwards, so the
        // current file is not left half-written if writing fails.
        tmpFilePath = _infr.GetReplicaTmsPath(Utils.GetSubstationUnionFileBaseName()+"tmp.xml");
        bool fileNotFound;
        _infr.EnsureReplicaFile(_infr.GetServerRelativeTmsPath(fileName), curFilePath, out fileNotFound);
      } else {
        curFilePath = Path.Combine(_infr.GetOfflinePath(), fileName);
        tmpFilePath = Path.Combine(_infr.GetOfflinePath(), Utils.GetSubstationUnionFileBaseName()+"tmp.xml");
      }
      // Existence is tested after the replica refresh, so online this reflects whether the server
      // copy could be brought down.
      bool curFileExists = File.Exists(curFilePath);
      
      using (var sw = new StreamWriter(tmpFilePath, false, System.Text.Encoding.UTF8)) {
        sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sw.WriteLine("<root>");

        if(curFileExists) {
          // Old entries go first and mail entries are appended after them. The copy step drops old
          // entries for substations that a mail file now supplies, so each id appears once.
          WriteSubstationUnion(sw, curFilePath, subCollection, mailSubList);
        }

        foreach(var sub in mailSubList) {
          WriteSubstationUnion(sw, sub);
        }

        sw.WriteLine("</root>");
      } // end using StreamWriter

      // File.Replace with a null backup path overwrites the current file without keeping a backup;
      // Move is used when there is nothing to replace.
      if(curFileExists)
        File.Replace(tmpFilePath, curFilePath, null);
      else
        File.Move(tmpFilePath, curFilePath);

      if(Program.IsOfflineTest) {
        return;
      }

      // ===
      // Записать данные на сервер
      string curFileRelativeServerPath = _infr.GetServerRelativeTmsPath(fileName);
      // The uploaded file is the freshly swapped local copy; updateLocalFileTime is passed so the
      // infrastructure also updates the local file's time.
      _infr.WriteServerFile(curFileRelativeServerPath, curFilePath, updateLocalFileTime: true);
    }

    /// <summary>
    /// The expected layout is a root element with a nonzero timestamp attribute, then a first child
    /// "substation" with a positive id, then its first child "head", whose children hold the
    /// voltage levels. Any mismatch returns null.
    /// </summary>
    private SchemeInterface ReadMailSubstation(XmlReader reader) {
      if(!reader.Read()) // XmlDeclaration
        return null;
      if(!reader.IsStartElement())
        return null;

      uint timestamp;
      if(!ReadMailAttributes(reader, out timestamp))
        return null;

      if(!reader.Read()) // Первый узел с данными
        return null;
      if(!reader.IsStartElement())
        return null;

      if(!reader.Name.Equals("substation"))
        return null;

      var sub = new SchemeInterface();
      if(!ReadMailAttributes(reader, sub))
        return null;
      // The timestamp comes from the root element, not from the substation element.
      sub.Timestamp = timestamp;

      if(!reader.Read()) // Первый узел с данными
        return null;
      if(!reader.IsStartElement())
        return null;

      if(!reader.Name.Equals("head"))
        return null;

      var voltageList = new List<VoltageLevel>();
      // The reader is on head here, so its depth bounds the voltage loop.
      ReadMailVoltageLevels(voltageList, reader);
      sub.VoltageLevels = voltageList.ToArray();

      return sub;
    }

    /// <summary>
    /// This loop mirrors LoadVoltageLevels but uses the mail attribute readers; it depends on
    /// _voltageLevelAtom and _pointAtom coming from the NameTable set in SwallowMailFiles.
    /// </summary>
    private void ReadMailVoltageLevels(List<VoltageLevel> voltageList, XmlReader reader) {
      if(reader.IsEmptyElement)
        return;
      int depth = reader.Depth;

      while(reader.Read()) {
        if(reader.NodeType==XmlNodeType.Element) {
          object nodeName = reader.Name;
          if(nodeName==_voltageLevelAtom) {
            var volt = new VoltageLevel();
            if(!ReadMailAttributes(reader, volt)) {
              continue;
            }

            var pointList = new List<SubstationPoint>();
            ReadMailPoints(pointList, reader);
            volt.Points = pointList.ToArray();

            voltageList.Add(volt);
          }
        } else if(reader.NodeType==XmlNodeType.EndElement) {
          if(reader.Depth==depth)
            return;
        }
      }
    }

    private void ReadMailPoints(List<SubstationPoint> pointList, XmlReader reader) {
      if(reader.IsEmptyElement)
        return;
      int depth = reader.Depth;

      while(reader.Read()) {
        if(reader.NodeType==XmlNodeType.Element) {
          object nodeName = reader.Name;
          if(nodeName==_pointAtom) {
            var point = new SubstationPoint();
            if(!ReadMailAttributes(reader, point)) {
              continue;
            }

            pointList.Add(point);
          }
        } else if(reader.NodeType==XmlNodeType.EndElement) {
          if(reader.Depth==depth)
            return;
        }
      }
    }

    /// <summary>
    /// Returns false when the attribute is absent or parses to 0, since 0u is also the fallback
    /// passed to XmlFns.Parse.
    /// </summary>
    private static bool ReadMailAttributes(XmlReader reader, out uint timestamp) {
      timestamp = 0;
      if(!reader.HasAttributes)
        return false;

      while(reader.MoveToNextAttribute()) {
        string attribName = reader.Name;
        switch(attribName.ToLower()) {
          case "timestamp":
            timestamp = XmlFns.Parse(reader.Value, 0u);
            break;
        }
      }
      reader.MoveToElement();

      return timestamp!=0;
    }

    /// <summary>
    /// Mail files use "id" where the catalog uses "gid"; a positive value is still required.
    /// </summary>
    private static bool ReadMailAttributes(XmlReader reader, SchemeInterface target) {
      if(!reader.HasAttributes)
        return false;

      while(reader.MoveToNextAttribute()) {
        string attribName = reader.Name;
        switch(attribName.ToLower()) {
          case "id":
            target.GlobalId = XmlFns.ToInt(reader.Value, -1);
            break;
          case "name":
            target.Name = reader.Value;
            break;
        }
      }
      reader.MoveToElement();

      return target.GlobalId>0;
    }
    
    private static bool ReadMailAttributes(XmlReader reader, VoltageLevel target) {
      if(!reader.HasAttributes)
        return true;

      while(reader.MoveToNextAttribute()) {
        string attribName = reader.Name;
        switch(attribName.ToLower()) {
          case "volt":
            target.VoltageInVolts = XmlFns.ToInt(reader.Value, 0);
            break;
        }
      }
      reader.MoveToElement();

      return true;
    }

    /// <summary>
    /// Mail points carry "bayname" where catalog points carry "bay".
    /// </summary>
    private static bool ReadMailAttributes(XmlReader reader, SubstationPoint target) {
      if(!reader.HasAttributes)
        return false;

      while(reader.MoveToNextAttribute()) {
        string attribName = reader.Name;
        switch(attribName.ToLower()) {
          case "id":
            target.GlobalId = XmlFns.ToInt(reader.Value, -1);
            break;
          case "bayname":
            target.BayName = reader.Value;
            break;
          case "name":
            target.Name = reader.Value;
            break;
        }
      }
      reader.MoveToElement();

      return true;
    }

    /// <summary>
    /// Copies the current union file line by line without an XML parser, so each entry's start tag
    /// must sit alone at the start of a line in the exact form &lt;sub id="N" ver="M"&gt;. Lines
    /// are written while the last start tag seen was accepted, so that entry's inner lines and
    /// closing tag are copied, along with any lines before the next start tag.
    /// </summary>
    private void WriteSubstationUnion(StreamWriter writer, string currentFilePath, SubstationCollection allSubCollection, List<SchemeInterface> mailSubList) {
      
      using(var fileReader = new StreamReader(currentFilePath, System.Text.Encoding.UTF8)) {
        int substationId = 0;
        while(true) {
          string fileLine = fileReader.ReadLine();
          if(fileLine==null) {
            break;
          }

          // почти как xml
          if(fileLine.StartsWith("</root")) {
            break;
          }

          if(fileLine.StartsWith("<sub ")) {
            // Resetting first means a rejected entry's inner lines are skipped until the next
            // start tag.
            substationId = 0;
            // Example: <sub id="42" ver="7"> has length 21; Substring(5, 15) drops "<sub " and the
            // final ">" to give id="42" ver="7", and the split yields id, "42", ver, "7".
            string atom = fileLine.Substring(5, fileLine.Length-6);
            string[] parts = atom.Split(new[] { '=', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if(parts.Length<4)
              continue;

            if(!parts[0].Equals("id", StringComparison.OrdinalIgnoreCase))
              continue;
            if(!parts[2].Equals("ver", StringComparison.OrdinalIgnoreCase))
              continue;

            string numAtom = parts[1];
            // Strips the quotes, so "42" becomes 42; int.Parse throws on any non-numeric value.
            numAtom = numAtom.Substring(1, numAtom.Length-2);
            int id = int.Parse(numAtom);
            if(id == 0)
              continue;

            // An old entry survives only if its substation is still in the collection and no mail
            // file in this batch replaced it.
            var docSub = allSubCollection.Find(id);
            if(docSub==null)
              continue;
            var mailSub = mailSubList.Find(it=>id==it.GlobalId);
            if(mailSub!=null)
              continue;

            substationId = id;
            writer.WriteLine(fileLine);
          } else if(substationId!=0) {
            writer.WriteLine(fileLine);
          }
        } // end while

      } // end using reader
    }

    /// <summary>
    /// Wraps one mail substation in a sub element carrying its id and the timestamp from the mail
    /// root, then copies only lines that begin with "&lt;cmd" until a line beginning with
    /// "&lt;/body". Lines with leading whitespace do not match. The mail file is read in code page
    /// 1251 and written into the UTF-8 union file, so the text is re-encoded.
    /// </summary>
    private void  WriteSubstationUnion(StreamWriter writer, SchemeInterface sub) {
      writer.WriteLine("<sub id=\"{0}\" ver=\"{1}\">", sub.GlobalId, sub.Timestamp);

      string filePath = sub.TempPath;
      using(var reader = new StreamReader(filePath, System.Text.Encoding.GetEncoding(1251))) {
        while(true) {
          string lineValue = reader.ReadLine();
          if(lineValue==null)
            break;
          if(lineValue.StartsWith("<cmd")) {
            writer.WriteLine(lineValue);
            continue;
          }
          if(lineValue.StartsWith("</body")) {
            break;
          }
        }
      }

      writer.WriteLine("</sub>");
    }

    private readonly AppInfrastructure _infr;
    /// <summary>
    /// The atoms are reassigned by QuerySubstationList and SwallowMailFiles and must come from the
    /// NameTable of the reader in use; _schemeAtom is set only by QuerySubstationList.
    /// </summary>
    private Object _schemeAtom;
    private Object _voltageLevelAtom;
    private Object _pointAtom;
  } // end class Loader

  /// <summary>
  /// Выгружает модель в файл XML.
  /// </summary>
  public class DocXmlWriter: Northwoods.Go.Xml.GoXmlWriter {
    /// <summary>
    /// Builds a writer for the document and generates it straight into the given XmlWriter.
    /// </summary>
    public static void WriteFile(Doc doc, XmlWriter destWriter) {
      var writer = new DocXmlWriter(doc);
      writer.Generate(destWriter);
    }

    /// <summary>
    /// Конструктор.
    /// </summary>
    public DocXmlWriter(Doc doc) {
      _doc = doc;
      RootElementName = "root";
      // The document is handed to the base writer as its object collection.
      Objects = doc;
    }

    /// <summary>
    /// Each transformer is created with the short element name under which its objects are written.
    /// </summary>
    public override void RegisterTransformers() {
      AddTransformer(new SourceNodeTransformer("sou"));
      AddTransformer(new PointNodeTransformer("n"));
      AddTransformer(new PinNodeTransformer("pin"));
      AddTransformer(new UnitNodeTransformer("unit"));
      AddTransformer(new LinkTransformer("l"));
      AddTransformer(new VoltageTransformer("volt"));
      AddTransformer(new UnitedLinkTransformer("ul"));
    }

    /// <summary>
    /// Выполняет подготовку данных для выгрузки.
    /// </summary>
    protected override void GenerateDefinitions() {
      // Definitions не нужны
    }

    /// <summary>
    /// Writes four group elements in a fixed order. Voltages come from the shared AppInfrastructure
    /// collection rather than from the document, and united links with no member links are left
    /// out.
    /// </summary>
    protected override void GenerateObjects() {
      WriteStartElement("voltages");
      foreach(var vItem in AppInfrastructure.Instance.VoltageCollection)
        GenerateObject(vItem);
      WriteEndElement(); // "voltages"

      WriteStartElement("ulinks");
      foreach(Model.UnitedLink ulItem in _doc.UnitedLinkCollection)
        if(ulItem.GetLinkCount()>0)
          GenerateObject(ulItem);
      WriteEndElement(); // "ulinks"

      WriteStartElement("items");
      foreach(var item in _doc.DefaultLayer)
        GenerateObject(item);
      WriteEndElement(); // "items"

      WriteStartElement("links");
      foreach(var item in _doc.LinksLayer)
        GenerateObject(item);
      WriteEndElement(); // "links"
    }

    private Doc _doc;
  } // end class DocXmlWriter
} // end namespace
