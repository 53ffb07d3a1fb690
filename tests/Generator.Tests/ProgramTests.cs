/*
 * Exercises the program end to end: each test feeds a small schema to Program.Main through Cli and
 * looks for exact fragments in the generated code, the console output or the mapping XML.
 * Cli.Generate asserts exit code 0 and collapses white space, so expected strings use single
 * spaces; tests that also check console text or the map call Cli.Run. The fragments
 * CustomersAndOrders and People are shared by several tests.
 */
namespace SqlMetal.Tests {
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Xunit;

    /// <summary>
    /// One test for each thing the program does, run through Program.Main.
    /// </summary>
    public class ProgramTests {
        /// <summary>
        /// Two tables joined by associations both named FK: Customers carries the Orders collection
        /// keyed on CustomerID, and Orders carries the Customer reference through column CustID,
        /// whose property is named CustomerID, which lets tests see where column and property names
        /// diverge.
        /// </summary>
        internal const string CustomersAndOrders =
            "<Table Name=\"Customers\" Class=\"Customer\">" +
            "<Column Name=\"CustomerID\" Type=\"System.Int32\" DbType=\"Int NOT NULL\" IsIdentity=\"true\" />" +
            "<Association Name=\"FK\" Property=\"Orders\" Kind=\"ManyToOneChild\" Target=\"Orders\"><Column Name=\"CustomerID\" /></Association>" +
            "</Table>" +
            "<Table Name=\"Orders\" Class=\"Order\">" +
            "<Column Name=\"OrderID\" Type=\"System.Int32\" />" +
            "<Column Name=\"CustID\" Property=\"CustomerID\" Type=\"System.Int32\" Nullable=\"true\" />" +
            "<Association Name=\"FK\" Property=\"Customer\" Kind=\"ManyToOneParent\" Target=\"Customers\"><Column Name=\"CustID\" /></Association>" +
            "</Table>";

        [Fact]
        public void CSharpDataContext() {
            // One dbo schema with an identity column, a read-only column, a hidden column, a
            // hidden table and a view, to show what reaches the output and what is dropped.
            string code = Cli.Generate(
                "<Database Name=\"Northwind\" Class=\"NorthwindContext\"><Schema Name=\"dbo\">" +
                "<Table Name=\"Customers\" Class=\"Customer\">" +
                "<Column Name=\"CustomerID\" Type=\"System.Int32\" DbType=\"Int NOT NULL\" IsIdentity=\"true\" />" +
                "<Column Name=\"Stamp\" Type=\"System.Int64\" IsReadOnly=\"true\" />" +
                "<Column Name=\"Secret\" Type=\"System.String\" Hidden=\"true\" />" +
                "</Table>" +
                "<Table Name=\"Audit\" Hidden=\"true\"><Column Name=\"Id\" Type=\"System.Int32\" /></Table>" +
                "<View Name=\"Names\"><Column Name=\"Name\" Type=\"System.String\" /></View>" +
                "</Schema></Database>");

            Assert.Contains("[System.Data.DLinq.DatabaseAttribute(Name=\"Northwind\")]", code);
            Assert.Contains("public partial class NorthwindContext : DataContext {", code);
            // Both constructors appear when no external mapping is requested; ExternalMapping
            // checks that the connection-string-only one disappears with /map.
            Assert.Contains("public NorthwindContext(string connection) :", code);
            Assert.Contains("public NorthwindContext(System.Data.IDbConnection connection, System.Data.DLinq.MappingSource mappingSource) :", code);
            Assert.Contains("public Table<Customer> Customers;", code);
            Assert.Contains("public Table<Names> Names;", code);
            Assert.Contains("[Table(Name=\"Customers\")]", code);
            Assert.Contains("public partial class Customer : System.Data.DLinq.INotifyPropertyChanging, System.ComponentModel.INotifyPropertyChanged {", code);
            Assert.Contains("public event System.ComponentModel.PropertyChangedEventHandler PropertyChanging;", code);
            Assert.Contains("protected virtual void OnPropertyChanged(string PropertyName) {", code);
            Assert.Contains("private int _CustomerID;", code);
            // IsIdentity turns into Id=true and the schema's DbType is copied into DBType.
            Assert.Contains("[Column(Storage=\"_CustomerID\", DBType=\"Int NOT NULL\", Id=true)]", code);
            // The setter does nothing on an unchanged value and otherwise raises the changing
            // notice before the assignment and the changed notice after it.
            Assert.Contains("set { if ((this._CustomerID != value)) { this.OnPropertyChanging(\"CustomerID\"); " +
                "this._CustomerID = value; this.OnPropertyChanged(\"CustomerID\"); } }", code);
            // A read-only column keeps its field initialiser but no setter assigns it.
            Assert.Contains("this._Stamp = default(long);", code);
            Assert.DoesNotContain("this._Stamp = value;", code);
            // Hidden removes the column and the table from the output entirely, not only from the
            // context.
            Assert.DoesNotContain("Secret", code);
            Assert.DoesNotContain("Audit", code);
        }

