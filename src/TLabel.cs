/*
 * The label MainForm.AddLabel makes. Code assigns French text to it (statuses, values, hints);
 * the Text setter stores the translation, so every later assignment shows in the chosen language.
 */
using System.Windows.Forms;

namespace LunaQuest
{
    internal class TLabel : Label
    {
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = Lang.T(value); }
        }
    }
}
