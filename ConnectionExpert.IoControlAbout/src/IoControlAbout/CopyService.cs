/*
 * Copies text to the Windows Forms clipboard and skips null or empty text.
 */
using ConnectionExpert.Client.Framework;
using System.Windows.Forms;

namespace ConnectionExpert.IoControlAbout
{
    public class CopyService : ICopyService
    {
        public void CopyText(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                Clipboard.SetText(text);
            }
        }
    }
}