        [Fact]
        public void VisualBasicOutput() {
            // Notes adds a string column so that all four comparison forms in Visual Basic can be
            // checked.
            string code = Cli.Generate(Cli.Dbo(CustomersAndOrders +
                "<Table Name=\"Notes\"><Column Name=\"Text\" Type=\"System.String\" /></Table>"), "/language:vb");

            // Class and field declarations use Visual Basic syntax, Partial Public Class and
            // Table(Of T).
            Assert.Contains("Partial Public Class Order Implements", code);
            Assert.Contains("Public Customers As Table(Of Customer)", code);
            // An int compares by value, a Nullable with Equals, a string by value, an entity by reference.
            Assert.Contains("If ((Me._OrderID = value) _ = false) Then", code);
            Assert.Contains("If (Me._CustomerID.Equals(value) = false) Then", code);
            Assert.Contains("If ((Me._Text = value) _ = false) Then", code);
            Assert.Contains("If ((v Is value) _ = false) Then", code);
            // No C# inequality operator leaks into the Visual Basic output.
            Assert.DoesNotContain("!=", code);
        }

        [Fact]
        public void OtherSchemas() {
            // A sales schema with a class name and three members, and an empty hr schema, to show
            // how schemas other than dbo are wrapped.
            string code = Cli.Generate(
                "<Database Name=\"Db\"><Schema Name=\"sales\" Class=\"Sales\">" +
                "<Table Name=\"Regions\" Class=\"Region\"><Column Name=\"Id\" Type=\"System.Int32\" /></Table>" +
                "<View Name=\"Big\"><Column Name=\"Id\" Type=\"System.Int32\" /></View>" +
                "<StoredProcedure Name=\"Purge\" MethodName=\"Purge\" />" +
                "</Schema><Schema Name=\"hr\" /></Database>");

            // A schema with Class becomes its own class deriving from Schema and built from the
            // DataContext, and the context gets a field of that type.
            Assert.Contains("public partial class Sales : Schema {", code);
            Assert.Contains("public Sales(DataContext context) :", code);
            Assert.Contains("public Sales Sales;", code);
            // With neither Class nor Property the schema's name names both.
            Assert.Contains("public hr hr;", code);
            // Names outside dbo are qualified as [sales].[Regions], while the dbo table in
            // CSharpDataContext keeps its bare name.
            Assert.Contains("[Table(Name=\"[sales].[Regions]\")]", code);
            Assert.Contains("[Table(Name=\"[sales].[Big]\")]", code);
            Assert.Contains("[StoredProcedure(Name=\"[sales].[Purge]\")]", code);
            // Inside a schema class the procedure reaches the context through this.Context, unlike
            // the dbo procedures in StoredProcedures, which call this.ExecuteStoredProcedure
            // directly.
            Assert.Contains("this.Context.ExecuteStoredProcedure(", code);
            // Cuts out the Sales class body, up to the next partial class, so the member checks
            // below can't be satisfied by another class; if either marker is missing, Substring
            // throws and the test fails.
            string salesClass = code.Substring(code.IndexOf("class Sales : Schema"));
            salesClass = salesClass.Substring(0, salesClass.IndexOf("public partial class"));
            Assert.Contains("public Table<Region> Regions;", salesClass);
            Assert.Contains("public Table<Big> Big;", salesClass);
            // A procedure without parameters or result shapes returns int.
            Assert.Contains("public int Purge()", salesClass);
        }

