using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Documents;

namespace Zenmetix.App.Documents;

/// <summary>
/// Eski Word (.doc) belgelerini açar. Ayrıştırıcı bozuk ya da alışılmadık belgelerde çökebilir
/// veya takılabilir; bu yüzden çeviri Zenmetix'nun KENDİ SÜRECİNDE DEĞİL, ayrı bir alt süreçte ve
/// zaman sınırı içinde yapılır. Çeviri başarısız olursa alt sürecin yazdığı düz metin açılır
/// ve kullanıcıya biçimin aktarılamadığı bildirilir; o da yoksa nedeniyle birlikte hata verilir.
/// </summary>
public static class LegacyDoc
{
    /// <summary>Alt süreç kipinin belirtisi: <c>--doc-cevir &lt;giriş&gt; &lt;docx&gt; &lt;metin&gt;</c>.</summary>
    public const string Argument = "--doc-cevir";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>.doc dosyasını açar: biçimiyle, bunu çeviremezse yalnızca düz metin olarak.</summary>
    public static FlowDocument Read(string path)
    {
        // Each open gets its own GUID-named folder, so concurrent opens never share the input,
        // .docx or text files.
        string gecici = Path.Combine(Path.GetTempPath(), "zenmetix-doc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(gecici);
        string giris = Path.Combine(gecici, "belge.doc");
        string docx = Path.Combine(gecici, "belge.docx");
        string metin = Path.Combine(gecici, "belge.txt");
        try
        {
            // Kaynak paylaşımlı okunur: belge başka bir programda açıkken de kopyalanabilsin.
            File.WriteAllBytes(giris, ReadShared(path));
            string? hata = Convert(giris, docx, metin);
            // A null error alone is not enough; the .docx must also exist before it is read.
            if (hata == null && File.Exists(docx))
            {
                try
                {
                    return DocxReader.Read(docx);
                }
                catch when (File.Exists(metin))
                {
                    // Çevrilen belge okunamazsa düz metin yedeğine düşülür.
                }
            }
            if (File.Exists(metin))
            {
                FlowDocument yalin = PlainFormats.LoadText(metin);
                DocumentDefaults.SetImportNotes(yalin,
                    "Bu eski Word belgesinin (.doc) biçimi aktarılamadı; yalnızca metni açıldı. Biçimiyle açmak için Word'de .docx olarak kaydedin.");
                return yalin;
            }
            throw new InvalidDataException(
                "Eski Word belgesi (.doc) açılamadı: " + (hata ?? "dosya bozuk ya da parola korumalı")
                + ". Word'de .docx olarak kaydedip yeniden deneyin.");
        }
        finally
        {
            try
            {
                // Deleting the whole folder also removes the converter's leftover ".ham" file if
                // the child was killed part-way.
                Directory.Delete(gecici, true);
            }
            catch (IOException)
            {
                // Geçici klasör silinemezse bırakılır.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Çeviriciyi alt süreçte zaman sınırı içinde çalıştırır; hata varsa insanca açıklamasını döner.</summary>
    private static string? Convert(string input, string docx, string text)
    {
        // The child is this same executable started in converter mode, so a crash or hang stays
        // outside the editor process.
        string exe = Path.Combine(AppContext.BaseDirectory, "Zenmetix.App.exe");
        if (!File.Exists(exe))
        {
            // Kurulu paket düzeninde ikilik adı farklı olablilir; çalışan ikilik her zaman doğrudur.
            exe = Environment.ProcessPath ?? throw new InvalidOperationException("Zenmetix'nun yolu bulunamadı.");
        }
        Process? alti = Process.Start(new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            ArgumentList = { Argument, input, docx, text },
        });
        if (alti == null)
        {
            throw new InvalidOperationException("Dönüştürücü başlatılamadı.");
        }
        using Process surec = alti;
        // Stderr is drained asynchronously before waiting, so a child that writes a lot of error
        // output cannot block on a full pipe while the parent waits for it to exit.
        Task<string> hata = surec.StandardError.ReadToEndAsync();
        if (!surec.WaitForExit(Timeout))
        {
            // Ayrıştırıcı takıldı: alt süreç ve alt süreçleri sonlandırılır.
            try
            {
                // Killing the whole process tree stops anything the converter started; the
                // exception is swallowed because the child may have exited between the timeout and
                // the kill.
                surec.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }
            return "çeviri zaman aşımına uğradı";
        }
        // A non-zero exit uses the child's stderr line if it arrives within a second; an empty or
        // late message falls back to the generic reason, so the caller always gets readable text.
        return surec.ExitCode == 0 ? null : hata.Wait(1000) && hata.Result.Trim() is { Length: > 0 } t ? t : "dosya bozuk ya da parola korumalı";
    }

    /// <summary>Alt sürecin işi: .doc'u .docx'e çevirir ve düz metnini de yazar. Çıkış kodu 0 başarıdır.</summary>
    public static int Run(string input, string docx, string text)
    {
        try
        {
            using var dosya = new b2xtranslator.StructuredStorage.Reader.StructuredStorageReader(input);
            var eski = new b2xtranslator.DocFileFormat.WordDocument(dosya);
            // The plain text is written before the conversion is tried, so if the conversion
            // throws, the parent can still open the text and the stderr message says only the
            // formatting was lost.
            File.WriteAllText(text, Clean(new string(eski.Text.ToArray())), new UTF8Encoding(true));
            string gecici = docx + ".ham";
            using (var cevrildi = b2xtranslator.OpenXmlLib.WordprocessingML.WordprocessingDocument.Create(
                gecici, b2xtranslator.OpenXmlLib.OpenXmlPackage.DocumentType.Document))
            {
                b2xtranslator.WordprocessingMLMapping.Converter.Convert(eski, cevrildi);
            }
            // Çevirici aynı iç parçayı birden çok kez yazabilir: yinelenenler atılarak son paket yazılır.
            RemoveDuplicateParts(gecici, docx);
            File.Delete(gecici);
            return 0;
        }
        catch (Exception)
        {
            // Metin elde edilebilmediyse hatayı anlamlı bir biçimde; metin varsa biçimin alınmadığını.
            Console.Error.WriteLine(File.Exists(text) ? "biçim aktarılamadı" : "dosya bir Word 97-2003 belgesi değil, bozuk ya da parola korumalı");
            return 1;
        }
    }

    /// <summary>Aynı iç yoldaki parçalardan yalnızca ilkini yeni pakete aynı sırayla yazar.</summary>
    private static void RemoveDuplicateParts(string source, string target)
    {
        using var giris = System.IO.Compression.ZipFile.OpenRead(source);
        using var cikis = System.IO.Compression.ZipFile.Open(target, System.IO.Compression.ZipArchiveMode.Create);
        // Part names are compared ignoring case, so two entries differing only in letter case
        // count as the same part and only the first is kept.
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var oge in giris.Entries)
        {
            if (gorulen.Add(oge.FullName))
            {
                using var okuyan = oge.Open();
                using var yazan = cikis.CreateEntry(oge.FullName, System.IO.Compression.CompressionLevel.Fastest).Open();
                okuyan.CopyTo(yazan);
            }
        }
    }

    /// <summary>
    /// Word'ün alanları: <c>19 alan kodu … 20 sonuç … 21</c>; alan kodu atılır, yalnızca sonuç kalır.
    /// Hücre, satır ve sayfa sonları satır sonuna dönüşür; diğer denetim karakterleri atılır.
    /// </summary>
    private static string Clean(string raw)
    {
        var builder = new StringBuilder(raw.Length);
        // This is a counter, not a flag, so nested fields are handled: each 19 opens one level and
        // each 20 closes one, as does a 21 whose field had no 20; the code is skipped until the
        // depth returns to zero.
        int alan = 0; // 19 ile 20 arası: alan kodunun içindeyiz
        var ayirici = new Stack<bool>(); // Açık her alan için: 20 görüldü mü
        foreach (var karakter in raw)
        {
            if (karakter == '\u0015')
            {
                if (ayirici.Count > 0 && !ayirici.Pop())
                {
                    alan = Math.Max(0, alan - 1);
                }
                continue; // Alan sonu
            }
            if (karakter == '\u0013')
            {
                alan++;
                ayirici.Push(false);
                continue;
            }
            if (karakter == '\u0014')
            {
                // Clamped at zero, so a stray separator without an opening mark cannot push the
                // counter negative and hide the text that follows.
                alan = Math.Max(0, alan - 1);
                if (ayirici.Count > 0)
                {
                    ayirici.Pop();
                    ayirici.Push(true);
                }
                continue;
            }
            if (alan > 0)
            {
                continue; // Alan kodu (MERGEFORMAT, \* ARABIC …) gösterilmez
            }
            if (karakter == '\u0007' || karakter == '\u000B' || karakter == '\u000C' || karakter == '\r')
            {
                builder.Append('\n'); // Hücre, satır ve sayfa sonları
                continue;
            }
            if (karakter >= ' ' || karakter == '\t')
            {
                builder.Append(karakter);
            }
        }
        // Trailing newlines from final paragraph, cell or page marks are dropped.
        return builder.ToString().TrimEnd();
    }

    private static byte[] ReadShared(string path)
    {
        using var surec = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        byte[] veri = new byte[surec.Length];
        surec.ReadExactly(veri);
        return veri;
    }
}
