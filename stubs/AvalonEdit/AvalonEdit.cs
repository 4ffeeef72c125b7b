// Stand-in for the AvalonEdit editor control, which no registry serves here: the members that
// QueryWindow and its XAML use. It holds the text and the highlighting definition; it paints nothing.
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : Control
    {
        public string Text { get; set; } = string.Empty;
        public IHighlightingDefinition SyntaxHighlighting { get; set; }
        public bool ShowLineNumbers { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public interface IHighlightingDefinitionReferenceResolver
    {
    }

    public class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        public static HighlightingManager Instance { get; } = new HighlightingManager();
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        /// <summary>
        /// Reads the whole XSHD document; it must be well-formed and name its definition.
        /// </summary>
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
        {
            var root = XDocument.Load(reader).Root;
            return new XshdDefinition((string) root.Attribute("name") ?? throw new XmlException("The definition has no name."));
        }

        private class XshdDefinition : IHighlightingDefinition
        {
            public XshdDefinition(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }
        }
    }
}