        [Fact]
        public void Associations() {
            // With /delayfetch, references are held in EntityRef and collections in EntitySet
            // wired to attach and detach callbacks.
            string code = Cli.Generate(Cli.Dbo(CustomersAndOrders), "/delayfetch");
            Assert.Contains("private EntityRef<Customer> _Customer;", code);
            Assert.Contains("this._Customer = default(EntityRef<Customer>);", code);
            // The setter takes this order out of the old customer's Orders and adds it to the new
            // one, keeping both ends of the pair in step.
            Assert.Contains("Customer v = this._Customer.Entity;", code);
            Assert.Contains("v.Orders.Remove(this);", code);
            Assert.Contains("value.Orders.Add(this);", code);
            // ThisKey is CustomerID, the property of the key column CustID, not the column name.
            Assert.Contains("[Association(Name=\"FK\", Storage=\"_Customer\", ThisKey=\"CustomerID\", IsParent=true)]", code);
            Assert.Contains("this._Orders = new EntitySet<Order>(new Notification<Order>(this.attach_Orders), new Notification<Order>(this.detach_Orders));", code);
            Assert.Contains("public EntitySet<Order> Orders {", code);
            Assert.Contains("this._Orders.Assign(value);", code);
            Assert.Contains("private void attach_Orders(Order entity) {", code);
            // The callbacks set or clear the reverse Customer reference when an order enters or
            // leaves the set.
            Assert.Contains("entity.Customer = this;", code);
            Assert.Contains("entity.Customer = null;", code);
            Assert.Contains("[Association(Name=\"FK\", Storage=\"_Orders\", OtherKey=\"CustomerID\")]", code);

            // Without /delayfetch the same schema gives a plain reference field and a List field
            // exposed as IList, with no callbacks and no Assign.
            code = Cli.Generate(Cli.Dbo(CustomersAndOrders));
            Assert.Contains("private Customer _Customer;", code);
            Assert.Contains("Customer v = this._Customer;", code);
            Assert.Contains("private List<Order> _Orders;", code);
            Assert.Contains("this._Orders = new List<Order>();", code);
            Assert.Contains("public IList<Order> Orders {", code);
            Assert.DoesNotContain("attach_", code);
            Assert.DoesNotContain("Assign", code);

            // The target keeps its columns and associations on a Type; Referrer has no reverse.
            code = Cli.Generate(Cli.Dbo(
                "<Table Name=\"Customers\" Class=\"Customer\"><Column Name=\"CustomerID\" Type=\"System.Int32\" />" +
                "<Association Name=\"FK\" Property=\"Orders\" Kind=\"ManyToOneChild\" Target=\"Orders\"><Column Name=\"CustomerID\" /></Association></Table>" +
                "<Table Name=\"Orders\"><Type Name=\"Order\"><Column Name=\"CustID\" Type=\"System.Int32\" />" +
                "<Association Name=\"FK\" Property=\"Customer\" Kind=\"ManyToOneParent\" Target=\"Customers\"><Column Name=\"CustID\" /></Association>" +
                "<Association Name=\"Ref\" Property=\"Referrer\" Kind=\"ManyToOneParent\" Target=\"Customers\"><Column Name=\"CustID\" /></Association>" +
                "</Type></Table>"), "/delayfetch");
            // OtherKey now reads CustID even though the Customers association lists CustomerID:
            // CustID has no Property here, so the expected value follows the Order side's key
            // column, just as CustID's property gave CustomerID in the first run.
            Assert.Contains("[Association(Name=\"FK\", Storage=\"_Orders\", OtherKey=\"CustID\")]", code);
            Assert.Contains("private void attach_Orders(Order entity) {", code);
            Assert.Contains("[Association(Name=\"FK\", Storage=\"_Customer\", ThisKey=\"CustID\", IsParent=true)]", code);
            // Referrer, which has no partner association on Customers, still gets a setter that
            // stores into its EntityRef.
            Assert.Contains("this._Referrer.Entity = value;", code);
        }

