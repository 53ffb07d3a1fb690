// Program.Main writes to the console, which the whole process shares.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SqlMetal.Tests {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;
    using Xunit;

    /// <summary>
    /// Runs the program as a user does: the schema goes into a file in a new temporary folder,
    /// and Program.Main reads it with the given options.
    /// </summary>
    internal class Cli {
        internal int ExitCode;
        internal string Output;
        internal string Code;
        internal string Map;

        internal static Cli Run(string schemaXml, params string[] options) {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string schemaFile = Path.Combine(dir, "schema.xml");
            string codeFile = Path.Combine(dir, "code.out");
            File.WriteAllText(schemaFile, schemaXml);
            List<string> args = new List<string>();
            foreach (string option in options) {
                args.Add(option.Replace("{dir}", dir));
            }
            args.Add("/code:" + codeFile);
            args.Add(schemaFile);
            return RunMain(args.ToArray(), codeFile, Path.Combine(dir, "map.xml"));
        }

        internal static Cli RunMain(string[] args, string codeFile, string mapFile) {
            TextWriter oldOut = Console.Out;
            TextWriter oldError = Console.Error;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(output);
            Cli cli = new Cli();
            try {
                cli.ExitCode = Program.Main(args);
            } finally {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
            cli.Output = output.ToString();
            if (codeFile != null && File.Exists(codeFile)) {
                cli.Code = File.ReadAllText(codeFile);
            }
            if (mapFile != null && File.Exists(mapFile)) {
                cli.Map = File.ReadAllText(mapFile);
            }
            return cli;
        }

        /// <summary>
        /// Runs and expects success; returns the code file with each run of white space made one
        /// space, so that line breaks and indentation don't matter.
        /// </summary>
        internal static string Generate(string schemaXml, params string[] options) {
            Cli cli = Run(schemaXml, options);
            Assert.True(cli.ExitCode == 0, cli.Output);
            return Regex.Replace(cli.Code, @"\s+", " ");
        }

        /// <summary>A dbo schema holding the given elements.</summary>
        internal static string Dbo(string body) {
            return "<Database Name=\"Db\"><Schema Name=\"dbo\">" + body + "</Schema></Database>";
        }
    }
}
