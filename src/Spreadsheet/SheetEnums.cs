namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>Bul penceresinin "Bakılacak yer" seçenekleri; sıra, açılır listedeki sırayla aynıdır.</summary>
public enum SearchLookIn { Formulas = 0, Values = 1, Notes = 2 }

/// <summary>Doldurma tutamacının çekildiği yön.</summary>
public enum FillDirection { Down, Up, Right, Left }

/// <summary>"Hücre kurallarını vurgula" ve "İlk/Son kuralları" menülerindeki kural türleri.</summary>
public enum CfRuleKind { GreaterThan, LessThan, Between, EqualTo, Contains, Duplicates, Top, Bottom }

/// <summary>Yapıştırılacak olan: hepsi, yalnızca değerler, yalnızca biçim ya da yalnızca formüller.</summary>
public enum PasteMode { All, Values, Formats, Formulas }
