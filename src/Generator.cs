/*
 * Turns a database schema model into CodeDOM source: a partial DataContext subclass, a partial
 * Schema subclass for each visible schema not classed as dbo, partial row classes for tables,
 * views, subtypes and result shapes, and methods that call stored procedures and functions.
 * Alongside the code it fills a DatabaseMapping with table, type, column, association and function
 * mappings that name the same database objects. Generate must run first, because it sets the db,
 * dbMapping and ns fields that the lookups and mapping type names read. With
 * GenerateExternalMapping set, attributes are left out and only the mappings carry database names.
 * DelayFetch and Language change the association storage and the inequality tests.
 */
namespace SqlMetal {
    using System;
    using System.Collections.Generic;
    using System.CodeDom;
    using System.Data;
    using System.Data.DLinq;
    using System.Reflection;
    using System.Text;
    using System.ComponentModel;
    using System.Query;
    using System.Expressions;
    using MapAM = SqlMetal.Mapping;

    internal class Generator {
        private CodeCompileUnit ccu;
        /// <summary>
        /// Namespace that receives every generated type. Its Name also prefixes every
        /// TypeMapping.TypeName, so a namespace "MyDb" and a row type "Order" give the mapping type
        /// name "MyDb.Order".
        /// </summary>
        private CodeNamespace ns;
        private Dictionary<string, CodeTypeDeclaration> rowTypes;
        /// <summary>
        /// Read throughout. GenerateExternalMapping suppresses attributes, DelayFetch selects
        /// EntityRef/EntitySet storage, GenerateDataObjectAttributes adds designer attributes, and
        /// Language picks the inequality form in MakeNotEquals.
        /// </summary>
        private GenerateOptions options;
        /// <summary>
        /// Source model for the whole run. FindDbTable walks every schema of this database to
        /// resolve association targets, so targets in other schemas are found too.
        /// </summary>
        private Database db;
        /// <summary>
        /// Sink for the mapping model. Tables, functions and stored procedures are appended to it
        /// as their code is generated, so its order follows generation order.
        /// </summary>
        private MapAM.DatabaseMapping dbMapping;

        /// <summary>
        /// Only stores its arguments. No namespace or mapping exists until Generate runs.
        /// </summary>
        internal Generator(CodeCompileUnit ccu, GenerateOptions options) {
            this.ccu = ccu;
            this.options = options;
        }

        /// <summary>
        /// Wraps the type in Nullable&lt;T&gt; only when the column may be null and the type is a
        /// value type. For example, (int, true) gives int?, (int, false) gives int, and (string,
        /// true) stays string because reference types can already hold null.
        /// </summary>
        private Type GetType(Type type, bool isNullable) {
            if (isNullable && type.IsValueType) {
                return typeof(Nullable<>).MakeGenericType(type);
            }
            return type;
        }

        /// <summary>
        /// Builds the namespace and its imports, then the context class with its attribute and
        /// constructors, and then walks the visible schemas. Each schema adds its tables, views,
        /// procedures and functions to the namespace and to dbMapping as it goes.
        /// </summary>
        internal void Generate(Database db, MapAM.DatabaseMapping dbMapping, string ns) {
            this.db = db;
            this.dbMapping = dbMapping;
            this.ns = new CodeNamespace(ns);
            // These imports let the generated code use short type names such as DataContext,
            // Table, EntityRef, EntitySet, Schema, MethodCallExpression and Sequence. Many
            // CodeTypeReferences below are built from plain strings or from typeof(...).Name and
            // depend on these imports.
            this.ns.Imports.Add(new CodeNamespaceImport("System"));
            this.ns.Imports.Add(new CodeNamespaceImport("System.Collections.Generic"));
            this.ns.Imports.Add(new CodeNamespaceImport("System.ComponentModel"));
            this.ns.Imports.Add(new CodeNamespaceImport("System.Reflection"));
            this.ns.Imports.Add(new CodeNamespaceImport("System.Query"));
            this.ns.Imports.Add(new CodeNamespaceImport("System.Expressions"));
            // Imports the namespaces of IDbConnection (System.Data) and DataContext
            // (System.Data.DLinq), so the base class and attribute names written unqualified
            // elsewhere resolve.
            this.ns.Imports.Add(new CodeNamespaceImport(typeof(IDbConnection).Namespace));
            this.ns.Imports.Add(new CodeNamespaceImport(typeof(System.Data.DLinq.DataContext).Namespace));
            ccu.Namespaces.Add(this.ns);
            this.rowTypes = new Dictionary<string, CodeTypeDeclaration>();

            // create database type declaration
            string dbName = db.Class != null ? db.Class : db.Name;
            // The mapping keeps the real database name even when Class renames the generated
            // context type.
            dbMapping.DatabaseName = db.Name;
            CodeTypeDeclaration dbDecl = new CodeTypeDeclaration(dbName);
            dbDecl.Attributes = MemberAttributes.Public;
            dbDecl.IsPartial = true;

            // The Database attribute is emitted only when a Class is given. Without a Class the
            // type name already equals db.Name, and in external mapping mode the name travels
            // through dbMapping.DatabaseName instead.
            if (db.Class != null && !this.options.GenerateExternalMapping) {
                CodeAttributeDeclaration dbAttr = new CodeAttributeDeclaration(typeof(DatabaseAttribute).FullName);
                dbAttr.Arguments.Add(new CodeAttributeArgument("Name", new CodePrimitiveExpression(db.Name)));
                dbDecl.CustomAttributes.Add(dbAttr);
            }

            // make this data context a subclass of the standard DataContext class
            dbDecl.BaseTypes.Add(new CodeTypeReference("DataContext"));

            // write the convenience constructors

            CodeConstructor dbCtor;
            // In attribute mode the context gets four constructors: connection string or
            // IDbConnection, each with or without a MappingSource. In external mapping mode only
            // the two MappingSource overloads below are emitted, so callers must supply the
            // mapping.
            if (!options.GenerateExternalMapping) {


                dbCtor = new CodeConstructor();
                dbCtor.Attributes = MemberAttributes.Public;
                dbCtor.Parameters.Add(
                    new CodeParameterDeclarationExpression(
                        typeof(string), "connection"
                        )
                    );
                // BaseConstructorArgs refers to the parameter by name, which produces ":
                // base(connection)" and forwards to the DataContext constructor with the same
                // signature.
                dbCtor.BaseConstructorArgs.Add(
                    new CodeVariableReferenceExpression("connection")
                    );
                dbDecl.Members.Add(dbCtor);

                dbCtor = new CodeConstructor();
                dbCtor.Attributes = MemberAttributes.Public;
                dbCtor.Parameters.Add(
                    new CodeParameterDeclarationExpression(
                        typeof(System.Data.IDbConnection), "connection"
                        )
                    );
                dbCtor.BaseConstructorArgs.Add(
                    new CodeVariableReferenceExpression("connection")
                    );
                dbDecl.Members.Add(dbCtor);
            }

            // The MappingSource overloads are emitted in both modes.
            dbCtor = new CodeConstructor();
            dbCtor.Attributes = MemberAttributes.Public;
            dbCtor.Parameters.Add(
                new CodeParameterDeclarationExpression(
                    typeof(string), "connection"
                    )
                );
            dbCtor.BaseConstructorArgs.Add(
                new CodeVariableReferenceExpression("connection")
                );
            // Parameters and BaseConstructorArgs are appended in matching order, so the base call
            // receives (connection, mappingSource) in the same order the constructor declares
            // them.
            dbCtor.Parameters.Add(
                new CodeParameterDeclarationExpression(
                    typeof(System.Data.DLinq.MappingSource), "mappingSource"
                    )
                );
            dbCtor.BaseConstructorArgs.Add(
                new CodeVariableReferenceExpression("mappingSource")
                );
            dbDecl.Members.Add(dbCtor);

            dbCtor = new CodeConstructor();
            dbCtor.Attributes = MemberAttributes.Public;
            dbCtor.Parameters.Add(
                new CodeParameterDeclarationExpression(
                    typeof(System.Data.IDbConnection), "connection"
                    )
                );
            dbCtor.BaseConstructorArgs.Add(
                new CodeVariableReferenceExpression("connection")
                );
            dbCtor.Parameters.Add(
                new CodeParameterDeclarationExpression(
                    typeof(System.Data.DLinq.MappingSource), "mappingSource"
                    )
                );
            dbCtor.BaseConstructorArgs.Add(
                new CodeVariableReferenceExpression("mappingSource")
                );
            dbDecl.Members.Add(dbCtor);

            // The context is added before any schema is walked, so it comes before the schema and
            // row types in ns.Types.
            this.ns.Types.Add(dbDecl);

            foreach (DbSchema schema in db.Schemas) {
                // Hidden is compared with the exact string "true". "True" or "1" do not hide a
                // schema, and the same rule applies to tables, views, columns, associations and
                // derived types.
                if (schema.Hidden != "true") {
                    GenerateSchema(dbDecl, db, schema);
                }
            }
        }

        /// <summary>
        /// Each function without schema errors becomes a method on schemaDecl. A function with
        /// errors only gets a console message, so it has neither a method nor a FunctionMapping.
        /// </summary>
        private void GenerateFunctions(CodeTypeDeclaration schemaDecl, Database database, DbSchema schema) {
            if (schema.Functions.Count == 0) {
                return;
            }
            foreach (DbFunction function in schema.Functions) {
                if (function.SchemaErrors) {
                    Console.WriteLine("Skipping codegen for function '{0}' due to schema errors.", function.Name);
                    continue;
                }

                CodeTypeDeclaration tableType = null;
                MapAM.TypeMapping rowTypeMapping = new MapAM.TypeMapping();
                if (function.IsTableValued) {
                    // Only the first result shape of a table-valued function is used. It is copied
                    // into a new DbTable that has no Name, so GenerateRowType treats it as a plain
                    // result row: it gets no Table attribute, no change notification and no
                    // TableMapping.
                    DbRowset shape = function.ResultShapes[0];
                    DbTable t = new DbTable();
                    t.Class = shape.Class;
                    t.Columns.AddRange(shape.Columns);
                    // Passing rowTypeMapping lets GenerateRowType fill in the type name and
                    // columns. GenerateFunction then hangs that same object on the
                    // TableValuedFunctionMapping. For scalar functions the mapping stays empty and
                    // unused.
                    tableType = GenerateRowType(schemaDecl, schema, t, rowTypeMapping);
                }
                CodeMemberMethod funcDecl = GenerateFunction(schema, function, tableType, rowTypeMapping);
                schemaDecl.Members.Add(funcDecl);
            }
        }

