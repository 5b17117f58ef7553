using System.Collections.Generic;
using System.Text.RegularExpressions;

// Custom Regex
public static class MatchBarcodeUtility
{
    /// <summary>
    /// checks barcode matches patterns
    /// </summary>
    /// <param name="input">barcode under test</param>
    /// <param name="rules">patterns to be tested</param>
    /// <returns>true if matches a pattern</returns>
    public static bool Matches(string input, IEnumerable<string> rules)
    {
        // An empty rule set never matches, so every barcode is rejected when no validation rules
        // are configured.
        foreach (var rule  in rules)
        {
            // Converts the wildcard rule to a regex: the rule is escaped first, then
            //  - '?' matches any single character,
            //  - '*' matches any number of any characters,
            //  - '.' matches an optional single character.
            // The match is anchored to the whole barcode and ignores case.
            string pattern  = BuildPatternFromRule( rule );
            if ( Regex.IsMatch( input, pattern, RegexOptions.IgnoreCase) )
                return true;    // if we found a match lets take it
        }

        return false;
    }

    private static string BuildPatternFromRule(string rule)
    {
        // Escaping first keeps every other regex character literal; the three replacements then
        // act on the escaped forms. Example: rule "AB?.*" becomes "^AB..?.*$".
        string content = Regex.Escape(rule)
            .Replace( @"\?", "." )
            .Replace( @"\*", ".*" )
            .Replace( @"\.", ".?" );
        
        // Anchors force the whole barcode to fit the rule, so "AB*" rejects "XAB1".
        return $"^{content}$";
    }
}
