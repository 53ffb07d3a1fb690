/*
 * Carries the output language, CSharp by default as the first enum member, and three switches that
 * Program sets from command-line flags.
 */
namespace SqlMetal {
    internal enum Language {
        CSharp,
        VisualBasic
    }

    internal class GenerateOptions {
        internal Language Language;
        internal bool GenerateExternalMapping;
        internal bool DelayFetch;
        internal bool GenerateDataObjectAttributes;
    }
}
