/*
 * Models the external mapping file that XmlSerializer writes for /map: a database holds tables and
 * functions, each table has one row type, and a row type holds column and association members plus
 * derived types nested under it. Scalars become attributes, and the element name chosen for each
 * item in a polymorphic list names its concrete class, so Column and Association, or
 * StoredProcedure, Function and TableFunction, are told apart in the file.
 */
namespace SqlMetal.Mapping {
    using System.Collections.Generic;
    using System.Data.DLinq;
    using System.Xml.Serialization;

    /// <summary>
    /// The external mapping model that Generator fills in step with the code, written with
    /// XmlSerializer as the /map file.
    /// </summary>
    public class DatabaseMapping {
        [XmlAttribute] public string DatabaseName;
        [XmlElement("Table")] public List<TableMapping> Tables = new List<TableMapping>();
        /// <summary>
        /// All three function kinds share one list kept in insertion order; each item's element
        /// name comes from its runtime type.
        /// </summary>
        [XmlElement("StoredProcedure", typeof(StoredProcedureMapping))]
        [XmlElement("Function", typeof(UserDefinedFunctionMapping))]
        [XmlElement("TableFunction", typeof(TableValuedFunctionMapping))]
        public List<FunctionMapping> Functions = new List<FunctionMapping>();
    }

    public class TableMapping {
        [XmlAttribute] public string TableName;
        public TypeMapping RowType;
    }

    public class TypeMapping {
        [XmlAttribute] public string TypeName;
        [XmlAttribute] public string InheritanceCode;
        [XmlAttribute] public bool IsInheritanceDefault;
        [XmlElement("Column", typeof(ColumnMapping))]
        [XmlElement("Association", typeof(AssociationMapping))]
        public List<MemberMapping> Members = new List<MemberMapping>();
        /// <summary>
        /// Derived types nest recursively, so Person, Employee and Manager appear as Type inside
        /// Type inside the row type.
        /// </summary>
        [XmlElement("Type")] public List<TypeMapping> InheritedTypes = new List<TypeMapping>();
    }

    public abstract class MemberMapping {
        [XmlAttribute] public string MemberName;
        [XmlAttribute] public string StorageMemberName;
        [XmlAttribute] public string DbName;
    }

    public class ColumnMapping : MemberMapping {
        [XmlAttribute] public string DbType;
        [XmlAttribute] public bool IsIdentity;
        [XmlAttribute] public bool IsAutoGen;
        [XmlAttribute] public bool IsVersion;
        [XmlAttribute] public bool IsDiscriminator;
        [XmlAttribute] public UpdateCheck UpdateCheck;
    }

    public class AssociationMapping : MemberMapping {
        [XmlAttribute] public string ThisKey;
        [XmlAttribute] public string OtherKey;
        [XmlAttribute] public string OtherTableName;
        [XmlAttribute] public bool IsUnique;
        [XmlAttribute] public bool IsParent;
    }

    public abstract class FunctionMapping {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string MethodName;
        [XmlElement("Parameter")] public List<ParameterMapping> Parameters = new List<ParameterMapping>();
    }

    public class UserDefinedFunctionMapping : FunctionMapping {
    }

    public class TableValuedFunctionMapping : FunctionMapping {
        public TypeMapping RowType;
    }

    public class StoredProcedureMapping : FunctionMapping {
        /// <summary>
        /// One RowType per result shape of the procedure.
        /// </summary>
        [XmlElement("RowType")] public List<TypeMapping> RowTypes = new List<TypeMapping>();
    }

    /// <summary>
    /// These names differ from the System.Data.ParameterDirection values used in the schema; the
    /// tests expect InputOutput to be written here as InOut.
    /// </summary>
    public enum MappingParameterDirection {
        In,
        Out,
        InOut
    }

    public class ParameterMapping {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string ParameterName;
        [XmlAttribute] public string DbType;
        [XmlAttribute] public MappingParameterDirection Direction;
    }
}
