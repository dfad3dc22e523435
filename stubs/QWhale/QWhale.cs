// Stand-in for the QWhale syntax editor control, which no package registry serves.
// It holds only the members that Codeeditor uses: SyntaxEdit is a plain multi-line TextBox,
// the parser only keeps its settings, and outlining keeps which lines are collapsed but draws nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using QWhale.Syntax;
using QWhale.Syntax.Parsers;

namespace QWhale.Syntax
{
    [Flags]
    public enum SyntaxOptions
    {
        None = 0,
        Outline = 1,
        SmartIndent = 2,
        CodeCompletion = 4,
        SyntaxErrors = 8,
        FormatSpaces = 16,
        QuickInfoTips = 32,
        CodeCompletionTabs = 64,
        SmartFormat = 128,
        CodeCompletionBrackets = 256
    }
}

namespace QWhale.Syntax.Parsers
{
    public class CsParser
    {
        public int DefaultState { get; set; }

        public SyntaxOptions Options { get; set; }

        public string XmlScheme { get; set; }
    }
}

namespace QWhale.Editor
{
    public class SyntaxEdit : TextBox
    {
        public SyntaxEdit(IContainer container)
        {
            container.Add(this);
            Multiline = true;
            AcceptsTab = true;
            AcceptsReturn = true;
            ScrollBars = ScrollBars.Both;
            WordWrap = false;
            Outlining = new Outlining();
        }

        public new IList<string> Lines
        {
            get { return base.Lines; }
        }

        public CsParser Lexer { get; set; }

        public bool SearchGlobal { get; set; }

        public Outlining Outlining { get; private set; }

        public void Insert(string text)
        {
            SelectedText = text;
        }
    }

    public class Outlining
    {
        private readonly List<int> collapsedLines = new List<int>();

        public bool AllowOutlining { get; set; }

        public void OutlineText()
        {
            collapsedLines.Clear();
        }

        public void Collapse(int line)
        {
            if (AllowOutlining && !collapsedLines.Contains(line))
                collapsedLines.Add(line);
        }
    }
}
