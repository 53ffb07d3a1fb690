/*
 * Runs the tool in one pass: arguments become GenerateOptions and file names, the schema file is
 * deserialized into a Database, and Generator fills a CodeDom compile unit and a DatabaseMapping
 * together. The compile unit is then written through the CodeDom provider for the chosen language,
 * and the mapping is serialized only when /map named a file.
 */
namespace SqlMetal {
    using System;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using System.IO;
    using System.Xml.Serialization;
    using MapAM = SqlMetal.Mapping;

    /// <summary>
    /// Reads the schema file, runs the generator, and writes the code file and, with /map, the
    /// mapping file.
    /// </summary>
    internal static class Program {
        private const string Usage =
            "usage: Generator /code:FILE [/map:FILE] [/language:cs|vb] [/namespace:NAME] [/delayfetch] [/dataobjects] SCHEMA.xml";

        /// <summary>
        /// Returns 0 on success and 1 on a usage error or any exception, after writing one line to
        /// standard error.
        /// </summary>
        internal static int Main(string[] args) {
            GenerateOptions options = new GenerateOptions();
            string codeFile = null;
            string mapFile = null;
            string nameSpace = null;
            string schemaFile = null;
            // Switches match without regard to case, and a valued switch given twice keeps its
            // last value. Any other argument, an unknown switch such as /language:fr included, is
            // taken as the schema path; a second such argument clears it and stops parsing, so the
            // usage message follows.
            foreach (string arg in args) {
                if (arg.StartsWith("/code:", StringComparison.OrdinalIgnoreCase)) {
                    codeFile = arg.Substring("/code:".Length);
                } else if (arg.StartsWith("/map:", StringComparison.OrdinalIgnoreCase)) {
                    mapFile = arg.Substring("/map:".Length);
                    options.GenerateExternalMapping = true;
                } else if (string.Equals(arg, "/language:cs", StringComparison.OrdinalIgnoreCase)) {
                    options.Language = Language.CSharp;
                } else if (string.Equals(arg, "/language:vb", StringComparison.OrdinalIgnoreCase)) {
                    options.Language = Language.VisualBasic;
                } else if (arg.StartsWith("/namespace:", StringComparison.OrdinalIgnoreCase)) {
                    nameSpace = arg.Substring("/namespace:".Length);
                } else if (string.Equals(arg, "/delayfetch", StringComparison.OrdinalIgnoreCase)) {
                    options.DelayFetch = true;
                } else if (string.Equals(arg, "/dataobjects", StringComparison.OrdinalIgnoreCase)) {
                    options.GenerateDataObjectAttributes = true;
                } else if (schemaFile == null) {
                    schemaFile = arg;
                } else {
                    schemaFile = null;
                    break;
                }
            }
            // An empty value, as in a bare /code:, counts as missing.
            if (schemaFile == null || string.IsNullOrEmpty(codeFile)) {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            try {
                Database db;
                using (StreamReader reader = new StreamReader(schemaFile)) {
                    db = (Database)new XmlSerializer(typeof(Database)).Deserialize(reader);
                }
                CodeCompileUnit ccu = new CodeCompileUnit();
                MapAM.DatabaseMapping dbMapping = new MapAM.DatabaseMapping();
                // Generation finishes before any output file is opened, so a schema error such as
                // an unknown Access value leaves no code file behind.
                new Generator(ccu, options).Generate(db, dbMapping, nameSpace);

                // CSharp and VisualBasic are the language names CodeDomProvider.CreateProvider
                // recognises.
                string language = options.Language == Language.VisualBasic ? "VisualBasic" : "CSharp";
                using (CodeDomProvider provider = CodeDomProvider.CreateProvider(language))
                using (StreamWriter writer = new StreamWriter(codeFile)) {
                    provider.GenerateCodeFromCompileUnit(ccu, writer, new CodeGeneratorOptions());
                }
                if (mapFile != null) {
                    using (StreamWriter writer = new StreamWriter(mapFile)) {
                        new XmlSerializer(typeof(MapAM.DatabaseMapping)).Serialize(writer, dbMapping);
                    }
                }
            } catch (Exception e) {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
            return 0;
        }
    }
}
