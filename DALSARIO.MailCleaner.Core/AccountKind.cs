/*
 * Lists the two account kinds, written to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace DALSARIO.MailCleaner.Core;

[JsonConverter(typeof(JsonStringEnumConverter<AccountKind>))]
public enum AccountKind
{
    Graph,
    Outlook
}
