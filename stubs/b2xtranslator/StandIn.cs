// Stand-in for the b2xtranslator library (Word 97-2003 .doc → .docx), which NuGet does not serve
// here. It holds only the types and members that Zenmetix.App.Documents.LegacyDoc calls.
// Limits: it reads the main document text only (the piece table of the WordDocument stream in the
// compound file, through OpenMcdf) and writes that text as plain paragraphs into the .docx: no
// character or paragraph formatting, styles, tables, images, headers, footers or footnotes.
// Field codes are dropped and their results kept; encrypted files and Word 6/95 files are refused.

using System.Text;
using OpenMcdf;

namespace b2xtranslator.StructuredStorage.Reader
{
    /// <summary>An open compound (OLE structured storage) file.</summary>
    public sealed class StructuredStorageReader : IDisposable
    {
        private readonly RootStorage _root;

        public StructuredStorageReader(string path) => _root = RootStorage.OpenRead(path);

        /// <summary>The whole content of a stream at the root of the file.</summary>
        internal byte[] ReadStream(string name)
        {
            using var stream = _root.OpenStream(name);
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }

        public void Dispose() => _root.Dispose();
    }
}

namespace b2xtranslator.DocFileFormat
{
    using b2xtranslator.StructuredStorage.Reader;

    /// <summary>The main text of a Word 97-2003 document, read through its piece table.</summary>
    public sealed class WordDocument
    {
        // FIB offsets ([MS-DOC] 2.5): wIdent, nFib, flags; ccpText in FibRgLw97; fcClx/lcbClx in FibRgFcLcb97.
        private const int FlagsOffset = 0x0A;
        private const int CcpTextOffset = 0x4C;
        private const int FcClxOffset = 0x1A2;

        /// <summary>Characters of the main document, with Word's marks (13 paragraph, 7 cell, 19-21 fields …).</summary>
        public IEnumerable<char> Text { get; }

        public WordDocument(StructuredStorageReader reader)
        {
            var word = reader.ReadStream("WordDocument");
            if (word.Length < FcClxOffset + 8 || BitConverter.ToUInt16(word, 0) != 0xA5EC)
                throw new InvalidDataException("Word belgesi değil.");
            if (BitConverter.ToUInt16(word, 2) < 0x00C1)
                throw new NotSupportedException("Word 6/95 belgeleri desteklenmiyor.");
            var flags = BitConverter.ToUInt16(word, FlagsOffset);
            if ((flags & 0x0100) != 0)
                throw new NotSupportedException("Belge parola korumalı.");

            // fWhichTblStm chooses the table stream that holds the piece table.
            var table = reader.ReadStream((flags & 0x0200) != 0 ? "1Table" : "0Table");
            var ccpText = BitConverter.ToInt32(word, CcpTextOffset);
            var fcClx = BitConverter.ToInt32(word, FcClxOffset);
            var lcbClx = BitConverter.ToInt32(word, FcClxOffset + 4);
            Text = ReadPieces(word, table, fcClx, lcbClx, ccpText);
        }

        /// <summary>
        /// The Clx is a run of Prc records (0x01, skipped) followed by one Pcdt (0x02) holding the
        /// PlcPcd: n+1 character positions, then n 8-byte piece descriptors.
        /// </summary>
        private static char[] ReadPieces(byte[] word, byte[] table, int fcClx, int lcbClx, int ccpText)
        {
            var position = fcClx;
            var end = fcClx + lcbClx;
            while (position < end && table[position] == 0x01)
                position += 3 + BitConverter.ToUInt16(table, position + 1);
            if (position >= end || table[position] != 0x02)
                throw new InvalidDataException("Parça tablosu bulunamadı.");
            var lcb = BitConverter.ToInt32(table, position + 1);
            var plc = position + 5;
            var count = (lcb - 4) / 12;

            var ansi = Encoding.GetEncoding(1252);
            var text = new StringBuilder(ccpText);
            for (var i = 0; i < count && text.Length < ccpText; i++)
            {
                var cpStart = BitConverter.ToInt32(table, plc + i * 4);
                var cpEnd = BitConverter.ToInt32(table, plc + (i + 1) * 4);
                var fcValue = BitConverter.ToUInt32(table, plc + (count + 1) * 4 + i * 8 + 2);
                var length = Math.Min(cpEnd - cpStart, ccpText - text.Length);
                if (length <= 0)
                    continue;
                // Bit 30 marks 8-bit (cp1252) text stored at half the offset; otherwise UTF-16LE.
                if ((fcValue & 0x40000000) != 0)
                    text.Append(ansi.GetString(word, (int)((fcValue & 0x3FFFFFFF) / 2), length));
                else
                    text.Append(Encoding.Unicode.GetString(word, (int)fcValue, length * 2));
            }
            return text.ToString().ToCharArray();
        }