        /// <summary>
        /// The generated body builds "MethodCallExpression mc =
        /// Expression.Call((MethodInfo)MethodInfo.GetCurrentMethod(), Expression.Constant(this),
        /// new Expression[] { Expression.Constant(p, typeof(T)), ... })". It then returns
        /// CreateQuery&lt;T&gt;(mc) for table-valued functions, or
        /// Sequence.Single(CreateQuery&lt;T&gt;(mc)) for scalar ones, called on this or
        /// this.Context. It also appends a FunctionMapping to dbMapping.
        /// </summary>
        private CodeMemberMethod GenerateFunction(DbSchema schema, DbFunction function, CodeTypeDeclaration tableType, MapAM.TypeMapping rowTypeMapping) {
            // create function declaration
            CodeMemberMethod funcDecl = new CodeMemberMethod();
            funcDecl.Name = function.MethodName;
            funcDecl.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            funcDecl.ReturnType = new CodeTypeReference(typeof(void));

            MapAM.FunctionMapping funcMapping;
            if (function.IsTableValued) {
                funcMapping = new MapAM.TableValuedFunctionMapping();
            } else {
                funcMapping = new MapAM.UserDefinedFunctionMapping();
            }
            funcMapping.MethodName = function.MethodName;

            List<CodeArgumentReferenceExpression> arguments = new List<CodeArgumentReferenceExpression>();
            foreach (DbParameter par in function.Parameters) {
                string parameterName = par.ParameterName;

                // determine .net type of parameter
                Type type = Type.GetType(par.Type);
                // Value-typed parameters become nullable so that callers can pass null. For
                // example, System.Int32 becomes int?, while System.String stays string. The
                // Expression.Constant type below is derived the same way, so the two always agree.
                if (type.IsValueType) {
                    type = typeof(Nullable<>).MakeGenericType(type);
                }

                // create method parameter
                CodeParameterDeclarationExpression parDecl = new CodeParameterDeclarationExpression(type, parameterName);

                // A Parameter attribute is emitted only when the database name differs from the C#
                // parameter name, and only in attribute mode. The mapping always records both
                // names.
                if (par.Name != par.ParameterName) {
                    if (!options.GenerateExternalMapping) {
                        CodeAttributeDeclaration attrib = new CodeAttributeDeclaration("Parameter");
                        attrib.Arguments.Add(
                            new CodeAttributeArgument(
                                "Name",
                                new CodePrimitiveExpression(par.Name)
                            )
                        );
                        parDecl.CustomAttributes.Add(attrib);
                    }
                }
                
                // create parameter mapping
                MapAM.ParameterMapping parMapping = new MapAM.ParameterMapping();
                parMapping.Name = par.Name;
                parMapping.ParameterName = parameterName;
                parMapping.DbType = par.DbType;
                // Only the three listed directions are translated. Any other ParameterDirection,
                // such as ReturnValue, leaves the mapping's Direction at its default.
                switch (par.ParameterDirection) {
                    case ParameterDirection.Input:
                        parMapping.Direction = MapAM.MappingParameterDirection.In;
                        break;
                    case ParameterDirection.Output:
                        parMapping.Direction = MapAM.MappingParameterDirection.Out;
                        break;
                    case ParameterDirection.InputOutput:
                        parMapping.Direction = MapAM.MappingParameterDirection.InOut;
                        break;
                }
                funcMapping.Parameters.Add(parMapping);

                funcDecl.Parameters.Add(parDecl);
                arguments.Add(new CodeArgumentReferenceExpression(parDecl.Name));
            }

            // Function names are always schema-qualified, even for dbo. For example, schema "dbo"
            // and function "GetTotal" give "[dbo].[GetTotal]". Stored procedures and tables in dbo
            // keep their bare names instead.
            string functionName = "[" + schema.Name + "].[" + function.Name + "]";

            funcMapping.Name = functionName;
            if (!options.GenerateExternalMapping) {
                CodeAttributeDeclaration attr = new CodeAttributeDeclaration("Function");
                attr.Arguments.Add(
                    new CodeAttributeArgument(
                        "Name", new CodePrimitiveExpression(functionName)
                        )
                    );
                funcDecl.CustomAttributes.Add(attr);
            }

            // The same variable name is used for the declaration and as the CreateQuery argument,
            // so the two must stay equal.
            string mc = "mc";
            CodeVariableDeclarationStatement methodCallDecl =
                new CodeVariableDeclarationStatement(typeof(System.Expressions.MethodCallExpression).Name, mc);
            // The Expression.Call node is created empty and added to the method now. Its three
            // arguments are appended further down, once they are built. CodeDOM objects are shared
            // by reference, so the statement already in funcDecl picks them up.
            CodeMethodInvokeExpression expr =
                new CodeMethodInvokeExpression(
                    new CodeMethodReferenceExpression(
                        new CodeTypeReferenceExpression(typeof(System.Expressions.Expression).Name), "Call"
                        )
                    );
            methodCallDecl.InitExpression = expr;
            funcDecl.Statements.Add(methodCallDecl);

            // Functions of the dbo schema are members of the context class itself and call
            // this.CreateQuery. Functions of other schemas live on the Schema subclass and reach
            // the DataContext through its Context member.
            CodeExpression dcExp = new CodeThisReferenceExpression();
            if (IsDefaultSchema(schema.Name) == false) {
                dcExp = new CodeFieldReferenceExpression(dcExp, "Context");
            }

            // CreateQuery<T>(mc);
            CodeMethodInvokeExpression invoke =
                new CodeMethodInvokeExpression(
                    dcExp,
                    "CreateQuery"
                    );
            invoke.Parameters.Add(new CodeVariableReferenceExpression(mc));

            // With no parameters, the third argument to Expression.Call is a null literal rather
            // than an empty array.
            CodeExpression argsArrExpr = new CodePrimitiveExpression(null);
            if (function.Parameters.Count > 0) {

                List<CodeExpression> exprs = new List<CodeExpression>(function.Parameters.Count);
                foreach (DbParameter p in function.Parameters) {
                    List<CodeExpression> args = new List<CodeExpression>();
                    // p.ParameterName is the name given to the method parameter above, so each
                    // Expression.Constant wraps the caller's argument value.
                    args.Add(new CodeVariableReferenceExpression(p.ParameterName));
                    Type t = Type.GetType(p.Type);

                    // determine .net type of parameter
                    if (t.IsValueType) {
                        t = typeof(Nullable<>).MakeGenericType(t);
                    }

                    // The typeof argument repeats the nullable wrapping of the declared parameter.
                    // For example, an int parameter yields Expression.Constant(p, typeof(int?)),
                    // which matches the parameter's type.
                    args.Add(new CodeTypeOfExpression(t));
                    CodeMethodInvokeExpression cre =
                        new CodeMethodInvokeExpression(
                            new CodeMethodReferenceExpression(
                                new CodeTypeReferenceExpression(typeof(System.Expressions.Expression).Name), "Constant"
                                ),
                            args.ToArray()
                            );
                    exprs.Add(cre);
                }

                argsArrExpr =
                    new CodeArrayCreateExpression(
                        new CodeTypeReference(typeof(System.Expressions.Expression).Name),
                        exprs.ToArray()
                    );
            }

            // GetCurrentMethod returns a MethodBase, so the generated code casts it to MethodInfo,
            // which is the type that Expression.Call takes here.
            CodeCastExpression castMI =
                new CodeCastExpression(
                    typeof(System.Reflection.MethodInfo).Name,
                    new CodeMethodInvokeExpression(
                        new CodeMethodReferenceExpression(
                            new CodeTypeReferenceExpression(typeof(System.Reflection.MethodInfo).Name), "GetCurrentMethod"
                            )
                        )
                );

            // Expression.Constant(this) passes the generated object as the instance on which the
            // function is called.
            CodeMethodInvokeExpression methodInfoArgs =
                new CodeMethodInvokeExpression(
                    new CodeMethodReferenceExpression(
                        new CodeTypeReferenceExpression(typeof(System.Expressions.Expression).Name), "Constant"
                        ),
                    new CodeThisReferenceExpression()
                        );
            // The argument order is fixed as method info, instance, then the argument array (or
            // null).
            expr.Parameters.Add(castMI);
            expr.Parameters.Add(methodInfoArgs);
            expr.Parameters.Add(argsArrExpr);

            // A scalar function's return type is the plain CLR type of function.Type, which is not
            // made nullable, unlike its parameters. For example, System.Int32 gives "int", the
            // query becomes CreateQuery<int>(mc), and Sequence.Single wraps it so the method
            // returns one value.
            if (!function.IsTableValued) {
                Type t = Type.GetType(function.Type);
                // determine .net type of return
                funcDecl.ReturnType = new CodeTypeReference(t);
                invoke.Method.TypeArguments.Add(new CodeTypeReference(t));


                CodeMethodReferenceExpression methodRef =
                    new CodeMethodReferenceExpression(
                        new CodeTypeReferenceExpression(typeof(System.Query.Sequence).Name), "Single"
                        );

                invoke = new CodeMethodInvokeExpression(methodRef, invoke);
            } else {
                // tableType is set here, because GenerateFunctions builds a row type for every
                // table-valued function. The method returns IQueryable<RowType>, and the row
                // mapping is attached to the function mapping.
                CodeTypeReference resultType = new CodeTypeReference(tableType.Name);
                CodeTypeReference returnType = new CodeTypeReference(typeof(System.Query.IQueryable<>).Name, resultType);
                funcDecl.ReturnType = returnType;
                invoke.Method.TypeArguments.Add(resultType);
                ((MapAM.TableValuedFunctionMapping)funcMapping).RowType = rowTypeMapping;
            }

            // The mapping is recorded in both modes. It is the only carrier of names when
            // attributes are suppressed.
            dbMapping.Functions.Add(funcMapping);

            funcDecl.Statements.Add(new CodeMethodReturnStatement(invoke));

            return funcDecl;
        }

        /// <summary>
        /// Each procedure without schema errors gets its result row types, then its method, on
        /// schemaDecl. A procedure with errors is only reported on the console.
        /// </summary>
        private void GenerateStoredProcedures(CodeTypeDeclaration schemaDecl, Database database, DbSchema schema) {
            if (schema.StoreProcedures.Count == 0) {
                return;
            }
            foreach (DbStoredProcedure sproc in schema.StoreProcedures) {
                if (sproc.SchemaErrors) {
                    Console.WriteLine("Skipping codegen for stored procedure '{0}' due to schema errors.", sproc.Name);
                    continue;
                }

                // create the result types
                List<MapAM.TypeMapping> typeMappings = new List<MapAM.TypeMapping>();
                // typeMappings is filled in the same order as resultShapes, so both lists can be
                // indexed by result set position.
                List<CodeTypeDeclaration> resultShapes = GenerateStoredProcedureResultTypes(schemaDecl, schema, sproc, typeMappings);

                CodeMemberMethod sprocDecl = GenerateStoredProcedureMethod(schema, sproc, resultShapes, typeMappings);
                schemaDecl.Members.Add(sprocDecl);
            }
        }

        /// <summary>
        /// Each result shape becomes a nameless DbTable and then a row type in the namespace. A
        /// procedure with no result shapes yields two empty lists.
        /// </summary>
        private List<CodeTypeDeclaration> GenerateStoredProcedureResultTypes(CodeTypeDeclaration schemaDecl, DbSchema schema, DbStoredProcedure sproc, List<MapAM.TypeMapping> resultTypeMappings) {
            List<CodeTypeDeclaration> resultShapes = new List<CodeTypeDeclaration>();
            // Each shape becomes a row type, and its mapping is added in the same order, so index i
            // matches in both lists.
            for (int i = 0, n = sproc.ResultShapes.Count; i < n; i++) {
                DbRowset shape = sproc.ResultShapes[i];
                DbTable t = new DbTable();
                t.Class = shape.Class;
                t.Columns.AddRange(shape.Columns);

                MapAM.TypeMapping typeMapping = new MapAM.TypeMapping();
                CodeTypeDeclaration rowType = GenerateRowType(schemaDecl, schema, t, typeMapping);
                resultTypeMappings.Add(typeMapping);
                resultShapes.Add(rowType);
            }
            return resultShapes;
        }