        /// <summary>
        /// A Person root with discriminator column Kind; Employee has code E and is the default,
        /// Manager with code M sits inside Employee, and Contact has no code.
        /// </summary>
        internal const string People =
            "<Table Name=\"People\"><Type Name=\"Person\">" +
            "<Column Name=\"Id\" Type=\"System.Int32\" /><Column Name=\"Kind\" Type=\"System.String\" IsDiscriminator=\"true\" />" +
            "<Type Name=\"Employee\" InheritanceCode=\"E\" IsInheritanceDefault=\"true\"><Column Name=\"Salary\" Type=\"System.Decimal\" />" +
            "<Type Name=\"Manager\" InheritanceCode=\"M\" /></Type>" +
            "<Type Name=\"Contact\" />" +
            "</Type></Table>";

        [Fact]
        public void Inheritance() {
            string code = Cli.Generate(Cli.Dbo(People));

            // Cuts out the text between the People table attribute and the Person class
            // declaration, where the inheritance attributes must sit.
            string root = code.Substring(code.IndexOf("[Table(Name=\"People\")]"));
            root = root.Substring(0, root.IndexOf("public partial class Person"));
            Assert.Contains("[InheritanceMapping(Code=\"E\", Type=typeof(Employee), UseAsDefault=true)]", root);
            Assert.Contains("[InheritanceMapping(Code=\"M\", Type=typeof(Manager))]", root);
            // Contact has no InheritanceCode, so it gets no InheritanceMapping and is expected to
            // be generated abstract.
            Assert.DoesNotContain("Contact", root);
            Assert.Contains("[Column(Storage=\"_Kind\", IsDiscriminator=true)]", code);
            Assert.Contains("public partial class Employee : Person {", code);
            Assert.Contains("public decimal Salary {", code);
            // Nesting decides the base class: Manager sits inside Employee, so it derives from
            // Employee rather than Person.
            Assert.Contains("public partial class Manager : Employee {", code);
            Assert.Contains("public abstract partial class Contact : Person {", code);
        }

