/*
 * Lists six suggestion kinds; with no converter, System.Text.Json writes them as numbers.
 */
namespace DALSARIO.MailCleaner.Core;

public enum SuggestionKind
{
    KategorieRechnungen,
    KategorieNewsletter,
    KategorieNoreply,
    Benachrichtigung,
    Rechnung,
    HaeufigerAbsender
}