        /// <summary>
        /// Builds a method whose body calls
        /// ExecuteStoredProcedure((MethodInfo)MethodInfo.GetCurrentMethod(), args...) on this or
        /// this.Context, copies ref parameters back from the result, and returns according to how
        /// many result sets the procedure has. A StoredProcedureMapping is appended to dbMapping.
        /// </summary>
        private CodeMemberMethod GenerateStoredProcedureMethod(DbSchema schema, DbStoredProcedure sproc, List<CodeTypeDeclaration> resultShapes, List<MapAM.TypeMapping> resultTypeMappings) {
            // create method declaration
            CodeMemberMethod sprocDecl = new CodeMemberMethod();
            sprocDecl.Name = sproc.MethodName;
            sprocDecl.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            sprocDecl.ReturnType = new CodeTypeReference(typeof(void));

            MapAM.StoredProcedureMapping sprocMapping = new MapAM.StoredProcedureMapping();
            sprocMapping.MethodName = sproc.MethodName;

            // result
            CodeVariableReferenceExpression result = new CodeVariableReferenceExpression("result");
            List<CodeArgumentReferenceExpression> arguments = new List<CodeArgumentReferenceExpression>();
            // These assignments refer to a local named "result". Each branch below that emits them
            // declares a local with exactly that name first, so the references resolve.
            List<CodeAssignStatement> retvalAssignments = new List<CodeAssignStatement>();
            // The index counts every parameter, not only the output ones, so GetParameterValue
            // uses the parameter's position in the call. For example, with parameters (a In, b
            // Out, c InOut), b reads index 1 and c reads index 2.
            int parameterIndex = 0;

            foreach (DbParameter par in sproc.Parameters) {
                string parameterName = par.ParameterName;

                // determine .net type of parameter
                Type type = Type.GetType(par.Type);
                if (type.IsValueType) {
                    type = typeof(Nullable<>).MakeGenericType(type);
                }

                // create method parameter
                CodeParameterDeclarationExpression parDecl = new CodeParameterDeclarationExpression(new CodeTypeReference(type), parameterName);

                // wire parameter to stored procedure call
                CodeArgumentReferenceExpression argRef = new CodeArgumentReferenceExpression(parDecl.Name);
                arguments.Add(argRef);

                // assign result
                if (par.ParameterDirection == ParameterDirection.InputOutput || par.ParameterDirection == ParameterDirection.Output) {
                    // Output and InputOutput parameters both become ref parameters rather than out
                    // parameters. The caller must therefore initialise them, and their new values
                    // are written back after the call.
                    parDecl.Direction = FieldDirection.Ref;
                    // The value is cast to the same, possibly nullable, type as the parameter, so
                    // for example an int output parameter is assigned
                    // "(int?)result.GetParameterValue(i)".
                    CodeExpression getValueExp =
                        new CodeCastExpression(
                            type,
                            new CodeMethodInvokeExpression(
                                new CodeMethodReferenceExpression(result, "GetParameterValue"),
                                new CodePrimitiveExpression(parameterIndex)
                                )
                            );
                    CodeAssignStatement assignment = new CodeAssignStatement(argRef, getValueExp);
                    retvalAssignments.Add(assignment);
                }
                

                // Unlike function parameters, every stored procedure parameter gets a Parameter
                // attribute in attribute mode. DBType is always included, and Name only when it
                // differs from the C# name.
                if (!this.options.GenerateExternalMapping) {
                    CodeAttributeDeclaration attr = new CodeAttributeDeclaration("Parameter");
                    if (par.Name != par.ParameterName) {
                        attr.Arguments.Add(
                            new CodeAttributeArgument(
                                "Name",
                                new CodePrimitiveExpression(par.Name)
                            )
                        );
                    }
                    attr.Arguments.Add(
                        new CodeAttributeArgument(
                            "DBType",
                            new CodePrimitiveExpression(par.DbType)
                        )
                    );
                    parDecl.CustomAttributes.Add(attr);
                }

                
                // create parameter mapping
                MapAM.ParameterMapping parMapping = new MapAM.ParameterMapping();
                parMapping.ParameterName = parameterName;
                parMapping.DbType = par.DbType;
                parMapping.Name = par.Name;
                switch (par.ParameterDirection) {
                    case ParameterDirection.Input:
                        parMapping.Direction = MapAM.MappingParameterDirection.In;
                        break;
                    case ParameterDirection.Output:
                        parMapping.Direction = MapAM.MappingParameterDirection.Out;
                        break;
                    case ParameterDirection.InputOutput:
                        parMapping.Direction = MapAM.MappingParameterDirection.InOut;
                        break;
                }
                sprocMapping.Parameters.Add(parMapping);

                // add parameter to method
                sprocDecl.Parameters.Add(parDecl);
                parameterIndex++;

            }
            // The mapping is added before its Name is set. It is the same object, so the later
            // assignment still shows in dbMapping.
            dbMapping.Functions.Add(sprocMapping);

            string sprocName = sproc.Name;
            // Only non-dbo procedures are qualified, and the schema test ignores case. For
            // example, "sales" and "GetTotals" give "[sales].[GetTotals]", while "DBO" and
            // "GetTotals" give "GetTotals".
            if (!IsDefaultSchema(schema.Name)) {
                sprocName = "[" + schema.Name + "].[" + sprocName + "]";
            }
            sprocMapping.Name = sprocName;
            if (!this.options.GenerateExternalMapping) {
                CodeAttributeDeclaration attr = new CodeAttributeDeclaration("StoredProcedure");
                attr.Arguments.Add(
                    new CodeAttributeArgument(
                        "Name", new CodePrimitiveExpression(sprocName)
                        )
                    );
                sprocDecl.CustomAttributes.Add(attr);
            }
            CodeExpression dcExp = new CodeThisReferenceExpression();
            if (IsDefaultSchema(schema.Name) == false) {
                dcExp = new CodeFieldReferenceExpression(dcExp, "Context");
            }
            CodeCastExpression castMI =
                new CodeCastExpression(
                    typeof(System.Reflection.MethodInfo).Name,
                    new CodeMethodInvokeExpression(
                        new CodeMethodReferenceExpression(
                            new CodeTypeReferenceExpression(typeof(System.Reflection.MethodInfo).Name), "GetCurrentMethod"
                            )
                        )
                );
            // The method info comes first, followed by the arguments in declaration order. Output
            // parameters are passed too, so the procedure receives their current values.
            List<CodeExpression> invokeArgs = new List<CodeExpression>();
            invokeArgs.Add(castMI);
            invokeArgs.AddRange(arguments);
            CodeMethodInvokeExpression invoke =
                new CodeMethodInvokeExpression(
                    dcExp,
                    "ExecuteStoredProcedure",
                    invokeArgs.ToArray()
                    );
            CodeTypeReference resultType = null;
            CodeMethodReturnStatement returnStatement = null;

            // With no result sets, the method returns int. The call is stored in a
            // StoredProcedureResult named result, output parameters are copied back, and
            // result.ReturnValue.Value is returned.
            if (sproc.ResultSetsReturned == 0) {
                resultType = new CodeTypeReference(typeof(int));

                // create function call
                CodeVariableDeclarationStatement rsVar = new CodeVariableDeclarationStatement(typeof(System.Data.DLinq.StoredProcedureResult).Name, "result", invoke);
                sprocDecl.Statements.Add(rsVar);

                // wire out parameters
                if (retvalAssignments.Count > 0) {
                    sprocDecl.Statements.AddRange(retvalAssignments.ToArray());
                }

                // return statement
                returnStatement =
                    new CodeMethodReturnStatement(
                        new CodePropertyReferenceExpression(
                            new CodePropertyReferenceExpression(
                                new CodeVariableReferenceExpression(rsVar.Name), "ReturnValue"
                                ),
                            "Value"
                            )
                        );
                sprocDecl.Statements.Add(returnStatement);

            } else if (sproc.ResultSetsReturned == 1) {
                // With one result set, the call becomes ExecuteStoredProcedure<Row> and returns
                // StoredProcedureResult<Row>, where Row is the first generated row type.
                string resultSetName = resultShapes[0].Name;
                resultType = new CodeTypeReference(typeof(System.Data.DLinq.StoredProcedureResult<>).Name, new CodeTypeReference(resultSetName));
                invoke.Method.TypeArguments.Add(new CodeTypeReference(resultSetName));

                // Output parameters force the result into a local, so the copy-back runs before
                // the method returns. Without them, the call is returned directly.
                if (retvalAssignments.Count > 0) {
                    // create function call
                    CodeVariableDeclarationStatement rsVar = new CodeVariableDeclarationStatement(resultType, "result", invoke);
                    sprocDecl.Statements.Add(rsVar);

                    // wire out parameters
                    sprocDecl.Statements.AddRange(retvalAssignments.ToArray());

                    // return statement
                    sprocDecl.Statements.Add(new CodeMethodReturnStatement(result));
                } else {
                    // return statement
                    sprocDecl.Statements.Add(new CodeMethodReturnStatement(invoke));
                }
            } else if (sproc.ResultSetsReturned > 1) {
                // With several result sets, the call has no type argument and is cast to
                // StoredProcedureMultipleResult, which is also the return type.
                resultType = new CodeTypeReference(typeof(System.Data.DLinq.StoredProcedureMultipleResult).Name);

                CodeCastExpression cast =
                    new CodeCastExpression(
                        typeof(System.Data.DLinq.StoredProcedureMultipleResult).Name,
                        invoke
                    );

                // This follows the same pattern as the single-result branch: store the result,
                // copy output parameters back, then return. Otherwise the cast call is returned
                // directly.
                if (retvalAssignments.Count > 0) {
                    // create function call
                    CodeVariableDeclarationStatement rsVar = new CodeVariableDeclarationStatement(resultType, "result", cast);
                    sprocDecl.Statements.Add(rsVar);

                    // wire out parameters
                    sprocDecl.Statements.AddRange(retvalAssignments.ToArray());

                    // return statement
                    sprocDecl.Statements.Add(new CodeMethodReturnStatement(result));
                } else {
                    // return statement
                    sprocDecl.Statements.Add(new CodeMethodReturnStatement(cast));
                }
            }

            // The return type is set only after the branch has chosen it. The void set at the
            // start is overwritten here.
            sprocDecl.ReturnType = resultType;

            // The mapping lists the row types in result-shape order, including for procedures
            // whose ResultSetsReturned is zero or one.
            sprocMapping.RowTypes.AddRange(resultTypeMappings);
            // Callers of a multi-result method cannot see the possible row types in its return
            // type, so a doc comment lists the Class of each result shape.
            if (sproc.ResultSetsReturned > 1) {
                sprocDecl.Comments.Add(new CodeCommentStatement("<summary>", true));
                sprocDecl.Comments.Add(new CodeCommentStatement("Can return the following result types:", true));
                foreach (DbRowset rowset in sproc.ResultShapes) {
                    sprocDecl.Comments.Add(new CodeCommentStatement(rowset.Class, true));
                }
                sprocDecl.Comments.Add(new CodeCommentStatement("</summary>", true));
            }
            return sprocDecl;
        }