        [Fact]
        public void StoredProcedures() {
            // Four procedures: Purge with an input, an output and an in-out parameter and no
            // result, List with one shape, Both with two shapes, and Broken flagged with
            // SchemaErrors.
            Cli cli = Cli.Run(Cli.Dbo(
                "<StoredProcedure Name=\"Purge\" MethodName=\"Purge\">" +
                "<Parameter Name=\"@days\" ParameterName=\"days\" Type=\"System.Int32\" DbType=\"Int\" />" +
                "<Parameter Name=\"@count\" ParameterName=\"count\" Type=\"System.Int32\" DbType=\"Int\" ParameterDirection=\"Output\" />" +
                "<Parameter Name=\"@note\" ParameterName=\"note\" Type=\"System.String\" DbType=\"NVarChar(10)\" ParameterDirection=\"InputOutput\" />" +
                "</StoredProcedure>" +
                "<StoredProcedure Name=\"List\" MethodName=\"List\"><ResultShape Class=\"ListResult\"><Column Name=\"A\" Type=\"System.Int32\" /></ResultShape></StoredProcedure>" +
                "<StoredProcedure Name=\"Both\" MethodName=\"Both\">" +
                "<ResultShape Class=\"BothA\"><Column Name=\"A\" Type=\"System.Int32\" /></ResultShape>" +
                "<ResultShape Class=\"BothB\"><Column Name=\"B\" Type=\"System.String\" /></ResultShape></StoredProcedure>" +
                "<StoredProcedure Name=\"Broken\" MethodName=\"Broken\" SchemaErrors=\"true\" />"));
            Assert.Equal(0, cli.ExitCode);
            string code = cli.Code;

            // A dbo procedure keeps its bare name, unlike the [sales].[Purge] seen in
            // OtherSchemas.
            Assert.Contains("[StoredProcedure(Name=\"Purge\")]", code);
            // Output and InputOutput both become ref parameters; the int parameters turn into
            // System.Nullable<int> while the string stays string.
            Assert.Contains("public int Purge([Parameter(Name=\"@days\", DBType=\"Int\")] System.Nullable<int> days, " +
                "[Parameter(Name=\"@count\", DBType=\"Int\")] ref System.Nullable<int> count, " +
                "[Parameter(Name=\"@note\", DBType=\"NVarChar(10)\")] ref string note) {", code);
            Assert.Contains("StoredProcedureResult result = this.ExecuteStoredProcedure(((MethodInfo)(MethodInfo.GetCurrentMethod())), days, count, note);", code);
            // GetParameterValue takes the parameter's position: count is 1 and note is 2, while
            // days at 0 is an input and is never read back.
            Assert.Contains("count = ((System.Nullable<int>)(result.GetParameterValue(1)));", code);
            Assert.Contains("note = ((string)(result.GetParameterValue(2)));", code);
            Assert.Contains("return result.ReturnValue.Value;", code);

            // With one result shape the method returns StoredProcedureResult of that shape's
            // class, and the class itself is generated.
            Assert.Contains("public StoredProcedureResult<ListResult> List() {", code);
            Assert.Contains("return this.ExecuteStoredProcedure<ListResult>(((MethodInfo)(MethodInfo.GetCurrentMethod())));", code);
            Assert.Contains("public partial class ListResult {", code);

            // With two shapes the result types are listed in a doc comment and the untyped result
            // is cast to StoredProcedureMultipleResult.
            Assert.Contains("/// Can return the following result types:", code);
            Assert.Contains("/// BothA", code);
            Assert.Contains("/// BothB", code);
            Assert.Contains("public StoredProcedureMultipleResult Both() {", code);
            Assert.Contains("return ((StoredProcedureMultipleResult)(this.ExecuteStoredProcedure(((MethodInfo)(MethodInfo.GetCurrentMethod())))));", code);

            // A procedure with schema errors is reported on the console and left out of the code,
            // and the run still exits with 0.
            Assert.Contains("Skipping codegen for stored procedure 'Broken' due to schema errors.", cli.Output);
            Assert.DoesNotContain("Broken", code);
        }

        [Fact]
        public void Functions() {
            // Total is a scalar function with two parameters, Recent a table-valued one with two
            // result shapes, and Broken is flagged with SchemaErrors.
            Cli cli = Cli.Run(Cli.Dbo(
                "<Function Name=\"Total\" MethodName=\"Total\" Type=\"System.Decimal\">" +
                "<Parameter Name=\"@id\" ParameterName=\"id\" Type=\"System.Int32\" /><Parameter Name=\"code\" ParameterName=\"code\" Type=\"System.String\" /></Function>" +
                "<Function Name=\"Recent\" MethodName=\"Recent\" IsTableValued=\"true\">" +
                "<ResultShape Class=\"RecentRow\"><Column Name=\"A\" Type=\"System.Int32\" /></ResultShape>" +
                "<ResultShape Class=\"Ignored\"><Column Name=\"B\" Type=\"System.Int32\" /></ResultShape></Function>" +
                "<Function Name=\"Broken\" MethodName=\"Broken\" SchemaErrors=\"true\" Type=\"System.Int32\" />"));
            Assert.Equal(0, cli.ExitCode);
            string code = cli.Code;

            // Function names are schema-qualified even in dbo, unlike stored procedure names.
            Assert.Contains("[Function(Name=\"[dbo].[Total]\")]", code);
            // Only @id, whose Name differs from its ParameterName, carries a Parameter attribute;
            // code, with matching names and no DbType, gets none.
            Assert.Contains("public decimal Total([Parameter(Name=\"@id\")] System.Nullable<int> id, string code) {", code);
            // The body builds a call expression on this with each argument wrapped as a constant
            // of its declared type, then runs it as a query.
            Assert.Contains("MethodCallExpression mc = Expression.Call(((MethodInfo)(MethodInfo.GetCurrentMethod())), Expression.Constant(this), new Expression[] {", code);
            Assert.Contains("Expression.Constant(id, typeof(System.Nullable<int>)),", code);
            Assert.Contains("Expression.Constant(code, typeof(string))});", code);
            // A scalar result is read with Sequence.Single over the query.
            Assert.Contains("return Sequence.Single(this.CreateQuery<decimal>(mc));", code);

            Assert.Contains("public IQueryable<RecentRow> Recent() {", code);
            // With no parameters the argument array is passed as null.
            Assert.Contains("Expression.Constant(this), null);", code);
            Assert.Contains("return this.CreateQuery<RecentRow>(mc);", code);
            Assert.Contains("public partial class RecentRow {", code);
            // A table-valued function uses its first result shape only; the second shape's class
            // is not generated.
            Assert.DoesNotContain("Ignored", code);

            Assert.Contains("Skipping codegen for function 'Broken' due to schema errors.", cli.Output);
            Assert.DoesNotContain("Broken", code);
        }

