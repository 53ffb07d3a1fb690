/*
 * Each test feeds a small schema XML document, sometimes built through Cli.Dbo, into the generator
 * with optional switches. It then checks exact fragments of the generated C#, or the map text and
 * console output of a run. Because the checks match literal text, any change to spacing, attribute
 * order or keyword choice in the generator breaks them. The tests share no state and run in any
 * order.
 */
namespace SqlMetal.Tests {
    using Xunit;

    /// <summary>
    /// The rules, branches and error paths that generation rests on.
    /// </summary>
    public class RuleTests {
        [Fact]
        public void HiddenHidesOnlyTheExactTextTrue() {
            // Hidden counts only when its text is lowercase "true". Title-case "True" on the table
            // and "yes" on the column leave both shown, while "true" removes the view and the
            // whole second schema.
            string code = Cli.Generate(
                "<Database Name=\"Db\"><Schema Name=\"dbo\">" +
                "<Table Name=\"Shown\" Hidden=\"True\"><Column Name=\"Kept\" Type=\"System.Int32\" Hidden=\"yes\" /></Table>" +
                "<View Name=\"Gone\" Hidden=\"true\"><Column Name=\"A\" Type=\"System.Int32\" /></View>" +
                "</Schema><Schema Name=\"old\" Class=\"Old\" Hidden=\"true\">" +
                "<Table Name=\"Archive\"><Column Name=\"A\" Type=\"System.Int32\" /></Table>" +
                "</Schema></Database>");

            Assert.Contains("public Table<Shown> Shown;", code);
            Assert.Contains("public int Kept {", code);
            Assert.DoesNotContain("Gone", code);
            // "Old" is the hidden schema's Class name, so its absence means no class was emitted
            // for that schema.
            Assert.DoesNotContain("Old", code);
            Assert.DoesNotContain("Archive", code);
        }

        [Fact]
        public void DboIsMatchedInAnyCaseAndItsNamesAreNotBracketed() {
            // The schema is spelled "DBO" in capitals to show that dbo is recognised whatever its
            // case.
            string code = Cli.Generate(
                "<Database Name=\"Db\"><Schema Name=\"DBO\">" +
                "<Table Name=\"T\"><Column Name=\"A\" Type=\"System.Int32\" /></Table>" +
                "<StoredProcedure Name=\"P\" MethodName=\"P\" />" +
                "<Function Name=\"F\" MethodName=\"F\" Type=\"System.Int32\" />" +
                "</Schema></Database>");

            // No class deriving from Schema appears, so dbo's members are written straight onto
            // the context. Its table and procedure names then carry no schema prefix.
            Assert.DoesNotContain(": Schema", code);
            Assert.Contains("[Table(Name=\"T\")]", code);
            Assert.Contains("[StoredProcedure(Name=\"P\")]", code);
            Assert.Contains("this.ExecuteStoredProcedure(", code);
            // Function names are bracketed with their schema even for dbo.
            Assert.Contains("[Function(Name=\"[DBO].[F]\")]", code);
            // The function query is built on the context itself through "this". The next check
            // confirms that no "Context." qualifier appears anywhere.
            Assert.Contains("this.CreateQuery<int>(mc)", code);
            Assert.DoesNotContain("Context.", code);
        }

        [Fact]
        public void UpdateCheckIsReadInAnyCase() {
            // Lowercase "whenchanged" still becomes the WhenChanged enum member, both in the
            // Column attribute and in the map file written below.
            string schema = Cli.Dbo("<Table Name=\"T\"><Column Name=\"A\" Type=\"System.Int32\" UpdateCheck=\"whenchanged\" /></Table>");
            Assert.Contains("[Column(Storage=\"_A\", UpdateCheck=System.Data.DLinq.UpdateCheck.WhenChanged)]", Cli.Generate(schema));

            Cli cli = Cli.Run(schema, "/map:{dir}/map.xml");
            Assert.Contains("UpdateCheck=\"WhenChanged\"", cli.Map);

            // An unrecognised UpdateCheck value fails the run with exit code 1. The message starts
            // with "error: " and names the bad value, and the " at " check rules out stack-trace
            // frames in the output.
            cli = Cli.Run(Cli.Dbo("<Table Name=\"T\"><Column Name=\"A\" Type=\"System.Int32\" UpdateCheck=\"sometimes\" /></Table>"));
            Assert.Equal(1, cli.ExitCode);
            Assert.StartsWith("error: ", cli.Output);
            Assert.Contains("sometimes", cli.Output);
            Assert.DoesNotContain(" at ", cli.Output);
        }