        /// <summary>
        /// Matches "dbo" ignoring case, so "DBO" counts as the default schema. A null name compares
        /// unequal and counts as non-default.
        /// </summary>
        private bool IsDefaultSchema(string name) {
            return string.Compare(name, "dbo", StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// A schema whose class name is not dbo gets its own partial Schema subclass and a public
        /// field of that type on the context. Otherwise its members go straight onto the context
        /// class. Tables, views, procedures and functions are then added in that order.
        /// </summary>
        private void GenerateSchema(CodeTypeDeclaration dbDecl, Database db, DbSchema schema) {
            // create schema object
            string schemaClassName = schema.Class != null ? schema.Class : schema.Name;
            // The schema property name falls back to the class name.
            string schemaPropertyName = schema.Property != null ? schema.Property : schemaClassName;

            // create schema type
            CodeTypeDeclaration schemaDecl = null;
            
            // This test uses the class name, so a dbo schema given a different Class still gets
            // its own Schema subclass. Table, procedure and function names elsewhere test
            // schema.Name instead.
            if (!IsDefaultSchema(schemaClassName)) {
                // create schema subclass
                schemaDecl = new CodeTypeDeclaration(schemaClassName);
                schemaDecl.Attributes = MemberAttributes.Public;
                schemaDecl.IsPartial = true;

                // make this schema a subclass of the standard Schema class
                schemaDecl.BaseTypes.Add(new CodeTypeReference("Schema"));

                // make constructor
                CodeConstructor ctor = new CodeConstructor();
                // The generated constructor takes the DataContext and passes it to the Schema base
                // constructor.
                ctor.Attributes = MemberAttributes.Public;
                ctor.Parameters.Add(
                    new CodeParameterDeclarationExpression(
                        typeof(System.Data.DLinq.DataContext).Name, "context"
                    )
                );
                ctor.BaseConstructorArgs.Add(
                    new CodeVariableReferenceExpression("context")
                );
                schemaDecl.Members.Add(ctor);

                // create schema reference
                CodeMemberField schemaMember = new CodeMemberField();
                // This is a field, not a property, named by the schema's Property, or else by its
                // class name. For example, a schema "sales" with no Class and no Property gives a
                // field "sales" of type "sales".
                schemaMember.Attributes = MemberAttributes.Public;
                schemaMember.Name = schemaPropertyName;
                schemaMember.Type = new CodeTypeReference(schemaClassName);
                dbDecl.Members.Add(schemaMember);

                ns.Types.Add(schemaDecl);
            } else {
                // dbo members are generated onto the context class, which is why function and
                // procedure calls there use "this" rather than Context.
                schemaDecl = dbDecl;
            }

            // Visible tables come first and views second. Both use GenerateTable, so a DbView is
            // handled exactly like a DbTable.
            foreach (DbTable table in schema.Tables) {
                if (table.Hidden != "true") {
                    GenerateTable(dbDecl, schemaDecl, schema, table);
                }
            }

            foreach (DbView view in schema.Views) {
                if (view.Hidden != "true") {
                    GenerateTable(dbDecl, schemaDecl, schema, view);
                }
            }

            // The schema's procedures and functions are generated after its tables, so their
            // result row types follow the table row types in the namespace.
            GenerateStoredProcedures(schemaDecl, db, schema);

            GenerateFunctions(schemaDecl, db, schema);
                
        }

        /// <summary>
        /// Creates the row type, then adds a public field "Table&lt;Row&gt; Name" to the schema or
        /// context class. The field is named by table.Property, or else by table.Name.
        /// </summary>
        private void GenerateTable(CodeTypeDeclaration dbDecl, CodeTypeDeclaration schemaDecl, DbSchema schema, DbTable table) {
            // generate row type
            CodeTypeDeclaration rowTypeDecl = GenerateRowType(dbDecl, schema, table, new MapAM.TypeMapping());

            // create table member
            CodeMemberField tableMember = new CodeMemberField();
            CodeTypeReference rowTypeRef = new CodeTypeReference(rowTypeDecl.Name);
            string tablePropertyName = table.Property != null ? table.Property : table.Name;
            tableMember.Name = tablePropertyName;
            tableMember.Type = new CodeTypeReference("Table", rowTypeRef);
            tableMember.Attributes = MemberAttributes.Public;
            schemaDecl.Members.Add(tableMember);
        }

        /// <summary>
        /// The row type is named by table.Type.Name, else table.Class, else table.Name. Columns and
        /// associations come from table.Type when it exists. Named tables also get a Table
        /// attribute, change notification and a TableMapping. The TypeMapping passed in is filled
        /// in place, so callers can keep a reference to it.
        /// </summary>
        private CodeTypeDeclaration GenerateRowType(CodeTypeDeclaration dbDecl, DbSchema schema, DbTable table, MapAM.TypeMapping typeMapping) {
            string rowTypeName;
            MapAM.TableMapping tableMapping = new MapAM.TableMapping();
            if (table.Type != null) {
                rowTypeName = table.Type.Name;
            } else {
                // create row type
                rowTypeName = (table.Class != null ? table.Class : table.Name);
            }
            // For example, namespace "MyDb" and row type "Order" give "MyDb.Order".
            typeMapping.TypeName = string.Format("{0}.{1}", ns.Name, rowTypeName);
            CodeTypeDeclaration rowTypeDecl = new CodeTypeDeclaration();
            rowTypeDecl.IsPartial = true;
            rowTypeDecl.Name = rowTypeName;
            rowTypeDecl.TypeAttributes = TypeAttributes.Public;

            // Result shapes built for procedures and functions have no Name, so they are not
            // treated as tables. They get no Table attribute, no notifier and no TableMapping, and
            // their setters do not raise change events.
            bool isDbTable = !string.IsNullOrEmpty(table.Name);

            // create table or view attribute
            if (isDbTable) {
                string tableName = table.Name;
                // Non-dbo tables are bracket-qualified. For example, schema "sales" and table
                // "Orders" give "[sales].[Orders]", while dbo tables keep the bare name.
                if (!IsDefaultSchema(schema.Name)) {
                    tableName = "[" + schema.Name + "].[" + tableName + "]";
                }
                tableMapping.TableName = tableName;
                tableMapping.RowType = typeMapping;
                if (!this.options.GenerateExternalMapping) {
                    CodeAttributeDeclaration tableAttr = new CodeAttributeDeclaration("Table");
                    tableAttr.Arguments.Add(
                        new CodeAttributeArgument(
                            "Name", new CodePrimitiveExpression(tableName)
                            )
                        );
                    rowTypeDecl.CustomAttributes.Add(tableAttr);
                }
            }

            // One public constructor is shared by the whole type. Column and association
            // generators append field initialisations to it.
            CodeConstructor cons = new CodeConstructor();
            cons.Attributes = MemberAttributes.Public;
            rowTypeDecl.Members.Add(cons);

            // Adds the INotifyPropertyChanging and INotifyPropertyChanged bases, their events, and
            // the OnPropertyChanging and OnPropertyChanged methods that the generated setters
            // call. The TableMapping's RowType is the typeMapping that is still being filled.
            if (isDbTable) {
                // generate change event hooks
                GeneratePropertyChangingNotifier(rowTypeDecl, cons);
                GeneratePropertyChangedNotifier(rowTypeDecl, cons);
                this.dbMapping.Tables.Add(tableMapping);
            }

            List<DbColumn> columns;
            if (table.Type != null) {
                columns = table.Type.Columns;
            } else {
                columns = table.Columns;
            }
            foreach (DbColumn col in columns) {
                if (col.Hidden != "true") {
                    GenerateColumnProperty(rowTypeDecl, cons, col, isDbTable, typeMapping);
                }
            }

            List<DbAssociation> rels;
            if (table.Type != null) {
                rels = table.Type.Associations;
            } else {
                rels = table.Associations;
            }
            foreach (DbAssociation rel in rels) {
                if (rel.Hidden != "true") {
                    GenerateAssociationProperty(rowTypeDecl, cons, table, rel, typeMapping);
                }
            }

            if (table.Type != null) {
                // IsInheritanceDefault is matched case-insensitively, so "TRUE" counts here,
                // unlike Hidden.
                if (!string.IsNullOrEmpty(table.Type.IsInheritanceDefault) && table.Type.IsInheritanceDefault.ToLowerInvariant() == "true") {
                    typeMapping.IsInheritanceDefault = true;
                }
                // Each visible derived type is generated recursively. Its InheritanceMapping
                // attributes go onto this root row type.
                foreach (DbType derivedType in table.Type.DerivedTypes) {
                    if (derivedType.Hidden != "true") {
                        GenerateDerivedType(dbDecl, rowTypeDecl, schema, table, rowTypeDecl.Name, derivedType, typeMapping);
                    }
                }
            }
            // The root is added after its derived types, so subtypes come before their base in
            // ns.Types.
            this.ns.Types.Add(rowTypeDecl);
            return rowTypeDecl;
        }

        /// <summary>
        /// Creates a subtype of parentTypeName with its own columns and associations. It recurses
        /// into further subtypes and nests its TypeMapping under the parent's mapping. The notifier
        /// members and the table attributes stay on the root type, tableDecl.
        /// </summary>
        private CodeTypeDeclaration GenerateDerivedType(CodeTypeDeclaration dbDecl, CodeTypeDeclaration tableDecl, DbSchema schema, DbTable table, string parentTypeName, DbType thisType, MapAM.TypeMapping parentTypeMapping) {

            // create row type
            CodeTypeDeclaration rowTypeDecl = new CodeTypeDeclaration();
            rowTypeDecl.IsPartial = true;
            rowTypeDecl.Name = thisType.Name;
            rowTypeDecl.TypeAttributes = TypeAttributes.Public;
            rowTypeDecl.BaseTypes.Add(parentTypeName);

            // A subtype without an inheritance code is made abstract and gets no
            // InheritanceMapping attribute, since no discriminator value can select it.
            if (thisType.InheritanceCode == null) {
                rowTypeDecl.TypeAttributes = rowTypeDecl.TypeAttributes | TypeAttributes.Abstract;
            }

            
            MapAM.TypeMapping typeMapping = new MapAM.TypeMapping();
            typeMapping.TypeName = string.Format("{0}.{1}", ns.Name, thisType.Name);
            // The mapping carries the code even in attribute mode, where it is also written into
            // the attribute.
            typeMapping.InheritanceCode = thisType.InheritanceCode;
            if (!string.IsNullOrEmpty(thisType.IsInheritanceDefault) && thisType.IsInheritanceDefault.ToLowerInvariant() == "true") {
                typeMapping.IsInheritanceDefault = true;
            }

            // The attribute records the code, typeof(subtype) and, when the type is the default,
            // UseAsDefault=true. It is placed on tableDecl, the root, even for subtypes several
            // levels down.
            if (!this.options.GenerateExternalMapping) {
                if (thisType.InheritanceCode != null) {
                    CodeAttributeDeclaration inheritanceAttr = new CodeAttributeDeclaration("InheritanceMapping");
                    inheritanceAttr.Arguments.Add(
                        new CodeAttributeArgument(
                            "Code", new CodePrimitiveExpression(thisType.InheritanceCode)));
                    inheritanceAttr.Arguments.Add(
                        new CodeAttributeArgument(
                            "Type", new CodeTypeOfExpression(thisType.Name)));
                    if (!string.IsNullOrEmpty(thisType.IsInheritanceDefault) && thisType.IsInheritanceDefault.ToLowerInvariant() == "true") {
                        inheritanceAttr.Arguments.Add(
                            new CodeAttributeArgument(
                                "UseAsDefault", new CodePrimitiveExpression(true))
                        );
                    }
                    tableDecl.CustomAttributes.Add(inheritanceAttr);
                }
            }

            // create constructor
            CodeConstructor cons = new CodeConstructor();
            cons.Attributes = MemberAttributes.Public;
            rowTypeDecl.Members.Add(cons);

            // generate columns
            bool isDbTable = !string.IsNullOrEmpty(table.Name);
            // isDbTable comes from the root table, so subtype setters of a named table call the
            // OnPropertyChanging and OnPropertyChanged methods inherited from the root.
            foreach (DbColumn col in thisType.Columns) {
                if (col.Hidden != "true") {
                    GenerateColumnProperty(rowTypeDecl, cons, col, isDbTable, typeMapping);
                }
            }

            foreach (DbAssociation rel in thisType.Associations) {
                if (rel.Hidden != "true") {
                    GenerateAssociationProperty(rowTypeDecl, cons, table, rel, typeMapping);
                }
            }

            // recursively generate derived types
            foreach (DbType derivedType in thisType.DerivedTypes) {
                // Each further subtype derives from thisType, not from the root, so the class
                // hierarchy and the mapping nesting follow the model's nesting.
                if (derivedType.Hidden != "true") {
                    GenerateDerivedType(dbDecl, tableDecl, schema, table, thisType.Name, derivedType, typeMapping);
                }
            }

            // The subtype mapping is attached to its parent only after its own subtree is
            // complete.
            parentTypeMapping.InheritedTypes.Add(typeMapping);
            this.ns.Types.Add(rowTypeDecl);
            return rowTypeDecl;
        }

        /// <summary>
        /// Adds the interface to the type's bases, a public event, and a protected method
        /// "OnX(string PropertyName)". In C# that method reads "if (this.X != null) this.X(this,
        /// new PropertyChangedEventArgs(PropertyName));".
        /// </summary>
        private void GeneratePropertyNotifier(CodeTypeDeclaration decl, CodeConstructor cons, Type eventType, string eventName, string methodName) {

            CodeTypeReference notifierRef = new CodeTypeReference(eventType);
            decl.BaseTypes.Add(notifierRef);

            // event PropertyChanging;
            CodeMemberEvent e = new CodeMemberEvent();
            e.Name = eventName;
            e.Attributes = MemberAttributes.Public;
            // Both events use PropertyChangedEventHandler as their delegate type, and the raise
            // method always creates PropertyChangedEventArgs.
            e.Type = new CodeTypeReference(typeof(System.ComponentModel.PropertyChangedEventHandler));
            decl.Members.Add(e);

            // ImplementationTypes marks the event as implementing the interface member explicitly
            // by type, as the CodeDOM providers render it.
            e.ImplementationTypes.Add(notifierRef);

            // protected virtual void OnPropertyChanging(string PropertyName) {
            CodeMemberMethod m = new CodeMemberMethod();
            string parameterName = "PropertyName";
            CodeParameterDeclarationExpression parDecl =
                new CodeParameterDeclarationExpression(typeof(string), parameterName);
            m.Parameters.Add(parDecl);
            m.Name = methodName;
            m.Attributes = MemberAttributes.Family;
            // The null test goes through MakeNotEquals with a reference type, so non-C# output
            // compares the event with null by identity.
            m.Statements.Add(
                new CodeConditionStatement(
                    MakeNotEquals(
                        typeof(EventHandler<EventArgs>),
                        new CodeEventReferenceExpression(new CodeThisReferenceExpression(), e.Name),
                        new CodePrimitiveExpression(null)
                        ),
                    new CodeExpressionStatement(
                        new CodeDelegateInvokeExpression(
                            new CodeEventReferenceExpression(new CodeThisReferenceExpression(), e.Name),
                            new CodeThisReferenceExpression(),
                            new CodeObjectCreateExpression(
                                new CodeTypeReference("PropertyChangedEventArgs"),
                                new CodeVariableReferenceExpression(parameterName)
                                )
                            )
                        )
                    )
                );
            decl.Members.Add(m);
        }

        /// <summary>
        /// Produces the PropertyChanging event and the OnPropertyChanging method that table setters
        /// call before a field changes.
        /// </summary>
        private void GeneratePropertyChangingNotifier(CodeTypeDeclaration decl, CodeConstructor cons) {
            GeneratePropertyNotifier(decl, cons, typeof(System.Data.DLinq.INotifyPropertyChanging),
                "PropertyChanging", "OnPropertyChanging");
        }

        /// <summary>
        /// Produces the PropertyChanged event and the OnPropertyChanged method that table setters
        /// call after a field changes.
        /// </summary>
        private void GeneratePropertyChangedNotifier(CodeTypeDeclaration decl, CodeConstructor cons) {
            GeneratePropertyNotifier(decl, cons, typeof(System.ComponentModel.INotifyPropertyChanged),
                "PropertyChanged", "OnPropertyChanged");
        }

        private CodeTypeConstructor GetStaticConstructor(CodeTypeDeclaration typeDecl) {
            CodeTypeConstructor staticCons = null;
            foreach (CodeTypeMember member in typeDecl.Members) {
                staticCons = member as CodeTypeConstructor;
                if (staticCons != null && (staticCons.Attributes & MemberAttributes.Static) != 0) {
                    return staticCons;
                }
            }
            staticCons = new CodeTypeConstructor();
            typeDecl.Members.Add(staticCons);
            return staticCons;
        }

        private CodeMemberMethod FindMethod(CodeTypeDeclaration decl, string name) {
            foreach (CodeTypeMember mem in decl.Members) {
                CodeMemberMethod meth = mem as CodeMemberMethod;
                if ((meth != null) && (mem.Name == name)) {
                    return meth;
                }
            }
            return null;
        }

        /// <summary>
        /// A null or empty access string means public, and "private", "family" and "assembly" are
        /// matched ignoring case. Any other value throws, including "public".
        /// </summary>
        private MemberAttributes GetAccess(string access) {
            if ((access == null) || (access.Length == 0)) {
                return MemberAttributes.Public;
            }
            if (string.Compare(access, "private", StringComparison.OrdinalIgnoreCase) == 0) {
                return MemberAttributes.Private;
            }
            if (string.Compare(access, "family", StringComparison.OrdinalIgnoreCase) == 0) {
                return MemberAttributes.Family;
            }
            if (string.Compare(access, "assembly", StringComparison.OrdinalIgnoreCase) == 0) {
                return MemberAttributes.Assembly;
            }
            throw new Exception("Unknown Access type: " + access);
        }

        private void GenerateColumnProperty(CodeTypeDeclaration rowTypeDecl, CodeConstructor cons, DbColumn dbcol, bool isDbTableColumn, MapAM.TypeMapping typeMapping) {
            // determine type of column
            Type type = GetType(Type.GetType(dbcol.Type), dbcol.Nullable == "true");
            // GetTypeReference spells generic types out from their parts, so int? is emitted as
            // System.Nullable<System.Int32>.
            CodeTypeReference typeRef = GetTypeReference(type);
            MapAM.ColumnMapping colMapping = new MapAM.ColumnMapping();

            // create data member declaration
            CodeMemberField colMember = new CodeMemberField();
            colMember.Attributes = MemberAttributes.Private;
            string propertyName = dbcol.Property != null ? dbcol.Property : dbcol.Name;
            // The backing field is the property name with a leading underscore. For example,
            // Property "Id" gives "_Id", and this name also becomes the Storage in the attribute
            // and the mapping.
            colMember.Name = "_" + propertyName;
            colMember.Type = typeRef;
            rowTypeDecl.Members.Add(colMember);

            // create property declaration
            CodeMemberProperty colProp = new CodeMemberProperty();
            colProp.Name = propertyName;
            // Final keeps the property non-virtual. Access comes from GetAccess, so an
            // unrecognised Access string stops generation with an exception.
            colProp.Attributes = GetAccess(dbcol.Access) | MemberAttributes.Final;
            colProp.Type = colMember.Type;

            colMapping.MemberName = colProp.Name;
            colMapping.StorageMemberName = colMember.Name;
            // The mapping copies only the flags that are set. Flag strings must be exactly "true",
            // while UpdateCheck text is parsed ignoring case.
            if (!string.IsNullOrEmpty(dbcol.Name)) {
                colMapping.DbName = dbcol.Name;
            }
            if (dbcol.DbType != null) {
                colMapping.DbType = dbcol.DbType;
            }
            if (dbcol.IsIdentity == "true") {
                colMapping.IsIdentity = true;
            }
            if (dbcol.IsAutoGen == "true") {
                colMapping.IsAutoGen = true;
            }
            if (dbcol.IsVersion == "true") {
                colMapping.IsVersion = true;
            }
            if (!string.IsNullOrEmpty(dbcol.UpdateCheck)) {
                // Enum.Parse throws when the text names no UpdateCheck member.
                colMapping.UpdateCheck = (UpdateCheck)Enum.Parse(typeof(UpdateCheck), dbcol.UpdateCheck, true);
            }
            if (dbcol.IsDiscriminator == "true") {
                colMapping.IsDiscriminator = true;
            }

            if (!this.options.GenerateExternalMapping) {
                // [Column(...)]
                CodeAttributeDeclaration columnAttr = new CodeAttributeDeclaration("Column");
                // The Name argument appears only when a Property renames the column. Otherwise the
                // property name already equals the column name.
                if (dbcol.Property != null) {
                    columnAttr.Arguments.Add(
                        new CodeAttributeArgument(
                            "Name", new CodePrimitiveExpression(dbcol.Name)
                            )
                        );
                }
                columnAttr.Arguments.Add(
                    new CodeAttributeArgument(
                        "Storage", new CodePrimitiveExpression(colMember.Name)
                        )
                    );
                if (dbcol.DbType != null) {
                    columnAttr.Arguments.Add(
                        new CodeAttributeArgument(
                            "DBType", new CodePrimitiveExpression(dbcol.DbType)
                            )
                        );
                }
                if (dbcol.IsIdentity == "true") {
                    columnAttr.Arguments.Add(
                        new CodeAttributeArgument(
                            "Id", new CodePrimitiveExpression(true)
                            )
                        );
                }
                if (dbcol.IsAutoGen == "true") {
                    columnAttr.Arguments.Add(
                        new CodeAttributeArgument(
                            "AutoGen", new CodePrimitiveExpression(true)
                            )
                        );
                }
                if (dbcol.IsVersion == "true") {
                    columnAttr.Arguments.Add(
                        new CodeAttributeArgument(
                            "IsVersion", new CodePrimitiveExpression(true)
                            )
                        );
                }
                if (!string.IsNullOrEmpty(dbcol.UpdateCheck)) {
                    UpdateCheck updateCheck = (UpdateCheck)Enum.Parse(typeof(UpdateCheck), dbcol.UpdateCheck, true);
                    // The enum value is written as a field reference using the member's declared
                    // name, so text in any case comes out as UpdateCheck.Member with its declared
                    // spelling.
                    CodeFieldReferenceExpression updateCheckEnum =
                        new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(UpdateCheck)), updateCheck.ToString());
                    columnAttr.Arguments.Add(
                        new CodeAttributeArgument(
                            "UpdateCheck",
                            updateCheckEnum
                            )
                        );
                }
                if (dbcol.IsDiscriminator == "true") {
                    columnAttr.Arguments.Add(
                        new CodeAttributeArgument(
                            "IsDiscriminator",
                            new CodePrimitiveExpression(true)
                            )
                        );
                }
                colProp.CustomAttributes.Add(columnAttr);
            }

            // Designer attributes are emitted only in attribute mode and only when requested.
            if (this.options.GenerateDataObjectAttributes && !this.options.GenerateExternalMapping) {
                if (!String.IsNullOrEmpty(dbcol.DisplayName)) {
                    CodeAttributeDeclaration displayName = new CodeAttributeDeclaration("DisplayName");
                    displayName.Arguments.Add(
                        new CodeAttributeArgument(
                            new CodePrimitiveExpression(dbcol.DisplayName)
                        )
                    );
                    colProp.CustomAttributes.Add(displayName);
                }

                //[DataObjectField(...)]
                CodeAttributeDeclaration dataObjectField = new CodeAttributeDeclaration("DataObjectField");

                // DataObjectField gets positional arguments in a fixed order: IsIdentity,
                // IsAutoGen, Nullable, and then, only for strings, the length. Each flag becomes
                // true only for the exact string "true".
                if (dbcol.IsIdentity == "true") {
                    dataObjectField.Arguments.Add(
                        new CodeAttributeArgument(
                            new CodePrimitiveExpression(true)
                        )
                    );
                } else {
                    dataObjectField.Arguments.Add(
                        new CodeAttributeArgument(
                            new CodePrimitiveExpression(false)
                        )
                    );
                }

                if (dbcol.IsAutoGen == "true") {
                    dataObjectField.Arguments.Add(
                        new CodeAttributeArgument(
                           new CodePrimitiveExpression(true)
                        )
                    );
                } else {
                    dataObjectField.Arguments.Add(
                        new CodeAttributeArgument(
                           new CodePrimitiveExpression(false)
                        )
                    );
                }

                if (dbcol.Nullable == "true") {
                    dataObjectField.Arguments.Add(
                        new CodeAttributeArgument(
                            new CodePrimitiveExpression(true)
                        )
                    );
                } else {
                    dataObjectField.Arguments.Add(
                        new CodeAttributeArgument(
                            new CodePrimitiveExpression(false)
                        )
                    );
                }

                int length = 0;
                bool validLength = int.TryParse(dbcol.StringLength, out length);
                // The length is added only when StringLength parses, is nonzero and the CLR type
                // is string. For example, "50" gives four arguments, while "max", empty text or
                // "0" give three.
                if (validLength && length != 0 && type == typeof(string)) {
                    dataObjectField.Arguments.Add(
                        new CodeAttributeArgument(
                            new CodePrimitiveExpression(length)
                        )
                    );
                }

                colProp.CustomAttributes.Add(dataObjectField);

                // [Precision(...)]
                if (IsNumeric(type)) {
                    // The Precision attribute is for numeric types, including nullable ones. A
                    // value that does not parse, or parses to -1, is left out.
                    CodeAttributeDeclaration precisionAttr = new CodeAttributeDeclaration("Precision");
                    short precision = -1;
                    bool validPrecision = Int16.TryParse(dbcol.Precision, out precision);
                    if (validPrecision && precision != -1) {
                        precisionAttr.Arguments.Add(
                            new CodeAttributeArgument(
                                "Precision", new CodePrimitiveExpression(precision)
                            )
                        );
                    }

                    short scale = -1;
                    bool validScale = Int16.TryParse(dbcol.Scale, out scale);
                    if (validScale && scale != -1) {
                        precisionAttr.Arguments.Add(
                            new CodeAttributeArgument(
                                "Scale", new CodePrimitiveExpression(scale)
                            )
                        );
                    }
                    // When neither Precision nor Scale survives, the attribute is dropped. For
                    // example, Precision "18" with Scale "2" gives Precision(Precision=18,
                    // Scale=2), while both missing gives nothing.
                    if (precisionAttr.Arguments.Count > 0) {
                        colProp.CustomAttributes.Add(precisionAttr);
                    }
                }
            }

            // get { return this._id; }
            colProp.HasGet = true;
            // The getter returns the backing field directly, with no lazy loading.
            colProp.GetStatements.Add(
                new CodeMethodReturnStatement(
                    new CodeFieldReferenceExpression(
                        new CodeThisReferenceExpression(), colMember.Name
                    )
                )
            );

            if (dbcol.IsReadOnly != "true") {
                colProp.HasSet = true;
                // For named tables the setter body is OnPropertyChanging("P"), then the
                // assignment, then OnPropertyChanged("P"). Result-shape rows only assign.
                List<CodeStatement> setters = new List<CodeStatement>();

                // OnPropertyChanging("Id");
                if (isDbTableColumn)
                    setters.Add(
                        new CodeExpressionStatement(
                            new CodeMethodInvokeExpression(
                                new CodeThisReferenceExpression(),
                                "OnPropertyChanging",
                                new CodePrimitiveExpression(colProp.Name)
                                )
                            )
                        );

                setters.Add(
                    new CodeAssignStatement(
                        new CodeFieldReferenceExpression(
                            new CodeThisReferenceExpression(), colMember.Name
                        ),
                        new CodePropertySetValueReferenceExpression()
                    )
                );

                if (isDbTableColumn)
                    setters.Add(
                        new CodeExpressionStatement(
                            new CodeMethodInvokeExpression(
                                new CodeThisReferenceExpression(),
                                "OnPropertyChanged",
                                new CodePrimitiveExpression(colProp.Name)
                                )
                            )
                        );


                // The whole body is guarded by an inequality test, so assigning the current value
                // raises no events.
                colProp.SetStatements.Add(
                    new CodeConditionStatement(
                        MakeNotEquals(
                            type,
                            new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), colMember.Name),
                            new CodePropertySetValueReferenceExpression()
                            ),
                        setters.ToArray()
                    )
                );

            }
            else {
                // A read-only column gets no setter. Instead, the constructor sets the field to
                // default(T), for example null for int? and 0 for int.
                cons.Statements.Add(
                    new CodeAssignStatement(
                            new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), colMember.Name),
                            new CodeDefaultValueExpression(colMember.Type)
                        )
                    );
            }


            // The field was added earlier, so the field precedes its property among the type's
            // members.
            typeMapping.Members.Add(colMapping);
            rowTypeDecl.Members.Add(colProp);
        }

        /// <summary>
        /// Decides whether a Precision attribute applies. Nullable&lt;T&gt; is judged by T, and
        /// enums count as non-numeric even though their TypeCode is an integer code. For example,
        /// int? and decimal give true, while string, bool and an enum give false. Char is counted
        /// as numeric.
        /// </summary>
        internal static bool IsNumeric(Type type) {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) {
                type = type.GetGenericArguments()[0];
            }
            if (type.IsEnum) {
                return false;
            }
            TypeCode code = Type.GetTypeCode(type);
            switch (code) {
                case TypeCode.Char:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }


        /// <summary>
        /// C# output gets "left != right". Other languages get an equality test compared with
        /// false, and the equality form depends on clrType.
        /// </summary>
        private CodeExpression MakeNotEquals(Type clrType, CodeExpression left, CodeExpression right) {
            if (this.options.Language == Language.CSharp) {
                return new CodeBinaryOperatorExpression(left, CodeBinaryOperatorType.IdentityInequality, right);
            }

            // CodeDom VB.Net compiler doesn't support !=
            CodeExpression predicate;
            // Nullable values use left.Equals(right). Other value types and string use value
            // equality, and everything else uses identity. For example, int? gives
            // "(left.Equals(right)) = False".
            if (clrType.IsGenericType && clrType.GetGenericTypeDefinition() == typeof(System.Nullable<>)) {
                predicate = new CodeMethodInvokeExpression(left, "Equals", right);
            } else if (clrType.IsValueType || clrType == typeof(string)) {
                predicate = new CodeBinaryOperatorExpression(left, CodeBinaryOperatorType.ValueEquality, right);
            } else {
                predicate = new CodeBinaryOperatorExpression(left, CodeBinaryOperatorType.IdentityEquality, right);
            }
            
            return new CodeBinaryOperatorExpression(predicate, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(false));

        }

        /// <summary>
        /// Single-valued kinds become reference properties, and ManyToOneChild becomes a collection
        /// property. Any other kind adds nothing.
        /// </summary>
        private void GenerateAssociationProperty(CodeTypeDeclaration rowTypeDecl, CodeConstructor cons, DbTable table, DbAssociation rel, MapAM.TypeMapping typeMapping) {
            switch (rel.Kind) {
                case RelationshipKind.OneToOneChild:
                case RelationshipKind.OneToOneParent:
                case RelationshipKind.ManyToOneParent:
                    GenerateSingleSideAssociationProperty(rowTypeDecl, cons, table, rel, typeMapping);
                    break;

                case RelationshipKind.ManyToOneChild:
                    GenerateCollectionSideAssociationProperty(rowTypeDecl, cons, table, rel, typeMapping);
                    break;
            }
        }

        /// <summary>
        /// Adds a private backing field and a public property pointing to the target row type, plus
        /// an AssociationMapping and, in attribute mode, an Association attribute. When a visible
        /// reverse association exists, the setter also updates the other side.
        /// </summary>
        private void GenerateSingleSideAssociationProperty(CodeTypeDeclaration rowTypeDecl, CodeConstructor cons, DbTable table, DbAssociation rel, MapAM.TypeMapping typeMapping) {

            // The target is resolved by exact table name across all schemas. Views are not
            // searched.
            DbTable target = FindDbTable(rel.Target);
            string targetTypeName;
            MapAM.AssociationMapping assocMapping = new MapAM.AssociationMapping();
            if (target.Type != null) {
                targetTypeName = target.Type.Name;
            } else {
                targetTypeName = (target.Class != null ? target.Class : target.Name);
            }
            CodeTypeReference entityTypeRef = new CodeTypeReference(targetTypeName);
            CodeTypeReference storageTypeRef = entityTypeRef;

            // With DelayFetch the field is EntityRef<T> and the property goes through its Entity
            // member. Without it, the field holds the row directly.
            if (this.options.DelayFetch) {
                storageTypeRef = new CodeTypeReference("EntityRef", storageTypeRef);
            }

            CodeMemberField member = new CodeMemberField();
            member.Attributes = MemberAttributes.Private;
            string propertyName = rel.Property != null ? rel.Property : rel.Name;
            member.Name = "_" + propertyName;
            member.Type = storageTypeRef;
            rowTypeDecl.Members.Add(member);

            // With DelayFetch, the constructor sets the EntityRef field to its default value.
            if (this.options.DelayFetch) {
                cons.Statements.Add(
                    new CodeAssignStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), member.Name),
                        new CodeDefaultValueExpression(member.Type))
                    );
            }

            CodeMemberProperty memberProp = new CodeMemberProperty();
            memberProp.Name = propertyName;
            memberProp.Attributes = GetAccess(rel.Access) | MemberAttributes.Final;
            memberProp.Type = entityTypeRef;
            memberProp.HasGet = true;
            memberProp.HasSet = true;

            CodeExpression storage = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), member.Name);
            if (this.options.DelayFetch) {
                storage = new CodePropertyReferenceExpression(storage, "Entity");
            }
            memberProp.GetStatements.Add(new CodeMethodReturnStatement(storage));

            // Without a visible reverse association, the setter only guards, notifies and assigns,
            // and the other side is left untouched.
            DbAssociation reverseRel = FindReverseAssociation(rel);
            if (reverseRel == null || reverseRel.Hidden == "true") {
                memberProp.SetStatements.Add(
                    new CodeConditionStatement(
                        MakeNotEquals(typeof(object), storage, new CodePropertySetValueReferenceExpression()),
                        new CodeExpressionStatement(
                            new CodeMethodInvokeExpression(
                                new CodeThisReferenceExpression(),
                                "OnPropertyChanging",
                                new CodePrimitiveExpression(memberProp.Name)
                                )
                            ),
                        new CodeAssignStatement(storage, new CodePropertySetValueReferenceExpression()),
                        new CodeExpressionStatement(
                            new CodeMethodInvokeExpression(
                                new CodeThisReferenceExpression(),
                                "OnPropertyChanged",
                                new CodePrimitiveExpression(memberProp.Name)
                                )
                            )
                        )
                    );
            } else {
                // The reverse member is named by its Property, or else by its Name, on the target
                // type.
                string reverseMemberName = reverseRel.Property != null ? reverseRel.Property : reverseRel.Name;
                CodeStatement refValueStat = null;
                CodeStatement refSetStat = null;
                // A one-to-one reverse is a single reference, so the old partner's property is set
                // to null and the new partner's property to this. For ManyToOneParent the reverse
                // is a collection, so this is removed from the old partner's collection and added
                // to the new partner's.
                switch (rel.Kind) {
                    case RelationshipKind.OneToOneChild:
                    case RelationshipKind.OneToOneParent:
                    case RelationshipKind.ManyToOneChild:
                        refValueStat = new CodeAssignStatement(
                            new CodePropertyReferenceExpression(
                                new CodeVariableReferenceExpression("v"),
                                reverseMemberName
                            ),
                            new CodePrimitiveExpression(null));
                        refSetStat = new CodeAssignStatement(
                            new CodePropertyReferenceExpression(
                                new CodePropertySetValueReferenceExpression(),
                                reverseMemberName
                            ),
                            new CodeThisReferenceExpression());
                        break;

                    case RelationshipKind.ManyToOneParent:
                        refValueStat =
                            new CodeExpressionStatement(
                                new CodeMethodInvokeExpression(
                                    new CodePropertyReferenceExpression(
                                        new CodeVariableReferenceExpression("v"),
                                        reverseMemberName
                                    ),
                                    "Remove",
                                    new CodeThisReferenceExpression()
                                )
                            );

                        refSetStat = new CodeExpressionStatement(
                            new CodeMethodInvokeExpression(
                                new CodePropertyReferenceExpression(
                                    new CodePropertySetValueReferenceExpression(),
                                    reverseMemberName
                                ),
                                "Add",
                                new CodeThisReferenceExpression()
                            )
                        );
                        break;
                }

                // The generated setter reads the old value into v. If it differs from value, it
                // notifies, clears the storage and then detaches from v when v is not null, stores
                // value, attaches to value when value is not null, and notifies again.
                memberProp.SetStatements.AddRange(new CodeStatement[] {
                        new CodeVariableDeclarationStatement(memberProp.Type, "v", storage),
                        new CodeConditionStatement(
                            MakeNotEquals(typeof(object), new CodeVariableReferenceExpression("v"), new CodePropertySetValueReferenceExpression()),
                            new CodeExpressionStatement(
                                new CodeMethodInvokeExpression(
                                    new CodeThisReferenceExpression(),
                                    "OnPropertyChanging",
                                    new CodePrimitiveExpression(memberProp.Name)
                                    )
                                ),
                            new CodeConditionStatement(
                                MakeNotEquals(typeof(object), new CodeVariableReferenceExpression("v"), new CodePrimitiveExpression(null)),
                                new CodeAssignStatement(storage, new CodePrimitiveExpression(null)),
                                refValueStat
                            ),
                            new CodeAssignStatement(storage, new CodePropertySetValueReferenceExpression()),
                            new CodeConditionStatement(
                                MakeNotEquals(typeof(object), new CodePropertySetValueReferenceExpression(), new CodePrimitiveExpression(null)),
                                refSetStat
                            ),
                            new CodeExpressionStatement(
                                new CodeMethodInvokeExpression(
                                    new CodeThisReferenceExpression(),
                                    "OnPropertyChanged",
                                    new CodePrimitiveExpression(memberProp.Name)
                                    )
                                )
                            )
                        }
                );
            }
            // The mapping records the property, the association name and the storage field.
            assocMapping.MemberName = memberProp.Name;
            assocMapping.DbName = rel.Name;
            assocMapping.StorageMemberName = member.Name;
            // ThisKey lists this table's key columns by property name, for example "CustomerID".
            assocMapping.ThisKey = GetKeyString(table, rel.Columns);
            // OtherKey uses the reverse association's columns, resolved against the target table's
            // columns, and stays unset without a reverse association.
            assocMapping.OtherKey = reverseRel != null ? GetKeyString(target, reverseRel.Columns) : null;
            // Here OtherTableName is the target's type name, whereas the collection side records
            // target.Name.
            assocMapping.OtherTableName = targetTypeName;
            // One-to-one kinds are unique, and the two Parent kinds are marked as parent.
            // ManyToOneParent is therefore parent but not unique.
            if (rel.Kind == RelationshipKind.OneToOneChild || rel.Kind == RelationshipKind.OneToOneParent) {
                assocMapping.IsUnique = true;
            }
            if (rel.Kind == RelationshipKind.OneToOneParent || rel.Kind == RelationshipKind.ManyToOneParent) {
                assocMapping.IsParent = true;
            }

            typeMapping.Members.Add(assocMapping);

            // The attribute carries Name, Storage, ThisKey and the flags. OtherKey is written only
            // to the mapping, not to the attribute.
            if (!this.options.GenerateExternalMapping) {
                CodeAttributeDeclaration assoc = new CodeAttributeDeclaration("Association");
                assoc.Arguments.Add(new CodeAttributeArgument("Name", new CodePrimitiveExpression(rel.Name)));
                assoc.Arguments.Add(new CodeAttributeArgument("Storage", new CodePrimitiveExpression(member.Name)));
                assoc.Arguments.Add(new CodeAttributeArgument("ThisKey", new CodePrimitiveExpression(GetKeyString(table, rel.Columns))));
                if (rel.Kind == RelationshipKind.OneToOneChild || rel.Kind == RelationshipKind.OneToOneParent) {
                    assoc.Arguments.Add(new CodeAttributeArgument("Unique", new CodePrimitiveExpression(true)));
                }
                if (rel.Kind == RelationshipKind.OneToOneParent || rel.Kind == RelationshipKind.ManyToOneParent) {
                    assoc.Arguments.Add(new CodeAttributeArgument("IsParent", new CodePrimitiveExpression(true)));
                }
                memberProp.CustomAttributes.Add(assoc);
            }

            rowTypeDecl.Members.Add(memberProp);
        }

        /// <summary>
        /// Adds a private method "attach_Name(Target entity)" that raises OnPropertyChanging(null),
        /// points the entity's reverse member at this, and raises OnPropertyChanged(null). It
        /// returns a Notification&lt;Target&gt; delegate to that method for the EntitySet
        /// constructor.
        /// </summary>
        private CodeExpression GenerateAttach(CodeTypeDeclaration rowTypeDecl, DbAssociation rel, string name) {
            CodeMemberMethod attach = new CodeMemberMethod();
            attach.Name = "attach_" + name;
            attach.Attributes = MemberAttributes.Private;
            attach.ReturnType = new CodeTypeReference(typeof(void));
            DbTable target = FindDbTable(rel.Target);
            // The parameter type follows the same naming order as row types: Type.Name, then
            // Class, then Name.
            string targetTypeName = target.Type != null ? target.Type.Name : (target.Class != null ? target.Class : target.Name);
            CodeParameterDeclarationExpression param = new CodeParameterDeclarationExpression(new CodeTypeReference(targetTypeName), "entity");
            attach.Parameters.Add(param);
            CodeVariableReferenceExpression entity = new CodeVariableReferenceExpression(param.Name);

            // A null property name is passed to the change events instead of a particular property
            // name.
            attach.Statements.Add(
                 new CodeExpressionStatement(
                    new CodeMethodInvokeExpression(
                        new CodeThisReferenceExpression(),
                        "OnPropertyChanging",
                        new CodePrimitiveExpression(null)
                        )
                    )
                );

            // Called for ManyToOneChild associations, whose reverse is a ManyToOneParent single
            // reference, so the attached row's reference is set to this.
            DbAssociation reverse = FindReverseAssociation(rel);
            string reverseMemberName = reverse.Property != null ? reverse.Property : reverse.Name;
            switch (rel.Kind) {
                case RelationshipKind.OneToOneChild:
                case RelationshipKind.OneToOneParent:
                case RelationshipKind.ManyToOneChild:
                    attach.Statements.Add(
                        new CodeAssignStatement(
                            new CodePropertyReferenceExpression(entity, reverseMemberName),
                            new CodeThisReferenceExpression()
                            )
                        );
                    break;
                case RelationshipKind.ManyToOneParent:
                    attach.Statements.Add(
                        new CodeExpressionStatement(
                            new CodeMethodInvokeExpression(
                                new CodePropertyReferenceExpression(entity, reverseMemberName),
                                "Add",
                                new CodeThisReferenceExpression()
                            )
                        )
                    );
                    break;
            }

            attach.Statements.Add(
                 new CodeExpressionStatement(
                    new CodeMethodInvokeExpression(
                        new CodeThisReferenceExpression(),
                        "OnPropertyChanged",
                        new CodePrimitiveExpression(null)
                        )
                    )
                );

            rowTypeDecl.Members.Add(attach);

            // The delegate type is Notification<Target>, bound to this instance's attach method.
            return new CodeDelegateCreateExpression(new CodeTypeReference("Notification", param.Type), new CodeThisReferenceExpression(), attach.Name);
        }

        /// <summary>
        /// This mirrors GenerateAttach. "detach_Name" clears the entity's reverse reference to
        /// null, or removes this from the reverse collection, between the same two null-named
        /// change events.
        /// </summary>
        private CodeExpression GenerateDetach(CodeTypeDeclaration rowTypeDecl, DbAssociation rel, string name) {
            CodeMemberMethod detach = new CodeMemberMethod();
            detach.Name = "detach_" + name;
            detach.Attributes = MemberAttributes.Private;
            detach.ReturnType = new CodeTypeReference(typeof(void));
            DbTable target = FindDbTable(rel.Target);
            string targetTypeName = target.Type != null ? target.Type.Name : (target.Class != null ? target.Class : target.Name);
            CodeParameterDeclarationExpression param = new CodeParameterDeclarationExpression(new CodeTypeReference(targetTypeName), "entity");
            detach.Parameters.Add(param);
            CodeVariableReferenceExpression entity = new CodeVariableReferenceExpression(param.Name);

            detach.Statements.Add(
                new CodeExpressionStatement(
                    new CodeMethodInvokeExpression(
                        new CodeThisReferenceExpression(),
                        "OnPropertyChanging",
                        new CodePrimitiveExpression(null)
                        )
                    )
                );

            DbAssociation reverse = FindReverseAssociation(rel);
            string reverseMemberName = reverse.Property != null ? reverse.Property : reverse.Name;
            // For collection associations the reverse is a single reference, so detaching sets it
            // to null.
            switch (rel.Kind) {
                case RelationshipKind.OneToOneChild:
                case RelationshipKind.OneToOneParent:
                case RelationshipKind.ManyToOneChild:
                    detach.Statements.Add(
                        new CodeAssignStatement(
                            new CodePropertyReferenceExpression(entity, reverseMemberName),
                            new CodePrimitiveExpression(null)
                            )
                        );
                    break;
                case RelationshipKind.ManyToOneParent:
                    detach.Statements.Add(
                        new CodeExpressionStatement(
                            new CodeMethodInvokeExpression(
                                new CodePropertyReferenceExpression(entity, reverseMemberName),
                                "Remove",
                                new CodeThisReferenceExpression()
                            )
                        )
                    );
                    break;
            }

            detach.Statements.Add(
                new CodeExpressionStatement(
                    new CodeMethodInvokeExpression(
                        new CodeThisReferenceExpression(),
                        "OnPropertyChanged",
                        new CodePrimitiveExpression(null)
                        )
                    )
                );
            rowTypeDecl.Members.Add(detach);

            // The delegate is passed as the second argument of the EntitySet constructor.
            return new CodeDelegateCreateExpression(new CodeTypeReference("Notification", param.Type), new CodeThisReferenceExpression(), detach.Name);
        }

        /// <summary>
        /// Adds the many side of a relationship. With DelayFetch this is an EntitySet&lt;T&gt;
        /// field and property that is created with attach and detach callbacks and has a setter
        /// calling Assign. Otherwise it is a read-only IList&lt;T&gt; property over a List&lt;T&gt;
        /// field created empty in the constructor.
        /// </summary>
        private void GenerateCollectionSideAssociationProperty(CodeTypeDeclaration rowTypeDecl, CodeConstructor cons, DbTable table, DbAssociation rel, MapAM.TypeMapping typeMapping) {

            CodeTypeReference propTypeRef, memberTypeRef;
            MapAM.AssociationMapping assocMapping = new MapAM.AssociationMapping();
            DbTable target = FindDbTable(rel.Target);
            string targetTypeName;
            if (target.Type != null) {
                targetTypeName = target.Type.Name;
            } else {
                targetTypeName = (target.Class != null ? target.Class : target.Name);
            }

            // Without DelayFetch the property exposes the IList<T> interface while the field holds
            // the concrete List<T>.
            if (this.options.DelayFetch) {
                propTypeRef = new CodeTypeReference("EntitySet", new CodeTypeReference(targetTypeName));
                memberTypeRef = propTypeRef;
            } else {
                propTypeRef = new CodeTypeReference("IList", new CodeTypeReference(targetTypeName));
                memberTypeRef = new CodeTypeReference("List", new CodeTypeReference(targetTypeName));
            }

            CodeMemberField member = new CodeMemberField();
            member.Attributes = MemberAttributes.Private;
            string propertyName = rel.Property != null ? rel.Property : rel.Name;
            member.Name = "_" + propertyName;
            member.Type = memberTypeRef;
            rowTypeDecl.Members.Add(member);

            CodeExpression attachVarRef = null;
            CodeExpression detachVarRef = null;
            // The attach and detach methods are added to the row type here. The constructor then
            // builds the EntitySet from delegates to them, so every generated EntitySet updates
            // the child's reference.
            if (this.options.DelayFetch) {
                attachVarRef = GenerateAttach(rowTypeDecl, rel, propertyName);
                detachVarRef = GenerateDetach(rowTypeDecl, rel, propertyName);

                // inside constructor, add entity set initialization
                cons.Statements.Add(
                    new CodeAssignStatement(
                        new CodeFieldReferenceExpression(
                            new CodeThisReferenceExpression(), member.Name
                        ),
                        new CodeObjectCreateExpression(
                            new CodeTypeReference("EntitySet", new CodeTypeReference(targetTypeName)),
                            attachVarRef, detachVarRef
                        )
                    )
                );

            } else {
                // inside constructor, add list initialization
                cons.Statements.Add(
                    new CodeAssignStatement(
                        new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), member.Name),
                        new CodeObjectCreateExpression(memberTypeRef, new CodeExpression[] { })
                    )
                );
            }

            CodeMemberProperty memberProp = new CodeMemberProperty();
            memberProp.Name = propertyName;
            memberProp.Attributes = GetAccess(rel.Access) | MemberAttributes.Final;
            memberProp.Type = propTypeRef;
            memberProp.HasGet = true;
            memberProp.GetStatements.Add(
                new CodeMethodReturnStatement(
                    new CodeFieldReferenceExpression(
                        new CodeThisReferenceExpression(), member.Name
                    )
                )
            );
            // Only EntitySet gets a setter. It copies the given items with Assign instead of
            // replacing the field.
            if (this.options.DelayFetch) {
                memberProp.HasSet = true;
                memberProp.SetStatements.Add(
                    new CodeExpressionStatement(
                        new CodeMethodInvokeExpression(
                            new CodeFieldReferenceExpression(
                                new CodeThisReferenceExpression(), member.Name
                            ), "Assign", new CodePropertySetValueReferenceExpression()
                        )
                    )
                );
            }

            // The reverse association supplies OtherKey, looked up among the target table's
            // columns.
            DbAssociation reverse = FindReverseAssociation(rel);
            assocMapping.MemberName = memberProp.Name;
            assocMapping.DbName = rel.Name;
            assocMapping.StorageMemberName = member.Name;
            assocMapping.ThisKey = GetKeyString(table, rel.Columns);
            assocMapping.OtherKey = GetKeyString(target, reverse.Columns);
            // Here OtherTableName is the table name. The single side records the type name
            // instead.
            assocMapping.OtherTableName = target.Name;
            typeMapping.Members.Add(assocMapping);

            // The collection attribute carries Name, Storage and OtherKey. ThisKey is written only
            // to the mapping.
            if (!this.options.GenerateExternalMapping) {
                CodeAttributeDeclaration assoc = new CodeAttributeDeclaration("Association");
                assoc.Arguments.Add(new CodeAttributeArgument("Name", new CodePrimitiveExpression(rel.Name)));
                assoc.Arguments.Add(new CodeAttributeArgument("Storage", new CodePrimitiveExpression(member.Name)));
                assoc.Arguments.Add(new CodeAttributeArgument("OtherKey", new CodePrimitiveExpression(GetKeyString(target, reverse.Columns))));
                memberProp.CustomAttributes.Add(assoc);
            }

            rowTypeDecl.Members.Add(memberProp);
        }

        /// <summary>
        /// Joins the key columns' property names with ", ". For example, columns A and B, where B
        /// has Property "Bee", give "A, Bee". Every key column must exist in the table, or in its
        /// Type when it has one, or the lookup result throws.
        /// </summary>
        private string GetKeyString(DbTable table, List<DbKeyColumn> cols) {
            StringBuilder sb = new StringBuilder();
            foreach (DbKeyColumn col in cols) {
                if (sb.Length > 0) {
                    sb.Append(", ");
                }
                DbColumn c = FindDbColumn(table.Type != null ? table.Type.Columns : table.Columns, col.Name);
                string propertyName = c.Property != null ? c.Property : c.Name;
                sb.Append(propertyName);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first table whose Name matches exactly, case-sensitively, searching schemas
        /// in order. Views are not searched, and the result is null when nothing matches.
        /// </summary>
        private DbTable FindDbTable(string name) {
            foreach (DbSchema schema in db.Schemas) {
                foreach (DbTable table in schema.Tables) {
                    if (table.Name == name) {
                        return table;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Matches the column Name exactly and returns the first match. A null list or no match
        /// gives null.
        /// </summary>
        private DbColumn FindDbColumn(IEnumerable<DbColumn> cols, string name) {
            if (cols == null) {
                return null;
            }
            foreach (DbColumn col in cols) {
                if (col.Name == name) {
                    return col;
                }
            }
            return null;
        }

        /// <summary>
        /// The reverse is the association in the target table, or in its Type when it has one, with
        /// the same Name and the reversed kind. It is null when the target or the match is not
        /// found.
        /// </summary>
        private DbAssociation FindReverseAssociation(DbAssociation rel) {
            DbTable target = FindDbTable(rel.Target);
            if (target != null) {
                // find reverse association in target type
                RelationshipKind revKind = Reverse(rel.Kind);
                foreach (DbAssociation r in target.Type != null ? target.Type.Associations : target.Associations) {
                    if (r.Name == rel.Name && r.Kind == revKind) {
                        return r;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Swaps parent and child within each relationship shape, so FindReverseAssociation looks
        /// for the opposite role.
        /// </summary>
        private RelationshipKind Reverse(RelationshipKind kind) {

            switch (kind) {
                case RelationshipKind.ManyToOneChild:
                    return RelationshipKind.ManyToOneParent;
                case RelationshipKind.ManyToOneParent:
                    return RelationshipKind.ManyToOneChild;
                case RelationshipKind.OneToOneChild:
                    return RelationshipKind.OneToOneParent;
                case RelationshipKind.OneToOneParent:
                    return RelationshipKind.OneToOneChild;
                // Only the four known kinds can be reversed. Any other kind throws
                // ArgumentException.
                default:
                    throw new ArgumentException();
            }
        }

        private CodeTypeDeclaration FindTypeDecl(CodeTypeDeclarationCollection types, string name) {
            foreach (CodeTypeDeclaration type in types) {
                if (type.Name == name) {
                    return type;
                }
            }
            return null;
        }

        private CodeTypeMember FindTypeMember(CodeTypeDeclaration decl, string name) {
            foreach (CodeTypeMember mem in decl.Members) {
                if (mem.Name == name) {
                    return mem;
                }
            }
            return null;
        }

        private CodeTypeDeclaration FindType(CodeTypeDeclarationCollection types, string name) {
            foreach (CodeTypeDeclaration type in types) {
                if (type.Name == name) {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds type references from parts, so generic types are written as name plus arguments.
        /// For example, Nullable&lt;int&gt; becomes CodeTypeReference("System.Nullable",
        /// [System.Int32]), and nested generics are handled by recursion.
        /// </summary>
        private CodeTypeReference GetTypeReference(Type type) {

            if (type.IsGenericType) {
                Type def = type.GetGenericTypeDefinition();
                Type[] argTypes = type.GetGenericArguments();
                CodeTypeReference[] typeRefs = new CodeTypeReference[argTypes.Length];
                for (int i = 0, n = argTypes.Length; i < n; i++) {
                    typeRefs[i] = GetTypeReference(argTypes[i]);
                }
                // The definition's FullName carries an arity suffix, such as "System.Nullable`1".
                // It is stripped because the arguments are given separately.
                return new CodeTypeReference(StripArity(def.FullName), typeRefs);
            } else {
                return new CodeTypeReference(type);
            }

        }

        /// <summary>
        /// Cuts the name at its first backtick. For example, "System.Nullable`1" gives
        /// "System.Nullable", and a name without a backtick is returned unchanged.
        /// </summary>
        private string StripArity(string typeName) {
            int i = typeName.IndexOf('`');
            if (i >= 0) {
                return typeName.Substring(0, i);
            } else {
                return typeName;
            }
        }

    }
}
