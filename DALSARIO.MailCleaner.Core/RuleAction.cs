/*
 * Lists the two rule actions, written to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace DALSARIO.MailCleaner.Core;

[JsonConverter(typeof(JsonStringEnumConverter<RuleAction>))]
public enum RuleAction
{
    Loeschen,
    Verschieben
}
