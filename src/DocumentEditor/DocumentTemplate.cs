/*
 * Declares a template record whose Create delegate builds a FlowDocument, plus an Also chaining
 * helper.
 */
using System;
using System.Windows;
using System.Windows.Documents;

namespace Zenmetix.App.Modules.DocumentEditor
{
    public sealed record DocumentTemplate(string Name, string Description, string Glyph, Func<FlowDocument> Create);

    static class WordFluent
    {
        public static T Also<T>(this T item, Action<T> setup)
        {
            setup(item);
            return item;
        }
    }
}