        [Fact]
        public void AccessMapsPrivateFamilyAndAssemblyInAnyCase() {
            // Access values are matched without regard to case: Private gives private, family
            // gives protected and ASSEMBLY gives internal.
            string code = Cli.Generate(Cli.Dbo(
                "<Table Name=\"T\">" +
                "<Column Name=\"A\" Type=\"System.Int32\" Access=\"Private\" />" +
                "<Column Name=\"B\" Type=\"System.Int32\" Access=\"family\" />" +
                "<Column Name=\"C\" Type=\"System.Int32\" Access=\"ASSEMBLY\" />" +
                "<Column Name=\"D\" Type=\"System.Int32\" Access=\"\" />" +
                "</Table>"));

            Assert.Contains("private int A {", code);
            Assert.Contains("protected int B {", code);
            Assert.Contains("internal int C {", code);
            Assert.Contains("public int D {", code);
        }

        [Fact]
        public void PrecisionOnlyOnNumericColumnsThatGiveIt() {
            // Under /dataobjects, a Precision attribute is kept for the char and long columns but
            // dropped for the DayOfWeek enum and the string.
            string code = Cli.Generate(Cli.Dbo(
                "<Table Name=\"T\">" +
                "<Column Name=\"Letter\" Type=\"System.Char\" Precision=\"3\" />" +
                "<Column Name=\"Day\" Type=\"System.DayOfWeek\" Precision=\"3\" />" +
                "<Column Name=\"Amount\" Type=\"System.Int64\" Nullable=\"true\" Scale=\"2\" />" +
                "<Column Name=\"Label\" Type=\"System.String\" Precision=\"3\" />" +
                "</Table>"), "/dataobjects");

            Assert.Contains("[DataObjectField(false, false, false)] [Precision(Precision=3)] public char Letter {", code);
            Assert.Contains("[DataObjectField(false, false, false)] public System.DayOfWeek Day {", code);
            // Amount gives only Scale, so the attribute carries Scale=2 alone. Nullable="true"
            // both wraps the type in System.Nullable<long> and sets DataObjectField's third
            // argument.
            Assert.Contains("[DataObjectField(false, false, true)] [Precision(Scale=2)] public System.Nullable<long> Amount {", code);
            Assert.Contains("[DataObjectField(false, false, false)] public string Label {", code);
        }

        [Fact]
        public void DataObjectFieldArgumentsKeepTheirOrderAndLengthRules() {
            string schema = Cli.Dbo(
                "<Table Name=\"T\">" +
                "<Column Name=\"Auto\" Type=\"System.String\" IsAutoGen=\"true\" Nullable=\"true\" StringLength=\"8\" />" +
                "<Column Name=\"Zero\" Type=\"System.String\" StringLength=\"0\" />" +
                "<Column Name=\"Text\" Type=\"System.String\" StringLength=\"max\" />" +
                "<Column Name=\"Number\" Type=\"System.Int32\" IsIdentity=\"true\" StringLength=\"4\" DisplayName=\"No.\" />" +
                "</Table>");
            string code = Cli.Generate(schema, "/dataobjects");

            // IsIdentity sets DataObjectField's first argument, IsAutoGen the second and Nullable
            // the third. A length is appended only for a string with a positive numeric
            // StringLength, so 8 is kept while 0, "max" and the int column's 4 are dropped.
            Assert.Contains("[DataObjectField(false, true, true, 8)] public string Auto {", code);
            Assert.Contains("[DataObjectField(false, false, false)] public string Zero {", code);
            Assert.Contains("[DataObjectField(false, false, false)] public string Text {", code);
            Assert.Contains("[DisplayName(\"No.\")] [DataObjectField(true, false, false)] public int Number {", code);

            // Adding the map switch suppresses DataObjectField and DisplayName entirely, even with
            // /dataobjects still given.
            code = Cli.Generate(schema, "/dataobjects", "/map:{dir}/map.xml");
            Assert.DoesNotContain("DataObjectField", code);
            Assert.DoesNotContain("DisplayName", code);
        }
    }
}
