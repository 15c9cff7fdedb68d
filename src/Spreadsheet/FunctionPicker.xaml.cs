/*
 * Shows a modal dialog for choosing one spreadsheet function from a fixed catalogue, filtered by a
 * search box and a category drop-down. The catalogue and a separate case-insensitive table of
 * argument hints are static, so any caller can read them without opening the window. The
 * constructor builds every control in code and wires the events: the search box and the category
 * drop-down both call one local Filter, which rebuilds the list of names. Changing the list
 * selection shows that entry's description and example. Double-click, the default button or
 * Enter-equivalent acts all call Accept, which stores the chosen entry in Selected and closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Excel full function picker — the whole evaluator vocabulary, searchable and
/// categorised, with a description and an example per selection.
/// </summary>
public sealed class FunctionPicker : Window
{
    /// <summary>
    /// One catalogue entry. TurkishName is both the text shown in the list and the key used to find
    /// the entry again from the list selection, so it has to be unique within All for lookups to
    /// return the intended record.
    /// </summary>
    public sealed record FunctionInfo(string Category, string TurkishName, string Description, string Example);

    /// <summary>
    /// The list shows entries in the order they appear in this array, because the filter keeps it.
    /// Categories are interleaved here (for example Matematik appears again near the middle), and
    /// the category filter still gathers them because it compares each entry's Category rather than
    /// relying on position.
    /// </summary>
    public static readonly FunctionInfo[] All =
    {
        new("Matematik", "TOPLA", "Sayıları toplar.", "=TOPLA(A1:A10)"),
        new("Matematik", "ETOPLA", "Koşulu sağlayan hücreleri toplar.", "=ETOPLA(B2:B20; \"Kalem\"; C2:C20)"),
        new("Matematik", "ÇOKETOPLA", "Birden çok koşulu sağlayanları toplar.", "=ÇOKETOPLA(C2:C20; B2:B20; \"Kalem\"; D2:D20; \">10\")"),
        new("Matematik", "YUVARLA", "Sayıyı belirtilen basamağa yuvarlar.", "=YUVARLA(A1; 2)"),
        new("Matematik", "YUKARIYUVARLA", "Sayıyı yukarı yuvarlar.", "=YUKARIYUVARLA(A1; 0)"),
        new("Matematik", "AŞAĞIYUVARLA", "Sayıyı aşağı yuvarlar.", "=AŞAĞIYUVARLA(A1; 0)"),
        new("Matematik", "ÇARPIM", "Sayıları çarpar.", "=ÇARPIM(A1:A5)"),
        new("Matematik", "TOPLA.ÇARPIM", "Dizilerin karşılıklı çarpımlarını toplar (adet × fiyat).", "=TOPLA.ÇARPIM(C2:C20; D2:D20)"),
        new("Matematik", "MUTLAK", "Sayının mutlak değeri.", "=MUTLAK(A1)"),
        new("Matematik", "KAREKÖK", "Karekök.", "=KAREKÖK(A1)"),
        new("Matematik", "KUVVET", "Üs alır.", "=KUVVET(2; 10)"),
        new("Matematik", "TAMSAYI", "Aşağı doğru tam sayıya yuvarlar.", "=TAMSAYI(A1)"),
        new("İstatistik", "ORTALAMA", "Sayıların ortalaması.", "=ORTALAMA(A1:A10)"),
        new("İstatistik", "EĞERORTALAMA", "Koşulu sağlayanların ortalaması.", "=EĞERORTALAMA(B2:B20; \"Kalem\"; C2:C20)"),
        new("İstatistik", "MAK", "En büyük değer.", "=MAK(A1:A10)"),
        new("İstatistik", "MİN", "En küçük değer.", "=MİN(A1:A10)"),
        new("İstatistik", "ORTANCA", "Ortanca (medyan) değer.", "=ORTANCA(A1:A10)"),
        new("İstatistik", "BAĞ_DEĞ_SAY", "Sayı içeren hücreleri sayar.", "=BAĞ_DEĞ_SAY(A1:A10)"),
        new("İstatistik", "BAĞ_DEĞ_DOLU_SAY", "Boş olmayan hücreleri sayar.", "=BAĞ_DEĞ_DOLU_SAY(A1:A10)"),
        new("İstatistik", "BOŞLUKSAY", "Boş hücreleri sayar.", "=BOŞLUKSAY(A1:A10)"),
        new("İstatistik", "EĞERSAY", "Koşulu sağlayan hücreleri sayar.", "=EĞERSAY(B2:B20; \"Kalem\")"),
        new("İstatistik", "ÇOKEĞERSAY", "Birden çok koşulu sağlayanları sayar.", "=ÇOKEĞERSAY(B2:B20; \"Kalem\"; C2:C20; \">10\")"),
        new("Mantıksal", "EĞER", "Koşul doğruysa bir değer, yanlışsa başka bir değer döndürür.", "=EĞER(A1>100; \"Yüksek\"; \"Normal\")"),
        new("Mantıksal", "VE", "Tüm koşullar doğruysa DOĞRU.", "=VE(A1>0; B1>0)"),
        new("Mantıksal", "YADA", "Koşullardan biri doğruysa DOĞRU.", "=YADA(A1=\"Evet\"; B1=\"Evet\")"),
        new("Mantıksal", "DEĞİL", "Mantıksal değeri tersine çevirir.", "=DEĞİL(A1>10)"),
        new("Mantıksal", "EĞERHATA", "Formül hata verirse yerine başka değer gösterir.", "=EĞERHATA(A1/B1; 0)"),
        new("Arama", "DÜŞEYARA", "Tablonun ilk sütununda arar, aynı satırdaki değeri getirir.", "=DÜŞEYARA(A2; Fiyatlar!A:C; 3; YANLIŞ)"),
        new("Arama", "YATAYARA", "Tablonun ilk satırında arar, aynı sütundaki değeri getirir.", "=YATAYARA(\"Mart\"; A1:M5; 3; YANLIŞ)"),
        new("Arama", "İNDİS", "Alandaki belirtilen satır/sütundaki değer.", "=İNDİS(A1:C10; 2; 3)"),
        new("Arama", "KAÇINCI", "Değerin alandaki sırası.", "=KAÇINCI(\"Kalem\"; B1:B20; 0)"),
        new("Metin", "BİRLEŞTİR", "Metinleri birleştirir.", "=BİRLEŞTİR(A1; \" \"; B1)"),
        new("Metin", "SOLDAN", "Metnin başından karakter alır.", "=SOLDAN(A1; 3)"),
        new("Metin", "SAĞDAN", "Metnin sonundan karakter alır.", "=SAĞDAN(A1; 4)"),
        new("Metin", "PARÇAAL", "Metnin ortasından karakter alır.", "=PARÇAAL(A1; 2; 5)"),
        new("Metin", "UZUNLUK", "Metnin karakter sayısı.", "=UZUNLUK(A1)"),
        new("Metin", "KIRP", "Fazla boşlukları siler.", "=KIRP(A1)"),
        new("Metin", "BÜYÜKHARF", "Büyük harfe çevirir.", "=BÜYÜKHARF(A1)"),
        new("Metin", "KÜÇÜKHARF", "Küçük harfe çevirir.", "=KÜÇÜKHARF(A1)"),
        new("Metin", "YERİNEKOY", "Metindeki bir parçayı değiştirir.", "=YERİNEKOY(A1; \"-\"; \"/\")"),
        new("Metin", "METNEÇEVİR", "Sayıyı biçimli metne çevirir.", "=METNEÇEVİR(A1; \"#.##0,00\")"),
        new("Tarih", "BUGÜN", "Bugünün tarihi.", "=BUGÜN()"),
        new("Tarih", "ŞİMDİ", "Şu anki tarih ve saat.", "=ŞİMDİ()"),
        new("Tarih", "TARİH", "Yıl, ay ve günden tarih oluşturur.", "=TARİH(2026; 9; 28)"),
        new("Tarih", "YIL", "Tarihin yılı.", "=YIL(A1)"),
        new("Tarih", "AY", "Tarihin ayı.", "=AY(A1)"),
        new("Tarih", "GÜN", "Tarihin günü.", "=GÜN(A1)"),
        new("Matematik", "MOD", "Bölme işleminden kalan.", "=MOD(A1; 2)"),
        new("Matematik", "TAVANAYUVARLA", "Sayıyı en yakın katına yukarı yuvarlar.", "=TAVANAYUVARLA(A1; 5)"),
        new("Matematik", "RASTGELEARADA", "İki sayı arasında rastgele tam sayı.", "=RASTGELEARADA(1; 100)"),
        new("İstatistik", "BÜYÜK", "Alandaki k. en büyük değer.", "=BÜYÜK(A1:A10; 2)"),
        new("Mantıksal", "ESAYIYSA", "Değer sayıysa DOĞRU.", "=ESAYIYSA(A1)"),
        new("Mantıksal", "EBOŞSA", "Hücre boşsa DOĞRU.", "=EBOŞSA(A1)"),
        new("Mantıksal", "EHATALIYSA", "Değer hataysa DOĞRU.", "=EHATALIYSA(A1/B1)"),
        new("Arama", "SATIR", "Hücrenin satır numarası.", "=SATIR(A5)"),
        new("Arama", "SÜTUN", "Hücrenin sütun numarası.", "=SÜTUN(C1)"),
        new("Metin", "BUL", "Metnin içinde bir parçanın yerini bulur (büyük/küçük harf duyarlı).", "=BUL(\"-\"; A1)"),
        new("Metin", "MBUL", "Metnin içinde bir parçanın yerini bulur (harf duyarsız).", "=MBUL(\"ali\"; A1)"),
        new("Metin", "DEĞİŞTİR", "Metnin belirli konumdaki karakterlerini değiştirir.", "=DEĞİŞTİR(A1; 1; 3; \"ABC\")"),
        new("Metin", "YİNELE", "Metni belirtilen sayıda yineler.", "=YİNELE(\"*\"; 5)"),
        new("Metin", "METİNBİRLEŞTİR", "Alandaki metinleri ayırıcıyla birleştirir.", "=METİNBİRLEŞTİR(\", \"; DOĞRU; A1:A5)"),
        new("Metin", "YAZIM.DÜZENİ", "Her sözcüğün ilk harfini büyük yapar.", "=YAZIM.DÜZENİ(A1)"),
        new("Metin", "SAYIYAÇEVİR", "Sayı gibi görünen metni sayıya çevirir.", "=SAYIYAÇEVİR(A1)"),
        new("Tarih", "SAAT", "Zamanın saati.", "=SAAT(A1)"),
        new("Tarih", "DAKİKA", "Zamanın dakikası.", "=DAKİKA(A1)"),
        new("Tarih", "HAFTANINGÜNÜ", "Haftanın günü (2 ile: Pazartesi = 1).", "=HAFTANINGÜNÜ(A1; 2)"),
        new("Tarih", "İŞGÜNÜ", "Belirtilen iş günü sonraki tarih.", "=İŞGÜNÜ(A1; 10)"),
        new("Tarih", "TAMİŞGÜNÜ", "İki tarih arasındaki iş günü sayısı.", "=TAMİŞGÜNÜ(A1; B1)"),
        new("Tarih", "SERİAY", "Belirtilen ay sonrasının son günü.", "=SERİAY(A1; 1)"),
        new("Tarih", "ETARİHLİ", "İki tarih arasındaki gün (\"d\"), ay (\"m\") ya da yıl (\"y\") farkı.", "=ETARİHLİ(A1; B1; \"y\")"),
        new("Tarih", "İŞGÜNÜ.ULUSL", "Hafta sonu günleri seçilerek iş günü ekler (11 = yalnız pazar tatil).", "=İŞGÜNÜ.ULUSL(A1; 10; 11)"),
        new("Tarih", "TAMİŞGÜNÜ.ULUSL", "İki tarih arasındaki iş günleri; hafta sonu seçilebilir (\"0000011\").", "=TAMİŞGÜNÜ.ULUSL(A1; B1; 1; Tatiller!A:A)"),
        new("İstatistik", "ÇOKEĞERORTALAMA", "Birden çok koşulu sağlayanların ortalaması.", "=ÇOKEĞERORTALAMA(C2:C20; B2:B20; \"Kalem\"; D2:D20; \">10\")"),
        new("İstatistik", "ÇOKEĞERMAK", "Koşulları sağlayanların en büyüğü.", "=ÇOKEĞERMAK(C2:C20; B2:B20; \"İzmir\")"),
        new("İstatistik", "ÇOKEĞERMİN", "Koşulları sağlayanların en küçüğü.", "=ÇOKEĞERMİN(C2:C20; B2:B20; \"İzmir\")"),
        new("İstatistik", "KÜÇÜK", "k'ıncı en küçük değer.", "=KÜÇÜK(A1:A20; 2)"),
        new("İstatistik", "RANK.EŞİT", "Sayının listedeki sırası (büyükten küçüğe).", "=RANK.EŞİT(B2; B$2:B$20)"),
        new("İstatistik", "ENÇOK_OLAN", "En sık geçen değer.", "=ENÇOK_OLAN(A1:A20)"),
        new("İstatistik", "YÜZDEBİRLİK", "Yüzdelik değer (0,9 = %90).", "=YÜZDEBİRLİK(A1:A20; 0,9)"),
        new("İstatistik", "DÖRTTEBİRLİK", "Çeyreklik (1, 2, 3).", "=DÖRTTEBİRLİK(A1:A20; 1)"),
        new("İstatistik", "KORELASYON", "İki veri dizisinin korelasyonu.", "=KORELASYON(A1:A20; B1:B20)"),
        new("İstatistik", "TAHMİN.DOĞRUSAL", "Doğrusal eğilimle değer tahmini.", "=TAHMİN.DOĞRUSAL(13; B2:B13; A2:A13)"),
        new("İstatistik", "NORM.DAĞ", "Normal dağılım.", "=NORM.DAĞ(A1; 0; 1; DOĞRU)"),
        new("Mantıksal", "ÇOKEĞER", "Sırayla koşullara bakar; ilk doğrunun değerini döndürür.", "=ÇOKEĞER(A1>=90; \"A\"; A1>=70; \"B\"; DOĞRU; \"C\")"),
        new("Mantıksal", "İLKEŞLEŞEN", "Değeri listeyle karşılaştırır, eşleşenin sonucunu döndürür.", "=İLKEŞLEŞEN(A1; 1; \"Pzt\"; 2; \"Sal\"; \"Diğer\")"),
        new("Mantıksal", "EĞERYOKSA", "#YOK hatası verirse yerine başka değer gösterir.", "=EĞERYOKSA(DÜŞEYARA(A2; B:C; 2; 0); \"Yok\")"),
        new("Mantıksal", "ÖZELVEYA", "Doğru olanların sayısı tekse DOĞRU.", "=ÖZELVEYA(A1; B1)"),
        new("Arama", "ÇAPRAZARA", "Bir sütunda arar, başka sütundan getirir; bulunamazsa ne yazılacağı seçilir.", "=ÇAPRAZARA(A2; Ürünler!A:A; Ürünler!C:C; \"Yok\")"),
        new("Arama", "ARA", "Sıralı listede aranandan küçük ya da eşit son değer.", "=ARA(A1; B2:B10; C2:C10)"),
        new("Arama", "ELEMAN", "Listeden sıradaki değeri seçer.", "=ELEMAN(2; \"Ocak\"; \"Şubat\"; \"Mart\")"),
        new("Arama", "DOLAYLI", "Metinle verilen adresin değeri.", "=DOLAYLI(\"Sayfa2!B\" & A1)"),
        new("Arama", "KAYDIR", "Başvurudan satır/sütun kaydırılmış alan.", "=TOPLA(KAYDIR(A1; 1; 0; 5; 1))"),
        new("Arama", "ADRES", "Satır ve sütun numarasından hücre adresi.", "=ADRES(2; 3)"),
        new("Veritabanı", "VSEÇTOPLA", "Ölçüt alanına uyan kayıtların toplamı.", "=VSEÇTOPLA(A1:D100; \"Tutar\"; F1:G2)"),
        new("Veritabanı", "VSEÇORT", "Ölçüt alanına uyan kayıtların ortalaması.", "=VSEÇORT(A1:D100; \"Tutar\"; F1:G2)"),
        new("Veritabanı", "VSEÇSAY", "Ölçüt alanına uyan kayıtlardaki sayılar.", "=VSEÇSAY(A1:D100; \"Tutar\"; F1:G2)"),
        new("Veritabanı", "VAL", "Ölçüte uyan tek kaydın değeri.", "=VAL(A1:D100; \"Tutar\"; F1:G2)"),
        new("Finans", "DEVRESEL_ÖDEME", "Kredi taksiti (aylık faizle).", "=DEVRESEL_ÖDEME(%2; 12; 100000)"),
        new("Finans", "ANA_PARA_ÖDEMESİ", "Taksitin ana para kısmı.", "=ANA_PARA_ÖDEMESİ(%2; 1; 12; 100000)"),
        new("Finans", "FAİZTUTARI", "Taksitin faiz kısmı.", "=FAİZTUTARI(%2; 1; 12; 100000)"),
        new("Finans", "BD", "Bugünkü değer.", "=BD(%1; 12; -1000)"),
        new("Finans", "GD", "Gelecekteki değer.", "=GD(%1; 12; -1000)"),
        new("Finans", "NBD", "Net bugünkü değer.", "=NBD(%10; B2:B6)"),
        new("Finans", "İÇ_VERİM_ORANI", "İç verim oranı.", "=İÇ_VERİM_ORANI(B1:B6)"),
        new("Finans", "AİÇVERİMORANI", "Tarihli nakit akışlarının iç verim oranı.", "=AİÇVERİMORANI(B2:B10; A2:A10)"),
        new("Finans", "FAİZ_ORANI", "Dönem faiz oranı.", "=FAİZ_ORANI(12; -9000; 100000)"),
        new("Finans", "DA", "Doğrusal amortisman.", "=DA(10000; 1000; 5)"),
        new("Bilgi", "SAYFA", "Sayfanın sıra numarası.", "=SAYFA()"),
        new("Bilgi", "HÜCRE", "Hücre bilgisi (adres, satır, sütun, içerik).", "=HÜCRE(\"adres\"; A1)"),
        new("Bilgi", "EFORMÜLSE", "Hücrede formül var mı.", "=EFORMÜLSE(A1)"),
        new("Bilgi", "FORMÜLMETNİ", "Hücredeki formülü metin olarak gösterir.", "=FORMÜLMETNİ(A1)"),
    };

    /// <summary>Argument hint per function name.</summary>
    public static readonly Dictionary<string, string> Signatures = new(StringComparer.Create(
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true))
    {
        // The comparer is fixed to tr-TR with case ignored, so a lookup such as "topla" finds
        // "TOPLA" and a lower-case dotted i matches İ as Turkish casing requires. Keys are not
        // limited to entries of All: names such as SAY, RANK or TOPÖDENENFAİZ have hints here but
        // no catalogue row.
        ["TOPLA"] = "sayı1; [sayı2]; ...", ["ETOPLA"] = "aralık; ölçüt; [toplam_aralığı]",
        ["ÇOKETOPLA"] = "toplam_aralığı; ölçüt_aralığı1; ölçüt1; ...",
        ["YUVARLA"] = "sayı; sayı_rakamlar", ["YUKARIYUVARLA"] = "sayı; sayı_rakamlar",
        ["AŞAĞIYUVARLA"] = "sayı; sayı_rakamlar", ["ÇARPIM"] = "sayı1; [sayı2]; ...",
        ["TOPLA.ÇARPIM"] = "dizi1; [dizi2]; ...", ["MUTLAK"] = "sayı", ["KAREKÖK"] = "sayı",
        ["KUVVET"] = "sayı; üs", ["TAMSAYI"] = "sayı",
        ["ORTALAMA"] = "sayı1; [sayı2]; ...", ["EĞERORTALAMA"] = "aralık; ölçüt; [ortalama_aralığı]",
        ["MAK"] = "sayı1; [sayı2]; ...", ["MİN"] = "sayı1; [sayı2]; ...",
        ["ORTANCA"] = "sayı1; [sayı2]; ...", ["SAY"] = "değer1; [değer2]; ...",
        ["BAĞ_DEĞ_SAY"] = "değer1; [değer2]; ...", ["BOŞLUKSAY"] = "aralık",
        ["EĞERSAY"] = "aralık; ölçüt", ["ÇOKEĞERSAY"] = "ölçüt_aralığı1; ölçüt1; ...",
        ["EĞER"] = "mantıksal_sınama; [eğer_doğruysa_değer]; [eğer_yanlışsa_değer]",
        ["VE"] = "mantıksal1; [mantıksal2]; ...", ["YADA"] = "mantıksal1; [mantıksal2]; ...",
        ["DEĞİL"] = "mantıksal", ["EĞERHATA"] = "değer; eğer_hataysa_değer",
        ["DÜŞEYARA"] = "aranan_değer; tablo_dizisi; sütun_indis_sayısı; [aralık_bak]",
        ["YATAYARA"] = "aranan_değer; tablo_dizisi; satır_indis_sayısı; [aralık_bak]",
        ["İNDİS"] = "dizi; satır_sayısı; [sütun_sayısı]", ["KAÇINCI"] = "aranan_değer; aranan_dizi; [eşleştir_tür]",
        ["BİRLEŞTİR"] = "metin1; [metin2]; ...", ["SOLDAN"] = "metin; [sayı_karakterler]",
        ["SAĞDAN"] = "metin; [sayı_karakterler]", ["PARÇAAL"] = "metin; başlangıç_sayısı; sayı_karakterler",
        ["UZUNLUK"] = "metin", ["KIRP"] = "metin", ["BÜYÜKHARF"] = "metin", ["KÜÇÜKHARF"] = "metin",
        ["YERİNEKOY"] = "metin; eski_metin; yeni_metin; [yinelenme_sayısı]",
        ["METNEÇEVİR"] = "değer; biçim_metni",
        ["BUGÜN"] = "", ["ŞİMDİ"] = "",
        ["TARİH"] = "yıl; ay; gün", ["YIL"] = "seri_no", ["AY"] = "seri_no", ["GÜN"] = "seri_no",
        ["MOD"] = "sayı; bölen", ["TAVANAYUVARLA"] = "sayı; anlam", ["RASTGELEARADA"] = "alt; üst",
        ["BÜYÜK"] = "dizi; k", ["ESAYIYSA"] = "değer", ["EBOŞSA"] = "değer", ["EHATALIYSA"] = "değer",
        ["SATIR"] = "[başvuru]", ["SÜTUN"] = "[başvuru]",
        ["BUL"] = "bul_metin; metin_içinde; [başlangıç_sayısı]", ["MBUL"] = "bul_metin; metin_içinde; [başlangıç_sayısı]",
        ["DEĞİŞTİR"] = "eski_metin; başlangıç_sayısı; sayı_karakterler; yeni_metin",
        ["YİNELE"] = "metin; sayı_kere", ["METİNBİRLEŞTİR"] = "ayırıcı; boşları_yoksay; metin1; ...",
        ["YAZIM.DÜZENİ"] = "metin", ["SAYIYAÇEVİR"] = "metin",
        ["SAAT"] = "seri_no", ["DAKİKA"] = "seri_no",
        ["HAFTANINGÜNÜ"] = "seri_no; [döndür_tür]", ["İŞGÜNÜ"] = "başlangıç_tarihi; gün_sayısı; [tatiller]",
        ["TAMİŞGÜNÜ"] = "başlangıç_tarihi; bitiş_tarihi; [tatiller]", ["SERİAY"] = "başlangıç_tarihi; ay_sayısı",
        ["ETARİHLİ"] = "başlangıç_tarihi; bitiş_tarihi; birim",
        ["BAĞ_DEĞ_DOLU_SAY"] = "değer1; [değer2]; ...",
        ["İŞGÜNÜ.ULUSL"] = "başlangıç_tarihi; gün_sayısı; [hafta_sonu]; [tatiller]",
        ["TAMİŞGÜNÜ.ULUSL"] = "başlangıç_tarihi; bitiş_tarihi; [hafta_sonu]; [tatiller]",
        ["ÇOKEĞERORTALAMA"] = "ortalama_aralığı; ölçüt_aralığı1; ölçüt1; ...", ["ÇOKEĞERMAK"] = "mak_aralığı; ölçüt_aralığı1; ölçüt1; ...",
        ["ÇOKEĞERMİN"] = "min_aralığı; ölçüt_aralığı1; ölçüt1; ...", ["KÜÇÜK"] = "dizi; k",
        ["RANK.EŞİT"] = "sayı; başv; [sıra]", ["RANK"] = "sayı; başv; [sıra]", ["ENÇOK_OLAN"] = "sayı1; [sayı2]; ...",
        ["YÜZDEBİRLİK"] = "dizi; k", ["DÖRTTEBİRLİK"] = "dizi; dörttebir",
        ["KORELASYON"] = "dizi1; dizi2", ["TAHMİN.DOĞRUSAL"] = "x; bilinen_y'ler; bilinen_x'ler", ["TAHMİN"] = "x; bilinen_y'ler; bilinen_x'ler",
        ["EĞİM"] = "bilinen_y'ler; bilinen_x'ler", ["NORM.DAĞ"] = "x; ortalama; standart_sapma; kümülatif", ["NORM.TERS"] = "olasılık; ortalama; standart_sapma",
        ["ÇOKEĞER"] = "mantıksal_sınama1; eğer_doğruysa_değer1; ...", ["İLKEŞLEŞEN"] = "ifade; değer1; sonuç1; ...; [varsayılan]",
        ["EĞERYOKSA"] = "değer; eğer_yoksa_değer", ["ÖZELVEYA"] = "mantıksal1; [mantıksal2]; ...",
        ["ELEMAN"] = "dizin_sayısı; değer1; [değer2]; ...", ["ÇAPRAZARA"] = "aranan; aranan_dizi; döndürülen_dizi; [bulunamıyorsa]; [eşleştirme_modu]; [arama_modu]",
        ["ARA"] = "aranan_değer; aranan_vektör; [sonuç_vektör]", ["DOLAYLI"] = "başv_metni; [a1]", ["KAYDIR"] = "başv; satırlar; sütunlar; [yükseklik]; [genişlik]", ["ADRES"] = "satır_num; sütun_num; [mutlak_num]; [a1]; [sayfa_metni]",
        ["VSEÇTOPLA"] = "veritabanı; alan; ölçüt", ["VSEÇORT"] = "veritabanı; alan; ölçüt", ["VSEÇSAY"] = "veritabanı; alan; ölçüt", ["VSEÇSAYDOLU"] = "veritabanı; alan; ölçüt", ["VSEÇMAK"] = "veritabanı; alan; ölçüt", ["VSEÇMİN"] = "veritabanı; alan; ölçüt", ["VAL"] = "veritabanı; alan; ölçüt",
        ["DEVRESEL_ÖDEME"] = "oran; dönem_sayısı; bd; [gd]; [tür]", ["ANA_PARA_ÖDEMESİ"] = "oran; dönem; dönem_sayısı; bd; [gd]; [tür]", ["FAİZTUTARI"] = "oran; dönem; dönem_sayısı; bd; [gd]; [tür]",
        ["BD"] = "oran; dönem_sayısı; devresel_ödeme; [gd]; [tür]", ["GD"] = "oran; dönem_sayısı; devresel_ödeme; [bd]; [tür]",
        ["NBD"] = "oran; değer1; [değer2]; ...", ["İÇ_VERİM_ORANI"] = "değerler; [tahmin]", ["AİÇVERİMORANI"] = "değerler; tarihler; [tahmin]", ["ANBD"] = "oran; değerler; tarihler",
        ["FAİZ_ORANI"] = "dönem_sayısı; devresel_ödeme; bd; [gd]; [tür]; [tahmin]", ["DA"] = "maliyet; hurda; ömür", ["TOPÖDENENFAİZ"] = "oran; dönem_sayısı; bd; başlangıç_dönemi; bitiş_dönemi; tür",
        ["SAYFA"] = "[değer]", ["HÜCRE"] = "bilgi_türü; [başvuru]", ["EFORMÜLSE"] = "başvuru", ["FORMÜLMETNİ"] = "başvuru",
    };

    /// <summary>
    /// The list holds plain name strings, not FunctionInfo records, so every handler that needs the
    /// record looks it up again in All by name.
    /// </summary>
    private readonly ListBox _list;
    /// <summary>
    /// Kept as fields because the list's selection handler rewrites their text each time the
    /// selection changes.
    /// </summary>
    private readonly TextBlock _description, _example;

    /// <summary>
    /// Builds the whole window in code. The order of the steps matters because the event handlers
    /// use controls that must already exist when they first run.
    /// </summary>
    public FunctionPicker()
    {
        // The width is fixed and only the height follows the content, so long descriptions wrap
        // rather than widen the window.
        Title = "İşlev ekle"; Width = 480; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var search = new TextBox { Padding = new(4, 3, 4, 3), ToolTip = "İşlev ara (ör. topla, tarih, ara)" };
        var category = new ComboBox { Width = 130, Margin = new(8, 0, 0, 0) };
        // The first choice, "Tümü", means no category filter. Filter treats index 0 as "all" and
        // any later index as an exact Category name taken from the catalogue itself.
        category.ItemsSource = new[] { "Tümü" }.Concat(All.Select(f => f.Category).Distinct()).ToList();
        category.SelectedIndex = 0;
        _list = new ListBox { Height = 300, BorderThickness = new(1) };
        _description = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0), MinHeight = 36 };
        _example = new TextBlock { FontFamily = new("Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(16, 124, 65)), Margin = new(0, 4, 0, 0) };

        // Rebuilds the list from scratch on every change of the search text or category, then
        // selects the first result so a description is always shown when anything matches.
        void Filter()
        {
            // Surrounding spaces are ignored, and a query that is only spaces counts as empty,
            // which keeps every entry of the chosen category.
            string query = search.Text.Trim();
            // A null category means no category condition at all.
            string? cat = category.SelectedIndex > 0 ? (string)category.SelectedItem : null;
            // An entry passes when its category matches and the query is found in either its name
            // or its description. The match ignores case under the current culture, not the fixed
            // tr-TR culture of Signatures. For example, with category "Bilgi" and the query
            // "formül", EFORMÜLSE and FORMÜLMETNİ stay, while SAYFA and HÜCRE are dropped.
            _list.ItemsSource = All.Where(f => (cat == null || f.Category == cat)
                && (query.Length == 0 || f.TurkishName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || f.Description.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
                .Select(f => f.TurkishName).ToList();
            // Selecting index 0 raises the list's SelectionChanged, so the description and example
            // follow the new first result.
            _list.SelectedIndex = 0;
        }
        // Both handlers are attached only after the category index was set and _list was created.
        // Because of this, the initial selection of "Tümü" does not run Filter against a list that
        // does not exist yet.
        search.TextChanged += (_, __) => Filter();
        category.SelectionChanged += (_, __) => Filter();
        // When nothing is selected, SelectedItem is null, no entry has a null name, and both text
        // blocks are cleared.
        _list.SelectionChanged += (_, __) =>
        {
            // FirstOrDefault takes the first catalogue entry whose name equals the selected
            // string, using an exact, case-sensitive comparison.
            var f = All.FirstOrDefault(x => x.TurkishName == (string)_list.SelectedItem);
            _description.Text = f?.Description ?? "";
            _example.Text = f == null ? "" : "Örnek: " + f.Example;
        };
        // A double-click accepts the current selection, just like the Ekle button.
        _list.MouseDoubleClick += (_, __) => Accept();
        // PreviewKeyDown runs before the TextBox handles the key. Pressing Down with at least one
        // result moves focus into the list, and marking the event handled stops the text box from
        // also acting on the key.
        search.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Down && _list.Items.Count > 0) { _list.Focus(); e.Handled = true; }
        };
        // Filling the list once here means the dialog opens with the full catalogue and its first
        // entry already selected and described.
        Filter();

        // IsDefault lets the Enter key click this button, which routes through Accept like a
        // double-click.
        var ok = new Button { Content = "Ekle", Width = 90, IsDefault = true };
        ok.Click += (_, __) => Accept();
        // IsCancel lets Escape close the dialog with a false result, leaving Selected as it was.
        var cancel = new Button { Content = "İptal", Width = 90, Margin = new(8, 0, 0, 0), IsCancel = true };

        // The category box is docked to the right. The search box, as the last child, takes the
        // remaining width, because a DockPanel fills its last child by default.
        var header = new DockPanel();
        header.Children.Add(category); header.Children.Add(search);
        DockPanel.SetDock(category, Dock.Right);
        Content = new StackPanel
        {
            Margin = new(14),
            Children =
            {
                header, new Border { Height = 8 }, _list, _description, _example,
                new TextBlock { Text = "Türkçe Excel'deki gibi ; ile ayırabilirsiniz. Dosyaya standart (İngilizce) adlarla yazılır, Excel'de de çalışır.", FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0) },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0),
                    Children = { ok, cancel }
                },
            },
        };
        // Focus is given only once the window has loaded, so the user can start typing a search
        // immediately.
        Loaded += (_, __) => search.Focus();
    }

    /// <summary>
    /// Holds the accepted entry after the dialog closes with a true result. It stays null if the
    /// dialog is cancelled before any acceptance.
    /// </summary>
    public FunctionInfo? Selected { get; private set; }

    /// <summary>
    /// Shared by the Ekle button and a double-click on the list. It re-reads the list selection at
    /// the moment of acceptance.
    /// </summary>
    private void Accept()
    {
        // The current list selection is turned back into its record by name, in the same way as
        // the selection handler.
        Selected = All.FirstOrDefault(x => x.TurkishName == (string)_list.SelectedItem);
        // Setting DialogResult closes a window opened with ShowDialog. With no selection (for
        // example when the filter matches nothing) the dialog stays open and Selected is left
        // null.
        if (Selected != null) DialogResult = true;
    }
}