        [Fact]
        public void ExternalMapping() {
            // Cli.Run swaps {dir} for its temporary folder, so the map lands where Cli reads it
            // back.
            Cli cli = Cli.Run(Cli.Dbo(CustomersAndOrders + People +
                "<StoredProcedure Name=\"List\" MethodName=\"List\"><Parameter Name=\"@n\" ParameterName=\"n\" Type=\"System.Int32\" DbType=\"Int\" ParameterDirection=\"InputOutput\" />" +
                "<ResultShape Class=\"ListResult\"><Column Name=\"A\" Type=\"System.Int32\" /></ResultShape></StoredProcedure>" +
                "<Function Name=\"Total\" MethodName=\"Total\" Type=\"System.Int32\"><Parameter Name=\"@id\" ParameterName=\"id\" Type=\"System.Int32\" /></Function>" +
                "<Function Name=\"Recent\" MethodName=\"Recent\" IsTableValued=\"true\"><ResultShape Class=\"RecentRow\"><Column Name=\"A\" Type=\"System.Int32\" /></ResultShape></Function>"),
                "/map:{dir}/map.xml", "/namespace:Shop");
            Assert.Equal(0, cli.ExitCode);

            // With /map the code carries none of the mapping attributes, which move into the map
            // file.
            foreach (string attribute in new string[] { "[Table(", "[Column(", "[Association(", "[InheritanceMapping(", "[StoredProcedure(", "[Function(", "[Parameter(", "DatabaseAttribute" }) {
                Assert.DoesNotContain(attribute, cli.Code);
            }
            // The string-only constructor is gone and the one taking a MappingSource remains.
            Assert.DoesNotContain("public Db(string connection) :", cli.Code);
            Assert.Contains("public Db(string connection, System.Data.DLinq.MappingSource mappingSource) :", cli.Code);

            XElement map = XDocument.Parse(cli.Map).Root;
            Assert.Equal("Db", (string)map.Attribute("DatabaseName"));
            // Tables appear in schema order.
            Assert.Equal(new string[] { "Customers", "Orders", "People" }, Values(map.Elements("Table"), "TableName"));
            XElement orders = map.Elements("Table").ElementAt(1).Element("RowType");
            // With /namespace:Shop the type names in the map carry the Shop prefix.
            Assert.Equal("Shop.Order", (string)orders.Attribute("TypeName"));
            // The second column of Orders is CustID: its member is the property CustomerID, the
            // storage field is _CustomerID and DbName keeps the column name.
            XElement custId = orders.Elements("Column").ElementAt(1);
            Assert.Equal("CustomerID|_CustomerID|CustID", Join(custId, "MemberName", "StorageMemberName", "DbName"));
            XElement customer = orders.Element("Association");
            // Both keys name the property CustomerID rather than the column CustID.
            Assert.Equal("Customer|CustomerID|CustomerID|true", Join(customer, "MemberName", "ThisKey", "OtherKey", "IsParent"));
            XElement person = map.Elements("Table").ElementAt(2).Element("RowType");
            // Direct derived types of Person come in declaration order, and Manager appears one
            // level lower, inside Employee.
            Assert.Equal(new string[] { "Shop.Employee", "Shop.Contact" }, Values(person.Elements("Type"), "TypeName"));
            Assert.Equal("Shop.Manager", (string)person.Element("Type").Element("Type").Attribute("TypeName"));
            Assert.Equal("true", (string)person.Element("Type").Attribute("IsInheritanceDefault"));

            XElement sproc = map.Element("StoredProcedure");
            Assert.Equal("List|List", Join(sproc, "Name", "MethodName"));
            // InputOutput from the schema becomes InOut, and DbType is copied unchanged.
            Assert.Equal("@n|n|Int|InOut", Join(sproc.Element("Parameter"), "Name", "ParameterName", "DbType", "Direction"));
            Assert.Equal("Shop.ListResult", (string)sproc.Element("RowType").Attribute("TypeName"));
            XElement function = map.Element("Function");
            // The function's Name is schema-qualified while the procedure's stays bare, matching
            // the generated attributes.
            Assert.Equal("[dbo].[Total]|Total", Join(function, "Name", "MethodName"));
            // A parameter without ParameterDirection defaults to Input and is written as In.
            Assert.Equal("@id|id|In", Join(function.Element("Parameter"), "Name", "ParameterName", "Direction"));
            // The table-valued function is written as a TableFunction element with its row type.
            Assert.Equal("Shop.RecentRow", (string)map.Element("TableFunction").Element("RowType").Attribute("TypeName"));
        }

