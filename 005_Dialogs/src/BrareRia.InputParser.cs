/*
 * Checks whether a text-box edit would leave only digits, plus at most one '.' when decimals are
 * allowed, by building the exact text the edit would produce and scanning it.
 */
using System.Security;

internal static class NumericInputValidator
{
    internal static bool IsValidNumericInput(string text, int selectionStart, int selectionLength, string textToInsert, bool acceptsDecimal)
    {
        text = text ?? string.Empty;
        textToInsert = textToInsert ?? string.Empty;

        // A start outside the text rejects the edit instead of letting Remove throw.
        if (selectionStart < 0 || selectionStart > text.Length)
        {
            return false;
        }

        if (selectionLength < 0)
        {
            selectionLength = 0;
        }

        // Clamps the selection so Remove stays in range.
        if (selectionStart + selectionLength > text.Length)
        {
            selectionLength = text.Length - selectionStart;
        }

        // Example: text "12.5", start 2, length 2, insert "7" gives "127", which passes. An empty
        // result passes too.
        string candidateText = text.Remove(selectionStart, selectionLength).Insert(selectionStart, textToInsert);
        int decimalCount = 0;

        foreach (char candidateChar in candidateText)
        {
            if (candidateChar < '0' || candidateChar > '9')
            {
                if (acceptsDecimal && candidateChar == '.')
                {
                    if (++decimalCount > 1)
                    {
                        return false;
                    }

                    continue;
                }

                return false;
            }
        }

        return true;
    }
}