        static WordDocument() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}

namespace b2xtranslator.OpenXmlLib
{
    public abstract class OpenXmlPackage
    {
        public enum DocumentType
        {
            Document,
        }
    }
}

namespace b2xtranslator.OpenXmlLib.WordprocessingML
{
    using Packaging = DocumentFormat.OpenXml.Packaging;

    /// <summary>A .docx package being written; closed (and saved) on Dispose.</summary>
    public sealed class WordprocessingDocument : OpenXmlPackage, IDisposable
    {
        internal Packaging.WordprocessingDocument Package { get; }

        private WordprocessingDocument(Packaging.WordprocessingDocument package) => Package = package;

        public static WordprocessingDocument Create(string path, DocumentType type) =>
            new(Packaging.WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document));

        public void Dispose() => Package.Dispose();
    }
}

namespace b2xtranslator.WordprocessingMLMapping
{
    using b2xtranslator.DocFileFormat;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Wordprocessing;

    public static class Converter
    {
        /// <summary>
        /// Writes the document's text into the package: a paragraph per paragraph or cell mark,
        /// vertical tab → line break, form feed → page break, field codes dropped.
        /// </summary>
        public static void Convert(WordDocument doc, OpenXmlLib.WordprocessingML.WordprocessingDocument docx)
        {
            var body = new Body();
            var paragraph = new Paragraph();
            var run = new StringBuilder();
            var depth = 0;
            var separated = new Stack<bool>(); // per open field: whether its result mark (20) was seen

            void FlushRun()
            {
                if (run.Length > 0)
                    paragraph.Append(new Run(new Text(run.ToString()) { Space = SpaceProcessingModeValues.Preserve }));
                run.Clear();
            }

            void EndParagraph()
            {
                FlushRun();
                body.Append(paragraph);
                paragraph = new Paragraph();
            }

            foreach (var c in doc.Text)
            {
                switch (c)
                {
                    case '\u0013': depth++; separated.Push(false); continue;
                    case '\u0014':
                        depth = Math.Max(0, depth - 1);
                        if (separated.Count > 0) { separated.Pop(); separated.Push(true); }
                        continue;
                    case '\u0015':
                        // A field with no result (such as an index entry) closes its code here.
                        if (separated.Count > 0 && !separated.Pop()) depth = Math.Max(0, depth - 1);
                        continue;
                }
                if (depth > 0)
                    continue;
                switch (c)
                {
                    case '\r' or '\u0007':
                        EndParagraph();
                        break;
                    case '\u000B':
                        FlushRun();
                        paragraph.Append(new Run(new Break()));
                        break;
                    case '\u000C':
                        FlushRun();
                        paragraph.Append(new Run(new Break { Type = BreakValues.Page }));
                        break;
                    case '\t':
                        FlushRun();
                        paragraph.Append(new Run(new TabChar()));
                        break;
                    default:
                        if (c >= ' ')
                            run.Append(c);
                        break;
                }
            }
            if (run.Length > 0 || paragraph.HasChildren || !body.HasChildren)
                EndParagraph();
            body.Append(new SectionProperties());

            var main = docx.Package.AddMainDocumentPart();
            main.Document = new Document(body);
            main.Document.Save();
        }
    }
}