        [Fact]
        public void DataObjectAttributes() {
            string code = Cli.Generate(Cli.Dbo(
                "<Table Name=\"Items\">" +
                "<Column Name=\"Id\" Type=\"System.Int32\" IsIdentity=\"true\" IsAutoGen=\"true\" DisplayName=\"Item number\" />" +
                "<Column Name=\"Name\" Type=\"System.String\" Nullable=\"true\" StringLength=\"40\" />" +
                "<Column Name=\"Price\" Type=\"System.Decimal\" Precision=\"10\" Scale=\"2\" />" +
                "</Table>"), "/dataobjects");

            Assert.Contains("[DisplayName(\"Item number\")]", code);
            // DataObjectField's arguments are primary key, identity, nullable and length, so Id
            // reads as a non-null identity key and Name as a nullable 40-character field.
            Assert.Contains("[DataObjectField(true, true, false)]", code);
            Assert.Contains("[DataObjectField(false, false, true, 40)]", code);
            Assert.Contains("[Precision(Precision=10, Scale=2)]", code);
            // An int column without Precision or Scale gets no empty Precision attribute.
            Assert.DoesNotContain("[Precision()]", code);
        }

        [Fact]
        public void UserMistakes() {
            // RunMain with null paths calls Main directly, without a temporary folder, and reads
            // back no files.
            Cli cli = Cli.RunMain(new string[0], null, null);
            Assert.Equal(1, cli.ExitCode);
            Assert.StartsWith("usage:", cli.Output);

            // A schema path alone is not enough: without /code the usage line is printed.
            cli = Cli.RunMain(new string[] { "schema.xml" }, null, null);
            Assert.Equal(1, cli.ExitCode);
            Assert.StartsWith("usage:", cli.Output);

            cli = Cli.Run(Cli.Dbo("<Table Name=\"T\"><Column Name=\"A\" Type=\"System.Int32\" Access=\"public\" /></Table>"));
            Assert.Equal(1, cli.ExitCode);
            // Main prints the exception message after error: and exits with 1; no code file exists
            // because generation fails before it is opened.
            Assert.Equal("error: Unknown Access type: public", cli.Output.Trim());
            Assert.Null(cli.Code);
        }

        /// <summary>
        /// Reads one attribute from each element in document order; an element without it yields
        /// null.
        /// </summary>
        private static string[] Values(IEnumerable<XElement> elements, string attribute) {
            return elements.Select(e => (string)e.Attribute(attribute)).ToArray();
        }

        /// <summary>
        /// Joins several attribute values with | so one assertion checks them all; a missing
        /// attribute shows as an empty segment.
        /// </summary>
        private static string Join(XElement element, params string[] attributes) {
            return string.Join("|", attributes.Select(a => (string)element.Attribute(a)));
        }
    }
}
