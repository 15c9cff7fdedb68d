/*
 * Saves connections to disk as an indented JSON list with enums written as names. Shared loads the
 * file once, on first read, into a collection that callers share. Load and Save work on the file
 * directly and do not refresh Shared.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Remote
{
    /// <summary>Kaydedilmiş bağlantıları <c>%LocalAppData%\Zenmetix\Uzak\baglantilar.json</c> dosyasında tutar.
    /// <c>ZENMETIX_REMOTE_ROOT</c> ortam değişkeni klasörü yönlendirir.</summary>
    public static class RemoteStore
    {
        private static readonly string Folder = Environment.GetEnvironmentVariable("ZENMETIX_REMOTE_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "Uzak");
        private static readonly string FilePath = Path.Combine(Folder, "baglantilar.json");

        private static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };

        /// <summary>
        /// Null until Shared is first read; after that, the same collection instance is returned
        /// every time.
        /// </summary>
        private static ObservableCollection<RemoteConnection>? _shared;

        /// <summary>İlk erişimde dosyadan yüklenen, paylaşılan bağlantı listesi.</summary>
        public static ObservableCollection<RemoteConnection> Shared =>
            _shared ??= new ObservableCollection<RemoteConnection>(Load());

        public static List<RemoteConnection> Load()
        {
            // Any exception, such as malformed JSON or an I/O error, yields an empty list instead
            // of propagating.
            try
            {
                // A file holding the JSON literal null deserializes to null, which becomes an
                // empty list.
                return !File.Exists(FilePath)
                    ? []
                    : JsonSerializer.Deserialize<List<RemoteConnection>>(File.ReadAllText(FilePath), Options) ?? [];
            }
            catch { return []; }
        }

        public static void Save(IEnumerable<RemoteConnection> connections)
        {
            Directory.CreateDirectory(Folder);
            var tempPath = FilePath + ".tmp";
            // ToList enumerates the sequence exactly once before it is serialized.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(connections.ToList(), Options));
            // The full content is written to the .tmp file first, so a failed write leaves the
            // previous file in place, and the move then replaces it.
            File.Move(tempPath, FilePath, overwrite: true);
        }
    }
}
