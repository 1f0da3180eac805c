/*
 * Trims the text and wraps it in one of two localized prefixes plus a localized suffix, picking
 * the CK prefix only when idle and the normalized name matches one of four listed values.
 */
using App.BlockOverrules;
namespace App.BeamOutlines {
    internal static class CommandTextFormatter {
        internal static string FormatCommandText(string text, string commandInProgress) {
            string trimmed = text.Trim();
            string normalizedName = CommandGroupState.NormalizeName(trimmed);
            // Null, empty or whitespace-only commandInProgress counts as idle.
            bool useIdlePrefix = string.IsNullOrWhiteSpace(commandInProgress);
            if (useIdlePrefix) {
                bool isListedCommand;
                if (normalizedName == Localization.Messages.ln() || normalizedName == Localization.Messages.mM() || normalizedName == Localization.Messages.mm() || normalizedName == Localization.Messages.mN()) {
                    isListedCommand = true;
                } else {
                    isListedCommand = false;
                }
                useIdlePrefix = isListedCommand;
            }
            // The trimmed text, not the normalized name, goes into the result.
            return (useIdlePrefix ? Localization.Messages.CK() : Localization.Messages.mn()) + trimmed + Localization.Messages.ak();
        }
    }
}
