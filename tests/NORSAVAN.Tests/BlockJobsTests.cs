/*
 * Drives the plug-in's LISP functions for deviation blocks through a host runner and checks the
 * drawing they leave behind. Each test builds a fresh Cad, and most first run the shared script.
 * That script makes the arrow, a right-hand block with [T] and [M] attributes, its left-hand
 * variant with the frame mirrored across x = 0, and two inserts, M at (20, 0) and A at (20, -4).
 * The tests cover rebinding an insert, linked moves that are previewed and then kept or dropped,
 * moving a point callout, and progress tokens. Results are read as printed LISP text or as raw
 * evaluated values, and each test also checks the status strings for bad input.
 */
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace NORSAVAN.Tests
{
    public class BlockJobsTests
    {
        /// <summary>
        /// A legacy arrow, a right-hand deviation block with two attributes, and its left-hand
        /// variant made by the plug-in.
        /// </summary>
        private const string Blocks = @"
            (host:block ""_NorsaVan_arrow_"" '(0 0 0) (list '((0 . ""LINE"") (10 0 0 0) (11 2 0 0))))
            (setq arrow (NORSAVAN_EnsureArrowDefinition ""NORSAVAN_arrow""))
            (host:block ""NORSAVAN_RIGHT_1"" '(0 0 0)
              (list '((0 . ""INSERT"") (2 . ""NORSAVAN_arrow"") (10 0 0 0))
                    '((0 . ""LWPOLYLINE"") (70 . 1) (10 2 -1) (10 8 -1) (10 8 1) (10 2 1))
                    '((0 . ""ATTDEF"") (2 . ""[T]"") (1 . ""0"") (10 3 0.2 0) (40 . 1.0))
                    '((0 . ""ATTDEF"") (2 . ""[M]"") (1 . ""0"") (10 3 -1.2 0) (40 . 1.0))))
            (setq left (NORSAVAN_EnsureDeviationBlockDefinition ""NORSAVAN_LEFT_1"" ""NORSAVAN_RIGHT_1""
              ""Arrow"" '(0 0 0) 3.14159265358979 ""Frame"" -8 -1 -2 -1 -2 1 -8 1
              ""Attribute"" ""[T]"" '(-3 0.2 0) 8 ""Attribute"" ""[M]"" '(-3 -1.2 0) 14))
            (setq M (entmakex '((0 . ""INSERT"") (2 . ""NORSAVAN_RIGHT_1"") (10 20 0 0) (""[T]"" . ""+5"") (""[M]"" . ""12""))))
            (setq A (entmakex '((0 . ""INSERT"") (2 . ""NORSAVAN_RIGHT_1"") (10 20 -4 0) (""[T]"" . ""+1"") (""[M]"" . ""3""))))";

        /// <summary>
        /// Reads the alignment point of the attribute with the given tag from the block reference
        /// held in a LISP variable. Single fails the test if the tag is missing or appears twice.
        /// </summary>
        private static Point3d Attribute(Cad cad, string variable, string tag)
        {
            var id = (ObjectId)cad.Eval(variable);
            var reference = (BlockReference)id.GetObject(OpenMode.ForRead);
            return reference.AttributeCollection.Cast<ObjectId>().Select(a => (AttributeReference)a.GetObject(OpenMode.ForRead))
                .Single(a => a.Tag == tag).AlignmentPoint;
        }

        [Fact]
        public void Arrow_and_variant_definitions_are_made_and_an_insert_is_rebound_with_its_edits()
        {
            var cad = new Cad();
            cad.Run(Blocks);
            // Both ensure calls return "OK". The next line proves the left definition exists by
            // inserting it and reading its name back from group 2.
            Assert.Equal("(\"OK\" \"OK\")", cad.Run("(list arrow left)"));
            Assert.Equal("\"NORSAVAN_LEFT_1\"", cad.Run("(cdr (assoc 2 (entget (entmakex '((0 . \"INSERT\") (2 . \"NORSAVAN_LEFT_1\") (10 0 0 0))))))"));

            // Rebinding A to the left block replaces only the [T] value, so [M] keeps the "3" it
            // was inserted with.
            Assert.Equal("\"OK\"", cad.Run("(NORSAVAN_RebindDeviationBlock A \"NORSAVAN_LEFT_1\" 1 \"[T]\" \"-1\" 1)"));
            var rebound = cad.Run("(entget A)");
            Assert.Contains("(2 . \"NORSAVAN_LEFT_1\")", rebound);
            Assert.Contains("(\"[T]\" . \"-1\")", rebound);
            Assert.Contains("(\"[M]\" . \"3\")", rebound);
            // The left variant puts [T] top-right aligned at (-3, 0.2) of the block: (17, -3.8).
            Assert.Equal(new Point3d(17, -3.8, 0), Attribute(cad, "A", "[T]"));

            Assert.Equal("\"OK\"", cad.Run("(NORSAVAN_SetBlockAnnotations 0 1 \"NORSAVAN_RIGHT_1\" \"NORSAVAN_LEFT_1\")"));

            // Each call below returns a status string for bad input: an arrow name not accepted,
            // too few arguments, a LINE where an insert is needed, and a missing list of block
            // names.
            Assert.Equal("\"UnsupportedArrowName\"", cad.Run("(NORSAVAN_EnsureArrowDefinition \"arrow\")"));
            Assert.Equal("\"InvalidArguments\"", cad.Run("(NORSAVAN_EnsureDeviationBlockDefinition \"NORSAVAN_LEFT_2\")"));
            Assert.Equal("\"UnsupportedBlockReference\"", cad.Run("(NORSAVAN_RebindDeviationBlock (entmakex '((0 . \"LINE\") (10 0 0 0) (11 1 0 0))) \"NORSAVAN_RIGHT_1\" 0)"));
            Assert.Equal("\"InvalidArguments\"", cad.Run("(NORSAVAN_SetBlockAnnotations 0)"));
        }

        [Fact]
        public void A_linked_pair_moves_with_its_leader_and_an_aborted_preview_leaves_nothing_moved()
        {
            var cad = new Cad();
            cad.Run(Blocks);
            // M is linked to A with the anchor (15, 0, 0). MoveRead reports the status, the
            // partner A, a third element that is nil here, and the anchor. After the committed
            // move below, the third element holds the leader.
            Assert.Equal("\"OK\"", cad.Run("(NORSAVAN_LinkDeviationBlocks M A '(15 0 0))"));
            Assert.Equal("(\"OK\" " + cad.Run("A") + " nil (15.0 0.0 0.0))", cad.Run("(NORSAVAN_MoveRead M)"));

            var homeAttribute = Attribute(cad, "M", "[T]");
            // This preview is closed with MoveEnd 0, which drops it, so M stays at (20, 0, 0) and
            // its [T] attribute stays where it was. A second MoveBegin while the session is still
            // open is refused.
            cad.Run("(NORSAVAN_MoveBegin M) (NORSAVAN_MovePreview '(10 3 0) \"NORSAVAN_LEFT_1\" \"NORSAVAN_RIGHT_1\" 0)");
            Assert.Equal("\"MoveAlreadyActive\"", cad.Run("(NORSAVAN_MoveBegin M)"));
            Assert.Equal("\"OK\"", cad.Run("(NORSAVAN_MoveEnd 0)"));
            Assert.Equal("(20.0 0.0 0.0)", cad.Run("(cdr (assoc 10 (entget M)))"));
            Assert.Equal(homeAttribute, Attribute(cad, "M", "[T]"));

            // MoveEnd 1 keeps the preview. M goes from (20, 0) to (30, 5), so its attribute shifts
            // by (10, 5). The leader runs from the anchor (15, 0), in group 10, to the new
            // insertion point, in group 11.
            cad.Run("(NORSAVAN_MoveBegin M) (NORSAVAN_MovePreview '(30 5 0) \"NORSAVAN_RIGHT_1\" \"NORSAVAN_LEFT_1\" 1) (NORSAVAN_MoveEnd 1) (setq R (NORSAVAN_MoveRead M))");
            Assert.Equal("(30.0 5.0 0.0)", cad.Run("(cdr (assoc 10 (entget M)))"));
            Assert.Equal(homeAttribute + new Vector3d(10, 5, 0), Attribute(cad, "M", "[T]"));
            var leader = cad.Run("(entget (caddr R))");
            Assert.Contains("(10 15.0 0.0 0.0)", leader);
            Assert.Contains("(11 30.0 5.0 0.0)", leader);

            // MoveRead on a non-insert returns a one-element list. MovePreview after the session
            // has ended, and LinkDeviationBlocks without its partner argument, return their own
            // status strings.
            Assert.Equal("(\"UnsupportedBlockReference\")", cad.Run("(NORSAVAN_MoveRead (entmakex '((0 . \"LINE\") (10 0 0 0) (11 1 0 0))))"));
            Assert.Equal("\"NoMoveSession\"", cad.Run("(NORSAVAN_MovePreview '(30 5 0) \"NORSAVAN_RIGHT_1\" \"\" 0)"));
            Assert.Equal("\"InvalidMoveArguments\"", cad.Run("(NORSAVAN_LinkDeviationBlocks M '(15 0 0))"));
        }

        [Fact]
        public void A_single_left_block_moves_to_the_mirrored_side_of_its_anchor()
        {
            var cad = new Cad();
            cad.Run(Blocks + "(setq S (entmakex '((0 . \"INSERT\") (2 . \"NORSAVAN_RIGHT_1\") (10 20 0 0) (\"[T]\" . \"+5\") (\"[M]\" . \"1\"))))");
            // S has no partner (nil) and is previewed at (10, 3) as the left block. Its committed
            // x of 5 equals 2 × 10 − 15, the anchor's x reflected through the cursor's x, and y
            // takes the cursor's 3.
            cad.Run("(NORSAVAN_LinkDeviationBlocks S nil '(15 0 0)) (NORSAVAN_MoveBegin S) (NORSAVAN_MovePreview '(10 3 0) \"NORSAVAN_LEFT_1\" \"\" 0) (NORSAVAN_MoveEnd 1)");
            Assert.Equal("(5.0 3.0 0.0)", cad.Run("(cdr (assoc 10 (entget S)))"));
        }

        [Fact]
        public void A_registered_point_callout_keeps_its_origin_link_through_a_move()
        {
            var cad = new Cad();
            cad.Run("(setq ML (entmakex '((0 . \"MULTILEADER\") (304 . \"P1\") (12 50 10 0) (10 40 0 0) (40 . 2.5))))");
            // The callout has group 10 at (40, 0) and group 12 at (50, 10). Before registration
            // MoveRead reports it as unlinked; afterwards its fourth element is the group 12
            // point.
            Assert.Equal("(\"Unlinked\")", cad.Run("(NORSAVAN_MoveRead ML)"));
            Assert.Equal("\"OK\"", cad.Run("(NORSAVAN_RegisterPointCallout ML '(35 0 0))"));
            Assert.Equal("(\"OK\" nil nil (50.0 10.0 0.0))", cad.Run("(NORSAVAN_MoveRead ML)"));
            cad.Run("(NORSAVAN_MoveBegin ML) (NORSAVAN_MovePreview '(55 15 0) \"\" \"\" 0) (NORSAVAN_MoveEnd 1)");
            // Passing the application name makes entget append the xdata list last. The link is
            // the first item under that application, and its x and y are read as an offset from
            // the arrowhead.
            var moved = (List<object>)cad.Eval("(entget ML '(\"NORSAVAN_PointCallout\"))");
            var head = (List<object>)moved.OfType<List<object>>().First(item => Equals(item[0], 10));
            var link = (List<object>)((List<object>)((List<object>)moved.Last())[1])[1];
            // The arrowhead turned about the origin (35, 0) and the stored offset still leads back to it.
            Assert.Equal(35.0, (double)head[1] + (double)link[1], 6);
            Assert.Equal(0.0, (double)head[2] + (double)link[2], 6);
            // The offset keeps a length of 5, the distance from the original arrowhead (40, 0) to
            // the origin (35, 0).
            Assert.Equal(5.0, System.Math.Sqrt((double)link[1] * (double)link[1] + (double)link[2] * (double)link[2]), 6);
            // A POINT cannot be registered as a callout.
            Assert.Equal("\"InvalidMoveEntity\"", cad.Run("(NORSAVAN_RegisterPointCallout (entmakex '((0 . \"POINT\") (10 0 0 0))) '(35 0 0))"));
        }

        [Fact]
        public void Block_progress_lives_for_one_lisp_expression()
        {
            var cad = new Cad();
            // Begin with a limit of 10 returns token 1. Step and End with that token also return 1
            // while the same expression is still running.
            Assert.Equal("(1 1 1)", cad.Run("(list (setq TOK (NORSAVAN_BlockProgress \"Begin\" 10)) (NORSAVAN_BlockProgress \"Step\" TOK 5) (NORSAVAN_BlockProgress \"End\" TOK))"));
            cad.Run("(setq TOK (NORSAVAN_BlockProgress \"Begin\" 10))");
            // Ending the LISP expression drops the token, so a later Step with it returns 0. Begin
            // without its limit also returns 0.
            cad.Host.Document.RaiseLispEnded();
            Assert.Equal("0", cad.Run("(NORSAVAN_BlockProgress \"Step\" TOK 5)"));
            Assert.Equal("0", cad.Run("(NORSAVAN_BlockProgress \"Begin\")"));
        }
    }
}
