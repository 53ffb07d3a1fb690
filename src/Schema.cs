/*
 * Models the schema file that XmlSerializer reads: a Database holds schemas, each with tables,
 * views, stored procedures and functions, and a table lists its columns and associations either
 * directly or on a Type whose DerivedTypes nest for inheritance. Yes-or-no flags such as Hidden,
 * Nullable and IsIdentity are kept as raw strings, leaving their reading to the generator, while
 * Kind, SchemaErrors, IsTableValued and ParameterDirection are typed and parsed during
 * deserialization.
 */
namespace SqlMetal {
    using System.Collections.Generic;
    using System.Data;
    using System.Xml.Serialization;

    /// <summary>
    /// The schema description that Generator reads, in the form XmlSerializer loads from the
    /// schema file: scalars as attributes, lists as repeated child elements.
    /// </summary>
    [XmlRoot("Database")]
    public class Database {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Class;
        /// <summary>
        /// Several Schema elements may appear; the tests expect the dbo schema's members on the
        /// context class itself and any other schema to get a class of its own.
        /// </summary>
        [XmlElement("Schema")] public List<DbSchema> Schemas = new List<DbSchema>();
    }

    public class DbSchema {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Class;
        [XmlAttribute] public string Property;
        [XmlAttribute] public string Hidden;
        [XmlElement("Table")] public List<DbTable> Tables = new List<DbTable>();
        [XmlElement("View")] public List<DbView> Views = new List<DbView>();
        /// <summary>
        /// Bound to StoredProcedure elements despite the field's spelling.
        /// </summary>
        [XmlElement("StoredProcedure")] public List<DbStoredProcedure> StoreProcedures = new List<DbStoredProcedure>();
        [XmlElement("Function")] public List<DbFunction> Functions = new List<DbFunction>();
    }

    public class DbTable {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Class;
        [XmlAttribute] public string Property;
        [XmlAttribute] public string Hidden;
        /// <summary>
        /// Set from a nested Type element; the Associations and Inheritance tests describe row
        /// types this way instead of with the table's own Columns.
        /// </summary>
        public DbType Type;
        [XmlElement("Column")] public List<DbColumn> Columns = new List<DbColumn>();
        [XmlElement("Association")] public List<DbAssociation> Associations = new List<DbAssociation>();
    }

    /// <summary>
    /// Adds nothing, so a View element takes exactly a table's shape.
    /// </summary>
    public class DbView : DbTable {
    }

    public class DbType {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Hidden;
        [XmlAttribute] public string InheritanceCode;
        [XmlAttribute] public string IsInheritanceDefault;
        [XmlElement("Column")] public List<DbColumn> Columns = new List<DbColumn>();
        [XmlElement("Association")] public List<DbAssociation> Associations = new List<DbAssociation>();
        [XmlElement("Type")] public List<DbType> DerivedTypes = new List<DbType>();
    }

    public class DbColumn {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Property;
        [XmlAttribute] public string Type;
        [XmlAttribute] public string DbType;
        [XmlAttribute] public string Access;
        [XmlAttribute] public string Hidden;
        [XmlAttribute] public string Nullable;
        [XmlAttribute] public string IsIdentity;
        [XmlAttribute] public string IsAutoGen;
        [XmlAttribute] public string IsVersion;
        [XmlAttribute] public string IsDiscriminator;
        [XmlAttribute] public string IsReadOnly;
        [XmlAttribute] public string UpdateCheck;
        [XmlAttribute] public string DisplayName;
        [XmlAttribute] public string StringLength;
        [XmlAttribute] public string Precision;
        [XmlAttribute] public string Scale;
    }

    /// <summary>
    /// ManyToOneChild marks the side that holds the collection and ManyToOneParent the side holding
    /// the foreign key, as Customers and Orders use them in the tests.
    /// </summary>
    public enum RelationshipKind {
        OneToOneChild,
        OneToOneParent,
        ManyToOneChild,
        ManyToOneParent
    }

    public class DbAssociation {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Property;
        [XmlAttribute] public string Access;
        [XmlAttribute] public string Hidden;
        /// <summary>
        /// Parsed by member name; a value outside the four members makes deserialization fail.
        /// </summary>
        [XmlAttribute] public RelationshipKind Kind;
        [XmlAttribute] public string Target;
        [XmlElement("Column")] public List<DbKeyColumn> Columns = new List<DbKeyColumn>();
    }

    public class DbKeyColumn {
        [XmlAttribute] public string Name;
    }

    public class DbStoredProcedure {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string MethodName;
        [XmlAttribute] public bool SchemaErrors;
        [XmlElement("Parameter")] public List<DbParameter> Parameters = new List<DbParameter>();
        [XmlElement("ResultShape")] public List<DbRowset> ResultShapes = new List<DbRowset>();

        /// <summary>
        /// Counts result shapes; the tests expect 0 to give an int return, 1 a
        /// StoredProcedureResult of the shape class and 2 a StoredProcedureMultipleResult.
        /// </summary>
        public int ResultSetsReturned {
            get { return ResultShapes.Count; }
        }
    }

    public class DbFunction {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string MethodName;
        [XmlAttribute] public bool SchemaErrors;
        [XmlAttribute] public bool IsTableValued;
        [XmlAttribute] public string Type;
        [XmlElement("Parameter")] public List<DbParameter> Parameters = new List<DbParameter>();
        [XmlElement("ResultShape")] public List<DbRowset> ResultShapes = new List<DbRowset>();
    }

    public class DbRowset {
        [XmlAttribute] public string Class;
        [XmlElement("Column")] public List<DbColumn> Columns = new List<DbColumn>();
    }

    public class DbParameter {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string ParameterName;
        [XmlAttribute] public string Type;
        [XmlAttribute] public string DbType;
        /// <summary>
        /// Without the attribute a parameter is an input; XML values use the enum member names,
        /// such as Output and InputOutput.
        /// </summary>
        [XmlAttribute] public ParameterDirection ParameterDirection = ParameterDirection.Input;
    }
}
