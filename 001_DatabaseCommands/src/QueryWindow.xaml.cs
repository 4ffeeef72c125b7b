/*
 * Code behind the SQL editor dialog used by both query wizards, each of which creates its own
 * instance. The constructor loads syntax highlighting from the embedded SQL.xshd resource before
 * it focuses the editor.
 */
using System.Reflection;
using System.Windows;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using System.IO;
using System.Xml;

namespace DatabaseCommands
{
    public partial class QueryWindow : Window
    {
        public QueryWindow()
        {
            InitializeComponent();
            var assembly = Assembly.GetExecutingAssembly();
            // The name is the default namespace plus the folder and file name, joined by dots, so
            // renaming or moving the file changes it.
            using (Stream s = assembly.GetManifestResourceStream("DatabaseCommands.resources.SQL.xshd"))
            {
                using (XmlTextReader reader = new XmlTextReader(s))
                {
                    textEditor.SyntaxHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
                }
            }
            textEditor.Focus();
        }

        private void closeWindowClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelWindowClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
