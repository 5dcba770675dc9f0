/*
 * Exercises editing in the running program. Each test builds the fixture diagram in a fresh
 * TallaNixApp and drives it through document calls, view commands or simulated mouse and key
 * input. It then checks links, voltages, united link groups, undo and redo, and the modified flag.
 * Most tests dispose the app through using, which deletes its temporary data folder. PointsOn,
 * Middle and Crosses read points and routes back for the assertions.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Northwoods.Go;
using TallaNix;
using TallaNix.Model.Canvas;
using Tests.TmsClient;
using Xunit;

namespace Tests.TallaNix
{
    public class EditingJobsTests
    {
        [Fact]
        public void LinkBetweenTwoKnownVoltagesIsRefused()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                // A second source at 10000 volts, plus a point with no voltage, so the checks
                // below can compare a link between two known voltages with a link to an unset one.
                var other = new SourceNode { Name = "10 кВ", VoltageInVolts = 10000 };
                var free = new PointNode();
                app.Doc.Add(other);
                app.Doc.Add(free);
                // The diagram's point already carries 110000 volts through the pin from its
                // source, so a 10000 volt source may not link to it, while the 110000 volt source
                // may.
                Assert.False(other.Port.IsValidLink(d.Point.TopPort));
                Assert.True(d.Source.Port.IsValidLink(d.Point.TopPort));
                // The free point has no voltage yet, so the 10000 volt source may link to it.
                Assert.True(other.Port.IsValidLink(free.TopPort));
                Assert.False(d.Point.LeftPort.IsValidLink(free.TopPort));
            }
        }

        [Fact]
        public void LinkageIsMarkedAndUnmarkedBySpace()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                var view = app.Form.DocView;
                // Cleared first so the last assertion shows that marking and unmarking never set
                // the modified flag.
                app.Infr.ClearModified();
                view.ShowConductingLinkage(d.SourceToPin);
                // Starting from SourceToPin, the marking runs on through the pin and the point to
                // the unit, so all three links are marked.
                Assert.True(d.SourceToPin.Marked && d.PinToPoint.Marked && d.PointToUnit.Marked);
                Assert.True(d.PinToPoint.Highlight);

                view.LastInput.Key = Keys.Space;
                // DoKeyDown is looked up on the runtime type of whatever tool the view holds, and
                // it reads the Space key from LastInput set just above.
                view.Tool.GetType().GetMethod("DoKeyDown").Invoke(view.Tool, null);
                Assert.False(d.SourceToPin.Marked || d.PinToPoint.Marked || d.PointToUnit.Marked);
                Assert.False(app.Infr.IsModified);
            }
        }

        [Fact]
        public void UnitedLinkFollowsThePinsLinks()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                // The pin joins SourceToPin and PinToPoint into one united link, which also hands
                // the source's 110000 volts on to PinToPoint.
                var united = d.SourceToPin.UnitedLink;
                Assert.Same(united, d.PinToPoint.UnitedLink);
                Assert.Equal(110000, d.PinToPoint.VoltageInVolts);
                // The id is fixed before the removal so the link that is left can be checked for
                // keeping it.
                int id = united.EnsureGlobalId();

                d.PinToPoint.RemoveThis(false);
                // With one link left on the pin, the group is dissolved, but SourceToPin still
                // remembers its id in UnitedGlobalId.
                Assert.Empty(app.Doc.UnitedLinkCollection);
                Assert.Null(d.SourceToPin.UnitedLink);
                Assert.Equal(id, d.SourceToPin.UnitedGlobalId);

                var again = Diagram.Link(app.Doc, d.Pin.Port2, d.Point.BottomPort);
                var rebuilt = app.Doc.UnitedLinkCollection.Single();
                Assert.Same(rebuilt, again.UnitedLink);
                Assert.Same(rebuilt, d.SourceToPin.UnitedLink);
                // Linking the pin to another port of the point rebuilds a single group holding
                // both of the pin's links.
                Assert.Equal(2, rebuilt.GetLinkCount());

                var a = new PinNode(true, true);
                var b = new PinNode(true, true);
                app.Doc.Add(a);
                app.Doc.Add(b);
                var ab = Diagram.Link(app.Doc, a.Port2, b.Port1);
                var ring = Diagram.Link(app.Doc, b.Port2, a.Port1);
                // Two pins linked in a ring, with no other node at either end, still form one
                // group of exactly two links.
                Assert.Same(ab.UnitedLink, ring.UnitedLink);
                Assert.Equal(2, ring.UnitedLink.GetLinkCount());
            }
        }

        [Fact]
        public void PaletteCopyGetsItsOwnIdAndLosesThePaletteColour()
        {
            using (var app = new TallaNixApp())
            {
                Diagram.Build(app.Doc);
                var item = new PointNode(true, true) { VoltageInVolts = 110000 };
                // CopyObject with an empty dictionary copies the palette item; the copy must not
                // stay a palette item nor be copyable again.
                var copy = (PointNode)item.CopyObject(new GoCopyDictionary());
                app.Doc.Add(copy);
                Assert.False(copy.IsPalette || copy.Copyable);
                Assert.True(item.Copyable);
                Assert.Equal(Color.Black, item.OfType<GoEllipse>().Single().PenColor);
                // The palette item stays black, while the copy, once in the document, takes the
                // colour that VoltageCollection gives 110000 volts.
                Assert.Equal(app.Infr.VoltageCollection.Find(110000).Color, copy.OfType<GoEllipse>().Single().PenColor);
                Assert.NotSame(item.TopPort, copy.TopPort);
                // The copy's ports are new objects whose Node is the copy, not the palette item.
                Assert.Same(copy, copy.TopPort.Node);
                Assert.True(copy.EnsureGlobalId() > 501);
                // The copy's id differs from that of the first point found in the document.
                Assert.NotEqual(copy.EnsureGlobalId(), app.Doc.FindObjects<PointNode>().First().EnsureGlobalId());
            }
        }

        [Fact]
        public void NodeDroppedOnALinkSplitsIt()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                // Drops a pin at the middle of the third segment of PointToUnit's route.
                app.DropFromPalette<PinNode>(Middle(d.PointToUnit, 2));
                var pin = app.Doc.FindObjects<PinNode>().Single(p => p != d.Pin);

                // The original link now ends at the new pin, and a new tail link runs from the
                // pin's other port to unit point 701 in the same group, with the same voltage.
                Assert.Same(pin.Port1, d.PointToUnit.ToPort);
                var tail = pin.Port2.Links.First as LinkBase;
                Assert.Equal(701, d.Unit.FindPoint(tail.ToPort).GlobalId);
                Assert.Same(d.PointToUnit.UnitedLink, tail.UnitedLink);
                Assert.Equal(110000, tail.VoltageInVolts);

                // The link cut off the pin keeps the group's id, and the group goes.
                int id = d.SourceToPin.UnitedLink.EnsureGlobalId();
                app.DropFromPalette<PointNode>(Middle(d.SourceToPin, 1));
                Assert.Null(d.SourceToPin.UnitedLink);
                Assert.Equal(id, d.SourceToPin.UnitedGlobalId);
                Assert.DoesNotContain(app.Doc.UnitedLinkCollection, u => u.GlobalId == id);
                // PinToPoint stays in a group even though SourceToPin left it.
                Assert.NotNull(d.PinToPoint.UnitedLink);
            }
        }

        [Fact]
        public void DeletingAPointJoinsItsLinksAndUndoBringsThemBack()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                var view = app.Form.DocView;
                var below = new SourceNode { Name = "Ниже" };
                app.Doc.Add(below);
                // Moves the point's incoming link from its left port to its top port and adds a
                // bottom link, so deleting the point has a link above and below it to join.
                var top = Diagram.Link(app.Doc, d.Pin.Port2, d.Point.TopPort);
                d.PinToPoint.RemoveThis(false);
                var bottom = Diagram.Link(app.Doc, d.Point.BottomPort, below.Port);
                // Cleared so the assertion after the delete shows that the deletion itself set the
                // modified flag.
                app.Infr.ClearModified();

                view.Selection.Select(d.Point);
                view.EditDelete();
                Assert.Null(d.Point.Document);
                // The top link is reattached to the lower source's port and the bottom link is
                // dropped.
                Assert.Same(below.Port, top.ToPort);
                Assert.Null(bottom.Document);
                Assert.True(app.Infr.IsModified);

                // Undo puts the point back with both links on their original ports; redo deletes
                // it again.
                app.Doc.UndoManager.Undo();
                Assert.Same(app.Doc, d.Point.Document);
                Assert.Same(d.Point.TopPort, top.ToPort);
                Assert.Same(bottom, d.Point.BottomPort.Links.First);
                app.Doc.UndoManager.Redo();
                Assert.Null(d.Point.Document);
            }
        }

        [Fact]
        public void RemoveSegmentIsOfferedOnlyWhileTheLinkMayLoseOne()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                var view = app.Form.DocView;
                var link = d.PointToUnit;
                // Rebuilt on each call so every check reads the menu for the link's current route;
                // the menu item is found by its exact text.
                System.Func<ToolStripItem> item = () => view.GetContextMenu(link).Items.Cast<ToolStripItem>().Single(i => i.Text == "Удалить сегмент");
                Assert.False(item().Enabled);

                // InsertPointCommand reads the click position from LastInput, so the third route
                // point is set there first.
                view.LastInput.DocPoint = link.RealLink.GetPoint(2);
                link.InsertPointCommand(view);
                Assert.True(item().Enabled);
                // Taking the inserted segment out again makes the item disabled once more.
                link.RemoveSegmentCommand(view);
                Assert.False(item().Enabled);
            }
        }

        [Fact]
        public void AClickSelectsTheWholeLinkOrPinAndDeleteRemovesIt()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                var view = app.Form.DocView;
                var link = d.PointToUnit;
                // The route is copied before the drag so the check below can show that dragging
                // from a segment's middle selects the link without moving any of its points.
                var route = link.RealLink.CopyPointsArray();
                var middle = Middle(link, 2);
                app.Drag(MouseButtons.Left, middle, new PointF(middle.X + 30, middle.Y + 30));
                Assert.Same(link, view.Selection.Primary);
                Assert.Equal(route, link.RealLink.CopyPointsArray());

                app.Key(Keys.Delete);
                Assert.Null(link.Document);
                // Control+Z restores the deleted link, reconnected to the point's right port.
                app.Key(Keys.Control | Keys.Z);
                Assert.Same(app.Doc, link.Document);
                Assert.Same(link, d.Point.RightPort.Links.First);

                // A drag given one point presses and releases at the same place, which acts as a
                // click on the pin.
                app.Drag(MouseButtons.Left, d.Pin.Center);
                Assert.Same(d.Pin, view.Selection.Primary);
                app.Key(Keys.Delete);
                Assert.Null(d.Pin.Document);
            }
        }

        [Fact]
        public void DraggingALinksEndHandleRelinksItWhereTheVoltageAllows()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                var other = new SourceNode { Name = "10 кВ", VoltageInVolts = 10000 };
                other.Location = new PointF(300, 300);
                var free = new PointNode();
                free.Location = new PointF(200, 300);
                app.Doc.Add(other);
                app.Doc.Add(free);
                var link = d.PointToUnit;
                // A click on the link selects it, so its end handle exists for the drags below;
                // end is the last route point.
                app.Drag(MouseButtons.Left, Middle(link, 2));
                var end = link.RealLink.GetPoint(link.RealLink.PointsCount - 1);

                // Dropping the end on the 10000 volt source is refused, so the link stays on unit
                // point 701.
                app.Drag(MouseButtons.Left, end, other.Port.Center);
                Assert.Same(Diagram.PointOf(d.Unit, 701).Port, link.ToPort);
                app.Drag(MouseButtons.Left, end, free.TopPort.Center);
                // The free point has no voltage, so the relink is accepted and the route's last
                // point snaps to the top port's centre.
                Assert.Same(free.TopPort, link.ToPort);
                Assert.Same(link, free.TopPort.Links.First);
                Assert.Equal(free.TopPort.Center, link.RealLink.GetPoint(link.RealLink.PointsCount - 1));

                // One Control+Z restores both the target port and the old end point.
                app.Key(Keys.Control | Keys.Z);
                Assert.Same(Diagram.PointOf(d.Unit, 701).Port, link.ToPort);
                Assert.Equal(end, link.RealLink.GetPoint(link.RealLink.PointsCount - 1));
            }
        }

        [Fact]
        public void OrthogonalLinksGoAroundNodesAlsoAfterAMove()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                var far = new PointNode();
                // A point below and to the right of the unit, so a link from its point 702 has to
                // bend around the unit's body.
                far.Location = new PointF(430, 200);
                app.Doc.Add(far);
                var around = Diagram.Link(app.Doc, Diagram.PointOf(d.Unit, 702).Port, far.TopPort);
                Assert.False(Crosses(around, d.Unit.Bounds));
                Assert.Equal(far.TopPort.Center, around.RealLink.GetPoint(around.RealLink.PointsCount - 1));

                // target is the middle of the route's central segment.
                var target = Middle(around, around.RealLink.PointsCount / 2);
                var grab = new PointF(d.Source.Left + 3, d.Source.Center.Y);
                // The grab point sits 3 units inside the source's left edge, and the drag moves it
                // by the distance from the source's centre to target, so the centre lands on
                // target; the route must then avoid the source too.
                app.Drag(MouseButtons.Left, grab, new PointF(grab.X + target.X - d.Source.Center.X, grab.Y + target.Y - d.Source.Center.Y));
                Assert.True(d.Source.Bounds.Contains(target));
                Assert.False(Crosses(around, d.Source.Bounds));
            }
        }

        [Fact]
        public void SwappingALinksDirectionIsOneUndoStep()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                // Raises the idle event so idle-time handling runs before the swap, as it would in
                // the running program.
                System.Windows.Forms.Application.RaiseIdle(System.EventArgs.Empty);
                var link = d.PointToUnit;
                var from = link.FromPort;
                var to = link.ToPort;
                link.GetContextMenuStrip(app.Form.DocView).Items.Cast<ToolStripItem>().Single(i => i.Text == "Поменять направление связи").PerformClick();
                Assert.Same(to, link.FromPort);

                app.Key(Keys.Control | Keys.Z);
                Assert.Same(from, link.FromPort);
                Assert.Same(to, link.ToPort);
                // Undoing the swap keeps one unit in the document.
                Assert.Same(d.Unit, app.Doc.FindObjects<UnitNode>().Single());
            }
        }

        [Fact]
        public void ALeadInLengthAppliedInTheSideDialogMarksTheDiagramModifiedInTheWindowAndIsUndone()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                // Adds point 703, so the unit has three points to reorder below.
                d.Unit.RefreshData(Diagram.Substation(7, 100, 701, 702, 703));
                var port = Diagram.PointOf(d.Unit, 702).Port;
                app.Infr.ClearModified();
                // Cleared so the title's star can show that applying in the dialog marks the
                // diagram modified.
                Assert.DoesNotContain("*", app.Form.Text);

                app.Form.DocView.Selection.Select(d.Unit);
                // F2 opens the unit's dialog; CloseDialogsDuring types or presses each key entry
                // in turn into it, then presses its Apply button.
                TallaNixApp.CloseDialogsDuring(() => app.Key(Keys.F2), "Применить", "{DOWN}{RIGHT}{RIGHT}{RIGHT}", "30", "{ENTER}");
                Assert.Equal(30f, port.EndSegmentLength);
                Assert.EndsWith(" *", app.Form.Text);
                app.Key(Keys.Control | Keys.Z);
                // Undo brings the end segment length back to 10.
                Assert.Equal(10f, port.EndSegmentLength);

                // 703 goes above 702, then 701 to the bottom side.
                TallaNixApp.CloseDialogsDuring(() => app.Key(Keys.F2), "Применить", "{DOWN}{DOWN}", "Переместить вверх", "{UP}{UP}2", "{ENTER}");
                Assert.Equal(new[] { 703, 702 }, PointsOn(d.Unit, UnitZone.Top));
                Assert.Equal(new[] { 701 }, PointsOn(d.Unit, UnitZone.Bottom));
                // 703 sits left of 702 on the top side, and 701 lies on the unit's bottom edge.
                Assert.True(Diagram.PointOf(d.Unit, 703).Port.Center.X < port.Center.X);
                Assert.Equal(d.Unit.Bottom, Diagram.PointOf(d.Unit, 701).Port.Center.Y);
                app.Key(Keys.Control | Keys.Z);
                // One undo restores all three points to the top side in their first order.
                Assert.Equal(new[] { 701, 702, 703 }, PointsOn(d.Unit, UnitZone.Top));
                Assert.Equal(d.Unit.Top, Diagram.PointOf(d.Unit, 701).Port.Center.Y);
            }
        }

        /// <summary>
        /// Collects the ids of the points on one side in enumerator order, which the array
        /// comparisons above depend on.
        /// </summary>
        private static int[] PointsOn(UnitNode unit, int side)
        {
            var e = unit.GetPointEnumerator(null);
            var ids = new System.Collections.Generic.List<int>();
            while (e.MoveNext())
                if (e.Current.Zone.Side == side)
                    ids.Add(e.Current.GlobalId);
            return ids.ToArray();
        }

        private static PointF Middle(LinkBase link, int segment)
        {
            // For points (0,0) and (10,20) the middle is (5,10); segment picks the route points
            // segment and segment+1.
            PointF a = link.RealLink.GetPoint(segment), b = link.RealLink.GetPoint(segment + 1);
            return new PointF((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        }

        /// <summary>
        /// Whether a segment of the link runs through the inside of r.
        /// </summary>
        private static bool Crosses(LinkBase link, RectangleF r)
        {
            // Shrinks r by 1 on every side, so a segment that only runs along the border or ends
            // on it, as at a port on the node's edge, does not count.
            r.Inflate(-1, -1);
            var pts = link.RealLink.CopyPointsArray();
            // Pairs each route point with the next and takes the bounding box of that segment; an
            // orthogonal segment gives a box with zero width or height. The inclusive overlap test
            // then flags any box touching the shrunk rectangle: a vertical segment at x = 0 misses
            // an inflated r running from 1 to 9.
            return pts.Zip(pts.Skip(1), (a, b) => RectangleF.FromLTRB(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y), System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y)))
                .Any(s => s.Left <= r.Right && r.Left <= s.Right && s.Top <= r.Bottom && r.Top <= s.Bottom);
        }

        [Fact]
        public void MoveIsUndoneAndRedone()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                var view = app.Form.DocView;
                var before = d.Point.Location;
                var route = d.PointToUnit.RealLink.CopyPointsArray();
                // The transaction makes the move a single undo step, and the link's route follows
                // the moved point.
                view.StartTransaction();
                d.Point.Location = new PointF(before.X, before.Y + 40);
                view.FinishTransaction("move");
                Assert.NotEqual(route, d.PointToUnit.RealLink.CopyPointsArray());

                app.Doc.UndoManager.Undo();
                Assert.Equal(before, d.Point.Location);
                // Undo restores both the location and the exact route points.
                Assert.Equal(route, d.PointToUnit.RealLink.CopyPointsArray());
                app.Doc.UndoManager.Redo();
                Assert.Equal(before.Y + 40, d.Point.Location.Y);
            }
        }

        [Fact]
        public void SettingsAreAppliedSavedAndReadBack()
        {
            using (var app = new TallaNixApp())
            {
                var settings = app.Infr.UserSettings;
                settings.GridStyle = GoViewGridStyle.Line;
                settings.GridCellSize = new SizeF(25, 15);
                // Raising UserSettingsChanged applies the grid style and cell size to the view.
                app.Infr.UserSettingsChanged.Raise(null, null);
                Assert.Equal(GoViewGridStyle.Line, app.Form.DocView.BackgroundGrid.Style);
                Assert.Equal(new SizeF(25, 15), app.Form.DocView.BackgroundGrid.CellSize);

                app.Infr.SaveUserSettings();
                // The in-memory value is changed after saving so that reading the settings back
                // has to restore the saved Line style.
                settings.GridStyle = GoViewGridStyle.None;
                // LoadUserSettings is a non-public method of AppInfrastructure, so Call invokes it
                // by reflection.
                app.Call("LoadUserSettings");
                Assert.Equal(GoViewGridStyle.Line, app.Infr.UserSettings.GridStyle);
                Assert.Equal(new SizeF(25, 15), app.Infr.UserSettings.GridCellSize);
            }
        }

        [Fact]
        public void ColourSchemeCyclesAndRecoloursTheDiagram()
        {
            using (var app = new TallaNixApp())
            {
                var d = Diagram.Build(app.Doc);
                // A link with no target port and 0 volts has no voltage colour, so its pen follows
                // the scheme's foreground colour.
                var plain = Diagram.Link(app.Doc, d.Point.BottomPort, null);
                plain.VoltageInVolts = 0;
                var first = DocSettings.ForeColor;
                app.Infr.NextColorScheme();
                Assert.NotEqual(first, DocSettings.ForeColor);
                Assert.Equal(DocSettings.BackColor, app.Form.DocView.BackColor);
                Assert.Equal(DocSettings.ForeColor, plain.PenColor);
                app.Infr.NextColorScheme();
                // A second switch brings back the first foreground colour, and the link's pen
                // follows it.
                Assert.Equal(first, DocSettings.ForeColor);
                Assert.Equal(first, plain.PenColor);
            }
        }

        [Fact]
        public void OnlineStartTakesTheEditGrabAndExitReleasesIt()
        {
            using (var server = new TmServerFolder())
            {
                // The grab file that the server folder keeps for the topology file under the .grab
                // folder.
                var grabs = Path.Combine(server.Root, ".grab", "srv#TM_SERVER_TMS_Topology.xml");
                // Created without using, so it can be disposed by hand before the last check reads
                // the file.
                var app = new TallaNixApp("--server=srv", "--tms=TMS", "--connection=stand-in");
                var user = app.Infr.CurrentUserString;
                // Starting online writes the current user's entry at the head of the grab file.
                Assert.StartsWith(user + "=", File.ReadAllText(grabs));

                System.Collections.Generic.IList<string> holders;
                // Another user's grab fails while the app holds it, and the call reports the app's
                // user as the only holder.
                Assert.False(QUANOVAN.Soldario.TmsClient.Wraps.CfShare.TryEditGrab("srv", @"TM_SERVER\TMS\Topology.xml", "other", out holders));
                Assert.Equal(new[] { user }, holders);

                app.Dispose();
                // Disposing the app removes its user's entry from the grab file.
                Assert.DoesNotContain(user + "=", File.ReadAllText(grabs));
            }
        }
    }
}
