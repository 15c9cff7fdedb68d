using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Mail;

/// <summary>Mail accounts and settings as JSON. %LocalAppData%\Zenmetix\Mail\ (secrets only DPAPI-protected).</summary>
public static class MailStore
{
    /// <summary>
    /// Evaluated once per process; a non-empty ZENMETIX_MAIL_ROOT redirects both files, and an
    /// empty value is ignored.
    /// </summary>
    public static string Root { get; }
        = Environment.GetEnvironmentVariable("ZENMETIX_MAIL_ROOT") is { Length: > 0 } custom
            ? custom
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenmetix", "Mail");

    private static string AccountsFile => Path.Combine(Root, "accounts.json");
    private static string SettingsFile => Path.Combine(Root, "settings.json");

    /// <summary>
    /// Enums are written as names, so reordering enum members keeps old files readable, but
    /// renaming a member breaks loading of values saved under the old name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Load accounts (missing file → empty list).</summary>
    public static List<MailAccount> LoadAccounts() => Load<List<MailAccount>>(AccountsFile) ?? new();

    /// <summary>Save the account list.</summary>
    public static void SaveAccounts(IEnumerable<MailAccount> accounts)
        => Save(AccountsFile, accounts.ToList());

    /// <summary>Read the settings file.</summary>
    public static MailSettings LoadSettings() => Load<MailSettings>(SettingsFile) ?? new();

    /// <summary>Write the settings.</summary>
    public static void SaveSettings(MailSettings settings) => Save(SettingsFile, settings);

    /// <summary>
    /// Returns default both for a missing file and for any read or parse error, so callers cannot
    /// tell a corrupt file from a first run; the next save overwrites it.
    /// </summary>
    private static T? Load<T>(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default; }
        catch (Exception) { return default; }   // corrupt file → treated as empty (the app does not crash)
    }

    private static void Save<T>(string path, T value)
    {
        // Creates the folder on first save; loading never creates it.
        Directory.CreateDirectory(Root);
        // Writing to a sibling temp file first keeps the real file intact if serialization or the
        // write fails partway.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
        // Move with overwrite swaps the complete file into place on the same volume.
        File.Move(tmp, path, overwrite: true);   // the temp file is always full — never a truncated target
    }
}
