/*
 * Kinds of paper document, declared from Charter to Note.
 */
namespace TabsBannerlord.Plugin
{
    internal enum PaperKind
    {
        Charter,
        Ledger,
        Muster,
        Codex,
        Proclamation,
        Missive,
        Note
    }
}
