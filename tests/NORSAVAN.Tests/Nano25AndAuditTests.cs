/*
 * Tests the Nano25 platform functions and the audit command through the scripted Cad session. Most
 * checks call a NORSAVAN_NC25_ or NORSAVAN_Audit function on entities made by entmakex and compare
 * its printed status, including the error string returned for a wrong entity type or a missing
 * argument. A few go past the Lisp layer: one opens a transaction on the active document to read
 * an MText property. The pure helpers DimensionStyleMetrics and NanoBlockSetPolicy are called
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORSAVAN.Library.Audit;
using NORSAVAN.Library.Nano25;
using Teigha.DatabaseServices;
using Xunit;

namespace NORSAVAN.Tests
{
    public class Nano25AndAuditTests
    {
        [Fact]
        public void Platform_functions_report_build_package_and_dialog_state()
        {
            var cad = new Cad();
            Assert.Equal("\"Integrated20261110\"", cad.Run("(NORSAVAN_NC25_BUILD)"));
            // The package root is expected two folders above the one holding the assembly that
            // defines NanoLispPlatformFunctions.
            Assert.Equal("\"" + System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(typeof(NanoLispPlatformFunctions).Assembly.Location)) + "\"", cad.Run("(NORSAVAN_NC25_PACKAGE_ROOT)"));
            // No dialog has been opened in a fresh session, so the stage reads NotCalled.
            Assert.Contains("(\"Stage\" \"NotCalled\")", cad.Run("(NORSAVAN_NC25_DIALOG_STATUS)"));
            cad.Run("(setq mt (entmakex '((0 . \"MTEXT\") (10 0 0 0) (1 . \"+1.5\") (40 . 2.5))))");
            // Besides answering OK, the call turns on the MText background fill, which is read
            // back through the database.
            Assert.Equal("\"OK\"", cad.Run("(NORSAVAN_NC25_SetNonAnnotative mt)"));
            using (var transaction = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                Assert.True(((MText)transaction.GetObject((ObjectId)cad.Eval("mt"), OpenMode.ForRead)).BackgroundFill);
            // A LINE is refused as ExpectedTextOrMLeader and a missing argument as
            // InvalidArguments. Both come back as strings, not Lisp errors.
            Assert.Equal("\"ExpectedTextOrMLeader\"", cad.Run("(NORSAVAN_NC25_SetNonAnnotative (entmakex '((0 . \"LINE\") (10 0 0 0) (11 1 0 0))))"));
            Assert.Equal("\"InvalidArguments\"", cad.Run("(NORSAVAN_NC25_SetNonAnnotative)"));
        }

        [Fact]
        public void Dimension_style_is_read_applied_and_its_text_height_follows_the_fixed_height()
        {
            var cad = new Cad();
            // Creates style NV with group 40 at 100.0, 140 at 3.5 and 144 at 0.001, plus a
            // dimension d. The read below reports 140 as TextHeight and 40 as OverallScale.
            cad.Run(@"(entmakex '((0 . ""DIMSTYLE"") (2 . ""NV"") (40 . 100.0) (41 . 1.5) (140 . 3.5) (144 . 0.001)))
                      (setq d (entmakex '((0 . ""DIMENSION"") (13 0 0 0) (14 10 0 0) (11 5 2 0))))");
            var read = cad.Run("(NORSAVAN_NC25_DIMSTYLE \"NV\")");
            Assert.Contains("(\"TextHeight\" 3.5)", read);
            Assert.Contains("(\"OverallScale\" 100.0)", read);

            Assert.Equal("\"OK\"", cad.Run("(NORSAVAN_NC25_APPLYDIMSTYLE d \"NV\")"));
            // With a dimension given, the read reports the style applied to it and its object
            // factor 0.001, alongside CurrentStyle ISO-25.
            var applied = cad.Run("(NORSAVAN_NC25_DIMSTYLE \"ISO-25\" d)");
            Assert.Contains("(\"AppliedStyle\" \"NV\")", applied);
            Assert.Contains("(\"ObjectFactor\" 0.001)", applied);
            Assert.Contains("(\"CurrentStyle\" \"ISO-25\")", applied);

            Assert.Contains("MissingDimensionStyle", cad.Run("(NORSAVAN_NC25_DIMSTYLE \"NoSuchStyle\")"));
            Assert.Equal("\"ExpectedDimension\"", cad.Run("(NORSAVAN_NC25_APPLYDIMSTYLE (entmakex '((0 . \"POINT\") (10 0 0 0))) \"NV\")"));

            // A positive fixed height (3.5) wins over the style height 2.5. A fixed height of 0
            // falls back to 2.5. With both 0 there is no height, and an ArgumentException is
            // thrown.
            Assert.Equal(3.5, DimensionStyleMetrics.EffectiveHeight(2.5, 3.5));
            Assert.Equal(2.5, DimensionStyleMetrics.EffectiveHeight(2.5, 0));
            Assert.Throws<ArgumentException>(() => DimensionStyleMetrics.EffectiveHeight(0, 0));
        }

        [Fact]
        public void Block_set_plan_and_nominal_scale_read_the_drawing()
        {
            var cad = new Cad();
            // Defines block NORSAVAN_LEFT_A with one attribute VALUE and inserts it at (50 50)
            // with scales 2, 3 and 1. SCALE reports that triple as both nominal and effective.
            cad.Run(@"(host:block ""NORSAVAN_LEFT_A"" '(0 0 0) (list '((0 . ""ATTDEF"") (10 0 0 0) (2 . ""VALUE"") (1 . ""0"") (40 . 2.5))))
                      (setq br (entmakex '((0 . ""INSERT"") (2 . ""NORSAVAN_LEFT_A"") (10 50 50 0) (41 . 2.0) (42 . 3.0) (43 . 1.0))))");
            Assert.Equal("((\"Status\" \"OK\") (\"Nominal\" (2.0 3.0 1.0)) (\"Effective\" (2.0 3.0 1.0)))", cad.Run("(NORSAVAN_NC25_SCALE br)"));
            Assert.Contains("NotBlockReference", cad.Run("(NORSAVAN_NC25_SCALE (entmakex '((0 . \"POINT\") (10 0 0 0))))"));

            // Plan with a LEFT/RIGHT pair reports Normal. A LEFT paired with a V_LEFT block is
            // MixedBlockFamilies, and an unknown action is InvalidBlockSetAction.
            Assert.Contains("(\"Mode\" \"Normal\")", cad.Run("(NORSAVAN_NC25_BLOCKSET \"Plan\" \"NORSAVAN_LEFT_A\" \"NORSAVAN_RIGHT_A\")"));
            Assert.Contains("MixedBlockFamilies", cad.Run("(NORSAVAN_NC25_BLOCKSET \"Plan\" \"NORSAVAN_LEFT_A\" \"NORSAVAN_V_LEFT_A\")"));
            Assert.Contains("InvalidBlockSetAction", cad.Run("(NORSAVAN_NC25_BLOCKSET \"Frobnicate\")"));

            // By case: with no true second flag the result is Normal. (true, true) beside (false,
            // false) gives Convert, and all (true, true) gives Reuse. Mixing (true, true) with
            // (true, false), a true second flag with a false first, or an empty set each throw.
            Assert.Equal("Normal", NanoBlockSetPolicy.Decide(new[] { (true, false), (false, false) }));
            Assert.Equal("Convert", NanoBlockSetPolicy.Decide(new[] { (true, true), (false, false) }));
            Assert.Equal("Reuse", NanoBlockSetPolicy.Decide(new[] { (true, true), (true, true) }));
            Assert.Throws<ArgumentException>(() => NanoBlockSetPolicy.Decide(new[] { (true, true), (true, false) }));
            Assert.Throws<ArgumentException>(() => NanoBlockSetPolicy.Decide(new[] { (false, true) }));
            Assert.Throws<ArgumentException>(() => NanoBlockSetPolicy.Decide(Array.Empty<(bool, bool)>()));
        }

        /// <summary>
        /// Audit input as Lisp: each group has a name, a 0 or 1, and nested lists of (view unit
        /// value) records. The values include a comma decimal, non-numeric text and a %%p prefix.
        /// </summary>
        private const string Groups = @"(setq groups '((""Колонны"" 0 ((((""Plan"" ""mm"" ""3.2"")) ((""Plan"" ""mm"" ""-7,1"")) ((""Plan"" ""mm"" ""abc"")))))
                                                    (""Стены"" 1 ((((""TOP"" ""mm"" ""4"") (""MID"" ""mm"" ""-2"")) ((""BOT"" ""mm"" ""%%p0"")))))))";

        [Fact]
        public void Audit_run_reports_groups_by_range_and_inserts_the_table_at_a_point()
        {
            var cad = new Cad();
            // Removes one level of the extra nesting around the record lists before the script
            // runs.
            cad.Run(Groups.Replace("((((", "(((").Replace("))))", ")))"));
            // Step 2, with nil in the point slot before groups, so only a report comes back.
            var report = cad.Run("(NORSAVAN_AuditRun 2 nil nil 0 nil groups)");
            // The comma value -7,1 is read as -7.1 and one record is skipped. With step 2 the
            // range runs from -8.0, the step at or below -7.1, up to 4.0.
            Assert.Contains("(\"Колонны\" \"В плане\" \"2\" \"-7.1\"", report);
            Assert.Contains("(\"Skipped\" 1)", report);
            Assert.Contains("(\"From\" -8.0) (\"To\" 4.0)", report);

            // Given the point (100 50 0) and a height of 2.5, the run also creates an ACAD_TABLE
            // inserted at that point.
            cad.Run("(setq r (NORSAVAN_AuditRun 2 nil nil 0 '(100 50 0) groups 2.5))");
            var table = cad.Run("(entget (cadr (assoc \"Created\" r)))");
            Assert.Contains("(0 . \"ACAD_TABLE\")", table);
            Assert.Contains("(10 100.0 50.0 0.0)", table);

            // A step of 0 gives InvalidStep, and leaving out the groups gives InvalidArguments.
            Assert.Contains("InvalidStep", cad.Run("(NORSAVAN_AuditRun 0 nil nil 0 nil groups)"));
            Assert.Contains("InvalidArguments", cad.Run("(NORSAVAN_AuditRun 2 nil nil 0 nil)"));
        }

        [Fact]
        public void Audit_dialog_pick_reads_the_records_the_script_returns_as_one_list()
        {
            var cad = new Cad();
            // Two TEXT entities, script functions that return fixed records, and the answers a and
            // (a b) supplied through host:answer for Pick to use.
            cad.Run(@"(setq a (entmakex '((0 . ""TEXT"") (10 0 0 0) (1 . ""5"") (40 . 2.5))) b (entmakex '((0 . ""TEXT"") (10 9 0 0) (1 . ""-3"") (40 . 2.5))))
                      (defun NORSAVAN:AuditReadSample (ids) '(((""Plan"" ""mm"" ""5"" 2.5))))
                      (defun NORSAVAN:AuditRead (ids) '(((""Plan"" ""mm"" ""5"")) ((""Plan"" ""mm"" ""-3""))))
                      (host:answer a) (host:answer (list a b))");
            // Pick reads every record from AuditRead as one list, giving the values 5 and -3, and
            // takes the sample height 2.5 from AuditReadSample.
            var group = AuditCad.Pick(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument, "Колонны");
            Assert.Equal(new[] { 5.0, -3.0 }, group.Values.Select(value => value.Value));
            Assert.Equal(2.5, group.SampleHeight);
        }
    }
}
