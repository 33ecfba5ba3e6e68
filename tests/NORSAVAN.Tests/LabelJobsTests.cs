/*
 * Exercises the label placement and label creation functions through a scripted CAD session, and
 * the geometric placement search directly. Each CAD test builds a fresh Cad, loads the shared
 * Drawing, then calls NORSAVAN_ functions as Lisp text and inspects either the printed result
 * (Run) or the evaluated value (Eval). Find and preview calls are checked to leave the drawing as
 * it was. Place and create calls are checked for the entities they move or add. Bad arguments are
 * checked to come back as an error status rather than a change.
 */
using System;
using System.Linq;
using NORSAVAN.Library.CadUtils.Placement;
using Xunit;

namespace NORSAVAN.Tests
{
    public class LabelJobsTests
    {
        /// <summary>
        /// Lisp run at the start of each CAD test: a point on LABELS, a line ln along y = 0 from x
        /// 0 to 30, and two 2.5-high MTEXT labels t1 and t2 at x 10 and 11 on that line, one unit
        /// apart, so they collide with each other and with the line.
        /// </summary>
        private const string Drawing = @"
            (entmakex '((0 . ""POINT"") (10 100 100 0) (8 . ""LABELS"")))
            (setq ln (entmakex '((0 . ""LINE"") (10 0 0 0) (11 30 0 0))))
            (setq t1 (entmakex '((0 . ""MTEXT"") (10 10 0 0) (1 . ""A-1"") (40 . 2.5) (71 . 5) (8 . ""LABELS""))))
            (setq t2 (entmakex '((0 . ""MTEXT"") (10 11 0 0) (1 . ""B-2"") (40 . 2.5) (71 . 5) (8 . ""LABELS""))))";

        [Fact]
        public void Host_names_itself()
        {
            // Run returns the printed form of the result, so a string result keeps its quotes.
            Assert.Equal("\"NanoCAD\"", new Cad().Run("(NORSAVAN_HOST)"));
        }

        [Fact]
        public void Place_labels_moves_labels_off_each_other_and_the_line_while_find_only_reports()
        {
            var cad = new Cad();
            cad.Run(Drawing);
            // Each label is given as entity, anchor point and 3.0. FindLabelPositions only
            // reports, with Applied 0, and the next check shows t1 still at its original (10 0 0).
            var found = cad.Run("(NORSAVAN_FindLabelPositions t1 '(10 0 0) 3.0 t2 '(11 0 0) 3.0)");
            Assert.Contains("(\"Applied\" 0)", found);
            Assert.Equal("(10.0 0.0 0.0)", cad.Run("(cdr (assoc 10 (entget t1)))"));

            // The same arguments to PlaceLabels move the entities: the status reads Free and
            // Applied is no longer 0.
            var placed = cad.Run("(NORSAVAN_PlaceLabels t1 '(10 0 0) 3.0 t2 '(11 0 0) 3.0)");
            Assert.Contains("(\"Status\" \"Free\")", placed);
            Assert.DoesNotContain("(\"Applied\" 0)", placed);
            // Eval returns the value itself, a list of boxed doubles, so the Y coordinates can be
            // compared as numbers instead of as text.
            var first = (System.Collections.Generic.List<object>)cad.Eval("(cdr (assoc 10 (entget t1)))");
            var second = (System.Collections.Generic.List<object>)cad.Eval("(cdr (assoc 10 (entget t2)))");
            double y1 = (double)first[1], y2 = (double)second[1];
            // A 2.5 high label clears the line at y = 0 by half its height, on opposite sides.
            Assert.True(Math.Abs(y1) >= 1.25 && Math.Abs(y2) >= 1.25 && Math.Sign(y1) != Math.Sign(y2), $"{y1} {y2}");

            // A label given without its trailing number is refused as InvalidArguments. A LINE in
            // a label's place is refused as ExpectedMTextOrMLeader.
            Assert.Contains("InvalidArguments", cad.Run("(NORSAVAN_PlaceLabels t1 '(10 0 0))"));
            Assert.Contains("ExpectedMTextOrMLeader", cad.Run("(NORSAVAN_PlaceLabels ln '(10 0 0) 3.0)"));
        }

        [Fact]
        public void Level_labels_are_created_on_their_layer_and_previews_create_nothing()
        {
            var cad = new Cad();
            cad.Run(Drawing);
            // Arguments are kind, text style, height, layer and three numbers, then per label a
            // point, its level and the text shown. The preview reports Created nil, so nothing is
            // added.
            var preview = cad.Run("(NORSAVAN_PreviewLevelLabels \"Text\" \"Standard\" 2.5 \"LABELS\" 0.0 0 3.0 '(5 0 0) 12.5 \"+12.50\")");
            Assert.Contains("(\"Created\" nil)", preview);

            // Two Callout labels yield a Created list of two entity names. The first is read back
            // as a MULTILEADER on LABELS with its text in group 304.
            cad.Run("(setq r (NORSAVAN_CreateLevelLabels \"Callout\" \"Standard\" 2.5 \"LABELS\" 0.0 1 3.0 '(5 0 0) 12.5 \"+12.50\" '(20 0 0) 12.6 \"+12.60\"))");
            Assert.Equal(2, (int)cad.Eval("(length (cadr (assoc \"Created\" r)))"));
            var label = cad.Run("(entget (car (cadr (assoc \"Created\" r))))");
            Assert.Contains("(0 . \"MULTILEADER\")", label);
            Assert.Contains("(8 . \"LABELS\")", label);
            Assert.Contains("(304 . \"+12.50\")", label);
            // The arrowhead stays on the levelled point.
            Assert.Contains("(10 5.0 0.0 0.0)", label);

            // An unknown layer name, and a 2 where the other calls pass 0 or 1, are each refused
            // with their own status string.
            Assert.Contains("UnknownTargetLayer", cad.Run("(NORSAVAN_CreateLevelLabels \"Text\" \"Standard\" 2.5 \"NOPE\" 0.0 0 3.0 '(5 0 0) 12.5 \"x\")"));
            Assert.Contains("InvalidLevelLabelOptions", cad.Run("(NORSAVAN_CreateLevelLabels \"Text\" \"Standard\" 2.5 \"LABELS\" 0.0 2 3.0 '(5 0 0) 12.5 \"x\")"));
        }

        [Fact]
        public void Point_labels_are_created_as_text_or_callout_and_checked_before_anything_is_made()
        {
            var cad = new Cad();
            cad.Run(Drawing);
            // The created multileader carries the label text P2 in group 304 and the colour 3 in
            // group 62.
            cad.Run("(setq r (NORSAVAN_CreatePointLabels \"RadialCallout\" \"Standard\" 2.5 \"LABELS\" \"\" '(25 5 0) 10.0 0.0 3.0 \"P2\" 3 '(20 20 0)))");
            var callout = cad.Run("(entget (car (cadr (assoc \"Created\" r))))");
            Assert.Contains("(304 . \"P2\")", callout);
            Assert.Contains("(62 . 3)", callout);

            var preview = cad.Run("(NORSAVAN_PreviewPointLabels \"Text\" \"Standard\" 2.5 \"LABELS\" \"\" '(20 5 0) 10.0 0.0 3.0 \"P1\" 1)");
            Assert.Contains("(\"Created\" nil)", preview);

            // entlast is kept before a call whose second label has colour 999. The call is refused
            // as InvalidPointLabelColor and entlast is unchanged, so the valid first label was not
            // made either: every label is checked before any is created.
            cad.Run("(setq before (entlast))");
            Assert.Contains("InvalidPointLabelColor", cad.Run("(NORSAVAN_CreatePointLabels \"Text\" \"Standard\" 2.5 \"LABELS\" \"\" '(20 5 0) 10.0 0.0 3.0 \"P1\" 1 '(30 5 0) 10.0 0.0 3.0 \"P3\" 999)"));
            Assert.Equal("T", cad.Run("(= before (entlast))"));
        }

        [Fact]
        public void Placement_search_keeps_a_free_label_and_moves_one_in_conflict()
        {
            // A 4 by 2 footprint centred on the origin, and an index holding one long band 1 unit
            // high across y = 0.
            var footprint = Shape2.Rectangle(-2, -1, 2, 1);
            var obstacles = new PlacementIndex(5);
            obstacles.Add(Shape2.Rectangle(-100, -0.5, 100, 0.5));

            // With the current centre at (0, 4), the footprint spans y 3 to 5, clear of the band
            // at y -0.5 to 0.5. The search keeps it: Preserved, with score 0.
            var kept = LabelPlacementSearch.Find(new P2(0, 0), 3, Math.PI / 2, 2, footprint, obstacles, new P2(0, 4));
            Assert.True(kept.Preserved);
            Assert.Equal(0, kept.Score);

            // Starting at the origin, the footprint overlaps the band, so it is moved to a spot
            // with no conflicts. Half its height (1) plus half the band's (0.5) is 1.5, so the
            // centre must end at least 1.5 from y = 0.
            var moved = LabelPlacementSearch.Find(new P2(0, 0), 1, 0, 2, footprint, obstacles, new P2(0, 0));
            Assert.False(moved.Preserved);
            Assert.Equal(0, moved.Conflicts);
            Assert.True(Math.Abs(moved.Center.Y) >= 1.5, moved.Center.Y.ToString());

            // Overlap is 0 for separated rectangles, and positive for squares that share the
            // region from (1,1) to (2,2).
            Assert.Equal(0, Shape2.Overlap(Shape2.Rectangle(0, 0, 1, 1), Shape2.Rectangle(3, 3, 4, 4), 1));
            Assert.True(Shape2.Overlap(Shape2.Rectangle(0, 0, 2, 2), Shape2.Rectangle(1, 1, 3, 3), 1) > 0);
            // A 0 in the second argument, where the other calls pass 3 or 1, is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => LabelPlacementSearch.Find(new P2(0, 0), 0, 0, 2, footprint, obstacles));
        }
    }
}
