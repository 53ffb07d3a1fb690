// Stand-in for the outside runtime that the generated code is compiled against. The generator
// only names these types, so each is an empty declaration of the right kind and arity.
namespace System.Data.DLinq {
    public class DataContext { }
    public class MappingSource { }
    public class DatabaseAttribute : Attribute { }
    public interface INotifyPropertyChanging { }
    public class StoredProcedureResult { }
    public class StoredProcedureResult<T> { }
    public class StoredProcedureMultipleResult { }
    public enum UpdateCheck { Always, Never, WhenChanged }
}

namespace System.Query {
    public static class Sequence { }
    public interface IQueryable<T> { }
}

namespace System.Expressions {
    public class Expression { }
    public class MethodCallExpression { }
}
