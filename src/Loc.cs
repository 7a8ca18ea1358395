/*
 * Maps keys to display strings using per-language JSON dictionaries in a lang folder beside the
 * executable. The chosen language is kept in a small JSON settings file in the user's application
 * data folder. Init loads English first, then the saved language, and SetLanguage saves a new
 * choice and swaps the active dictionary. T checks the active dictionary, then English, then
 * returns the key. File errors are written to a log file, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>
/// Lightweight localization — loads JSON files from the lang/ folder.
/// English is always the fallback for missing keys.
/// </summary>
static class Loc
{
    /// <summary>
    /// _strings is the active table. It is the same instance as _english when English is active or
    /// when another file fails to load.
    /// </summary>
    static Dictionary<string, string> _strings = new Dictionary<string, string>();
    static Dictionary<string, string> _english = new Dictionary<string, string>();
    static string _currentLang = "en";
    static readonly string LangFolder = Path.Combine(AppContext.BaseDirectory, "lang");
    static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CybeNo", "language.json");

    public static string CurrentLanguage => _currentLang;

    /// <summary>
    /// Initialize localization — call once at app startup.
    /// </summary>
    public static void Init()
    {
        // English must load first because LoadFile returns _english as its fallback for a missing
        // or unreadable file.
        _english = LoadFile("en");
        _currentLang = ReadSavedLanguage();
        _strings = _currentLang == "en" ? _english : LoadFile(_currentLang);
    }

    /// <summary>
    /// Get a localized string by key. Falls back to English, then returns the key itself.
    /// </summary>
    public static string T(string key)
    {
        // An empty value counts as missing, so a blank translation falls through to English.
        if (_strings.TryGetValue(key, out var val) && !string.IsNullOrEmpty(val))
            return val;
        if (_english.TryGetValue(key, out var fallback) && !string.IsNullOrEmpty(fallback))
            return fallback;
        return key;
    }

    /// <summary>
    /// Switch language at runtime and persist preference.
    /// </summary>
    public static void SetLanguage(string langCode)
    {
        // The code is stored as given and saved even if its file then fails to load, so
        // CurrentLanguage can name a language whose strings are English.
        _currentLang = langCode;
        SaveLanguagePreference(langCode);
        _strings = langCode == "en" ? _english : LoadFile(langCode);
    }

    static Dictionary<string, string> LoadFile(string langCode)
    {
        try
        {
            var path = Path.Combine(LangFolder, $"{langCode}.json");
            if (!File.Exists(path))
            {
                Log($"Language file not found: {path} — falling back to English");
                return _english ?? new Dictionary<string, string>();
            }

            var json = File.ReadAllText(path);
            // A JSON null document yields an empty table. Non-string values make deserialization
            // throw, and the catch falls back to English.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            Log($"Failed to load {langCode}.json: {ex.Message} — falling back to English");
            return _english ?? new Dictionary<string, string>();
        }
    }

    static string ReadSavedLanguage()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return "en";

            var json = File.ReadAllText(SettingsPath);
            var doc = JsonDocument.Parse(json);
            // A missing property yields en. A non-string value makes GetString throw, which the
            // catch also turns into en.
            if (doc.RootElement.TryGetProperty("language", out var lang))
                return lang.GetString() ?? "en";
        }
        catch (Exception ex)
        {
            Log($"Failed to read language setting: {ex.Message} — defaulting to English");
        }
        return "en";
    }

    static void SaveLanguagePreference(string langCode)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var json = JsonSerializer.Serialize(new { language = langCode }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch (Exception ex)
        {
            Log($"Failed to save language preference: {ex.Message}");
        }
    }

    static void Log(string msg)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CybeNo");
            Directory.CreateDirectory(dir);
            // Appends one timestamped line per message. Any failure is ignored, so logging never
            // throws.
            File.AppendAllText(Path.Combine(dir, "loc.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
        }
        catch { }
    }
}
