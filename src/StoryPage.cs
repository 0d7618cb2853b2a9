using System.Windows.Forms;
using System.Web.UI;
using System.Web.Script.Serialization;

namespace ZalveRia
{
    internal sealed class StoryPage
    {
        internal int Actor, Face;
        internal string Text;
        internal string[] Choices;
    }
}
