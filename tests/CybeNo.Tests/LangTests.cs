using System.Text.Json;
using System.Text.RegularExpressions;

// Every key the code asks Loc for is in each lang/*.json beside the exe, with the placeholders of
// the English text.
public class LangTests
{
    static HashSet<string> Holes(string s) =>
        new HashSet<string>(Regex.Matches(s, @"\{(\d+)[^}]*\}").Cast<Match>().Select(m => m.Groups[1].Value));

    [Fact]
    public void EveryLanguageHoldsEveryKeyTheCodeUses()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "src", "Loc.cs"))) root = root.Parent;
        var keys = new HashSet<string>();
        foreach (var file in Directory.GetFiles(Path.Combine(root.FullName, "src"), "*.cs", SearchOption.AllDirectories))
        {
            string code = File.ReadAllText(file);
            foreach (Match m in Regex.Matches(code, @"Loc\.T\(""([^""]+)""\)")) keys.Add(m.Groups[1].Value);
            // Loc.T(name[i]): the keys are the literals of the array initialiser "name = { ... }".
            foreach (Match m in Regex.Matches(code, @"Loc\.T\((\w+)\["))
            {
                var init = Regex.Match(code, m.Groups[1].Value + @"\s*=\s*\{([^}]*)\}");
                Assert.True(init.Success, m.Value);
                foreach (Match s in Regex.Matches(init.Groups[1].Value, @"""([^""]+)""")) keys.Add(s.Groups[1].Value);
            }
        }

        // Read as Loc.LoadFile reads them: a flat string map, or the whole file falls back.
        Dictionary<string, string> Load(string lang) => JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "lang", lang + ".json")));
        var en = Load("en");
        foreach (var lang in new[] { "en", "ru", "ro" })
        {
            var table = Load(lang);
            foreach (var key in keys)
            {
                Assert.True(table.TryGetValue(key, out var text) && text.Length > 0, $"{lang}: {key}");
                Assert.Subset(Holes(en[key]), Holes(text));
                // Only an English plural ending ("day{2}") may be left out.
                Assert.All(Holes(en[key]).Except(Holes(text)), h => Assert.Matches(@"[A-Za-z]\{" + h + @"\}", en[key]));
            }
            Assert.Equal(("BUY", "SELL"), (table["card.buy"], table["card.sell"]));
        }
    }
}
