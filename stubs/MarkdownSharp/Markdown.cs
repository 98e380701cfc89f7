// Stand-in for the MarkdownSharp library (class MarkdownSharp.Markdown), which no registry serves.
// It hands on to the served package Markdown 2.2.1, whose HeyRed.MarkdownSharp.Markdown is the
// same converter under another name. Only the member Minenex.Miscellaneous calls is here.
namespace MarkdownSharp
{
    public class Markdown
    {
        private readonly HeyRed.MarkdownSharp.Markdown m_pMarkdown = new HeyRed.MarkdownSharp.Markdown();

        public string Transform(string sText)
        {
            return m_pMarkdown.Transform(sText);
        }
    }
}
