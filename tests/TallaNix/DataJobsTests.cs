/*
 * Tests of the data jobs around a TallaNixApp: saving and reloading the diagram, checkpoint files,
 * merging substation mail in the XML and the older JSON form, building the server update file,
 * upgrading old files, working through a server share, and the window's modified marker. Each test
 * opens its own app in a using block, draws the sample diagram with Diagram.Build and reads or
 * writes files under app.FilesPath or the share. Dialogs are answered through
 * TallaNixApp.CloseDialogsDuring, and private members are reached by reflection where no public
 * one shows the result. WriteMail produces the substation files that CheckNewData consumes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TallaNix;
using TallaNix.Io;
using TallaNix.Model;
using TallaNix.Model.Canvas;
using Tests.TmsClient;
using Xunit;

namespace Tests.TallaNix
{
    public class DataJobsTests
    {
        /// <summary>
        /// Round trip of every node kind: after a save and a load, the new document must hold one
        /// node of each kind with the same names, places, voltage and timestamp, the same three
        /// links between the same ports, and the united link over the first two links.
        /// </summary>
        [Fact]
        public void DiagramWithEveryNodeKindIsSavedAndLoadedBack()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                // A save clears the modified flag; the united link's id is taken here to compare
                // with the one read back.
                app.Infr.SaveDoc();
                int unitedId = d.SourceToPin.UnitedLink.GlobalId;
                Assert.False(app.Infr.IsModified);

                // LoadDoc puts a new document in app.Doc, so the objects of d belong to the old
                // one and are compared by value, not identity.
                app.Infr.LoadDoc();
                var doc = app.Doc;
                Assert.NotSame(d.Source.Document, doc);
                var source = doc.FindObjects<SourceNode>().Single();
                var pin = doc.FindObjects<PinNode>().Single();
                var point = doc.FindObjects<PointNode>().Single();
                var unit = doc.FindObjects<UnitNode>().Single();
                Assert.Equal(new[] { "Источник", "Опора", "Узел", "ПС 7" }, new[] { source.Name, pin.Name, point.Name, unit.Name });
                Assert.Equal(d.Source.Location, source.Location);
                Assert.Equal(d.Pin.Location, pin.Location);
                Assert.Equal(d.Point.Location, point.Location);
                Assert.Equal(d.Unit.Bounds, unit.Bounds);
                Assert.Equal(110000, point.VoltageInVolts);
                Assert.Equal(100u, unit.UsedTimestamp);

                // The checks by index rely on the links layer keeping the order source to pin, pin
                // to point, point to substation.
                var links = doc.LinksLayer.OfType<LinkBase>().ToList();
                Assert.Equal(3, links.Count);
                Assert.Same(source.Port, links[0].FromPort);
                Assert.Same(pin.Port1, links[0].ToPort);
                Assert.Same(pin.Port2, links[1].FromPort);
                Assert.Same(point.LeftPort, links[1].ToPort);
                Assert.Same(point.RightPort, links[2].FromPort);
                // The last link ends at a port of the substation node; FindPoint maps that port
                // back to its point, which must be 701.
                Assert.Equal(701, unit.FindPoint(links[2].ToPort).GlobalId);
                Assert.Equal(d.PointToUnit.RealLink.CopyPointsArray(), links[2].RealLink.CopyPointsArray());

                var united = doc.UnitedLinkCollection.Single();
                Assert.Equal(unitedId, united.GlobalId);
                Assert.Same(united, links[0].UnitedLink);
                Assert.Same(united, links[1].UnitedLink);
                // The united link covers only the first two links; the point-to-substation link
                // has none.
                Assert.Null(links[2].UnitedLink);
                // Ids handed out after a load must start above every id read from the file, so new
                // objects cannot repeat one.
                Assert.True(doc.GetNextGlobalId() > links.Max(l => l.GlobalId));
            }
        }

        /// <summary>
        /// Checkpoint names, their parsing and trimming to 20 files, then loading a checkpoint over
        /// an edited diagram.
        /// </summary>
        [Fact]
        public void CheckpointsAreNamedByTimeParsedAndTruncated()
        {
            DateTime dt;
            Assert.Equal("gscheme_2024-03-05_07.08.09.xml", Utils.GetCheckpointFileName(new DateTime(2024, 3, 5, 7, 8, 9)));
            // Parsing takes the name without .xml and accepts a copy suffix such as " (2)" with
            // the same time; a name with only a date fails.
            Assert.True(Utils.ParseCheckpointFileName("gscheme_2024-03-05_07.08.09 (2)", out dt));
            Assert.Equal(new DateTime(2024, 3, 5, 7, 8, 9), dt);
            Assert.False(Utils.ParseCheckpointFileName("gscheme_2024-03-05", out dt));

            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                // Twenty-five old empty checkpoints, one per second from 2020-01-01 00:00:00 to
                // 00:00:24.
                for (int i = 0; i < 25; i++)
                    File.WriteAllText(Path.Combine(app.FilesPath, Utils.GetCheckpointFileName(new DateTime(2020, 1, 1, 0, 0, i))), "");
                for (int i = 0; i < 20; i++)
                    app.Infr.CheckpointManager.AddCheckpoint(false, "правка " + i);
                // The checkpoints just made are named by the current time; deleting them leaves
                // the next call's file as the only one from this year.
                var today = Directory.GetFiles(app.FilesPath, "gscheme_" + DateTime.Now.Year + "*.xml");
                Assert.NotEmpty(today);
                foreach (var file in today)
                    File.Delete(file);
                app.Infr.CheckpointManager.AddCheckpoint(false, "правка 20");

                var files = Directory.GetFiles(app.FilesPath, Utils.GetCheckpointFileSearchPattern()).Select(Path.GetFileName).OrderBy(f => f).ToList();
                // The list is sorted by name, so the 2020 files come first: files[0] at second 6
                // shows the six oldest, seconds 0 to 5, were removed to keep 20.
                Assert.Equal(20, files.Count);
                Assert.Equal(Utils.GetCheckpointFileName(new DateTime(2020, 1, 1, 0, 0, 6)), files[0]);

                // An edit made after the last checkpoint, which loading that checkpoint must undo.
                d.Point.Name = "Изменён";
                // The last name sorts after every 2020 name, so it is the newest checkpoint.
                Assert.True(Utils.ParseCheckpointFileName(Path.GetFileNameWithoutExtension(files.Last()), out dt));
                app.Infr.LoadDocForCheckpoint(new CheckpointInfo { Dt = dt });
                Assert.Equal("Узел", app.Doc.FindObjects<PointNode>().Single().Name);
                // Loading a checkpoint leaves the document marked as changed.
                Assert.True(app.Infr.IsDocModified);
            }
        }

        /// <summary>
        /// The remark typed into the checkpoint dialog, here "a b" followed by Enter, must be
        /// stored on the single checkpoint in the manager's private _lastpoints list.
        /// </summary>
        [Fact]
        public void ACheckpointRemarkIsTypedIntoItsDialog()
        {
            using (var app = new TallaNixApp())
            {
                Diagram.Build(app.Doc);
                TallaNixApp.CloseDialogsDuring(() => app.Command("Создать контрольную точку..."), keys: new[] { "a b", "{ENTER}" });
                var list = (System.Collections.Generic.List<CheckpointInfo>)typeof(CheckpointManager)
                    .GetField("_lastpoints", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(app.Infr.CheckpointManager);
                Assert.Equal("a b", list.Single().Remark);
            }
        }

        /// <summary>
        /// Merge of new substation mail. The catalogue holds 7 at version 100 with points 701 and
        /// 702, and 8 at version 5. The mail brings 7 at version 200 with points 701 and 703, and a
        /// new 9 at version 300.
        /// </summary>
        [Fact]
        public void MergingNewSubstationFilesUpdatesTheCatalogueAndTheNode()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                using (var saver = new Saver(false))
                    saver.SaveSubstationCatalog(new SubstationCollection(new[] { Diagram.Substation(7, 100, 701, 702), Diagram.Substation(8, 5, 801) }));
                WriteMail(app.FilesPath, 7, 200, 701, 703);
                WriteMail(app.FilesPath, 9, 300, 901);

                app.Infr.CheckNewData();

                // Every mail file is consumed.
                Assert.Empty(Directory.GetFiles(app.FilesPath, "xxsub*.xml"));
                var catalogue = app.Infr.GetSubstationCollection(true, true);
                Assert.Equal(new[] { 7, 8, 9 }, catalogue.Select(s => s.GlobalId).OrderBy(i => i));
                // 7 moves to version 200; the new 9 must be sent, while the untouched 8 need not
                // be.
                Assert.Equal(200u, catalogue.Find(7).Timestamp);
                Assert.True(catalogue.Find(9).NeedSend);
                Assert.False(catalogue.Find(8).NeedSend);
                // The diagram node for 7 is updated in place: point 703 is added and 702 dropped,
                // while 701 keeps its port, so the link drawn to it stays attached.
                Assert.Same(d.Unit, catalogue.Find(7).DocNode);
                Assert.Equal(200u, d.Unit.UsedTimestamp);
                Assert.NotNull(Diagram.PointOf(d.Unit, 703));
                Assert.Null(Diagram.PointOf(d.Unit, 702));
                Assert.Same(Diagram.PointOf(d.Unit, 701).Port, d.PointToUnit.ToPort);
                Assert.True(app.Infr.IsDocModified);
                // The union file holds 7's new version and carries the body command of 9's mail
                // over unchanged.
                var union = File.ReadAllText(Path.Combine(app.FilesPath, Utils.GetSubstationUnionFileName()));
                Assert.Contains("<sub id=\"7\" ver=\"200\">", union);
                Assert.Contains("<cmd v=\"[65535:65010:9]`x=9\" />", union);
            }
        }

        /// <summary>
        /// Merge of an old JSON file, written in code page 1251 as scheme7_i.json: substation 7
        /// goes to version 300 with a new name and point 704.
        /// </summary>
        [Fact]
        public void MergingOldJsonFilesUpdatesTheCatalogueAndSavesTheDiagram()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                using (var saver = new Saver(false))
                    saver.SaveSubstationCatalog(new SubstationCollection(new[] { Diagram.Substation(7, 100, 701, 702) }));
                var mail = new SchemeInterface { GlobalId = 7, Timestamp = 300, Name = "ПС 7 новая", VoltageLevels = Diagram.Substation(7, 0, 701, 704).VoltageLevels };
                File.WriteAllText(Path.Combine(app.FilesPath, "scheme7_i.json"), Newtonsoft.Json.JsonConvert.SerializeObject(mail), Encoding.GetEncoding(1251));

                app.Infr.CheckNewDataOld();

                Assert.Empty(Directory.GetFiles(app.FilesPath, "scheme*_i.json"));
                var sub = app.Infr.GetSubstationCollection(true, true).Find(7);
                Assert.Equal(300u, sub.Timestamp);
                Assert.Equal("ПС 7 новая", d.Unit.Name);
                Assert.NotNull(Diagram.PointOf(d.Unit, 704));
                // Unlike the XML merge, this path saves the diagram, so the new name is in
                // gscheme.xml and the document is not left modified.
                Assert.Contains("ПС 7 новая", File.ReadAllText(Path.Combine(app.FilesPath, "gscheme.xml")));
                Assert.False(app.Infr.IsModified);
            }
        }

        /// <summary>
        /// Building the server update file, then refusing a union entry whose version differs from
        /// the catalogue.
        /// </summary>
        [Fact]
        public void SendingBuildsTobCfgAndRefusesADifferentVersion()
        {
            using (var app = new TallaNixApp())
            {
                // A name with braces, quotes and an ampersand checks that it is escaped in the
                // attribute and reads back unchanged once the file is parsed.
                Diagram.Build(app.Doc).Source.Name = "Источник {x} \"A&B\"";
                using (var saver = new Saver(false))
                    saver.SaveSubstationCatalog(new SubstationCollection(new[] { Diagram.Substation(7, 100, 701), Diagram.Substation(8, 5, 801) }));
                var unionPath = Path.Combine(app.FilesPath, Utils.GetSubstationUnionFileName());
                File.WriteAllText(unionPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<root>\n<sub id=\"7\" ver=\"100\">\n<cmd v=\"[1:2:3]`sub7\" />\n</sub>\n</root>\n");

                app.Infr.SendDataToServer();

                var tob = File.ReadAllLines(Path.Combine(app.FilesPath, Utils.GetServerUpdateFileName()));
                // The third line, after the XML declaration and the root start, must be the first
                // command, allchanged=1.
                Assert.Equal("<cmd v=\"[65535:65000:1]`allchanged=1\" />", tob[2]);
                Assert.Contains(System.Xml.Linq.XDocument.Parse(string.Join("\n", tob)).Root.Elements("cmd"), c => c.Attribute("v").Value.Contains("n1=Источник {x} \"A&B\"`vl=110000"));
                // A link command names its far end as substation and point, here 7:701.
                Assert.Contains(tob, l => l.StartsWith("<cmd v=\"[65535:65002:") && l.Contains("fr=") && l.Contains("to=7:701"));
                // Union commands of a substation whose version matches the catalogue, 100 here,
                // are copied verbatim, and the send leaves nothing unsaved.
                Assert.Contains("<cmd v=\"[1:2:3]`sub7\" />", tob);
                Assert.False(app.Infr.IsModified);

                // Now the union has 8 at version 6 while the catalogue has 5: exactly one dialog
                // appears, 8's command is left out, and 8 is marked with a data error.
                File.WriteAllText(unionPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<root>\n<sub id=\"8\" ver=\"6\">\n<cmd v=\"[1:2:3]`sub8\" />\n</sub>\n</root>\n");
                var shown = TallaNixApp.CloseDialogsDuring(() => app.Infr.SendDataToServer());
                Assert.Single(shown);
                Assert.DoesNotContain("sub8", File.ReadAllText(Path.Combine(app.FilesPath, Utils.GetServerUpdateFileName())));
                Assert.True(app.Infr.GetSubstationCollection(false, false).Find(8).IsDataError);
            }
        }

        /// <summary>
        /// Upgrade from the old schemeCatalog.xml and the windows-1251 schemeData.xml. Substation 5
        /// keeps its name and version 12, and its command moves into the union file, rewritten in
        /// utf-8 with sub elements.
        /// </summary>
        [Fact]
        public void UpgradingConvertsTheOldFiles()
        {
            using (var app = new TallaNixApp())
            {
                File.WriteAllText(Path.Combine(app.FilesPath, "schemeCatalog.xml"),
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<root>\n<schemes>\n<sch gid=\"5\" ver=\"12\" name=\"ПС 5\" needSend=\"1\">\n<v volt=\"35000\" />\n</sch>\n</schemes>\n</root>\n");
                File.WriteAllText(Path.Combine(app.FilesPath, "schemeData.xml"),
                    "<?xml version=\"1.0\" encoding=\"windows-1251\"?>\n<schemes>\n<scheme id=\"5\" timestamp=\"12\">\n<cmd v=\"x\" />\n</scheme>\n</schemes>\n", Encoding.GetEncoding(1251));

                using (var saver = new Saver(false))
                    saver.UpgradeFiles();

                var catalogue = app.Infr.GetSubstationCollection(true, false, false);
                Assert.Equal("ПС 5", catalogue.Find(5).Name);
                Assert.Equal(12u, catalogue.Find(5).Timestamp);
                Assert.Equal(new[] { "<?xml version=\"1.0\" encoding=\"utf-8\"?>", "<root>", "<sub id=\"5\" ver=\"12\">", "<cmd v=\"x\" />", "</sub>", "</root>" },
                    File.ReadAllLines(Path.Combine(app.FilesPath, Utils.GetSubstationUnionFileName())));
            }
        }

        /// <summary>
        /// With server arguments, the app reads and writes its files in the share TM_SERVER/TMS of
        /// a TmServerFolder: the saved diagram, consumed mail, the catalogue and tob.cfg.
        /// </summary>
        [Fact]
        public void OnlineEveryFileGoesThroughTheShare()
        {
            using (var server = new TmServerFolder())
            using (var app = new TallaNixApp("--server=srv", "--tms=TMS", "--connection=stand-in"))
            {
                var share = server.Share("TM_SERVER/TMS");
                Diagram.Build(app.Doc);
                app.Infr.SaveAllData();
                Assert.True(File.Exists(Path.Combine(share, "gscheme.xml")));

                WriteMail(share, 7, 200, 701);
                app.Infr.CheckNewData();
                Assert.False(File.Exists(Path.Combine(share, "xxsub7.xml")));
                Assert.Contains("ver=\"200\"", File.ReadAllText(Path.Combine(share, "substationCatalog.xml")));

                app.Infr.SendDataToServer();
                Assert.Contains("[65535:65010:", File.ReadAllText(Path.Combine(share, "tob.cfg")));

                // The share copy is dated a minute ahead and the local copy is deleted, so the
                // reload can only take the diagram from the share.
                File.Copy(Path.Combine(app.FilesPath, "gscheme.xml"), Path.Combine(share, "gscheme.xml"), true);
                File.SetLastWriteTimeUtc(Path.Combine(share, "gscheme.xml"), DateTime.UtcNow.AddMinutes(1));
                File.Delete(Path.Combine(app.FilesPath, "gscheme.xml"));
                app.Infr.ReloadAllData();
                Assert.Single(app.Doc.FindObjects<UnitNode>());
            }
        }

        /// <summary>
        /// The title's trailing " *" tracks edits after a reload, and a failed save at closing
        /// keeps the window open.
        /// </summary>
        [Fact]
        public void AfterAReloadTheWindowSeesEditsAndAFailedSaveKeepsItOpen()
        {
            using (var app = new TallaNixApp())
            {
                Diagram.Build(app.Doc);
                app.Infr.SaveAllData();
                app.Command("Перечитать схему");
                Assert.DoesNotContain("*", app.Form.Text);
                var point = app.Doc.FindObjects<PointNode>().Single();
                // Moving a point 40 units down is an edit, so the title gains the marker.
                point.Location = new System.Drawing.PointF(point.Location.X, point.Location.Y + 40);
                Assert.EndsWith(" *", app.Form.Text);

                // A folder in place of gscheme.xml makes the save fail.
                File.Delete(Path.Combine(app.FilesPath, "gscheme.xml"));
                Directory.CreateDirectory(Path.Combine(app.FilesPath, "gscheme.xml"));
                var closing = new System.Windows.Forms.FormClosingEventArgs(System.Windows.Forms.CloseReason.UserClosing, false);
                var onClosing = typeof(MainForm).GetMethod("OnFormClosing", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // OnFormClosing is protected, so it is called by reflection. The save prompt is
                // answered Yes, and the failed save must cancel the close and keep the document
                // modified.
                TallaNixApp.CloseDialogsDuring(() => onClosing.Invoke(app.Form, new object[] { closing }), "Yes");
                Assert.True(closing.Cancel);
                Assert.True(app.Infr.IsModified);
            }
        }

        /// <summary>
        /// Placing a catalogue substation from the add dialog, undoing and redoing it, saving and
        /// loading it, and adding it again.
        /// </summary>
        [Fact]
        public void ACatalogueSubstationIsPlacedSavedAndReadBack()
        {
            using (var app = new TallaNixApp())
            {
                Diagram.Build(app.Doc);
                using (var saver = new Saver(false))
                    saver.SaveSubstationCatalog(new SubstationCollection(new[] { Diagram.Substation(9, 5, 901, 902), Diagram.Substation(7, 100, 701) }));
                // Cleared so that the IsModified check below can only come from the placement.
                app.Infr.ClearModified();

                TallaNixApp.CloseDialogsDuring(() => app.Command("Добавить подстанцию..."), "Ок");
                var view = app.Form.DocView;
                var placed = app.Doc.FindObjects<UnitNode>().Single(n => n.SubstationId == 9);
                Assert.Same(placed, view.Selection.Primary);
                // The new node is selected and centred in the view's document extent, to two
                // decimal places.
                Assert.Equal(view.DocExtent.X + view.DocExtent.Width / 2, placed.Center.X, 2);
                Assert.Equal(view.DocExtent.Y + view.DocExtent.Height / 2, placed.Center.Y, 2);
                Assert.Same(placed, Diagram.PointOf(placed, 902).Port.Node);
                Assert.True(app.Infr.IsModified);
                // Undo takes the node out of the document; Redo puts it back before the save.
                app.Doc.UndoManager.Undo();
                Assert.Null(placed.Document);
                app.Doc.UndoManager.Redo();

                app.Infr.SaveAllData();
                app.Infr.LoadDoc();
                var read = app.Doc.FindObjects<UnitNode>().Single(n => n.SubstationId == 9);
                Assert.Equal(placed.Bounds, read.Bounds);
                Assert.Equal(2, read.Ports.Count);
                Assert.Equal("", app.Infr.GetSubstationCollection(false, true).Find(9).InDocStatusText);

                // Adding the same substation again selects the node read back instead of placing a
                // second one.
                TallaNixApp.CloseDialogsDuring(() => app.Command("Добавить подстанцию..."), "Ок");
                Assert.Same(read, view.Selection.Primary);
                Assert.Single(app.Doc.FindObjects<UnitNode>(), n => n.SubstationId == 9);
            }
        }

        /// <summary>
        /// A substation file as the server's mail leaves it.
        /// </summary>
        private static void WriteMail(string folder, int id, uint version, params int[] pointIds)
        {
            // The text declares windows-1251 and is written in code page 1251 to match. For id 7,
            // version 200 and points 701 and 703, it holds root timestamp 200, substation 7 named
            // ПС 7, and one 110000 level with a p element per point. Its body holds the single
            // command [65535:65010:7]`x=7.
            var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"windows-1251\"?>\n");
            text.AppendFormat("<root timestamp=\"{0}\">\n<substation id=\"{1}\" name=\"ПС {1}\">\n<head>\n<v volt=\"110000\">\n", version, id);
            foreach (var p in pointIds)
                text.AppendFormat("<p id=\"{0}\" bayname=\"Ячейка {0}\" name=\"Линия {0}\" />\n", p);
            text.AppendFormat("</v>\n</head>\n<body>\n<cmd v=\"[65535:65010:{0}]`x={0}\" />\n</body>\n</substation>\n</root>\n", id);
            File.WriteAllText(Path.Combine(folder, Utils.GetSubstationFileName(id)), text.ToString(), Encoding.GetEncoding(1251));
        }
    }
}
